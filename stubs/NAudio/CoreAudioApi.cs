// Stand-in for NAudio's WASAPI classes (NAudio.CoreAudioApi): one render endpoint "Speakers",
// whose released frames are appended to speakers.wav, and one capture endpoint "Microphone",
// which delivers microphone.wav looped (silence when the file is absent). See StandIn.cs.
extern alias NAudioCore;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using NAudio.Wave;
using Core = NAudioCore::NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture }

    public enum DeviceState { Active }

    public enum AudioClientShareMode { Shared, Exclusive }

    public enum AudioClientStreamFlags { None, EventCallback }

    [Flags]
    public enum AudioClientBufferFlags { None = 0, DataDiscontinuity = 1, Silent = 2, TimestampError = 4 }

    public class MMDeviceEnumerator
    {
        public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState state)
        {
            return new MMDeviceCollection(new MMDevice(dataFlow));
        }
    }

    public class MMDeviceCollection : IEnumerable<MMDevice>
    {
        readonly List<MMDevice> devices;

        internal MMDeviceCollection(params MMDevice[] devices)
        {
            this.devices = new List<MMDevice>(devices);
        }

        public int Count { get { return devices.Count; } }

        public MMDevice this[int index] { get { return devices[index]; } }

        public IEnumerator<MMDevice> GetEnumerator() { return devices.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return devices.GetEnumerator(); }
    }

    public class MMDevice : IDisposable
    {
        readonly DataFlow flow;

        internal MMDevice(DataFlow flow) { this.flow = flow; }

        public string FriendlyName { get { return flow == DataFlow.Render ? "Speakers" : "Microphone"; } }

        /// <summary>A new client on each get.</summary>
        public AudioClient AudioClient { get { return new AudioClient(flow); } }

        public void Dispose() { }
    }

    public class AudioClient : IDisposable
    {
        const long DefaultPeriod = 100000;
        readonly DataFlow flow;
        readonly object locker = new object();
        WaveFormatExtensible format;
        StandInClock clock;
        EventWaitHandle signal;
        int periodFrames;
        int queued;
        long delivered;
        Core.WaveFileWriter writer;
        float[][] source;
        int sourcePos;
        IntPtr buffer;

        internal AudioClient(DataFlow flow) { this.flow = flow; }

        /// <summary>48000 Hz, 32-bit float, 2 channels, mask 3.</summary>
        public WaveFormatExtensible MixFormat { get { return new WaveFormatExtensible(48000, 32, 2); } }

        public long DefaultDevicePeriod { get { return DefaultPeriod; } }

        public long MinimumDevicePeriod { get { return 30000; } }

        /// <summary>Shared: only the mix format; exclusive: 1-2 channels at 16, 24 or 32 bits.</summary>
        public bool IsFormatSupported(AudioClientShareMode shareMode, WaveFormat f)
        {
            var mix = MixFormat;
            if (shareMode == AudioClientShareMode.Shared)
                return f.SampleRate == mix.SampleRate && f.BitsPerSample == mix.BitsPerSample && f.Channels == mix.Channels;
            return f.SampleRate > 0 && f.Channels >= 1 && f.Channels <= 2 && (f.BitsPerSample == 16 || f.BitsPerSample == 24 || f.BitsPerSample == 32);
        }

        public void Initialize(AudioClientShareMode shareMode, AudioClientStreamFlags streamFlags, long bufferDuration, long periodicity, WaveFormat waveFormat, Guid audioSessionGuid)
        {
            if (!IsFormatSupported(shareMode, waveFormat))
                throw new ArgumentException("Unsupported wave format");
            format = new WaveFormatExtensible(waveFormat.SampleRate, waveFormat.BitsPerSample, waveFormat.Channels);
            long period = periodicity > 0 ? periodicity : DefaultPeriod;
            periodFrames = (int)(format.SampleRate * period / 10000000);
            BufferSize = Math.Max(periodFrames, (int)(format.SampleRate * bufferDuration / 10000000));
            buffer = Marshal.AllocHGlobal(BufferSize * format.Channels * format.BitsPerSample / 8);
            if (flow == DataFlow.Render)
                writer = StandIn.CreateWriter("speakers.wav", format.SampleRate, format.BitsPerSample, format.Channels, format.IsFloat);
            else
                source = StandIn.ReadFrames("microphone.wav", format.Channels);
            clock = new StandInClock(period / 1e7, Tick);
        }

        /// <summary>The stand-in signals this handle once per period after Start.</summary>
        public void SetEventHandle(IntPtr eventWaitHandle)
        {
            signal = new EventWaitHandle(false, EventResetMode.AutoReset);
            signal.SafeWaitHandle = new SafeWaitHandle(eventWaitHandle, false);
        }

        void Tick()
        {
            lock (locker)
            {
                // render: a period of queued frames is played; capture: a period of frames arrives
                if (flow == DataFlow.Render)
                    queued = Math.Max(0, queued - periodFrames);
                else
                    queued = Math.Min(BufferSize, queued + periodFrames);
            }
            if (signal != null)
                signal.Set();
        }

        /// <summary>Frames.</summary>
        public int BufferSize { get; private set; }

        /// <summary>Render: frames queued and not yet played; capture: frames waiting.</summary>
        public int CurrentPadding { get { lock (locker) return queued; } }

        public AudioRenderClient AudioRenderClient { get { return new AudioRenderClient(this); } }

        public AudioCaptureClient AudioCaptureClient { get { return new AudioCaptureClient(this); } }

        public void Start() { clock.Start(); }

        public void Stop() { clock.Stop(); }

        public void Reset()
        {
            lock (locker) queued = 0;
        }

        public void Dispose()
        {
            if (clock != null)
                clock.Stop();
            if (writer != null)
                writer.Dispose();
            writer = null;
            if (buffer != IntPtr.Zero)
                Marshal.FreeHGlobal(buffer);
            buffer = IntPtr.Zero;
        }

        internal IntPtr RenderBuffer(int frames)
        {
            // The stub throws InvalidOperationException. NAudio surfaces WASAPI's buffer-too-large
            // error as a COMException.
            if (frames > BufferSize - CurrentPadding)
                throw new InvalidOperationException("Buffer too large");
            return buffer;
        }

        internal void RenderRelease(int frames)
        {
            var bytes = new byte[frames * format.Channels * format.BitsPerSample / 8];
            Marshal.Copy(buffer, bytes, 0, bytes.Length);
            lock (locker)
            {
                writer.Write(bytes, 0, bytes.Length);
                writer.Flush();
                queued += frames;
            }
        }

        internal unsafe IntPtr CaptureBuffer(out int frames, out long devicePosition)
        {
            lock (locker)
            {
                // Every waiting frame is handed over in one packet, rather than a period at a
                // time.
                frames = queued;
                devicePosition = delivered;
                byte* p = (byte*)buffer;
                for (int i = 0; i < frames; i++)
                {
                    float[] frame = source == null ? null : source[sourcePos];
                    if (source != null)
                        sourcePos = (sourcePos + 1) % source.Length;
                    for (int c = 0; c < format.Channels; c++)
                        p = StandIn.Put(p, frame == null ? 0f : frame[c], format.BitsPerSample, format.IsFloat);
                }
            }
            return buffer;
        }

        internal void CaptureRelease(int frames)
        {
            lock (locker)
            {
                queued -= frames;
                delivered += frames;
            }
        }
    }

    public class AudioRenderClient : IDisposable
    {
        readonly AudioClient client;

        internal AudioRenderClient(AudioClient client) { this.client = client; }

        /// <summary>Room for frames × channels × bits/8 bytes.</summary>
        public IntPtr GetBuffer(int numFramesRequested) { return client.RenderBuffer(numFramesRequested); }

        /// <summary>The frames are appended to speakers.wav and queued for playing.</summary>
        public void ReleaseBuffer(int numFramesWritten, AudioClientBufferFlags bufferFlags) { client.RenderRelease(numFramesWritten); }

        public void Dispose() { }
    }

    public class AudioCaptureClient : IDisposable
    {
        readonly AudioClient client;

        internal AudioCaptureClient(AudioClient client) { this.client = client; }

        public IntPtr GetBuffer(out int numFramesToRead, out AudioClientBufferFlags bufferFlags, out long devicePosition, out long qpcPosition)
        {
            // Flags are always None, so discontinuities are never reported.
            bufferFlags = AudioClientBufferFlags.None;
            qpcPosition = Stopwatch.GetTimestamp();
            return client.CaptureBuffer(out numFramesToRead, out devicePosition);
        }

        public void ReleaseBuffer(int numFramesRead) { client.CaptureRelease(numFramesRead); }

        public void Dispose() { }
    }
}
