/*
 * Captures audio from a WASAPI capture endpoint through NAudio and puts one frame, one channel per
 * output pin, out on each Process call. Init picks the device, reads its mix format, sets the
 * container's sample rate, probes formats in exclusive mode, and resizes and names the outputs; it
 * opens no stream. InitDevice opens an event-driven AudioClient in that format, StartDevice starts
 * it, and StopDevice and ReleaseDevice shut it down. While it runs, GetAvailableSamples waits for
 * a packet and Process uses it up one frame at a time.
 */
using System;
using BELVOVEX.Dsp.Modules.Core;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Media;
using System.Windows.Forms;
using System.Drawing.Design;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using BELVOVEX.Dsp.Modules.Wave;


namespace BELVOVEX.Dsp.Modules
{
    [Serializable]
    [TypeConverter( typeof( PropertySorter ) )]
    public class WasapiIn : Module, IRunTime, IEnable
    {
        [Category( "Device" )]
        [DefaultValue( true )]
        [PropertyOrder( 999 )]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// These fields hold the format found by Init. InitDevice opens the stream with
        /// DeviceBitDepth and DeviceChannelCount, and Process decodes samples by them.
        /// </summary>
        private int DeviceSampleRate;

        private int DeviceChannelCount;

        private int DeviceBitDepth;

        private String DeviceName = "";

        private bool isFloatFormat;

        /// <summary>
        /// This stays true until the first Init returns, whether it finishes or stops early; the
        /// device-search branch in Init reads it.
        /// </summary>
        private bool first_init = true;

        private bool exclusive;

        private int latency = 100;

        private int maxChannels = 2;

        [NonSerialized]
        private MMDevice mmdevice;

        [NonSerialized]
        private AudioClient audioclient;

        [NonSerialized]
        private AudioCaptureClient captureclient;

        [NonSerialized]
        private AutoResetEvent evt_buffer_ready;

        [NonSerialized]
        private Exception last_exception;

        [NonSerialized]
        private bool must_stop = false;

        [NonSerialized]
        private bool need_change_samplerate = false;

        [NonSerialized]
        private bool need_change_device = false;

        [Category( "Device" )]
        public bool Started
        {
            get
            {
                return started;
            }
        }

        bool started;

        [Category( "Device" )]
        [TypeConverter( typeof( CaptureMMDeviceTypeConverter ) )]
        public string Device
        {
            get
            {
                return DeviceName;
            }
            // Setting the device while the container runs is ignored; otherwise the name is stored
            // and Init re-resolves the format.
            set
            {
                RuntimeContainer c = Container as RuntimeContainer;
                if ( c != null && c.Started )
                {
                    return;
                }
                DeviceName = value;

                Init();
            }
        }

        [Category( "Device" )]
        public bool Exclusive
        {
            get
            {
                return exclusive;
            }
            set
            {
                // As with Device, the change is ignored while the container runs. Init then probes
                // formats again for the new mode.
                RuntimeContainer c = Container as RuntimeContainer;
                if ( c != null && c.Started )
                {
                    return;
                }
                exclusive = value;
                Init();
            }
        }

        [Category( "Device" )]
        public int Latency
        {
            get
            {
                return latency;
            }
            set
            {
                RuntimeContainer c = Container as RuntimeContainer;
                if ( c != null && c.Started )
                {
                    return;
                }
                // Latency is in milliseconds, clamped to between 1 and 1000. It doesn't call Init,
                // because Init never reads it.
                latency = Math.Max( 1, Math.Min( 1000, value ) );
            }
        }

        [Category( "Device" )]
        public int MaxChannels
        {
            get
            {
                return maxChannels;
            }
            set
            {
                RuntimeContainer c = Container as RuntimeContainer;
                if ( c != null && c.Started )
                {
                    return;
                }
                // The channel count is clamped to between 2 and 16 before Init runs again.
                maxChannels = Math.Max( 2, Math.Min( 16, value ) );
                Init();
            }
        }

        [NonSerialized]
        int audioclient_buffer_size = -1;
        [NonSerialized]
        int audioclient_frequency = -1;

        [Category( "Device" )]
        [TypeConverter( typeof( StandardSamplerateTypeConverter ) )]
        public int SampleRate
        {
            get
            {
                return (int)Container.SampleRate;
            }
            set
            {
                RuntimeContainer c = Container as RuntimeContainer;
                if ( c != null && c.Started )
                {
                    return;
                }
                // This writes the container's rate directly. Init later replaces it with the rate
                // of the device's mix format.
                Container.SampleRate = value;
            }
        }

        public WasapiIn() : base( 0, 2, "Wasapi" ) { Init(); }

        public override void Init()
        {

            // The event is created once and kept across later Init calls, because InitDevice
            // registers its handle with the audio client.
            if ( evt_buffer_ready == null )
            {
                evt_buffer_ready = new AutoResetEvent( false );
            }

            string[] devices = new string[0];
            if ( DefaultParameters.ContainsKey( "inputdevice" ) )
            {
                // "inputdevice" is a comma-separated list of friendly names; for an empty
                // DeviceName the loop below keeps the last one that matches an active device.
                devices = DefaultParameters[ "inputdevice" ].Split( ",".ToCharArray() );
            }
            bool exclusive = false;
            if ( DefaultParameters.ContainsKey( "exclusive" ) )
            {
                var s = DefaultParameters[ "exclusive" ];
                // Only "0", "n" or "false" in any casing turns the flag off. Any other value, such
                // as "yes" or "1", turns it on.
                exclusive = !( s == "0" || s == "n" || s.ToLower() == "false" );
            }

            bool reassigndevice = false;
            if ( DefaultParameters.ContainsKey( "reassigndevice" ) )
            {
                var s = DefaultParameters[ "reassigndevice" ];
                reassigndevice = !( s == "0" || s == "n" || s.ToLower() == "false" );
            }

            int samplerate = 0;
            if ( samplerate == 0 && DefaultParameters.ContainsKey( "samplerate" ) )
            {
                int.TryParse( DefaultParameters[ "samplerate" ], out samplerate );
            }
            if ( DeviceBitDepth == 0 && DefaultParameters.ContainsKey( "bitdepth" ) )
            {
                int.TryParse( DefaultParameters[ "bitdepth" ], out DeviceBitDepth );
            }
            // Defaults to 16 bits and 2 channels when neither the parameters nor an earlier Init
            // have set them.
            if ( DeviceBitDepth == 0 )
            {
                DeviceBitDepth = 16;
            }
            if ( DeviceChannelCount == 0 && DefaultParameters.ContainsKey( "inputchannels" ) )
            {
                int.TryParse( DefaultParameters[ "inputchannels" ], out DeviceChannelCount );
            }
            if ( DeviceChannelCount == 0 )
            {
                DeviceChannelCount = 2;
            }
            // maxChannels is reset to the channel count known before the mix format is read. The
            // exclusive-mode probe below counts down from this value.
            maxChannels = DeviceChannelCount;


            MMDevice mmd = null;
            MMDeviceEnumerator enumerator = new MMDeviceEnumerator();
            var devs = enumerator.EnumerateAudioEndPoints( DataFlow.Capture, DeviceState.Active );
            // && binds tighter than ||: with an empty DeviceName, or on the first Init with
            // reassigndevice, the "inputdevice" names are searched; otherwise the set DeviceName
            // is looked up, so its format is read.
            if ( string.IsNullOrEmpty( DeviceName ) || ( mmd == null && first_init ) && reassigndevice )
            {
                // Only this branch copies the "exclusive" default parameter into the field. When a
                // set DeviceName is looked up, the Exclusive property keeps its value.
                this.exclusive = exclusive;
                foreach ( string dev in devices )
                {
                    string realname = dev.Trim();
                    foreach ( MMDevice d in devs )
                    {
                        if ( d.FriendlyName == realname )
                        {
                            DeviceName = realname;
                            mmd = d;
                            break;
                        }
                    }
                }
            }
            else
            {
                foreach ( MMDevice d in devs )
                {
                    if ( d.FriendlyName == DeviceName )
                    {
                        mmd = d;
                        break;
                    }
                }
            }
            // If no active device has that name, the method stops here and leaves the outputs and
            // format as they were.
            if ( mmd == null )
            {
                first_init = false;
                return;
            }

            var ac = mmd.AudioClient;
            var wfe = ac.MixFormat;

            samplerate = wfe.SampleRate;
            DeviceBitDepth = wfe.BitsPerSample;
            DeviceChannelCount = wfe.Channels;

            // A subformat that is neither float nor PCM leaves isFloatFormat at its previous
            // value.
            if ( wfe.SubFormat == WaveFormats.MEDIASUBTYPE_IEEE_FLOAT )
            {
                isFloatFormat = true;
            }
            else if ( wfe.SubFormat == WaveFormats.MEDIASUBTYPE_PCM )
            {
                isFloatFormat = false;
            }

            DeviceSampleRate = wfe.SampleRate;
            Container.SampleRate = DeviceSampleRate;

            if ( Exclusive )
            {
                bool found_fmt = false;
                // Tries 32, 24 and then 16 bits, each with channel counts from maxChannels down to
                // 1, and keeps the first combination the device accepts. For example, with
                // maxChannels 2 and only 24-bit stereo supported, 32 bits fails for 2 and 1
                // channels, and then 24 bits with 2 channels succeeds. If no combination is
                // accepted, the mix format stays.
                for ( int i = 32; i >= 16; i -= 8 )
                {
                    for ( int j = maxChannels; j >= 1; j-- )
                    {
                        WaveFormatExtensible fmt = new WaveFormatExtensible( (int)Container.SampleRate, i, j );
                        if ( ac.IsFormatSupported(
                            Exclusive ? AudioClientShareMode.Exclusive : AudioClientShareMode.Shared,
                            fmt ) )
                        {
                            DeviceBitDepth = fmt.BitsPerSample;
                            DeviceChannelCount = fmt.Channels;
                            wfe = fmt;
                            found_fmt = true;
                            break;
                        }
                    }
                    if ( found_fmt )
                    {
                        break;
                    }
                }
            }

            // This client is used only to query formats. InitDevice gets its own client from the
            // device when it opens the stream.
            ac.Dispose();


            List<string> cm = new List<string>();
            if ( wfe != null )
            {
                // is weird NAudio, but device samplerate may be equal to zero!
                if ( Container.SampleRate == 0 )
                {
                    Container.SampleRate = wfe.SampleRate;
                }
                cm = WaveFormats.SplitChannelMap( wfe.dwChannelMask );
            }

            // The pin count is the larger of maxChannels and DeviceChannelCount. RecreateOutputs
            // runs only when that count changes.
            if ( Output.Length != Math.Max( maxChannels, DeviceChannelCount ) )
            {
                RecreateOutputs( Math.Max( maxChannels, DeviceChannelCount ) );
            }

            for ( int i = 0; i < Math.Min( Output.Length, DeviceChannelCount ); i++ )
            {
                Output[ i ].PinType = Pin.Type.Analog;
                // Pin names come from the channel mask. Pins beyond the names it yields get an
                // empty name.
                Output[ i ].Name = ( i < cm.Count ) ? cm[ i ] : "";
            }
            for ( int i = DeviceChannelCount; i < Output.Length; i++ )
            {
                // Pins beyond the device's channels are kept but marked Type.None, so they carry
                // no signal.
                Output[ i ].PinType = Pin.Type.None;
                Output[ i ].Name = "";
            }

            first_init = false;
        }

        public override void AfterAdd()
        {
            // A rate of 0 means Init never found a device, so the container's rate is left as it
            // is.
            if ( DeviceSampleRate != 0 )
            {
                Container.SampleRate = DeviceSampleRate;
            }
        }

        public bool InitDevice()
        {
            bool error = false;

            if ( mmdevice != null )
            {
                // A device from an earlier call is disposed before the name is looked up again.
                mmdevice.Dispose();
                mmdevice = null;
            }
            MMDeviceEnumerator enumerator = new MMDeviceEnumerator();
            var devs = enumerator.EnumerateAudioEndPoints( DataFlow.Capture, DeviceState.Active );
            // There is no break, so if several active devices share the name, the last one is
            // used.
            foreach ( MMDevice d in devs )
            {
                if ( DeviceName == d.FriendlyName )
                {
                    mmdevice = d;
                }
            }
            if ( mmdevice == null )
            {
                return false;
            }
            // An existing client is kept, so ReleaseDevice must run before InitDevice can open a
            // stream in a new format.
            if ( audioclient == null )
            {
                audioclient = mmdevice.AudioClient;
                var wfe = new WaveFormatExtensible( (int)Container.SampleRate, DeviceBitDepth, DeviceChannelCount );
                // Converts milliseconds to 100-nanosecond units; the default 100 ms gives 1000000.
                long lat = 10000 * (long)latency;
                try
                {
                    AudioClientStreamFlags flags = AudioClientStreamFlags.EventCallback;
                    if ( Exclusive )
                    {
                        // Exclusive mode passes the latency as both buffer duration and period.
                        // Shared mode passes a period of 0, which WASAPI requires in that mode.
                        audioclient.Initialize( AudioClientShareMode.Exclusive, flags, lat, lat, wfe, Guid.Empty );
                    }
                    else
                    {
                        audioclient.Initialize( AudioClientShareMode.Shared, flags, lat, 0, wfe, Guid.Empty );
                    }
                    // error becomes true on success, and InitDevice returns that value.
                    error = true;
                }
                catch ( Exception ex )
                {
                    last_exception = ex;
                    // paranoia
                    if ( audioclient != null )
                    {
                        audioclient.Dispose();
                    }
                    audioclient = null;
                    error = false;
                }
                if ( error )
                {
                    // With EventCallback, WASAPI signals evt_buffer_ready whenever a packet is
                    // ready, and GetAvailableSamples waits on that event.
                    audioclient.SetEventHandle( evt_buffer_ready.SafeWaitHandle.DangerousGetHandle() );
                    captureclient = audioclient.AudioCaptureClient;
                    audioclient_buffer_size = audioclient.BufferSize;
                }
            }
            // Clears any half-used packet state, so the next GetAvailableSamples call waits for
            // fresh data.
            isBufferAvailable = false;
            SamplesLeft = 0;
            return error;
        }

        public bool StartDevice()
        {
            must_stop = false;
            started = false;
            try
            {
                // If InitDevice failed, audioclient is null. The exception that follows goes into
                // last_exception and the method returns false.
                audioclient.Reset();
                audioclient.Start();
                started = true;
            }
            catch ( Exception ex )
            {
                last_exception = ex;
                started = false;
            }
            return started;
        }
        public void StopDevice()
        {
            // must_stop is set before the event is signalled. A thread waiting in
            // GetAvailableSamples then wakes and returns 0 instead of asking for a buffer.
            must_stop = true;
            if ( audioclient != null )
            {
                audioclient.Stop();
            }
            evt_buffer_ready.Set();
            started = false;
        }

        public void ReleaseDevice()
        {
            try
            {
                if ( captureclient != null )
                {
                    captureclient.Dispose();
                }
                if ( audioclient != null )
                {
                    audioclient.Dispose();
                }
            }
            catch ( Exception ex )
            {
                last_exception = ex;
            }
            finally
            {
                // These fields are cleared in finally, so they are reset even if a Dispose throws,
                // and a later InitDevice can create a new client.
                captureclient = null;
                audioclient = null;
                audioclient_buffer_size = -1;
                audioclient_frequency = -1;
            }
        }

        private IntPtr devicebuffer;

        /// <summary>
        /// All four pointers point to the start of the same packet. Process moves forward only the
        /// one that matches DeviceBitDepth.
        /// </summary>
        [NonSerialized] unsafe private float* pb32f;
        [NonSerialized] unsafe private int* pb32;
        [NonSerialized] unsafe private short* pb16;
        [NonSerialized] unsafe private byte* pb8;

        private bool isBufferAvailable = false;

        private int SamplesLeft = 0;
        private int bufferFrameCount;
        private int framesPadding;
        private int frames;
        private AudioClientBufferFlags flags;
        private long devicePosition;
        private long qpcPosition;

        public int GetAvailableSamples()
        {
            // While a packet is only partly used, the method doesn't wait and returns the number
            // of frames left.
            if ( isBufferAvailable )
            {
                return SamplesLeft;
            }
            // Blocks until WASAPI signals a packet or StopDevice sets the event.
            evt_buffer_ready.WaitOne();

            if ( must_stop )
            {
                return 0;
            }

            bufferFrameCount = audioclient.BufferSize;
            framesPadding = audioclient.CurrentPadding;

            frames = 0;
            try
            {
                devicebuffer = captureclient.GetBuffer( out frames, out flags, out devicePosition, out qpcPosition );
            }
            catch ( Exception ex )
            {
                isBufferAvailable = false;
                // SamplesLeft is 0 whenever no packet is held, so this reports no frames.
                return SamplesLeft;
            }

            if ( frames == 0 )
            {
                isBufferAvailable = false;
                return SamplesLeft;
            }

            // Set all buffers here
            unsafe
            {
                pb32f = (float*)devicebuffer.ToPointer();
                pb32 = (int*)devicebuffer.ToPointer();
                pb16 = (short*)devicebuffer.ToPointer();
                pb8 = (byte*)devicebuffer.ToPointer();
            }
            isBufferAvailable = true;
            // SamplesLeft was 0 here, so it now equals the packet's frame count.
            SamplesLeft += frames;

            return frames;
        }

        /// <summary>
        /// Reads one frame, which is one interleaved sample per channel, and moves the pointer
        /// forward. When no packet is held, the outputs keep their previous values.
        /// </summary>
        unsafe public override void Process()
        {
            if ( isBufferAvailable )
            {
                switch ( DeviceBitDepth )
                {
                    case 16: // 16 bit little ending
                        for ( int i = 0; i < DeviceChannelCount; i++ )
                        {
                            // Scaling by 1/32767 maps 32767 to 1.0 and -32768 to slightly below
                            // -1.
                            Output[ i ].Value = ( *pb16 ) * ( 1.0 / 32767 );
                            pb16++;
                        }
                        break;

                    case 24: // 24 bit little ending
                        for ( int i = 0; i < DeviceChannelCount; i++ )
                        {
                            uint v1 = *pb8; pb8++;
                            uint v2 = *pb8; pb8++;
                            uint v3 = *pb8; pb8++;
                            // Three little-endian bytes form an unsigned 24-bit value. Values
                            // above 0x7FFFFF are negative, so 2^24 is subtracted; for example, the
                            // bytes FF FF FF give -1.
                            uint v4 = v1 + 256u * v2 + 65536u * v3;
                            if ( v4 > 0x007fffffu )
                            {
                                Output[ i ].Value = ( (int)( v4 - 0x01000000u ) ) * ( 1.0 / 8388607 );
                            }
                            else
                            {
                                Output[ i ].Value = v4 * ( 1.0 / 8388607 );
                            }
                        }
                        break;

                    case 32:
                        if ( isFloatFormat )
                        {
                            for ( int i = 0; i < DeviceChannelCount; i++ )
                            {
                                Output[ i ].Value = ( *pb32f );
                                pb32f++;
                            }
                        }
                        else
                        {
                            for ( int i = 0; i < DeviceChannelCount; i++ )
                            {
                                // Scaling by 1/2147483647 maps the full signed 32-bit range to
                                // about -1 to 1.
                                Output[ i ].Value = ( *pb32 ) * ( 1.0 / 2147483647 );
                                pb32++;
                            }
                        }

                        break;

                }
                // The count drops once per frame at any bit depth, so a depth with no case still
                // uses up the packet without changing the outputs.
                SamplesLeft--;
                if ( SamplesLeft == 0 )
                {
                    // The packet is released with its full frame count only after the last frame,
                    // because until then the pointers read straight from the device buffer.
                    captureclient.ReleaseBuffer( frames );
                    isBufferAvailable = false;
                }
            }
        }
    }
}
