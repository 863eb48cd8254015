/*
 * Sends the values on its input pins to an ASIO output device, one sample frame per Process call,
 * converting each value to the device's sample format. Init picks a driver (the current name, a
 * name from the "outputdevice" default parameter, or the first installed driver), probes it for
 * sample rate and output channel count, sizes the input pins and closes the probe again.
 * InitDevice must run before StartDevice, because that is where the device used at run time is
 * opened; StopDevice and ReleaseDevice undo these steps. While running, GetAvailableSamples claims
 * a whole device buffer and each Process call fills one slot of it via BufferIndex and
 * SamplesLeft, handing it back with OutputReady once it is full.
 */
using System.ComponentModel;
using BELVOVEX.Dsp.Modules.Core;
using System;
using NAudio.Wave.Asio;

namespace BELVOVEX.Dsp.Modules
{
    [Serializable]
    [TypeConverter(typeof(PropertySorter))]
    public class AsioOut : Module, IRunTime, IEnable
    {
        /// <summary>
        /// Used by Init only for a probe that is closed before Init returns; from InitDevice on it
        /// holds the open device until ReleaseDevice or Dispose.
        /// </summary>
        [NonSerialized]
        private AsioDevice device;
        /// <summary>
        /// Set by GetAsioDevice; when false, StartDevice and StopDevice leave the device alone and
        /// GetAvailableSamples claims a buffer without waiting for BufferReady.
        /// </summary>
        [NonSerialized]
        private bool master;
        [NonSerialized]
        private double devicesamplerate;
        [NonSerialized]
        private Exception last_exception;
        /// <summary>
        /// Raised by StopDevice before it signals BufferReady, so a thread woken from the wait in
        /// GetAvailableSamples returns 0 instead of claiming a buffer.
        /// </summary>
        [NonSerialized]
        private bool must_stop;
        [NonSerialized]
        private bool started;

        /// <summary>
        /// An empty name lets Init choose a driver.
        /// </summary>
        private string DriverName = "";
        private int maxChannels = 8;

        [Category("Device")]
        public bool Started
        {
            get { return started; }
        }

        [Category("Device")]
        [TypeConverter(typeof(AsioDeviceTypeConverter))]
        public string Device
        {
            get { return DriverName; }
            set
            {
                // While the runtime container is started, a device change is refused.
                RuntimeContainer c = Container as RuntimeContainer;
                if (c != null && (c.Started))
                {
                    return;
                }
                DriverName = value;
                Init();
            }
        }

        public int MaxChannels
        {
            get { return maxChannels; }
            set
            {
                RuntimeContainer c = Container as RuntimeContainer;
                if (c != null && (c.Started)) return;
                // Clamped to 2..256 before Init re-sizes the pins: 300 becomes 256, and 1 becomes
                // 2.
                maxChannels = Math.Max(2, Math.Min(256, value));
                Init();
            }
        }

        [Category("Device")]
        [DefaultValue(true)]
        [PropertyOrder(999)]
        public bool Enabled { get; set; } = true;


        [Category("Device")]
        public double SampleRate
        {
            get { return devicesamplerate; }
        }

        /// <summary>
        /// Stays true until one Init call gets through the probe, and the outputchannels and
        /// reassigndevice defaults act only while it is true; an early return for no drivers or a
        /// failed probe leaves it true.
        /// </summary>
        private bool first_init = true;
        private int devicebuffersize = 1024;
        /// <summary>
        /// Whether a claimed device buffer still has free slots; BufferIndex is the next slot and
        /// SamplesLeft the number still free.
        /// </summary>
        bool isBufferAvailable = false;
        int BufferIndex = 0;
        int SamplesLeft = 0;

        public AsioOut() : base(8,0,"ASIO")
        {
            Init();
        }
        public override void Init()
        {
            String[] DefaultDeviceNames = new String[0];
            // The default is a comma-separated list of preferred driver names, each trimmed before
            // comparison.
            if (Module.DefaultParameters.ContainsKey("outputdevice"))
            {
                DefaultDeviceNames = Module.DefaultParameters["outputdevice"].Split(",".ToCharArray());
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
                if (Module.DefaultParameters.ContainsKey("outputchannels"))
                {
                    // TryParse writes 0 when the text is not a number; final_channels below then
                    // falls back to the device's own output count.
                    int.TryParse(Module.DefaultParameters["outputchannels"], out maxChannels);
                }
                else
                {
                    maxChannels = 8;
                }
            }
            string[] possible_drivernames = AsioDevice.AvailableDrivers;

            if (possible_drivernames.Length == 0) return;

            // not assigned or unavailable, assign default:
            if ((String.IsNullOrEmpty(DriverName)) || (first_init && reassign_device))
            {
                // The inner break only leaves the driver loop, so when several listed names are
                // installed, the last of them in the list wins.
                foreach (String possible_devname in DefaultDeviceNames)
                {
                    String possible_devnameTrimmed = possible_devname.Trim();
                    foreach (string devname in possible_drivernames)
                        if (devname == possible_devnameTrimmed)
                        {
                            DriverName = possible_devnameTrimmed;
                            break;
                        }
                }
            }
            // Without a usable default, the first installed driver is taken.
            if (String.IsNullOrEmpty(DriverName) && (possible_drivernames.Length != 0))
            {
                DriverName = possible_drivernames[0];
            }

            try
            {
                // check and get available sample rate
                device = AsioDevice.GetAsioDevice(DriverName, out master);
                devicesamplerate = device.SampleRate;
                devicebuffersize = device.BufferSize;

            }
            catch (Exception e)
            {
                // A failed probe leaves the rate at 0, which AfterAdd treats as unknown and does
                // not pass to the container.
                devicesamplerate = 0;
                last_exception = e;
            }
            if (device == null)
                return;

            // There are at least as many pins as device outputs: maxChannels 8 with a 2-output
            // device gives 8 inputs, of which 2..7 are disabled below; maxChannels 2 with a
            // 16-output device gives 16.
            int final_channels = Math.Max(maxChannels, device.OutputChannelCount);
            if (Input.Length != final_channels)
            {
                RecreateInputs(final_channels);
            }
            for (int i = device.OutputChannelCount; i < Input.Length; i++)
            {
                DefaultInput[i].PinType = Pin.Type.None;
                DefaultInput[i].Name = "";
            }

            // The probe is closed; InitDevice reopens the device for the run.
            device.Dispose();
            device = null;
            first_init = false;
        }

        /// <summary>
        /// Called after the module is added to a container
        /// </summary>
        public override void AfterAdd()
        {
            if (devicesamplerate > 0.0)
            {
                Container.SampleRate = devicesamplerate;
            }
        }


        /// <summary>
        /// Initialize the device
        /// </summary>
        public bool InitDevice()
        {
            bool result = false;
            try
            {
                // Reopens the device and refreshes master, rate and buffer size; the buffer state
                // below is cleared even on failure, so the next GetAvailableSamples starts on a
                // fresh buffer.
                device = AsioDevice.GetAsioDevice(DriverName, out master);
                devicesamplerate = device.SampleRate;
                devicebuffersize = device.BufferSize;
                result = true;
            }
            catch (Exception e)
            {
                last_exception = e;
                result = false;
            }
            isBufferAvailable = false;
            BufferIndex = 0;
            SamplesLeft = 0;
            return result;
        }

        /// <summary>
        /// Start the device
        /// </summary>
        public bool StartDevice()
        {
            started = false;
            must_stop = false;
            try
            {
                if (master)
                {
                    // Clearing the event before Start makes GetAvailableSamples wait for a buffer
                    // signalled after the start rather than for a leftover signal.
                    device.BufferReady.Reset();
                    device.Start();
                }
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
            isBufferAvailable = false;
            must_stop = true;
            if (master)
            {
                // must_stop is already true when the event is set, so the released waiter returns
                // 0.
                device.Stop();
                device.BufferReady.Set();
            }
            started = false;
        }

        /// <summary>
        /// Releases the device
        /// </summary>
        public void ReleaseDevice()
        {
            try
            {
                device.Dispose();
            }
            catch (Exception e)
            {
                last_exception = e;
            }
            finally
            {
                // The field is cleared even when Dispose throws, so the module's own Dispose does
                // not close the device a second time.
                device = null;
            }
        }

        /// <summary>
        /// Gets the number of samples currently available
        /// </summary>
        /// <returns>Number of samples</returns>
        public int GetAvailableSamples()
        {
            if (isBufferAvailable)
            {
                return SamplesLeft;
            }
            else
            {
                if (master)
                {
                    // Waits at most 1100 ms for the device to signal a buffer; a timeout or a
                    // pending stop yields 0 with no buffer claimed.
                    if (!device.BufferReady.WaitOne(1100) || must_stop)
                        return 0;
                }
                isBufferAvailable = true;
                // A whole device buffer is claimed at once: with a BufferSize of 256 this returns
                // 256, and the next 256 Process calls fill slots 0..255.
                SamplesLeft = device.BufferSize;
                BufferIndex = 0;
                return SamplesLeft;
            }
        }

        /// <summary>
        /// Processes one sample 
        /// </summary>
        public unsafe override void Process()
        {
            // Nothing is written unless GetAvailableSamples has claimed a buffer and the device is
            // started.
            if (!isBufferAvailable || !started) return;

            AsioSampleType asio_output_format = device.SampleType;
            switch (asio_output_format)
            {
                case AsioSampleType.Float32LSB:
                    {
                        // Each output channel has its own buffer, and BufferIndex picks this
                        // frame's slot in each of them.
                        for (int c = 0; c < device.OutputChannelCount; c++)
                        {
                            float* data = (float*)device.CurrentOutputBuffers[c];
                            data += BufferIndex;
                            float value = (float)Input[c].Value;
                            *data = value;
                        }
                    }
                    break;

                case AsioSampleType.Int32LSB:
                    {
                        for (int c = 0; c < device.OutputChannelCount; c++)
                        {
                            int* data = (int*)device.CurrentOutputBuffers[c];
                            data += BufferIndex;
                            // Scaling by Int32.MaxValue maps 1.0 to full scale.
                            int value = (int)(Input[c].Value * Int32.MaxValue);
                            *data = value;
                        }
                    }
                    break;

                case AsioSampleType.Int24LSB:
                    {
                        for (int c = 0; c < device.OutputChannelCount; c++)
                        {
                            // The value is scaled to 24 bits, and negatives are stored as 24-bit
                            // two's complement: an integer value of -1 becomes 16777216 - 1 =
                            // 0xFFFFFF, while 0.5 gives 4194303 = 0x3FFFFF, written low byte first
                            // as FF FF 3F.
                            int value = (int)(Input[c].Value * 8388607);
                            int sign = (value < 0) ? -1 : 1;
                            value = Math.Abs(value);
                            if (sign < 0) value = 16777216 - value;
                            byte* data = (byte*)device.CurrentOutputBuffers[c];
                            // Each sample takes three bytes, so slot 10 starts at byte 30.
                            data += BufferIndex * 24/8;
                            *data = (byte)(value & 0x000000ff);
                            data++;
                            value = value >> 8;
                            *data = (byte)(value & 0x000000ff);
                            data++;
                            value = value >> 8;
                            *data = (byte)(value & 0x000000ff);
                            data++;
                        }
                    }
                    break;
                case AsioSampleType.Int16LSB:
                    {
                        for (int c = 0; c < device.OutputChannelCount; c++)
                        {
                            short* data = (short*)device.CurrentOutputBuffers[c];
                            data += BufferIndex;
                            short value = (short)(Input[c].Value * 32767);
                            *data = value;
                        }
                    }
                    break;
                case AsioSampleType.Float64LSB:
                    {
                        for (int c = 0; c < device.OutputChannelCount; c++)
                        {
                            double* data = (double*)device.CurrentOutputBuffers[c];
                            data += BufferIndex;
                            double value = (double)Input[c].Value;
                            *data = value;
                        }
                    }
                    break;
            }
            // Sample types without a case write nothing, but the slot is still consumed.
            BufferIndex++;
            SamplesLeft--;
            if (SamplesLeft == 0)
            {
                // After the last slot the buffer is handed to the device with OutputReady, and the
                // next GetAvailableSamples waits for another.
                isBufferAvailable = false;
                device.OutputReady();
            }
        }

        /// <summary>
        /// Dispose the module
        /// </summary>
        public override void Dispose()
        {

            // Closes a device that is still held because ReleaseDevice was not reached.
            if (device != null)
            {
                device.Dispose();
                device = null;
            }

            base.Dispose();
        }

    }
}
