// Stand-in for VST.NET's Jacobi.Vst.Core: the types the VST host module uses.
using System;

namespace Jacobi.Vst.Core
{
    public enum VstCanDoResult { Unknown = 0, Yes = 1, No = -1 }

    public enum VstAutomationStates { Off, Read, Write, ReadWrite }

    public enum VstHostLanguage { NotSupported, English, German, French, Italian, Spanish, Japanese }

    public enum VstProcessLevels { Unknown, User, Realtime, Prefetch, Offline }

    public enum VstProcessPrecision { Process32, Process64 }

    public enum VstPluginCategory { Unknown, Effect, Synth, Analysis, Mastering, Spacializer, RoomFx, SurroundFx, Restoration, OfflineProcess, Shell, Generator }

    [Flags]
    public enum VstPluginFlags { None = 0, HasEditor = 1, CanReplacing = 16, ProgramChunks = 32, IsSynth = 256 }

    [Flags]
    public enum VstTimeInfoFlags { None = 0, TransportPlaying = 2 }

    public class VstTimeInfo
    {
    }

    public class VstFileSelect
    {
    }

    public abstract class VstEvent
    {
    }

    public class VstMidiEvent : VstEvent
    {
        /// <summary>
        /// Only the delta frames and the data are kept. VST.NET's event also keeps the length,
        /// offset, detune, note-off velocity and realtime flag.
        /// </summary>
        public VstMidiEvent(int deltaFrames, int noteLength, int noteOffset, byte[] midiData, short detune, byte noteOffVelocity, bool isRealtime)
        {
            DeltaFrames = deltaFrames;
            Data = midiData;
        }

        public int DeltaFrames { get; private set; }

        public byte[] Data { get; private set; }
    }

    /// <summary>One channel of samples.</summary>
    public class VstAudioBuffer
    {
        readonly float[] samples;

        internal VstAudioBuffer(int size)
        {
            samples = new float[size];
        }

        public int SampleCount { get { return samples.Length; } }

        public float this[int index]
        {
            get { return samples[index]; }
            set { samples[index] = value; }
        }
    }

    public class VstAudioBufferManager : IDisposable
    {
        readonly VstAudioBuffer[] buffers;

        public VstAudioBufferManager(int bufferCount, int bufferSize)
        {
            buffers = new VstAudioBuffer[bufferCount];
            for (int i = 0; i < bufferCount; i++)
                buffers[i] = new VstAudioBuffer(bufferSize);
        }

        public VstAudioBuffer[] ToArray()
        {
            return (VstAudioBuffer[])buffers.Clone();
        }

        public void Dispose()
        {
        }
    }
}
