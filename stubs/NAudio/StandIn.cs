// Stand-in sound hardware behind the NAudio device classes: WAV files in the folder named by
// STANDIN_AUDIO_DIR (default: the current folder) take the place of speakers, microphones and
// ASIO channels, and a background clock hands out one period of frames at the real rate.
extern alias NAudioCore;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Core = NAudioCore::NAudio.Wave;

namespace NAudio
{
    static class StandIn
    {
        public static string PathOf(string file)
        {
            string dir = Environment.GetEnvironmentVariable("STANDIN_AUDIO_DIR");
            return Path.Combine(string.IsNullOrEmpty(dir) ? Directory.GetCurrentDirectory() : dir, file);
        }

        /// <summary>The file's samples as frames of the given channel count; null when there is no file.</summary>
        public static float[][] ReadFrames(string file, int channels)
        {
            string path = PathOf(file);
            if (!File.Exists(path))
                return null;
            var frames = new List<float[]>();
            using (var reader = new Core.WaveFileReader(path))
            {
                var provider = Core.WaveExtensionMethods.ToSampleProvider(reader);
                int fileChannels = reader.WaveFormat.Channels;
                var frame = new float[fileChannels];
                while (provider.Read(frame, 0, fileChannels) == fileChannels)
                {
                    var f = new float[channels];
                    for (int c = 0; c < channels; c++)
                        f[c] = frame[Math.Min(c, fileChannels - 1)];
                    frames.Add(f);
                }
            }
            return frames.Count > 0 ? frames.ToArray() : null;
        }

        public static Core.WaveFileWriter CreateWriter(string file, int rate, int bits, int channels, bool isFloat)
        {
            var format = isFloat ? Core.WaveFormat.CreateIeeeFloatWaveFormat(rate, channels) : new Core.WaveFormat(rate, bits, channels);
            return new Core.WaveFileWriter(PathOf(file), format);
        }

        /// <summary>Writes one sample in the device format at p and returns the next position.</summary>
        public static unsafe byte* Put(byte* p, float v, int bits, bool isFloat)
        {
            if (isFloat) { *(float*)p = v; return p + 4; }
            double x = Math.Max(-1.0, Math.Min(1.0, v));
            switch (bits)
            {
                case 16: *(short*)p = (short)(x * 32767); return p + 2;
                case 24:
                    int i = (int)(x * 8388607);
                    p[0] = (byte)i; p[1] = (byte)(i >> 8); p[2] = (byte)(i >> 16);
                    return p + 3;
                default: *(int*)p = (int)(x * 2147483647); return p + 4;
            }
        }
    }

    /// <summary>Calls Tick once per period at the real rate until stopped.</summary>
    class StandInClock
    {
        readonly Action tick;
        readonly double periodSeconds;
        Thread thread;
        volatile bool running;

        public StandInClock(double periodSeconds, Action tick)
        {
            this.periodSeconds = periodSeconds;
            this.tick = tick;
        }

        public void Start()
        {
            if (running) return;
            running = true;
            thread = new Thread(Run) { IsBackground = true, Name = "Stand-in audio clock" };
            thread.Start();
        }

        public void Stop()
        {
            running = false;
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join();
            thread = null;
        }

        void Run()
        {
            var watch = Stopwatch.StartNew();
            long periods = 0;
            while (running)
            {
                double due = (periods + 1) * periodSeconds - watch.Elapsed.TotalSeconds;
                if (due > 0)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(due));
                    continue;
                }
                periods++;
                tick();
            }
        }
    }
}
