/*
 * Captures audio from a WASAPI shared-mode capture endpoint and presents each channel of each
 * captured frame as the value of an output pin. Init picks an active endpoint by friendly name
 * (the current name, a name from the "inputdevice" default parameter, or the first active
 * endpoint) and reads its mix format to set the container sample rate and to shape and name the
 * output pins. InitDevice opens an event-driven audio client on that endpoint, StartDevice and
 * StopDevice start and stop the stream, and ReleaseDevice frees the clients. While running,
 * GetAvailableSamples blocks on the buffer event and fetches one packet, and each Process call
 * reads one interleaved frame from it, releasing the packet once all of its frames are used.
 */
using System.ComponentModel;
using BELVOVEX.Dsp.Modules.Core;
using System;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using System.Threading;
using BELVOVEX.Dsp.Modules.Wave;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace BELVOVEX.Dsp.Modules
{

    [Serializable]
    [TypeConverter(typeof(PropertySorter))]
    public class WasapiInShared : Module, IRunTime, IEnable
    {
        [NonSerialized]
        private MMDevice mmdevice;
        [NonSerialized]
        private AudioClient audioclient;
        [NonSerialized]
        private AudioCaptureClient captureclient;
        /// <summary>
        /// Handed to the audio client by InitDevice; WASAPI signals it when captured data is ready,
        /// and StopDevice also sets it to release a blocked wait.
        /// </summary>
        [NonSerialized]
        private AutoResetEvent evt_buffer_ready;
        [NonSerialized]
        private Exception last_exception;
        /// <summary>
        /// Set by StopDevice before it signals the event, so GetAvailableSamples returns 0 when
        /// woken.
        /// </summary>
        [NonSerialized]
        private bool must_stop;
        [NonSerialized]
        private bool need_change_samplerate;
        [NonSerialized]
        private bool need_change_device;
        [NonSerialized]
        private int audioclient_buffer_size = -1;
        [NonSerialized]
        private int audioclient_frequency = -1;

        private string DeviceName = "";
        /// <summary>
        /// Requested buffer duration in milliseconds, passed to the audio client by InitDevice.
        /// </summary>
        private int latency = 100;
        private int maxChannels = 2;
        private bool started;


        /// <summary>
        /// These come from the endpoint's mix format, read by Init and again by InitDevice; Process
        /// uses the bit depth, channel count and isFloatFormat to decode each packet.
        /// </summary>
        private int DeviceSampleRate;
        private int DeviceChannelCount;
        private int DeviceBitDepth;
        private bool isFloatFormat;
        /// <summary>
        /// Stays true until one Init call reaches its end, and the inputchannels and reassigndevice
        /// defaults act only while it is true; returning early for no active capture device leaves
        /// it true.
        /// </summary>
        private bool first_init = true;

        [Category("Device")]
        [DefaultValue(true)]
        [PropertyOrder(999)]
        public bool Enabled { get; set; } = true;

        [Category("Device")]
        public bool Started
        {
            get { return started; }
        }

        [Category("Device")]
        [TypeConverter(typeof(CaptureMMDeviceTypeConverter))]
        public string Device
        {
            get { return DeviceName; }
            set
            {
                RuntimeContainer c = Container as RuntimeContainer;
                // While the runtime container is started, a device change is refused.
                if (c != null && (c.Started))
                {
                    return;
                }
                DeviceName = value;
                Init();
            }
        }

        [Category("Device")]
        public int Latency
        {
            get { return latency; }
            set
            {
                RuntimeContainer c = Container as RuntimeContainer;
                if (c != null && (c.Started)) return;
                // Clamped to 1..1000 ms; unlike MaxChannels it does not re-run Init, as it matters
                // only when InitDevice opens the client.
                latency = Math.Max(1, Math.Min(1000,value));
            }
        }

        public int MaxChannels
        {
            get { return maxChannels; }
            set
            {
                RuntimeContainer c = Container as RuntimeContainer;
                if (c != null && (c.Started)) return;
                // Clamped to 2..16, so 20 becomes 16, and then Init re-shapes the output pins.
                maxChannels = Math.Max(2, Math.Min(16,value));
                Init();
            }
        }

        [Category("Device")]
        [TypeConverter(typeof(StandardSamplerateTypeConverter))]
        public int SampleRate
        {
            // Reports the container's rate, which Init and AfterAdd set from the device mix
            // format.
            get { return (int)Container.SampleRate; }
        }

        public WasapiInShared() : base(0,2,"Wasapi")
        {
            Init();
        }

        public override void Init()
        {
            // create if not available
            if (evt_buffer_ready == null)
            {
                evt_buffer_ready = new AutoResetEvent(false);
            }

            String[] DefaultDeviceNames = new String[0];
            if (Module.DefaultParameters.ContainsKey("inputdevice"))
            {
                // The default is a comma-separated list of preferred endpoint friendly names,
                // compared after trimming.
                DefaultDeviceNames = Module.DefaultParameters["inputdevice"].Split(",".ToCharArray());
            }
            bool reassign_device = false;
            if (Module.DefaultParameters.ContainsKey("reassigndevice"))
            {
                String p = Module.DefaultParameters["reassigndevice"];
                // Any value other than "0", "n" or a case-insensitive "false" turns reassignment
                // on.
                reassign_device = !((p == "0") || (p == "n") || (p.ToLower() == "false"));
            }

            if (first_init)
            {
                if (Module.DefaultParameters.ContainsKey("inputchannels"))
                {
                    // A value that does not parse leaves maxChannels at 0, so final_channels below
                    // falls to the device channel count.
                    int.TryParse(Module.DefaultParameters["inputchannels"], out maxChannels);
                }
                else
                {
                    maxChannels = 2;
                }
            }

            MMDeviceEnumerator deviceEnumerator = new MMDeviceEnumerator();
            MMDevice selectedDevice = null;
            // Only active capture endpoints are candidates; with none, Init returns before
            // touching pins or sample rate.
            MMDeviceCollection devices = deviceEnumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);

            if (devices.Count == 0) return;

            // not assigned or unavailable, assign default:
            if ((String.IsNullOrEmpty(DeviceName)) || ((selectedDevice == null && (first_init)) && reassign_device))
            {
                // selectedDevice is still null here, so this branch runs when no name is set, or
                // on a first Init with reassignment on. The inner break only leaves the device
                // loop, so the last listed name that matches wins.
                foreach (String possible_devname in DefaultDeviceNames)
                {
                    String possible_devnameTrimmed = possible_devname.Trim();
                    foreach (MMDevice device in devices)
                        if (device.FriendlyName == possible_devnameTrimmed)
                        {
                            DeviceName = possible_devnameTrimmed;
                            selectedDevice = device;
                            break;
                        }
                }
            }
            // get selected device:
            else
            {
                // Looks up the current name; if it is no longer an active endpoint, the fallback
                // below replaces it.
                foreach (MMDevice device in devices)
                    if (device.FriendlyName == DeviceName)
                    {
                        selectedDevice = device;
                        break;
                    }
            }
            // Falls back to the first active capture device, whose name InitDevice then finds.
            if (selectedDevice == null)
            {
                selectedDevice = devices[0];
                DeviceName = selectedDevice.FriendlyName;
            }

            // Check Device sample rate & channels
            AudioClient testClient = selectedDevice.AudioClient;
            // A temporary client reads the shared-mode mix format. Its sample rate goes straight
            // to the container, and float data is recognised by comparing the subformat with the
            // IEEE float subtype.
            WaveFormatExtensible f = testClient.MixFormat;
            DeviceSampleRate = f.SampleRate;
            Container.SampleRate = DeviceSampleRate;
            DeviceChannelCount = f.Channels;
            DeviceBitDepth = f.BitsPerSample;
            isFloatFormat = f.SubFormat == WaveFormats.MEDIASUBTYPE_IEEE_FLOAT;
            testClient.Dispose();

            // Channel names come from the speaker mask of the mix format, in channel order.
            List<string> channelnames = WaveFormats.SplitChannelMap(f.dwChannelMask);

            // There are at least as many pins as device channels: maxChannels 4 with a stereo
            // device gives 4 outputs with 2 and 3 disabled, and maxChannels 2 with a 6-channel
            // device gives 6 analog outputs.
            int final_channels = Math.Max(maxChannels, DeviceChannelCount);
            if (Output.Length != final_channels)
            {
                RecreateOutputs(Math.Max(final_channels, DeviceChannelCount));
            }
            for (int i = 0; i < Math.Min(Output.Length, DeviceChannelCount); i++)
            {
                Output[i].PinType = Pin.Type.Analog;
                // Channels beyond the names found in the mask get an empty name.
                Output[i].Name = (i < channelnames.Count) ? channelnames[i] : "";
            }
            for (int i = DeviceChannelCount; i < Output.Length; i++)
            {
                Output[i].PinType = Pin.Type.None;
                Output[i].Name = "";
            }
            first_init = false;
        }


        /// <summary>
        /// Called after the module is added to a container
        /// </summary>
        public override void AfterAdd()
        {
            if (DeviceSampleRate != 0)
            {
                Container.SampleRate = DeviceSampleRate;
            }
        }



        /// <summary>
        /// Initialize the device
        /// </summary>
        public bool InitDevice()
        {
            bool result = false;
            // Any endpoint from a previous run is disposed before a fresh lookup.
            if (mmdevice != null)
            {
                mmdevice.Dispose();
                mmdevice = null;
            }

            MMDeviceEnumerator deviceEnumerator = new MMDeviceEnumerator();

            MMDeviceCollection devices = deviceEnumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);

            // There is no break, so if several active endpoints share the friendly name, the last
            // one is used.
            foreach (MMDevice secondtry in devices)
                if (DeviceName == secondtry.FriendlyName)
                    mmdevice = secondtry;

            if (mmdevice == null)
            {
                // Returns false without opening a client when the endpoint named by Device is no
                // longer active.
                return false;
            }

            audioclient = mmdevice.AudioClient;

            // WASAPI takes durations in 100-ns units, so latency 100 gives 1,000,000, a 100 ms
            // buffer.
            long reftimes_per_millisec = 10000 * latency;

            try
            {
                WaveFormatExtensible format = audioclient.MixFormat;
                DeviceSampleRate = format.SampleRate;
                DeviceBitDepth = format.BitsPerSample;
                DeviceChannelCount = format.Channels;
                isFloatFormat = format.SubFormat == WaveFormats.MEDIASUBTYPE_IEEE_FLOAT;
                // Shared mode with event callback: the mix format is passed as is, and the
                // periodicity argument is 0, as shared mode requires.
                audioclient.Initialize(AudioClientShareMode.Shared, AudioClientStreamFlags.EventCallback, reftimes_per_millisec, 0, format, Guid.Empty);
                result = true;
            }
            catch (Exception e)
            {
                last_exception = e;
                if (audioclient != null)
                    audioclient.Dispose();
                audioclient = null;
                result = false;
            }
            if (result)
            {
                // For event-driven capture the event handle has to be set after Initialize and
                // before Start; audioclient_buffer_size keeps the buffer size, in frames, that the
                // client granted.
                audioclient.SetEventHandle(evt_buffer_ready.SafeWaitHandle.DangerousGetHandle());
                captureclient = audioclient.AudioCaptureClient;
                audioclient_buffer_size = audioclient.BufferSize;
            }

            // Clears any partly read packet state so that a new run begins with a fresh GetBuffer.
            isBufferAvailable = false;
            SamplesLeft = 0;
            return result;
        }

        /// <summary>
        /// Start the device
        /// </summary>
        public bool StartDevice()
        {
            must_stop = false;
            started = false;
            try
            {
                // The event is cleared and the stream reset before Start, so the first wait is for
                // data captured after the start.
                evt_buffer_ready.Reset();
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

        /// <summary>
        /// Stops the device
        /// </summary>
        public void StopDevice()
        {
            // must_stop is raised before the event is set, because GetAvailableSamples waits
            // without a timeout and checks the flag right after waking.
            must_stop = true;
            if (audioclient != null)
                audioclient.Stop();
            evt_buffer_ready.Set();
            started = false;
        }

        /// <summary>
        /// Releases the device
        /// </summary>
        public void ReleaseDevice()
        {
            // The capture client is disposed before the audio client it came from, and the fields
            // are cleared in finally even if disposal throws; mmdevice is kept until the next
            // InitDevice disposes it.
            try
            {
                if (captureclient != null)
                    captureclient.Dispose();
                if (audioclient != null)
                    audioclient.Dispose();
            }
            catch (Exception e)
            {
                last_exception = e;
            }
            finally
            {
                captureclient = null;
                audioclient = null;
                audioclient_buffer_size = -1;
                audioclient_frequency = -1;
            }
        }

        /// <summary>
        /// Whether a captured packet is being read; SamplesLeft counts the frames not yet passed to
        /// Process.
        /// </summary>
        bool isBufferAvailable = false;
        int SamplesLeft = 0;

        int bufferFrameCount;
        int framesPadding;
        int frames;
        /// <summary>
        /// Start of the current packet from GetBuffer; the four typed pointers below all start
        /// there, and Process advances only the one that matches the format.
        /// </summary>
        nint devicebuffer;
        [NonSerialized] unsafe float* pb32f;
        [NonSerialized] unsafe int* pb32;
        [NonSerialized] unsafe short* pb16;
        [NonSerialized] unsafe byte* pb8 = null;
        AudioClientBufferFlags flags;
        Int64 devicePosition;
        Int64 qpcPosition;

        /// <summary>
        /// Gets the number of samples currently available
        /// </summary>
        /// <returns>Number of samples</returns>
        public unsafe int GetAvailableSamples()
        {
            if (isBufferAvailable)
            {
                return SamplesLeft;
            }
            else
            {
                // Blocks until WASAPI signals data or StopDevice sets the event.
                evt_buffer_ready.WaitOne();
                if (must_stop)
                {
                    return 0;
                }
                bufferFrameCount = audioclient.BufferSize;
                framesPadding = audioclient.CurrentPadding;
                frames = 0;
                // get buffer from device
                try
                {
                    // GetBuffer returns the next packet and its frame count; on failure or an
                    // empty packet no buffer is claimed, and the method returns SamplesLeft, which
                    // is 0 once the previous packet was used up.
                    devicebuffer = captureclient.GetBuffer(out frames, out flags, out devicePosition, out qpcPosition);
                }
                catch (Exception e)
                {
                    isBufferAvailable = false;
                    return SamplesLeft;
                }
                if (frames == 0)
                {
                    isBufferAvailable = false;
                    return SamplesLeft;
                }
                // create pointers
                pb32f = (float*)((IntPtr)devicebuffer).ToPointer();
                pb32 = (int*)((IntPtr)devicebuffer).ToPointer();
                pb16 = (short*)((IntPtr)devicebuffer).ToPointer();
                pb8 = (byte*)((IntPtr)devicebuffer).ToPointer();

                isBufferAvailable = true;
                // A packet of 480 frames returns 480, and Process must then run 480 times before
                // the packet is released.
                SamplesLeft += frames;

                return frames;
            }
        }

        /// <summary>
        /// Processes one sample 
        /// </summary>
        public unsafe override void Process()
        {
            // Each call reads one interleaved frame: one sample per device channel, in channel
            // order.
            if (isBufferAvailable && started)
            {
                switch (DeviceBitDepth)
                {
                    case 16:
                        {
                            for (int i = 0; i < DeviceChannelCount; i++)
                            {
                                // 16-bit samples are divided by 32767, so 16384 gives about 0.5.
                                Output[i].Value = (*pb16) / (32767.0);
                                pb16++;
                            }
                        }
                        break;
                    case 24:
                        {
                            for (int i = 0; i < DeviceChannelCount; i++)
                            {
                                // read 24-bit data
                                uint n1 = *pb8; pb8++;
                                uint n2 = *pb8; pb8++;
                                uint n3 = *pb8; pb8++;
                                // Bytes are little-endian, and values above 8388607 are negative
                                // in 24-bit two's complement: FF FF FF gives 16777215, then
                                // (16777215 - 16777216) / 8388607, about -1.19e-7.
                                uint v = (n1) + 256 * (n2) + 65536 * (n3);
                                // convert to signed format
                                if (v > 8388607)
                                    Output[i].Value = ((double)v - 16777216) / (8388607.0);
                                else
                                    Output[i].Value = ((double)v) / (8388607.0);
                            }
                        }
                        break;
                    case 32:
                        {
                            // 32-bit samples are integers scaled by 2147483647 unless the mix
                            // format is IEEE float, in which case they are used as they are.
                            if (!isFloatFormat)
                            {
                                for (int i = 0; i < DeviceChannelCount; i++)
                                {
                                    Output[i].Value = (*pb32) / (2147483647.0);
                                    pb32++;
                                }
                            }
                            else
                                for (int i = 0; i < DeviceChannelCount; i++)
                                {
                                    Output[i].Value = *pb32f;
                                    pb32f++;
                                }
                        }
                        break;
                }
                // Bit depths without a case read nothing, but the frame still counts.
                SamplesLeft--;
                if (SamplesLeft == 0)
                {
                    // Once the last frame is read, the whole packet is released with its frame
                    // count, and the next GetAvailableSamples waits for a new one.
                    captureclient.ReleaseBuffer(frames);
                    isBufferAvailable = false;
                }
            }
        }
    }

}
