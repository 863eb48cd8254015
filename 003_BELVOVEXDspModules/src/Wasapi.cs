/*
 * Two output modules send the values on their input pins to a WASAPI render endpoint, one in
 * exclusive mode and one in shared mode. Init picks an endpoint by name, reads its format and
 * rebuilds the input pins to match. InitDevice opens an event-driven audio client, StartDevice
 * starts it, and StopDevice and ReleaseDevice undo those steps. While running, GetAvailableSamples
 * waits for the buffer event and locks a device buffer, and each Process call writes one
 * interleaved frame into it. Setting changes are ignored while the owning runtime container is
 * started.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;


using NAudio.Wave;
using NAudio.Wave.Asio;

using BELVOVEX.Dsp.Modules.Core;
using BELVOVEX.Dsp.Modules.Wave;

namespace BELVOVEX.Dsp.Modules
{
	/// <summary>
	/// Device name, latency and channel limit are kept across serialization. Device handles, the
	/// buffer event and the probed formats are NonSerialized and are rebuilt by Init and
	/// InitDevice.
	/// </summary>
	[Serializable]
	[TypeConverter(typeof(PropertySorter))]
	public class WasapiOutExclusive : Module, IRunTime, IEnable
	{
		[Category("Device")]
		public bool Started { get { return started; } }

		[Category("Device")]
		[TypeConverter(typeof(RenderMMDeviceTypeConverter))]
		public string Device
		{
			get { return DeviceName; }
			set
			{
				// Init tries this name first. If no active render endpoint has it, a match from
				// the outputdevice parameter replaces it. With no match at all, the name stays but
				// the device format fields drop to zero.
				var c = Container as RuntimeContainer;
				if (c != null && c.Started)
				{
					// A device change while the container runs is ignored.
					return;
				}
				DeviceName = value;
				Init();
			}
		}
		[Category("Device")]
		public int Latency {
			get { return latency; }
			set {
				var c = Container as RuntimeContainer;
				if (c != null && c.Started)
					return;
				// Clamped to 1..1000 ms, so 0 becomes 1 and 5000 becomes 1000. The new value is
				// used the next time InitDevice builds a new audio client.
				latency = Math.Max(1, Math.Min(1000, value));
			}
		}
		[Category("Device")]
		public int MaxChannels {
			get { return maxChannels; }
			set {
				var c = Container as RuntimeContainer;
				if (c != null && c.Started)
					return;
				// Clamped to 2..16. Init then probes formats up to this channel count again and
				// resizes the input pins.
				maxChannels = Math.Max(2, Math.Min(16, value));
				Init();
			}
		}
		[Category("Device")]
		[TypeConverter(typeof(WasapiOutSamplerateTypeConverter))]
		public int SampleRate {
			get { return (int)Container.SampleRate; }
			set {
				var c = Container as RuntimeContainer;
				if (c != null && c.Started)
					return;
				// Only the container rate changes here. InitDevice later looks for an exclusive
				// format at this rate, and the converter limits the choices to rates Init found.
				Container.SampleRate = (double)value;
			}
		}

		string DeviceName = "";

		int DefaultSamplerate = 48000;
		int DefaultBitDepth = 16;
		int DefaultChannelCount = 2;

		/// <summary>
		/// These fields hold the format Process writes: it switches on DeviceBitDepth and writes
		/// DeviceChannelCount samples per frame.
		/// </summary>
		int DeviceSampleRate;
		int DeviceChannelCount;
		int DeviceBitDepth;

		int latency = 100;
		int maxChannels = 8;

		/// <summary>
		/// At 32 bits, this decides whether samples are written as floats or as signed integers.
		/// </summary>
		bool isFloatFormat;

		bool exclusive;

		[NonSerialized]
		MMDevice mmdevice;
		[NonSerialized]
		AudioClient audioclient;
		[NonSerialized]
		AudioRenderClient renderclient;
		[NonSerialized]
		AutoResetEvent evt_buffer_ready;

		[NonSerialized]
		Exception last_exception = null;
		[NonSerialized]
		bool must_stop = false;
		[NonSerialized]
		bool need_change_samplerate = false;
		[NonSerialized]
		bool need_change_device = false;

		/// <summary>
		/// Holds the exclusive formats that IsFormatSupported accepted during Init. The sample-rate
		/// converter reads this list.
		/// </summary>
		[NonSerialized]
		internal List<WaveFormat> SupportedFormats;

		/// <summary>
		/// Set only when StartDevice succeeds and cleared by StopDevice.
		/// </summary>
		bool started = false;

		[DefaultValue(true)]
		[Category("Device")]
		[PropertyOrder(999)]
		public bool Enabled { get; set; } = true;


		public WasapiOutExclusive() : base(8, 0, "WasapiEx")
		{
			Init();
		}

		/// <summary>
		/// Runs on construction and after Device or MaxChannels changes. It only queries the
		/// endpoint and disposes the client it used, so no stream is opened here.
		/// </summary>
		public override void Init()
		{
			if (evt_buffer_ready == null)
			{
				evt_buffer_ready = new AutoResetEvent(false);
			}

			SupportedFormats = new List<WaveFormat>();

			List<string> device_names = new List<string>();
			if (!string.IsNullOrEmpty(DeviceName))
				device_names.Add(DeviceName);

			// outputdevice may list several names split by commas or semicolons. They are tried
			// after DeviceName, in order, and the first active render endpoint with a matching
			// friendly name wins.
			if (DefaultParameters.ContainsKey("outputdevice"))
			{
				string[] values = DefaultParameters["outputdevice"].Split(",;".ToCharArray());
				foreach (string name in values)
				{
					device_names.Add(name.Trim());
				}
			}

			if (DefaultParameters.ContainsKey("outputchannels")) {
				// A value that fails to parse leaves DefaultChannelCount at 0, since TryParse
				// writes 0 on failure.
				int.TryParse(DefaultParameters["outputchannels"], out DefaultChannelCount);
			} else {
				DefaultChannelCount = 2;
			}

			MMDevice device_filtered = null;

			MMDeviceEnumerator dev_enum = new MMDeviceEnumerator();
			MMDeviceCollection render_devices = dev_enum.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
			foreach (string device_name in device_names)
			{
				foreach (MMDevice d in render_devices)
				{
					if (d.FriendlyName == device_name)
					{
						DeviceName = device_name;
						device_filtered = d;
						break;
					}
				}
				if (device_filtered != null)
					break;
			}

			// With no matching endpoint, the format fields are zeroed and the pins are left as
			// they were.
			if (device_filtered == null)
			{
				DeviceBitDepth = 0;
				DeviceChannelCount = 0;
				DeviceSampleRate = 0;
				return;
			}
			AudioClient dev_client = device_filtered.AudioClient;

			WaveFormatExtensible format_default = dev_client.MixFormat;
			int DefaultSampleRate = format_default.SampleRate;
			DeviceBitDepth = format_default.BitsPerSample;
			DeviceChannelCount = format_default.Channels;
			DeviceSampleRate = format_default.SampleRate;

			// The container rate follows the shared mix format here, before the exclusive probing
			// below.
			this.Container.SampleRate = DeviceSampleRate;

			// Any other subformat keeps the previous isFloatFormat value.
			if (format_default.SubFormat == WaveFormats.MEDIASUBTYPE_IEEE_FLOAT)
			{
				isFloatFormat = true;
			}
			else if (format_default.SubFormat == WaveFormats.MEDIASUBTYPE_PCM)
			{
				isFloatFormat = false;
			}

			// Probes exclusive formats at each rate on its own. Once a bit depth has any supported
			// channel count, higher depths are skipped for that rate.
			foreach (int sampleRate in new int[] { 44100, 48000, 96000, 192000 })
			{
				// This flag is reset for every rate. Example: at 48000, if 16-bit and 24-bit
				// stereo are accepted, the 8-bit pass finds nothing, the 16-bit pass adds the
				// stereo format, and the 24-bit pass never runs.
				bool bitDepthFound = false;
				for (int bitDepth = 8; bitDepth <= 32; bitDepth += 8)
				{
					for (int channelCount = 1; channelCount <= maxChannels; channelCount += 1)
					{
						WaveFormatExtensible test_fmt_sampl = new WaveFormatExtensible(sampleRate, bitDepth, channelCount);
						if (dev_client.IsFormatSupported(AudioClientShareMode.Exclusive, test_fmt_sampl))
						{
							SupportedFormats.Add(test_fmt_sampl);
							// These fields and format_default end up holding the last accepted
							// format across all rates, or the mix format if none was accepted.
							DeviceBitDepth = test_fmt_sampl.BitsPerSample;
							DeviceChannelCount = test_fmt_sampl.Channels;
							format_default = test_fmt_sampl;
							bitDepthFound = true;
						}
					}
					if (bitDepthFound) break;
				}
			}

			dev_client.Dispose();

			List<string> ch_names = new List<string>();
			if (format_default != null)
			{
				if (Container.SampleRate == 0)
					Container.SampleRate = format_default.SampleRate;
				ch_names = WaveFormats.SplitChannelMap(format_default.dwChannelMask);
			}

			// The pin count is the larger of MaxChannels and the device channels. With MaxChannels
			// 8 and a stereo device there are 8 inputs: 0 and 1 are analog and named from the
			// channel mask, and 2..7 are set to None.
			if (Input.Length != Math.Max(MaxChannels, DeviceChannelCount))
				RecreateInputs(Math.Max(MaxChannels, DeviceChannelCount));
			for (int i = 0; i < Math.Min(Input.Length, DeviceChannelCount); ++i)
			{
				DefaultInput[i].PinType = Pin.Type.Analog;
				DefaultInput[i].Name = i < ch_names.Count ? ch_names[i] : "";
			}
			for (int i = DeviceChannelCount; i < Input.Length; ++i)
			{
				DefaultInput[i].PinType = Pin.Type.None;
				DefaultInput[i].Name = "";
			}
		}

		[NonSerialized]
		int audioclient_buffer_size = -1;
		[NonSerialized]
		int audioclient_frequency = -1;

		/// <summary>
		/// Finds the endpoint by DeviceName again; if several share the name, the last one is kept.
		/// Only when no audio client exists yet does it open one in exclusive event mode. It
		/// returns true only when it initialized a client here, and a thrown exception is kept in
		/// last_exception.
		/// </summary>
		public bool InitDevice()
		{
			bool ret = false;
			if (mmdevice != null)
				mmdevice.Dispose();
			mmdevice = null;

			MMDeviceEnumerator dev_enum = new MMDeviceEnumerator();
			MMDeviceCollection render_devices = dev_enum.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
			foreach (MMDevice dev in render_devices)
			{
				if (DeviceName == dev.FriendlyName)
				{
					mmdevice = dev;
				}
			}

			if (mmdevice == null)
				return false;

			if (audioclient == null)
			{
				audioclient = mmdevice.AudioClient;

				// WASAPI durations are in 100-ns units, so a latency of 100 ms gives 10000 * 100 =
				// 1,000,000 units.
				long buffer_duration = 10000 * latency;

				WaveFormatExtensible format_default = audioclient.MixFormat;
				bool bitDepthFound = false;
				// Prefers the most channels, then the deepest sample. At the container rate it
				// tries maxChannels channels at 32, 24 and 16 bits before dropping one channel. If
				// nothing is accepted, the mix format is used.
				for (int channelCount = maxChannels; channelCount >= 1; channelCount -= 1) {
					for (int bitDepth = 32; bitDepth >= 16; bitDepth -= 8)  {
						WaveFormatExtensible test_fmt_sampl = new WaveFormatExtensible((int)Container.SampleRate, bitDepth, channelCount);
						if (audioclient.IsFormatSupported(AudioClientShareMode.Exclusive, test_fmt_sampl)) {
							DeviceBitDepth = test_fmt_sampl.BitsPerSample;
							DeviceChannelCount = test_fmt_sampl.Channels;
							format_default = test_fmt_sampl;
							bitDepthFound = true;
							break;
						}
					}
					if (bitDepthFound) break;
				}

				try
				{
					// The same value is passed as buffer duration and period. EventCallback makes
					// the engine signal the handle set below whenever the buffer needs data.
					audioclient.Initialize(AudioClientShareMode.Exclusive, AudioClientStreamFlags.EventCallback, buffer_duration, buffer_duration, format_default, Guid.Empty);
					ret = true;
				}
				catch (Exception ex)
				{
					last_exception = ex;
					if (audioclient != null)
						audioclient.Dispose();
					audioclient = null;
					ret = false;
				}

				if (ret)
				{
					// Links the client to evt_buffer_ready, which GetAvailableSamples waits on.
					audioclient.SetEventHandle(evt_buffer_ready.SafeWaitHandle.DangerousGetHandle());
					renderclient = audioclient.AudioRenderClient;
					audioclient_buffer_size = audioclient.BufferSize;
				}
			}

			// Clears any partly filled buffer state, so the next GetAvailableSamples starts a
			// fresh buffer.
			isBufferAvailable = false;
			SamplesLeft = 0;

			return ret;
		}
		/// <summary>
		/// Needs the audioclient from a successful InitDevice. Reset discards queued data before
		/// Start. Any exception, including one from a missing client, is stored and false is
		/// returned.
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
			catch (Exception ex)
			{
				last_exception = ex;
				started = false;
			}
			return started;
		}

		public void StopDevice()
		{
			// must_stop is set before the event is signalled. A thread blocked in
			// GetAvailableSamples then wakes and returns 0 instead of waiting up to 1100 ms.
			must_stop = true;
			if (audioclient != null)
				audioclient.Stop();
			evt_buffer_ready.Set();
			started = false;
		}
		/// <summary>
		/// Disposal errors are kept in last_exception. The finally block clears the references
		/// either way, so InitDevice opens a new client next time.
		/// </summary>
		public void ReleaseDevice()
		{
			try
			{
				if (renderclient != null)
					renderclient.Dispose();
				if (audioclient != null)
					audioclient.Dispose();
			}
			catch (Exception ex)
			{
				last_exception = ex;
			}
			finally
			{
				renderclient = null;
				audioclient = null;
				audioclient_buffer_size = -1;
				audioclient_frequency = -1;
			}
		}

		IntPtr devicebuffer;
		/// <summary>
		/// These are four typed views of the same locked buffer. Process advances only the one that
		/// matches the device format.
		/// </summary>
		[NonSerialized] unsafe float* pb32f;
		[NonSerialized] unsafe int* pb32;
		[NonSerialized] unsafe short* pb16;
		[NonSerialized] unsafe byte* pb8;

		/// <summary>
		/// isBufferAvailable marks a locked buffer, and SamplesLeft counts the frames in it not yet
		/// written.
		/// </summary>
		bool isBufferAvailable = false;
		int SamplesLeft = 0;

		/// <summary>
		/// Returns the frames still to write in the current buffer. Without a buffer, it waits up
		/// to 1100 ms for the engine event and then locks a whole buffer of BufferSize frames. A
		/// timeout, a stop, an empty buffer or a failed GetBuffer returns without taking a buffer.
		/// </summary>
		unsafe public int GetAvailableSamples()
		{
			if (isBufferAvailable)
				return SamplesLeft;

			if (!evt_buffer_ready.WaitOne(1100))
				return 0;

			if (must_stop)
				return 0;
			bufferFrameCount = audioclient.BufferSize;
			frames = bufferFrameCount;
			if (frames == 0)
			{
				isBufferAvailable = false;
				return 0;
			}
			try {
				devicebuffer = renderclient.GetBuffer(frames);
			} catch (Exception) {
				isBufferAvailable = false;
				return SamplesLeft;
			}

			pb32f = (float*)devicebuffer.ToPointer();
			pb32 = (int*)devicebuffer.ToPointer();
			pb16 = (short*)devicebuffer.ToPointer();
			pb8 = (byte*)devicebuffer.ToPointer();
			isBufferAvailable = true;
			SamplesLeft += frames;
			return SamplesLeft;
		}

		int bufferFrameCount;
		int framesPadding;
		
		int frames;

		/// <summary>
		/// Writes one frame: one sample per device channel, taken from the matching input pin and
		/// interleaved by advancing the typed pointer.
		/// </summary>
		unsafe public override void Process()
		{
			if (!isBufferAvailable)
				return;

			switch (DeviceBitDepth) {
				case 16:
					// Inputs are scaled from -1..1 and truncated, so 0.5 gives 16383.
					for (int i = 0; i < DeviceChannelCount; ++i)
					{
						*pb16 = (short)(Input[i].Value * short.MaxValue);
						pb16++;
					}
					break;
				case 24:
					for (int i = 0; i < DeviceChannelCount; ++i)
					{
						// Packs a 24-bit two's complement sample, low byte first. For -0.5: val is
						// -4194303, 0x1000000 - 0x3FFFFF = 0xC00001, written as bytes 01 00 C0.
						int val = (int)(Input[i].Value * 0x7fffff);
						int sign = (val < 0 ? -1 : +1);
						val = Math.Abs(val);
						if (sign < 0)
							val = 0x1000000 - val;
						*pb8 = (byte)(val & 0xff); // << 0
						pb8++;
						val >>= 8;
						*pb8 = (byte)(val & 0xff); // << 8
						pb8++;
						val >>= 8;
						*pb8 = (byte)(val & 0xff); // << 16
						pb8++;
					}
					break;
				case 32:
					// Float formats get the value unscaled; integer formats are scaled by
					// int.MaxValue.
					if (isFloatFormat)
						for (int i = 0; i < DeviceChannelCount; ++i)
						{
							*pb32f = (float)Input[i].Value;
							pb32f++;
						}
					else
						for (int i = 0; i < DeviceChannelCount; ++i)
						{
							*pb32 = (int)(Input[i].Value * int.MaxValue);
							pb32++;
						}
					break;
			}
			// After the last locked frame is written, ReleaseBuffer hands all frames to the device
			// and the next GetAvailableSamples waits for a new buffer.
			SamplesLeft--;
			if (SamplesLeft == 0) {
				renderclient.ReleaseBuffer(frames, AudioClientBufferFlags.None);
				isBufferAvailable = false;
			}
		}
	}
	/// <summary>
	/// Shared-mode counterpart. The format always comes from the endpoint mix format, so the sample
	/// rate is read-only and set by the device.
	/// </summary>
	[Serializable]
	[TypeConverter(typeof(PropertySorter))]
	public class WasapiOutShared : Module, IRunTime, IEnable
	{
		int DeviceSampleRate;
		int DeviceChannelCount;
		int DeviceBitDepth;

		bool isFloatFormat;

		[NonSerialized]
		MMDevice mmdevice;
		[NonSerialized]
		AudioClient audioclient;
		[NonSerialized]
		AudioRenderClient renderclient;
		[NonSerialized]
		AutoResetEvent evt_buffer_ready;

		[NonSerialized]
		Exception last_exception = null;
		[NonSerialized]
		bool must_stop = false;
		[NonSerialized]
		bool need_change_samplerate = false;
		[NonSerialized]
		bool need_change_device = false;

		[Category("Device")]
		public bool Started { get { return started; } }

		[Category("Device")]
		[TypeConverter(typeof(RenderMMDeviceTypeConverter))]
		public string Device
		{
			get { return DeviceName; }
			set
			{
				var c = Container as RuntimeContainer;
				if (c != null && c.Started)
				{
					// A device change while the container runs is ignored.
					return;
				}
				DeviceName = value;
				Init();
			}
		}
		[Category("Device")]
		public int Latency {
			get { return latency; }
			set {
				var c = Container as RuntimeContainer;
				if (c != null && c.Started)
					return;
				latency = Math.Max(1, Math.Min(1000, value));
			}
		}
		public int MaxChannels {
			get { return maxChannels; }
			set {
				var c = Container as RuntimeContainer;
				if (c != null && c.Started)
					return;
				maxChannels = Math.Max(2, Math.Min(16, value));
				Init();
			}
		}
		[Category("Device")]
		[TypeConverter(typeof(StandardSamplerateTypeConverter))]
		public int SampleRate {
			get { return (int)Container.SampleRate; }
		}

		string DeviceName = "";

		int latency = 100;
		int maxChannels = 8;

		bool started = false;
		/// <summary>
		/// Makes the outputchannels parameter and the reassign rule apply only to the first Init.
		/// </summary>
		bool first_init = true;

		[DefaultValue(true)]
		[Category("Device")]
		[PropertyOrder(999)]
		public bool Enabled { get; set; } = true;


		public WasapiOutShared() : base(8, 0, "Wasapi")
		{
			Init();
		}

		/// <summary>
		/// Picks the endpoint and reads its mix format into the container rate and the device
		/// fields. It then rebuilds the pins like the exclusive Init, and the client used to read
		/// the format is disposed at once.
		/// </summary>
		public override void Init()
		{
			if (evt_buffer_ready == null)
			{
				evt_buffer_ready = new AutoResetEvent(false);
			}
			string[] device_names = new string[0];
			if (DefaultParameters.ContainsKey("outputdevice")) {
				// Only commas split the list here. Names are trimmed when they are matched.
				device_names = DefaultParameters["outputdevice"].Split(",".ToCharArray());
			}

			bool reassign = false;

			if (DefaultParameters.ContainsKey("reassigndevice")) {
				string val = DefaultParameters["reassigndevice"];
				// A value of 0, lowercase n, or false in any case turns reassign off. Any other
				// value turns it on.
				reassign = !(val == "0" || val == "n" || val.ToLower() == "false");
			}

			if (first_init) {
				if (DefaultParameters.ContainsKey("outputchannels")) {
					// outputchannels sets maxChannels directly here, without the 2..16 clamp of
					// MaxChannels.
					int.TryParse(DefaultParameters["outputchannels"], out maxChannels);
				} else {
					maxChannels = 8;
				}
			}

			MMDevice device_filtered = null;
			MMDeviceEnumerator dev_enum = new MMDeviceEnumerator();
			MMDeviceCollection render_devices = dev_enum.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);

			// Without any active render endpoint, Init returns before the format and pins change,
			// and first_init stays true.
			if (render_devices.Count == 0)
				return;

			// device_filtered is still null here, so the list is searched when no name is set, or
			// on the first Init with reassign on. The inner break leaves the outer loop running,
			// so the last listed name that matches wins.
			if (string.IsNullOrEmpty(DeviceName) || ((device_filtered == null && first_init) && reassign)) {
				
				foreach (string _device_name in device_names)
				{
					string device_name = _device_name.Trim();
					foreach (MMDevice d in render_devices) {
						if (d.FriendlyName == device_name) {
							DeviceName = device_name;
							device_filtered = d;
							break;
						}
					}
				}
			} else {
				foreach (MMDevice d in render_devices) {
					if (d.FriendlyName == DeviceName) {
						device_filtered = d;
						break;
					}
				}
			}
			// If nothing matched, the first active render endpoint is used.
			if (device_filtered == null)
				device_filtered = render_devices[0];

			var dev_client = device_filtered.AudioClient;

			// Shared mode streams the mix format, so rate, channels and depth come straight from
			// it.
			WaveFormatExtensible fmt = dev_client.MixFormat;

			DeviceSampleRate = fmt.SampleRate;
			Container.SampleRate = DeviceSampleRate;
			DeviceChannelCount = fmt.Channels;
			DeviceBitDepth = fmt.BitsPerSample;

			isFloatFormat = (fmt.SubFormat == WaveFormats.MEDIASUBTYPE_IEEE_FLOAT);

			dev_client.Dispose();

			var ch_names = WaveFormats.SplitChannelMap(fmt.dwChannelMask);

			// Pins are laid out as in the exclusive module; maxChannels may come from
			// outputchannels on the first Init.
			int inputs_count = Math.Max(maxChannels, DeviceChannelCount);
			if (Input.Length != inputs_count)
				RecreateInputs(inputs_count);
			for (int i = 0; i < Math.Min(Input.Length, DeviceChannelCount); ++i)
			{
				DefaultInput[i].PinType = Pin.Type.Analog;
				DefaultInput[i].Name = i < ch_names.Count ? ch_names[i] : "";
			}
			for (int i = DeviceChannelCount; i < Input.Length; ++i)
			{
				DefaultInput[i].PinType = Pin.Type.None;
				DefaultInput[i].Name = "";
			}
			first_init = false;
		}

		/// <summary>
		/// Pushes the device rate known from Init to the container. A zero rate, left by an Init
		/// that found no endpoint, is not applied.
		/// </summary>
		public override void AfterAdd()
		{
			if (DeviceSampleRate != 0)
			{
				Container.SampleRate = DeviceSampleRate;
			}
		}
		
		[NonSerialized]
		int audioclient_buffer_size = -1;
		[NonSerialized]
		int audioclient_frequency = -1;

		/// <summary>
		/// This creates a new client from the named endpoint on every call and reads the mix format
		/// again. That updates the container rate and the depth, channel count and float flag that
		/// Process writes.
		/// </summary>
		public bool InitDevice()
		{
			bool ret = false;

			if (mmdevice != null)
				mmdevice.Dispose();
			mmdevice = null;

			MMDeviceEnumerator dev_enum = new MMDeviceEnumerator();
			MMDeviceCollection render_devices = dev_enum.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
			foreach (MMDevice dev in render_devices)
			{
				if (DeviceName == dev.FriendlyName)
				{
					mmdevice = dev;
				}
			}

			if (mmdevice == null)
				return false;

			audioclient = mmdevice.AudioClient;

			long buffer_duration = 10000 * latency;

			try
			{
				var format = audioclient.MixFormat;
				Container.SampleRate = format.SampleRate;
				DeviceBitDepth = format.BitsPerSample;
				DeviceChannelCount = format.Channels;
				isFloatFormat = (format.SubFormat == WaveFormats.MEDIASUBTYPE_IEEE_FLOAT);
				// A period of 0 lets the engine choose its default period. The buffer duration is
				// the latency in 100-ns units.
				audioclient.Initialize(AudioClientShareMode.Shared, AudioClientStreamFlags.EventCallback, buffer_duration, 0, format, Guid.Empty);


				var a = audioclient.BufferSize;
				var b = audioclient.DefaultDevicePeriod;
				var c = audioclient.MinimumDevicePeriod;

				ret = true;
			}
			catch (Exception ex)
			{
				last_exception = ex;
				if (audioclient != null)
					audioclient.Dispose();
				audioclient = null;
				ret = false;
			}


			if (ret)
			{
				audioclient.SetEventHandle(evt_buffer_ready.SafeWaitHandle.DangerousGetHandle());
				renderclient = audioclient.AudioRenderClient;
				audioclient_buffer_size = audioclient.BufferSize;
			}
			isBufferAvailable = false;
			SamplesLeft = 0;

			return ret;
		}

		public bool StartDevice()
		{
			started = false;
			must_stop = false;
			try
			{
				// Clears a signal left from an earlier run, such as the one StopDevice sets, so
				// the first wait actually waits for the engine.
				evt_buffer_ready.Reset();
				audioclient.Reset();
				audioclient.Start();
				started = true;
			}
			catch (Exception ex)
			{
				last_exception = ex;
				started = false;
			}
			return started;
		}

		public void StopDevice()
		{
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
			catch (Exception ex)
			{
				last_exception = ex;
			}
			finally
			{
				renderclient = null;
				audioclient = null;
				audioclient_buffer_size = -1;
				audioclient_frequency = -1;
			}
		}

		IntPtr devicebuffer;
		[NonSerialized] unsafe float* pb32f;
		[NonSerialized] unsafe int* pb32;
		[NonSerialized] unsafe short* pb16;
		[NonSerialized] unsafe byte* pb8;
		
		bool isBufferAvailable = false;
		int SamplesLeft = 0;

		int bufferFrameCount;
		int framesPadding;
		int frames;

		unsafe public int GetAvailableSamples()
		{
			if (isBufferAvailable)
				return SamplesLeft;

			if (!evt_buffer_ready.WaitOne(1100))
				return 0;

			if (must_stop)
				return 0;

			bufferFrameCount = audioclient.BufferSize;
			// Only the free part of the buffer is locked. For example, a BufferSize of 480 with
			// 160 frames still queued gives 320 frames.
			framesPadding = audioclient.CurrentPadding;
			frames = bufferFrameCount - framesPadding;
			if (frames == 0)
			{
				isBufferAvailable = false;
				return 0;
			}
			try
			{
				devicebuffer = renderclient.GetBuffer(frames);
			}
			catch (Exception)
			{
				isBufferAvailable = false;
				return SamplesLeft;
			}

			pb32f = (float*)devicebuffer.ToPointer();
			pb32 = (int*)devicebuffer.ToPointer();
			pb16 = (short*)devicebuffer.ToPointer();
			pb8 = (byte*)devicebuffer.ToPointer();
			isBufferAvailable = true;
			SamplesLeft += frames;
			return SamplesLeft;
		}

		unsafe public override void Process()
		{
			// Writing is also skipped when the device is not started, so no buffer is touched
			// after StopDevice.
			if (!isBufferAvailable || !started)
				return;

			switch (DeviceBitDepth)
			{
				case 16:
					for (int i = 0; i < DeviceChannelCount; ++i)
					{
						*pb16 = (short)(Input[i].Value * short.MaxValue);
						pb16++;
					}
					break;
				case 24:
					for (int i = 0; i < DeviceChannelCount; ++i)
					{
						int val = (int)(Input[i].Value * 0x7fffff);
						int sign = (val < 0 ? -1 : +1);
						val = Math.Abs(val);
						if (sign < 0)
							val = 0x1000000 - val;
						*pb8 = (byte)(val & 0xff); // << 0
						pb8++;
						val >>= 8;
						*pb8 = (byte)(val & 0xff); // << 8
						pb8++;
						val >>= 8;
						*pb8 = (byte)(val & 0xff); // << 16
						pb8++;
					}
					break;
				case 32:
					if (isFloatFormat)
						for (int i = 0; i < DeviceChannelCount; ++i)
						{
							*pb32f = (float)Input[i].Value;
							pb32f++;
						}
					else
						for (int i = 0; i < DeviceChannelCount; ++i)
						{
							*pb32 = (int)(Input[i].Value * int.MaxValue);
							pb32++;
						}
					break;
			}
			// The buffer is released only when every locked frame has been written.
			SamplesLeft--;
			if (SamplesLeft == 0) {
				renderclient.ReleaseBuffer(frames, AudioClientBufferFlags.None);
				isBufferAvailable = false;
			}
		}

	}
}
