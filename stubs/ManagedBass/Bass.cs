// Replacement for ManagedBass (the wrapper of the native BASS library, which is not available):
// the members BassPlayer calls. Streams decode WAV files through NAudio.Core's WaveFileReader and
// hand out 16-bit little-endian interleaved samples; positions and lengths count those bytes.
// There is no playback device and no add-on.
using System;
using System.Collections.Generic;
using NAudio.Wave;

namespace ManagedBass
{
    [Flags]
    public enum BassFlags
    {
        Default = 0,
        Decode = 0x200000
    }

    public enum Resolution
    {
        Short,
        Byte,
        Float
    }

    public struct ChannelInfo
    {
        public int Frequency { get; set; }
        public int Channels { get; set; }
        public Resolution Resolution { get; set; }
    }

    public static class Bass
    {
        class Stream
        {
            public WaveFileReader Reader;
            public IWaveProvider Pcm16;
        }

        static readonly Dictionary<int, Stream> streams = new Dictionary<int, Stream>();
        static int lastHandle;

        public static bool Init(int device = -1, int frequency = 44100)
        {
            return true;
        }

        /// <summary>No add-on is available: 0.</summary>
        public static int PluginLoad(string file)
        {
            return 0;
        }

        /// <summary>A decoding stream of a WAV file; 0 when it cannot be read.</summary>
        public static int CreateStream(string file, long offset, long length, BassFlags flags)
        {
            WaveFileReader reader;
            try
            {
                reader = new WaveFileReader(file);
            }
            catch (Exception)
            {
                return 0;
            }
            var stream = new Stream { Reader = reader, Pcm16 = reader.ToSampleProvider().ToWaveProvider16() };
            lock (streams)
            {
                streams[++lastHandle] = stream;
                return lastHandle;
            }
        }

        /// <summary>The stream of a handle; null for a handle it does not know, as 0 after a failed load.</summary>
        static Stream Get(int handle)
        {
            Stream stream;
            lock (streams)
                streams.TryGetValue(handle, out stream);
            return stream;
        }

        public static ChannelInfo ChannelGetInfo(int handle)
        {
            var format = Get(handle).Reader.WaveFormat;
            return new ChannelInfo { Frequency = format.SampleRate, Channels = format.Channels, Resolution = Resolution.Short };
        }

        /// <summary>Bytes of 16-bit data.</summary>
        public static long ChannelGetLength(int handle)
        {
            var reader = Get(handle).Reader;
            return reader.Length / reader.WaveFormat.BlockAlign * reader.WaveFormat.Channels * 2;
        }

        /// <summary>Up to length bytes of 16-bit data; 0 at the end, -1 for an unknown handle.</summary>
        public static int ChannelGetData(int handle, byte[] buffer, int length)
        {
            var stream = Get(handle);
            return stream == null ? -1 : stream.Pcm16.Read(buffer, 0, length);
        }

        public static long ChannelGetPosition(int handle)
        {
            var reader = Get(handle).Reader;
            return reader.Position / reader.WaveFormat.BlockAlign * reader.WaveFormat.Channels * 2;
        }

        /// <summary>false for an unknown handle.</summary>
        public static bool ChannelSetPosition(int handle, long position)
        {
            var reader = Get(handle)?.Reader;
            if (reader == null) return false;
            reader.Position = position / (reader.WaveFormat.Channels * 2) * reader.WaveFormat.BlockAlign;
            return true;
        }

        public static bool StreamFree(int handle)
        {
            Stream stream;
            lock (streams)
            {
                if (!streams.TryGetValue(handle, out stream))
                    return false;
                streams.Remove(handle);
            }
            stream.Reader.Dispose();
            return true;
        }
    }
}
