/*
 * Renders the module's inputs to a Windows audio endpoint through WASAPI, one interleaved frame
 * per Process call. Init picks the endpoint from the Device name or from the outputdevice default
 * parameter, reads its format, sets the container's sample rate, and resizes and names the input
 * pins to match the channel layout. At run time the expected order is: InitDevice creates an
 * event-driven audio client, then StartDevice runs, then a loop follows in which
 * GetAvailableSamples waits for the buffer event and acquires a device buffer and Process fills it
 * frame by frame, releasing it when SamplesLeft reaches zero. StopDevice wakes any waiter and
 * ReleaseDevice frees the clients.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using BELVOVEX.Dsp.Modules.Core;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using System.Diagnostics;
using System.Threading;
using BELVOVEX.Dsp.Modules.Wave;
using System.Runtime.InteropServices;

namespace BELVOVEX.Dsp.Modules
{
    [Serializable]
    [TypeConverter(typeof(PropertySorter))]
    public class WasapiOut : Module, IRunTime, IEnable
    {
        #region PROPERTIES
        /// <summary>
        /// Set by a successful StartDevice; StopDevice clears it.
        /// </summary>
        [Category("Device")]
        public bool Started 
        {
            get 
            {
                return started;
            }
        }

        [Category("Device")]
        [TypeConverter(typeof(RenderMMDeviceTypeConverter))]
        public String Device
        {
            get
            {
                return DeviceName;
            }
            set
            {
                RuntimeContainer r = Container as RuntimeContainer;
                // While the runtime is running, a device change is ignored.
                if ((r != null) && (r.Started))
                {
                    return;
                }
                this.DeviceName = value;
                Init();
            }
        }
        private String DeviceName = "";

        /// <summary>
        /// Like Device, this is ignored while the runtime runs; Init may overwrite it from the
        /// exclusive default parameter when it searches the outputdevice list.
        /// </summary>
        [Category("Device")]
        public bool Exclusive
        {
            get
            {
                return exclusive;
            }
            set
            {
                RuntimeContainer r = Container as RuntimeContainer;
                if ((r != null) && (r.Started))
                    return;

                this.exclusive = value;
                Init();
            }
        }

        /// <summary>
        /// Requested buffer length in milliseconds, clamped to 1–1000. The setter does not call
        /// Init, so it only takes effect at the next InitDevice.
        /// </summary>
        private int latency = 100;
        [Category("Device")]
        public int Latency
        {
            get
            {
                return latency;
            }
            set
            {
                RuntimeContainer r = Container as RuntimeContainer;
                if ((r != null) && (r.Started))
                    return;
                latency = Math.Max(1, Math.Min(1000, value));
            }
        }

        [Category("Device")]
        [DefaultValue(true)]
        [PropertyOrder(999)]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Fallbacks read from DefaultParameters in Init. int.TryParse leaves 0 when a value fails
        /// to parse, so bitdepth "abc" gives 0. Exclusive InitDevice uses the bit depth and channel
        /// count.
        /// </summary>
        int DefaultSamplerate = 48000;
        int DefaultBitDepth = 16;
        int DefaultChannelCount = 2;

        /// <summary>
        /// Upper bound on the channels tried in the exclusive format search and lower bound on the
        /// number of inputs; the setter clamps it to 2–16.
        /// </summary>
        private int maxChannels = 8;
        [Category("Device")]
        public int MaxChannels
        {
            get
            {
                return maxChannels;
            }
            set
            {
                RuntimeContainer r = Container as RuntimeContainer;
                if ((r != null) && (r.Started))
                    return;
                maxChannels = Math.Max(2, Math.Min(16, value));
                Init();
            }
        }

        /// <summary>
        /// Format that Init and InitDevice settle on; Process packs samples according to the bit
        /// depth, channel count and float flag.
        /// </summary>
        int DeviceChannelCount;
        int DeviceBitDepth;
        int DeviceSampleRate;
        bool isFloatFormat;
        bool exclusive;

        /// <summary>
        /// Stored on the container, not the module; Init and InitDevice overwrite it with the
        /// device rate.
        /// </summary>
        [Category("Device")]
        [TypeConverter(typeof(StandardSamplerateTypeConverter))]
        public int SampleRate
        {
            get
            {
                return (int)Container.SampleRate;
            }
            set
            {
                RuntimeContainer r = Container as RuntimeContainer;
                if ((r != null) && (r.Started))
                    return;
                Container.SampleRate = value;
            }
        }
        #endregion

        #region INIT the Module
        public WasapiOut()
            : base(8, 0, "Wasapi")
        {
            Init();
        }

        public override void Init()
        {
            // Created once and kept across Init calls; because it is not serialized, it is null in
            // a deserialized copy until Init runs.
            if (evt_buffer_ready == null)
            {
                evt_buffer_ready = new AutoResetEvent(false);
            }

            String[] devices_desired = new String[0];
            if (DefaultParameters.ContainsKey("outputdevice"))
            {
                devices_desired = DefaultParameters["outputdevice"].Split(",".ToCharArray());
            }

            // Any value other than "0", "n" or a case-insensitive "false" counts as true, so "no"
            // enables it.
            bool excl_setting = false;
            if (DefaultParameters.ContainsKey("exclusive"))
            {
                String v = DefaultParameters["exclusive"];
                excl_setting = !((v == "0") || (v == "n") || (v.ToLower() == "false"));
            }

            bool _reassigndevice = false;
            if (DefaultParameters.ContainsKey("reassigndevice"))
            {
                String v = DefaultParameters["reassigndevice"];
                _reassigndevice = !((v == "0") || (v == "n") || (v.ToLower() == "false"));
            }

            if (DefaultParameters.ContainsKey("samplerate"))
            {
                int.TryParse(DefaultParameters["samplerate"], out DefaultSamplerate);
            }
            else
            {
                DefaultSamplerate = 48000;
            }

            if (DefaultParameters.ContainsKey("bitdepth"))
            {
                int.TryParse(DefaultParameters["bitdepth"], out DefaultBitDepth);
            }
            else
            {
                DefaultBitDepth = 16;
            }

            if (DefaultParameters.ContainsKey("outputchannels"))
            {
                int.TryParse(DefaultParameters["outputchannels"], out DefaultChannelCount);
            }
            else
            {
                DefaultChannelCount = 2;
            }

            MMDevice device = null;
            MMDeviceEnumerator enumerator = new MMDeviceEnumerator();
            MMDeviceCollection devices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
            // The outputdevice list is searched when no name is set. device is always null at this
            // point, so the second clause depends only on first_init and reassigndevice. The last
            // matching name in the outputdevice list wins. Otherwise the set name is looked up.
            if ((String.IsNullOrEmpty(this.DeviceName)) || ((device == null) && (first_init) && (_reassigndevice)))
            {
                this.exclusive = excl_setting;
                foreach (String desired_device in devices_desired)
                {
                    String dd = desired_device.Trim();
                    foreach (MMDevice d in devices)
                    {
                        if (d.FriendlyName == dd)
                        {
                            DeviceName = dd;
                            device = d;
                            break;
                        }
                    }
                }
            }
            else
            {
                foreach (MMDevice d in devices)
                {
                    if (d.FriendlyName == DeviceName)
                    {
                        device = d;
                        break;
                    }
                }
            }

            // When no endpoint matches, the pins and format fields stay as they were.
            if (device == null)
            {
                first_init = false;
                return;
            }

            // This client is only used to query formats and is disposed below; InitDevice opens
            // its own.
            AudioClient c = device.AudioClient;
            var f = c.MixFormat;
            DeviceBitDepth = f.BitsPerSample;
            DeviceChannelCount = f.Channels;
            DeviceSampleRate = f.SampleRate;
            Container.SampleRate = DeviceSampleRate;
            // isFloatFormat is left unchanged for any other subformat.
            if (f.SubFormat == WaveFormats.MEDIASUBTYPE_IEEE_FLOAT) isFloatFormat = true;
            if (f.SubFormat == WaveFormats.MEDIASUBTYPE_PCM) isFloatFormat = false;

            if (Exclusive)
            {

                // Tries 32, 24 and then 16 bits, each from maxChannels down to 1 channel, and
                // keeps the first combination the device accepts in exclusive mode. Bit depth wins
                // over channel count, so with maxChannels 8 a 32-bit mono format is chosen before
                // 24-bit stereo.
                bool exclusiveFormatFound = false;
                for (int curBits = 32; curBits >= 16; curBits -= 8)
                {
                    for (int curChannels = maxChannels; curChannels >= 1; curChannels--)
                    {
                        var myWaveFormat = new WaveFormatExtensible((int)Container.SampleRate, curBits, curChannels);
                        if (c.IsFormatSupported(Exclusive ? AudioClientShareMode.Exclusive : AudioClientShareMode.Shared, myWaveFormat))
                        {
                            DeviceBitDepth = myWaveFormat.BitsPerSample;
                            DeviceChannelCount = myWaveFormat.Channels;
                            f = myWaveFormat;
                            exclusiveFormatFound = true;
                            break;
                        }
                    }
                    if (exclusiveFormatFound) break;
                }
            }
            c.Dispose(); c = null;

            List<String> names = new List<string>();

            if (f != null)
            {
                if (Container.SampleRate == 0)
                    Container.SampleRate = f.SampleRate;
                // Pin names come from the speaker mask of the chosen format.
                names = WaveFormats.SplitChannelMap(f.dwChannelMask);
            }
            // The input count is the larger of maxChannels and the device's channels. With
            // maxChannels 8 and a stereo device there are 8 inputs: the first two are analog and
            // named, the other six are of type None.
            if (Input.Length != Math.Max(maxChannels, DeviceChannelCount))
            {
                RecreateInputs(Math.Max(maxChannels, DeviceChannelCount));
            }

            for (int i = 0; (i < Math.Min(Input.Length, DeviceChannelCount)); i++)
            {
                DefaultInput[i].PinType = Pin.Type.Analog;
                DefaultInput[i].Name = (i < names.Count) ? names[i] : "";
            }

            for (int i = DeviceChannelCount; (i < Input.Length); i++)
            {
                DefaultInput[i].PinType = Pin.Type.None;
                DefaultInput[i].Name = "";
            }

            first_init = false;
        }

        /// <summary>
        /// Pushes the rate Init found to the container after the module is added; a rate of 0 means
        /// no device was found, and the container keeps its own rate.
        /// </summary>
        public override void AfterAdd()
        {
            if (DeviceSampleRate != 0)
            {
                Container.SampleRate = DeviceSampleRate;
            }
        }

        [NonSerialized]
        MMDevice mmdevice;
        /// <summary>
        /// Returns true only when it created and initialized a new audio client. An existing client
        /// is kept as is, so ReleaseDevice has to run first for new settings to take effect.
        /// </summary>
        public bool InitDevice()
        {
            bool r = false;

            if (mmdevice != null)
                mmdevice.Dispose();
            mmdevice = null;
            
            MMDeviceEnumerator enumerator = new MMDeviceEnumerator();
            MMDeviceCollection devices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
            // There is no break, so if several endpoints share the name, the last one is used.
            foreach (MMDevice d in devices)
            {
                if (this.DeviceName == d.FriendlyName)
                {
                    mmdevice = d;
                }
            }
            if (mmdevice == null) return false;

            if (audioclient == null)
            {
                audioclient = mmdevice.AudioClient;

                // WASAPI durations are in 100-nanosecond units, 10000 per millisecond, so 100 ms
                // becomes 1,000,000.
                long hnsRequestedDuration = 10000 * latency;
                try
                {
                    WaveFormatExtensible format;
                    // Exclusive mode uses the bitdepth and outputchannels defaults rather than the
                    // format found in Init. Event-driven exclusive streams need the periodicity to
                    // equal the buffer duration.
                    if (Exclusive)
                    {
                        DeviceBitDepth = DefaultBitDepth;
                        DeviceChannelCount = DefaultChannelCount;
                        format = new WaveFormatExtensible((int)Container.SampleRate, DeviceBitDepth, DeviceChannelCount);

                        audioclient.Initialize(
                            AudioClientShareMode.Exclusive,
                            AudioClientStreamFlags.EventCallback,
                            hnsRequestedDuration, hnsRequestedDuration,
                            format,
                            Guid.Empty);
                    }
                    else
                    {
                        // Shared mode takes the mix format as is and requires a periodicity of 0;
                        // the container sample rate follows the device.
                        format = audioclient.MixFormat;
                        Container.SampleRate = format.SampleRate;
                        DeviceBitDepth = format.BitsPerSample;
                        DeviceChannelCount = format.Channels;
                        if (format.SubFormat == WaveFormats.MEDIASUBTYPE_IEEE_FLOAT) isFloatFormat = true;
                        else isFloatFormat = false;

                        audioclient.Initialize(
                            AudioClientShareMode.Shared,
                            AudioClientStreamFlags.EventCallback,
                            hnsRequestedDuration,
                            0,
                            format,
                            Guid.Empty);
                    }
                    r = true;
                }
                catch (Exception e)
                {
                    // The failure is kept in last_exception and the half-built client is disposed,
                    // so the next call starts again from null.
                    last_exception = e;
                    if (audioclient != null)
                    {
                        audioclient.Dispose();
                        audioclient = null;
                    }
                    r = false;
                }

                if (r)
                {
                    // The device signals evt_buffer_ready each time it wants data, and
                    // GetAvailableSamples waits on it.
                    audioclient.SetEventHandle(evt_buffer_ready.SafeWaitHandle.DangerousGetHandle());
                    renderclient = audioclient.AudioRenderClient;

                    audioclient_buffer_size = audioclient.BufferSize;
                }
            }
            // Drops buffer bookkeeping from an earlier run so the first GetAvailableSamples waits
            // for a fresh event.
            isBufferAvailable = false;
            SamplesLeft = 0;
            return r;
        }

        /// <summary>
        /// Needs the client from a successful InitDevice; any exception is kept in last_exception
        /// and reported as false.
        /// </summary>
        public bool StartDevice()
        {
            started = false;
            must_stop = false;
            try
            {
                audioclient.Reset();
                audioclient.Start();
                started = true;
            }
            catch (Exception e)
            {
                last_exception = e;
                started = false;
            }
            return started;
        }

        public void StopDevice()
        {
            // must_stop is set before the event is signaled, so a GetAvailableSamples blocked in
            // WaitOne wakes, sees it and returns 0 instead of fetching a buffer.
            must_stop = true;
            if (audioclient != null)
                audioclient.Stop();
            evt_buffer_ready.Set();
            started = false;
        }

        public void ReleaseDevice()
        {
            try
            {
                if (renderclient != null)
                    renderclient.Dispose();
                if (audioclient != null)
                    audioclient.Dispose();
            }
            catch (Exception e)
            {
                last_exception = e;
            }
            finally
            {
                // Cleared in finally so a later InitDevice builds a new client even if disposal
                // threw.
                renderclient = null;
                audioclient = null;
                audioclient_buffer_size = -1;
                audioclient_frequency = -1;
            }
        }

        public unsafe int GetAvailableSamples()
        {
            // While an acquired buffer still has unwritten frames, their count is returned without
            // waiting.
            if (isBufferAvailable)
                return SamplesLeft;

            // Wait for next buffer event to be signaled.
            if ((!evt_buffer_ready.WaitOne(1100)) || (must_stop))
            {
                return 0;
            }

            bufferFrameCount = audioclient.BufferSize;

            // Calculate the actual number of frames available.
            if (Exclusive)
            {
                frames = bufferFrameCount;
            }
            else
            {
                // In share mode, we have to take into account what was already written and not yet played
                framesPadding = audioclient.CurrentPadding;
                // For example, a 480-frame buffer with 288 frames still queued leaves 192
                // writable.
                frames = bufferFrameCount - framesPadding;
            }

            if (frames == 0)
            {
                isBufferAvailable = false;
                return 0;
            }

            try
            {
                // A failed GetBuffer leaves no buffer held, and the current SamplesLeft is
                // returned.
                devicebuffer = this.renderclient.GetBuffer(frames);
            }
            catch (Exception)
            {
                isBufferAvailable = false;
                return SamplesLeft;
            }
            // All four pointers alias the start of the same buffer; Process advances only the one
            // matching DeviceBitDepth.
            pb32f = (float*)devicebuffer.ToPointer();
            pb32 = (int*)devicebuffer.ToPointer();
            pb16 = (short*)devicebuffer.ToPointer();
            pb8 = (byte*)devicebuffer.ToPointer();
            isBufferAvailable = true;
            // SamplesLeft counts frames, and each Process call consumes one.
            SamplesLeft += frames;
            return SamplesLeft;
        }

        /// <summary>
        /// Each call writes one frame: one sample per device channel, taken from input 0 upward and
        /// interleaved, scaled to full range for integer formats. Nothing is written while no
        /// buffer is held.
        /// </summary>
        public override unsafe void Process()
        {
            if (isBufferAvailable)
            {
                switch (DeviceBitDepth)
                {
                    case 16:
                        for (int i = 0; (i < DeviceChannelCount); i++)
                        {
                            *pb16 = (short)(Input[i].Value * 32767);
                            pb16 += 1;
                        }
                        break;
                    case 24:
                        for (int i = 0; (i < DeviceChannelCount); i++)
                        {
                            // Packs a little-endian 24-bit two's complement value. For -0.5, v =
                            // -4194303 and 0x1000000 - 4194303 = 0xC00001, written as the bytes 01
                            // 00 C0.
                            int v = (int)(Input[i].Value * 8388607);
                            int s = (int)(v < 0 ? -1 : 1);
                            v = Math.Abs(v);
                            if (s < 0)
                                v = 0x1000000 - v;

                            *pb8 = (byte)(v & 0x000000ff);
                            pb8 += 1;
                            v >>= 8;

                            *pb8 = (byte)(v & 0x000000ff);
                            pb8 += 1;
                            v >>= 8;

                            *pb8 = (byte)(v & 0x000000ff);
                            pb8 += 1;
                        }
                        break;
                    case 32:
                        if (isFloatFormat)
                        {
                            for (int i = 0; (i < DeviceChannelCount); i++)
                            {
                                *pb32f = (float)(Input[i].Value);
                                pb32f += 1;
                            }
                        }
                        else
                        {
                            for (int i = 0; (i < DeviceChannelCount); i++)
                            {
                                *pb32 = (int)(Input[i].Value * 2147483647);
                                pb32 += 1;
                            }
                            break;
                        }
                        break;
                }

                // Once every frame of the buffer is written, the buffer is handed to the device
                // with the full frame count, and later Process calls wait for GetAvailableSamples
                // to acquire a new one.
                SamplesLeft -= 1;

                if (SamplesLeft == 0)
                {
                    renderclient.ReleaseBuffer(frames, AudioClientBufferFlags.None);
                    isBufferAvailable = false;
                }
            }
        }

        /// <summary>
        /// Init clears first_init on every exit, so the reassigndevice setting is consulted only on
        /// the first run.
        /// </summary>
        bool first_init = true;
        bool started = false;
        #endregion

        #region device related
        [NonSerialized]
        private AudioClient audioclient;
        [NonSerialized]
        private AudioRenderClient renderclient;

        private IntPtr devicebuffer;
        [NonSerialized] private unsafe float* pb32f;
        [NonSerialized] private unsafe int* pb32;
        [NonSerialized] private unsafe short* pb16;
        [NonSerialized] private unsafe byte* pb8;

        private bool isBufferAvailable;
        private int SamplesLeft;
        private int bufferFrameCount;
        private int framesPadding;
        private int frames;

        [NonSerialized]
        private AutoResetEvent evt_buffer_ready;
        [NonSerialized]
        private int audioclient_buffer_size=-1;
        [NonSerialized]
        private int audioclient_frequency=-1;

        [NonSerialized]
        private Exception last_exception;
        [NonSerialized]
        bool must_stop = false;
        [NonSerialized]
        bool need_change_samplerate = false;
        [NonSerialized]
        bool need_change_device = false;
        #endregion
    }
}
