// Stand-in for NAudio's ASIO driver access (NAudio.Wave.Asio): one driver "ASIO Stand-in" with
// 2 inputs read from asio-in.wav (looped; silence when absent) and 2 outputs written to
// asio-out.wav, 32-bit float samples. See StandIn.cs.
extern alias NAudioCore;
using System;
using System.Runtime.InteropServices;
using Core = NAudioCore::NAudio.Wave;

namespace NAudio.Wave.Asio
{
    public enum AsioSampleType
    {
        Int16MSB = 0, Int24MSB = 1, Int32MSB = 2, Float32MSB = 3, Float64MSB = 4,
        Int16LSB = 16, Int24LSB = 17, Int32LSB = 18, Float32LSB = 19, Float64LSB = 20
    }

    public enum AsioError
    {
        ASE_OK = 0, ASE_SUCCESS = 0x3f4847a0, ASE_NotPresent = -1000, ASE_HWMalfunction, ASE_InvalidParameter,
        ASE_InvalidMode, ASE_SPNotAdvancing, ASE_NoClock, ASE_NoMemory
    }

    public enum AsioMessageSelector
    {
        kAsioSelectorSupported = 1, kAsioEngineVersion, kAsioResetRequest, kAsioBufferSizeChange,
        kAsioResyncRequest, kAsioLatenciesChanged, kAsioSupportsTimeInfo, kAsioSupportsTimeCode,
        kAsioMMCCommand, kAsioSupportsInputMonitor, kAsioSupportsInputGain, kAsioSupportsInputMeter,
        kAsioSupportsOutputGain, kAsioSupportsOutputMeter, kAsioOverload
    }

    public struct AsioChannelInfo
    {
        public AsioSampleType type;
    }

    public struct AsioBufferInfo
    {
        public bool isInput;
        public int channelNum;
        public IntPtr pBuffer0;
        public IntPtr pBuffer1;

        public IntPtr Buffer(int bufferIndex)
        {
            return bufferIndex == 0 ? pBuffer0 : pBuffer1;
        }
    }

    public struct AsioCallbacks
    {
        public delegate void AsioBufferSwitchCallBack(int doubleBufferIndex, bool directProcess);
        public delegate void AsioSampleRateDidChangeCallBack(double sRate);
        public delegate int AsioAsioMessageCallBack(AsioMessageSelector selector, int value, IntPtr message, IntPtr opt);
        public delegate IntPtr AsioBufferSwitchTimeInfoCallBack(IntPtr asioTimeParam, int doubleBufferIndex, bool directProcess);

        public AsioBufferSwitchCallBack pbufferSwitch;
        public AsioSampleRateDidChangeCallBack psampleRateDidChange;
        public AsioAsioMessageCallBack pasioMessage;
        public AsioBufferSwitchTimeInfoCallBack pbufferSwitchTimeInfo;
    }

    public class AsioDriver
    {
        const string Name = "ASIO Stand-in";
        const int Inputs = 2, Outputs = 2;
        double sampleRate = 48000;
        int bufferSize;
        AsioCallbacks callbacks;
        IntPtr[,] buffers;
        bool[] isInput;
        int[] channel;
        StandInClock clock;
        int flip;
        float[][] source;
        int sourcePos;
        Core.WaveFileWriter writer;

        public static string[] GetAsioDriverNames()
        {
            return new[] { Name };
        }

        public static AsioDriver GetAsioDriverByName(string name)
        {
            if (name != Name)
                throw new ArgumentException("There is no ASIO driver named " + name);
            return new AsioDriver();
        }

        /// <summary>
        /// Ignores the handle and always succeeds, whereas a real driver's init can fail.
        /// </summary>
        public bool Init(IntPtr sysHandle) { return true; }

        public double GetSampleRate() { return sampleRate; }

        public void SetSampleRate(double rate) { sampleRate = rate; }

        public bool CanSampleRate(double rate) { return rate > 0; }

        public void GetChannels(out int numInputChannels, out int numOutputChannels)
        {
            numInputChannels = Inputs;
            numOutputChannels = Outputs;
        }

        public AsioChannelInfo GetChannelInfo(int channelNumber, bool trueForInputInfo)
        {
            // Ignores both arguments and always reports Float32LSB. A real driver reports each
            // channel's own type.
            return new AsioChannelInfo { type = AsioSampleType.Float32LSB };
        }

        /// <summary>The preferred size is 10 ms.</summary>
        public void GetBufferSize(out int minSize, out int maxSize, out int preferredSize, out int granularity)
        {
            minSize = 32;
            maxSize = 8192;
            preferredSize = (int)(sampleRate / 100);
            granularity = 1;
        }

        public void GetLatencies(out int inputLatency, out int outputLatency)
        {
            inputLatency = outputLatency = (int)(sampleRate / 100);
        }

        /// <summary>Gives every entry two non-interleaved float buffers of bufferSize samples.</summary>
        public unsafe AsioError CreateBuffers(IntPtr bufferInfos, int numChannels, int bufferSize, ref AsioCallbacks callbacks)
        {
            this.bufferSize = bufferSize;
            this.callbacks = callbacks;
            var infos = (AsioBufferInfo*)bufferInfos.ToPointer();
            buffers = new IntPtr[numChannels, 2];
            isInput = new bool[numChannels];
            channel = new int[numChannels];
            for (int i = 0; i < numChannels; i++)
            {
                for (int half = 0; half < 2; half++)
                {
                    buffers[i, half] = Marshal.AllocHGlobal(bufferSize * sizeof(float));
                    Marshal.Copy(new float[bufferSize], 0, buffers[i, half], bufferSize);
                }
                infos[i].pBuffer0 = buffers[i, 0];
                infos[i].pBuffer1 = buffers[i, 1];
                isInput[i] = infos[i].isInput;
                channel[i] = infos[i].channelNum;
            }
            return AsioError.ASE_OK;
        }

        /// <summary>
        /// Always ASE_OK. Real drivers may answer ASE_NotPresent when they do not support this
        /// call.
        /// </summary>
        public AsioError OutputReady() { return AsioError.ASE_OK; }

        public void Start()
        {
            flip = 0;
            source = StandIn.ReadFrames("asio-in.wav", Inputs);
            sourcePos = 0;
            writer = StandIn.CreateWriter("asio-out.wav", (int)sampleRate, 32, Outputs, true);
            clock = new StandInClock(bufferSize / sampleRate, Tick);
            clock.Start();
        }

        /// <summary>
        /// Plays the output half the host filled during the last period, fills the next input
        /// half and hands both halves of index flip to the host.
        /// </summary>
        unsafe void Tick()
        {
            int last = 1 - flip;
            var outFrames = new float[bufferSize * Outputs];
            for (int i = 0; i < isInput.Length; i++)
            {
                var p = (float*)buffers[i, isInput[i] ? flip : last].ToPointer();
                for (int n = 0; n < bufferSize; n++)
                {
                    if (!isInput[i])
                        outFrames[n * Outputs + channel[i]] = p[n];
                    else if (source == null)
                        p[n] = 0;
                    else
                        p[n] = source[(sourcePos + n) % source.Length][channel[i]];
                }
            }
            if (source != null)
                sourcePos = (sourcePos + bufferSize) % source.Length;
            writer.WriteSamples(outFrames, 0, outFrames.Length);
            writer.Flush();
            callbacks.pbufferSwitch(flip, true);
            flip = last;
        }

        public void Stop()
        {
            if (clock != null)
                clock.Stop();
            clock = null;
            if (writer != null)
                writer.Dispose();
            writer = null;
        }

        public void DisposeBuffers()
        {
            Stop();
            if (buffers == null)
                return;
            foreach (var b in buffers)
                Marshal.FreeHGlobal(b);
            buffers = null;
        }

        /// <summary>
        /// Does nothing. NAudio releases the driver's COM object here.
        /// </summary>
        public void ReleaseComAsioDriver() { }
    }
}
