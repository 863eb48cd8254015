/*
 * Wraps one ASIO driver in a shared, reference-counted object. GetAsioDevice hands out one cached
 * instance per driver name under a static lock, and tells only the caller that created it that it
 * is the master. The constructor initializes the driver and reads its channel counts, buffer
 * sizes, latencies and sample type. It then creates double buffers for every input channel
 * followed by every output channel, at the preferred size. On each buffer switch, the callback
 * publishes the current half's pointers into CurrentInputBuffers and CurrentOutputBuffers and
 * signals BufferReady for a waiting consumer. Dispose lowers the count, and only the last release
 * stops the driver and frees its buffers.
 */
namespace BELVOVEX.Dsp.Modules
{
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using NAudio.Wave;
	using NAudio.Wave.Asio;

	public unsafe class AsioDevice : IDisposable
	{
		/// <summary>
		/// Guards DeviceCache and DeviceCounter, which all instances share, in GetAsioDevice and
		/// Dispose.
		/// </summary>
		private static object Locker = new object();

		/// <summary>
		/// Holds one device object per driver name; DeviceCounter holds how many GetAsioDevice
		/// calls for that name have not yet been matched by Dispose.
		/// </summary>
		private static Dictionary<string, AsioDevice> DeviceCache = new Dictionary<string, AsioDevice>();
		private static Dictionary<string, int> DeviceCounter = new Dictionary<string, int>();

#pragma warning disable 0649
		public int InputChannelCount;
		public int OutputChannelCount;
		public int TotalChannelCount;

		public double SampleRate;
		public int BufferSize;
		public int MinBufferSize;
		public int MaxBufferSize;
		public int PreferredBufferSize;
		public int BufferGranularity;
		public int InputLatency;
		public int OutputLatency;

		/// <summary>
		/// Set by BufferSwitchCallBack to the half of each channel's double buffer that the driver
		/// just handed over; readers must take them only after BufferReady fires.
		/// </summary>
		public void*[] CurrentOutputBuffers;
		public void*[] CurrentInputBuffers;
#pragma warning restore 0649

		private AsioDriver driver;
		private AsioCallbacks callbacks;
		private AsioBufferInfo[] bufferInfos;
		private bool isOutputReadySupported;
		private AsioChannelInfo[] InputChannelInfos;
		private AsioChannelInfo[] OutputChannelInfos;

		public AsioSampleType SampleType;
		public bool Started { get; private set; }
		public AutoResetEvent BufferReady;

		#region implementation/IDisposable

		private bool disposed = false;

		/// <summary>
		/// The first call for a name creates the device and sets master true; later calls return
		/// the cached object, raise its count and set master false. For example, two callers for
		/// one name give a count of 2, with only the first as master. If the constructor throws,
		/// nothing is cached.
		/// </summary>
		public static AsioDevice GetAsioDevice(string name, out bool master)
		{
			lock (Locker)
			{
				if (DeviceCache.ContainsKey(name))
				{
					master = false;
					DeviceCounter[name]++;
					return DeviceCache[name];
				}
				else
				{
					master = true;
					AsioDevice a = new AsioDevice(name);
					DeviceCache[name] = a;
					DeviceCounter[name] = 1;
					return a;
				}
			}
		}

		/// <summary>
		/// Reaches the driver only when the probe at the end of construction returned ASE_OK.
		/// </summary>
		public void OutputReady()
		{
			if (isOutputReadySupported)
				driver.OutputReady();
		}

		#endregion

		#region implementation

		public string DeviceName;

		/// <summary>
		/// When no driver has this name, construction stops here, leaving DeviceName empty and
		/// every other field at its default.
		/// </summary>
		private AsioDevice(string name)
		{
			DeviceName = "";

			driver = AsioDriver.GetAsioDriverByName(name);
			if (driver == null)
				return;

			DeviceName = name;

			driver.Init(IntPtr.Zero);
			BufferReady = new AutoResetEvent(false);
			SampleRate = driver.GetSampleRate();
			driver.GetChannels(out InputChannelCount, out OutputChannelCount);
			TotalChannelCount = InputChannelCount + OutputChannelCount;
			InputChannelInfos = new AsioChannelInfo[InputChannelCount];
			OutputChannelInfos = new AsioChannelInfo[OutputChannelCount];
			int ci;
			for (ci = 0; ci < InputChannelCount; ci++)
				InputChannelInfos[ci] = driver.GetChannelInfo(ci, true);
			for (ci = 0; ci < OutputChannelCount; ci++)
				OutputChannelInfos[ci] = driver.GetChannelInfo(ci, false);

			driver.GetBufferSize(out MinBufferSize, out MaxBufferSize, out PreferredBufferSize, out BufferGranularity);
			driver.GetLatencies(out InputLatency, out OutputLatency);
			// The first input channel's type is used, or the first output's when there are no
			// inputs; readers such as AsioIn decode every channel with this one type.
			if (InputChannelCount > 0)
				SampleType = InputChannelInfos[0].type;
			else
				SampleType = OutputChannelInfos[0].type;

			callbacks = new AsioCallbacks();
			callbacks.pasioMessage = AsioMessageCallBack;
			callbacks.pbufferSwitch = BufferSwitchCallBack;
			callbacks.pbufferSwitchTimeInfo = BufferSwitchTimeInfoCallBack;
			callbacks.psampleRateDidChange = SampleRateDidChangeCallBack;

			// Input channels fill the first entries and output channels the rest.
			// BufferSwitchCallBack relies on this order by reading outputs at i +
			// InputChannelCount. For example, 2 inputs and 4 outputs give entries 0-1 for inputs
			// and 2-5 for outputs 0-3.
			bufferInfos = new AsioBufferInfo[TotalChannelCount];
			CurrentInputBuffers = new void*[InputChannelCount];
			CurrentOutputBuffers = new void*[OutputChannelCount];
			ci = 0;
			for (int i = 0; i < InputChannelCount; i++)
			{
				bufferInfos[ci].isInput = true;
				bufferInfos[ci].channelNum = i;
				bufferInfos[ci].pBuffer0 = IntPtr.Zero;
				bufferInfos[ci].pBuffer1 = IntPtr.Zero;
				ci++;
			}
			for (int i = 0; i < OutputChannelCount; i++)
			{
				bufferInfos[ci].isInput = false;
				bufferInfos[ci].channelNum = i;
				bufferInfos[ci].pBuffer0 = IntPtr.Zero;
				bufferInfos[ci].pBuffer1 = IntPtr.Zero;
				ci++;
			}
			BufferSize = PreferredBufferSize;
			// Pins the array while its address goes to CreateBuffers, which fills pBuffer0 and
			// pBuffer1 of each entry.
			fixed (AsioBufferInfo* infos = &bufferInfos[0])
			{
				IntPtr pbufferinfos = new IntPtr((void*)infos);
				driver.CreateBuffers(pbufferinfos, TotalChannelCount, BufferSize, ref callbacks);
			}

			// This one probe call decides whether later OutputReady calls are passed to the
			// driver.
			isOutputReadySupported = driver.OutputReady() == AsioError.ASE_OK;
		}

		private void SampleRateDidChangeCallBack(double sRate)
		{
			SampleRate = sRate;
		}

		/// <summary>
		/// For kAsioSelectorSupported, value names another selector and the reply says whether it
		/// is handled; only the engine version query answers 1. For direct queries, the engine
		/// version answers 2, a reset request answers 1, and anything else answers 0.
		/// </summary>
		private int AsioMessageCallBack(AsioMessageSelector selector, int value, IntPtr message, IntPtr opt)
		{
			switch (selector)
			{
				case AsioMessageSelector.kAsioSelectorSupported:
					switch ((AsioMessageSelector)Enum.ToObject(typeof(AsioMessageSelector), value))
					{
						case AsioMessageSelector.kAsioEngineVersion:
							return 1; // (true)
						case AsioMessageSelector.kAsioResetRequest:
							return 0;
						case AsioMessageSelector.kAsioBufferSizeChange:
							return 0;
						case AsioMessageSelector.kAsioResyncRequest:
							return 0;
						case AsioMessageSelector.kAsioLatenciesChanged:
							return 0;
						case AsioMessageSelector.kAsioSupportsTimeInfo:
							return 0; // (false)
						case AsioMessageSelector.kAsioSupportsTimeCode:
							return 0; // (false)
					}
					break;
				case AsioMessageSelector.kAsioEngineVersion:
					return 2; // at least asio 2 support 
				case AsioMessageSelector.kAsioResetRequest:
					return 1; // success  
				case AsioMessageSelector.kAsioBufferSizeChange:
					return 0;
				case AsioMessageSelector.kAsioResyncRequest:
					return 0;
				case AsioMessageSelector.kAsioLatenciesChanged:
					return 0;
				case AsioMessageSelector.kAsioSupportsTimeInfo:
					return 0; // (not supported)
				case AsioMessageSelector.kAsioSupportsTimeCode:
					return 0; // (not supported)
			}
			return 0;
		}

		/// <summary>
		/// Does no work and returns IntPtr.Zero; buffers are picked up only in
		/// BufferSwitchCallBack.
		/// </summary>
		private IntPtr BufferSwitchTimeInfoCallBack(IntPtr asioTimeParam, int doubleBufferIndex, bool directProcess)
		{
			return IntPtr.Zero;
		}

		/// <summary>
		/// flip is the double-buffer index the driver passes, and it picks which half each
		/// channel's pointer comes from. Pointers are stored before BufferReady is set, and the
		/// auto-reset event then releases one waiter.
		/// </summary>
		private void BufferSwitchCallBack(int flip, bool directProcess)
		{
			for (int i = 0; i < InputChannelCount; i++)
			{
				CurrentInputBuffers[i] = bufferInfos[i].Buffer(flip).ToPointer();
			}
			for (int i = 0; i < OutputChannelCount; i++)
			{
				CurrentOutputBuffers[i] = bufferInfos[i + InputChannelCount].Buffer(flip).ToPointer();
			}
			BufferReady.Set();
		}

		/// <summary>
		/// Clears any signal left from an earlier run before the driver starts, so a waiter blocks
		/// until the first new buffer switch.
		/// </summary>
		public void Start()
		{
			if (Started)
				return;
			Started = true;
			BufferReady.Reset();
			driver.Start();
		}

		public void Stop()
		{
			if (!Started)
				return;
			Started = false;
			driver.Stop();
		}

		#region dispose

		/// <summary>
		/// Lowers the shared count; only when it reaches zero is the driver stopped, its buffers
		/// disposed, the COM driver released and the name removed from both maps. An object whose
		/// DeviceName is not counted, such as one built for an unknown name, or one already
		/// released, just drops its driver.
		/// </summary>
		public void Dispose()
		{
			lock (Locker)
			{
				if (DeviceCounter.ContainsKey(DeviceName))
				{
					int counter = DeviceCounter[DeviceName];
					counter--;
					if (counter <= 0)
					{
						// A driver still running is stopped before its buffers are freed.
						Stop();
						driver.DisposeBuffers();
						driver.ReleaseComAsioDriver();
						driver = null;
						DeviceCache.Remove(DeviceName);
						DeviceCounter.Remove(DeviceName);
						disposed = true;
					}
					else
					{
						DeviceCounter[DeviceName] = counter;
					}
				}
				else
				{
					driver = null;
					disposed = true;
				}
			}
		}

		public static string[] AvailableDrivers
		{
			get
			{
				return AsioDriver.GetAsioDriverNames();
			}
		}

		/// <summary>
		/// Calls Dispose until disposed is set, and each call takes one from the count, so a count
		/// of 3 takes three passes.
		/// </summary>
		~AsioDevice()
		{
			while (!disposed)
				Dispose();
		}
		#endregion

		#endregion
	}
}
