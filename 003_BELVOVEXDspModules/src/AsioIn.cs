/*
 * Exposes the input channels of an ASIO driver as output pins of a module. Init chooses a driver
 * from configured names, the stored name or the first installed one. It opens the shared device
 * only long enough to read its sample rate, buffer size and channel count, sizes the pins and
 * releases it. At run time, InitDevice opens the device and clears the block cursor, and
 * StartDevice starts the driver if this instance is master. GetAvailableSamples then waits for a
 * new block, and each Process call converts one sample per channel to a double. StopDevice and
 * ReleaseDevice undo the start and the open.
 */
namespace BELVOVEX.Dsp.Modules
{
	using System;
	using System.ComponentModel;
	using BELVOVEX.Dsp.Modules.Core;
	using NAudio.Wave;
	using NAudio.Wave.Asio;

	[Serializable]
	[TypeConverter(typeof(PropertySorter))]
	unsafe public class AsioIn : Module, IRunTime, IEnable
	{
		#region no save

		/// <summary>
		/// Runtime state that is not serialized; device is held between InitDevice and
		/// ReleaseDevice, and briefly inside Init.
		/// </summary>
		[NonSerialized]
		private AsioDevice device;

		/// <summary>
		/// True when this instance's GetAsioDevice call created the shared device; only then does
		/// it start, stop and wait on the driver.
		/// </summary>
		[NonSerialized]
		private bool master = false;

		[NonSerialized]
		private double devicesamplerate = 0;

		[NonSerialized]
		private Exception last_exception = null;

		/// <summary>
		/// Set by StopDevice so that a GetAvailableSamples woken by the final BufferReady.Set
		/// returns 0 instead of taking a new block.
		/// </summary>
		[NonSerialized]
		private bool must_stop = false;

		[NonSerialized]
		private bool started;
		#endregion

		#region parameters

		#region design parameters

		private string DriverName = "";
		private int maxChannels = 8;

		/// <summary>
		/// Only the first Init reads inputchannels and may apply reassigndevice.
		/// </summary>
		private bool first_init = true;

		[Category("Device")]
		[DefaultValue(true)]
		[PropertyOrder(999)]
		public bool Enabled { get; set; } = true;
		#endregion

		#region runtime parameters

		private int devicebuffersize = 1024;
		#endregion

		[Category("Device")]
		public bool Started
		{
			get
			{
				return started;
			}
		}

		[Category("Device")]
		[TypeConverter(typeof(AsioDeviceTypeConverter))]
		public string Device
		{
			get
			{
				return DriverName;
			}
			set
			{
				RuntimeContainer c = Container as RuntimeContainer;
				// A driver change while the container runs is ignored.
				if (c != null && c.Started)
				{
					return;
				}
				DriverName = value;
				// Init keeps this name unless it is empty, in which case a configured or the first
				// installed driver is chosen.
				Init();
			}
		}

		/// <summary>
		/// The setter is ignored while the container runs; otherwise the value is clamped to 2..256
		/// before Init resizes the pins, so 1 becomes 2 and 300 becomes 256.
		/// </summary>
		public int MaxChannels
		{
			get
			{
				return maxChannels;
			}

			set
			{
				RuntimeContainer c = Container as RuntimeContainer;
				if (c != null && c.Started)
				{
					return;
				}
				maxChannels = Math.Max(2, Math.Min(256, value));
				Init();
			}
		}

		[Category("Device")]
		public double SampleRate
		{
			get
			{
				return devicesamplerate;
			}
		}

		#endregion

		public AsioIn()
			: base(0, 8, "ASIO")
		{
			Init();
		}

		public override void Init()
		{
			// outputdevice is a comma-separated list of driver names; reassigndevice counts as
			// true unless it is "0", "n" or any casing of "false".
			string[] cnv = new string[0];
			if (DefaultParameters.ContainsKey("outputdevice"))
			{
				cnv = DefaultParameters["outputdevice"].Split(",".ToCharArray());
			}

			bool reassign = false;
			if (DefaultParameters.ContainsKey("reassigndevice"))
			{
				string reas = DefaultParameters["reassigndevice"];
				reassign = !(reas == "0" || reas == "n" || reas.ToLower() == "false");
			}

			if (first_init)
			{
				if (DefaultParameters.ContainsKey("inputchannels"))
				{
					// A value that does not parse leaves maxChannels at 0, so the pin count falls
					// back to the device's input count.
					int.TryParse(DefaultParameters["inputchannels"], out maxChannels);
				}
				else
				{
					maxChannels = 8;
				}
			}

			string[] drivers = AsioDevice.AvailableDrivers;
			if (drivers.Length == 0)
				return;
			// Each listed name that matches an installed driver overwrites DriverName, so the last
			// match in the list wins; with no match, the first installed driver is used below.
			if (string.IsNullOrEmpty(DriverName) || (first_init && reassign))
			{
				foreach (string cp in cnv)
				{
					string tmp = cp.Trim();
					foreach (string d in drivers)
					{
						if (d == tmp)
						{
							DriverName = tmp;
							break;
						}
					}
				}
			}
			if (string.IsNullOrEmpty(DriverName) && drivers.Length != 0)
				DriverName = drivers[0];
			// If opening throws, the error is kept in last_exception and the sample rate is set to
			// 0, which makes AfterAdd leave the container's rate alone.
			try
			{
				device = AsioDevice.GetAsioDevice(DriverName, out master);
				devicesamplerate = device.SampleRate;
				devicebuffersize = device.BufferSize;
			}
			catch (Exception ex)
			{
				devicesamplerate = 0;
				last_exception = ex;
			}
			if (device == null)
				return;

			// The pin count is the larger of maxChannels and the device's inputs. For example,
			// maxChannels 8 with a 2-input device gives 8 pins, with pins 2-7 blanked below, while
			// a 16-input device gives 16 pins.
			int ns = Math.Max(maxChannels, device.InputChannelCount);
			if (Output.Length != ns)
			{
				RecreateOutputs(ns);
			}

			// disconnect pins beyond the device's input channels
			for (int i = device.InputChannelCount; i < Output.Length; i++)
			{
				Output[i].PinType = Pin.Type.None;
				Output[i].Name = "";
			}

			// Drops this hold right after probing; the driver stays open only while other holders
			// remain.
			device.Dispose();
			device = null;
			first_init = false;
		}

		/// <summary>
		/// The container takes the device's sample rate only when one was read.
		/// </summary>
		public override void AfterAdd()
		{
			if (devicesamplerate > 0)
			{
				Container.SampleRate = devicesamplerate;
			}
		}

		/// <summary>
		/// Opens the shared device for the run, records master, and clears the block cursor so
		/// Process does nothing until GetAvailableSamples grants a block. Returns false when
		/// opening throws.
		/// </summary>
		public bool InitDevice()
		{
			bool inited = false;
			try
			{
				device = AsioDevice.GetAsioDevice(DriverName, out master);
				devicesamplerate = device.SampleRate;
				devicebuffersize = device.BufferSize;
				inited = true;
			}
			catch (Exception ex)
			{
				last_exception = ex;
				inited = false;
			}

			isBufferAvailable = false;
			BufferIndex = 0;
			SamplesLeft = 0;

			return inited;
		}

		/// <summary>
		/// Only the master resets BufferReady and starts the driver; other instances read the
		/// buffers it drives.
		/// </summary>
		public bool StartDevice()
		{
			started = false;
			must_stop = false;
			try
			{
				if (master)
				{
					device.BufferReady.Reset();
					device.Start();
				}
				started = true;
			}
			catch (Exception ex)
			{
				last_exception = ex;
				started = false;
			}
			return started;
		}

		/// <summary>
		/// must_stop is set before the master stops the driver and sets BufferReady, so a waiting
		/// GetAvailableSamples wakes and returns 0.
		/// </summary>
		public void StopDevice()
		{
			isBufferAvailable = false;
			must_stop = true;
			if (master)
			{
				device.Stop();
				device.BufferReady.Set();
			}
			started = false;
		}

		/// <summary>
		/// device is cleared even when Dispose throws, and the error is kept.
		/// </summary>
		public void ReleaseDevice()
		{
			try
			{
				device.Dispose();
			}
			catch (Exception ex)
			{
				last_exception = ex;
			}
			finally
			{
				device = null;
			}
		}

		private bool isBufferAvailable = false;
		private int BufferIndex = 0;
		private int SamplesLeft = 0;

		/// <summary>
		/// While a block is in progress, returns the samples left in it. Otherwise the master waits
		/// up to 1100 ms for BufferReady and returns 0 on timeout or after StopDevice, while a
		/// non-master takes a new block at once. A new block sets SamplesLeft to BufferSize and
		/// BufferIndex to 0, so a 256-sample buffer feeds 256 Process calls.
		/// </summary>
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
					if (!device.BufferReady.WaitOne(1100) || must_stop)
						return 0;
				}
			}
			isBufferAvailable = true;
			SamplesLeft = device.BufferSize;
			BufferIndex = 0;

			return SamplesLeft;
		}

		public override void Process()
		{
			// Does nothing unless a block has been granted and the device was started.
			if (!(isBufferAvailable && started))
				return;

			AsioSampleType type = device.SampleType;

			switch (type)
			{
				case AsioSampleType.Float32LSB:
					{
						for (int i = 0; i < device.InputChannelCount; i++)
						{
							float* p = ((float*)device.CurrentInputBuffers[i]);
							p += BufferIndex;
							Output[i].Value = *p;
						}
					}
					break;
				case AsioSampleType.Int32LSB:
					{
						for (int i = 0; i < device.InputChannelCount; i++)
						{
							int* p = ((int*)device.CurrentInputBuffers[i]);
							p += BufferIndex;
							Output[i].Value = *p * 4.6566128752457969E-10;
						}
					}
					break;
				case AsioSampleType.Int24LSB: // used for 20 bits as well
					{
						for (int i = 0; i < device.InputChannelCount; i++)
						{
							byte* ptr = (byte*)device.CurrentInputBuffers[i];
							// Samples are packed three bytes each, so the byte offset is
							// BufferIndex * 3.
							ptr += BufferIndex * 3;
							byte b1 = *ptr++;
							uint b2 = *ptr++;
							uint b3 = *ptr++;
							// Three little-endian bytes form an unsigned value; above 0x7FFFFF the
							// top bit is set, so subtracting 16777216 gives the negative value.
							// For example, bytes FF FF FF give 16777215, which becomes -1 before
							// scaling.
							uint b = (uint)b1 + (256u * b2) + (65536u * b3);

							if (b > 0x007FFFFF)
								Output[i].Value = ((double)b - 16777216) * 1.192093037616377E-07;
							else
								Output[i].Value = b * 1.192093037616377E-07;
						}
					}
					break;
				case AsioSampleType.Int16LSB:
					{
						for (int i = 0; i < device.InputChannelCount; i++)
						{
							short* ptr16 = (short*)device.CurrentInputBuffers[i];
							ptr16 += BufferIndex;
							Output[i].Value = *ptr16 * 3.0518509475997192E-05;
						}
					}
					break;
				case AsioSampleType.Float64LSB:
					{
						for (int i = 0; i < device.InputChannelCount; i++)
						{
							double* p = ((double*)device.CurrentInputBuffers[i]);
							p += BufferIndex;
							Output[i].Value = *p;
						}
					}
					break;
			}

			// After the block's last sample, isBufferAvailable turns false, so the next
			// GetAvailableSamples waits for a new buffer.
			BufferIndex++;
			SamplesLeft--;
			if (SamplesLeft == 0)
			{
				isBufferAvailable = false;
			}
		}

		/// <summary>
		/// Releases this module's hold on the device if one is still open.
		/// </summary>
		public override void Dispose()
		{
			if (device != null)
			{
				device.Dispose();
				device = null;
			}
			base.Dispose();
		}
	}
}
