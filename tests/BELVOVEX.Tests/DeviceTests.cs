extern alias NAudioCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BELVOVEX.Dsp.Modules;
using BELVOVEX.Dsp.Modules.Core;
using Xunit;
using NAudio.Midi;
using Core = NAudioCore::NAudio.Wave;

/// <summary>The device modules on the stand-in devices of stubs/NAudio, which read and write WAV files.</summary>
public class DeviceTests : IDisposable
{
    /// <summary>
    /// The folder is new for each test instance, so WAV files written by one test are not seen by
    /// another.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));

    public DeviceTests()
    {
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("STANDIN_AUDIO_DIR", dir);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("STANDIN_AUDIO_DIR", null);
        Directory.Delete(dir, true);
    }

    /// <summary>Channel c of a WAV file, and its format.</summary>
    public static float[] ReadChannel(string path, int c, out Core.WaveFormat format)
    {
        using (var reader = new Core.WaveFileReader(path))
        {
            format = reader.WaveFormat;
            var provider = Core.WaveExtensionMethods.ToSampleProvider(reader);
            var all = new List<float>();
            var buf = new float[format.Channels];
            while (provider.Read(buf, 0, buf.Length) == buf.Length) all.Add(buf[c]);
            return all.ToArray();
        }
    }

    internal static void WriteWav(string path, int rate, params float[][] channels)
    {
        // 16-bit PCM quantises every sample to steps of about 1/32767, which is why Near allows
        // two steps.
        using (var w = new Core.WaveFileWriter(path, new Core.WaveFormat(rate, 16, channels.Length)))
            for (int i = 0; i < channels[0].Length; i++)
                foreach (var ch in channels) w.WriteSample(ch[i]);
    }

    static float[] Sine(int n, double f, double a, int rate = 48000) =>
        Enumerable.Range(0, n).Select(i => (float)(a * Math.Sin(2 * Math.PI * f * i / rate))).ToArray();

    static void Run(RuntimeContainer rt, int ms = 600)
    {
        try
        {
            rt.Start();
            // The devices tick on their own clocks, so frame counts vary between runs and the
            // asserts use lower bounds only.
            Thread.Sleep(ms);
            rt.Stop();
        }
        finally { rt.Dispose(); }
    }

    /// <summary>A 1000 Hz sine at 0.5 wired into both channels of an output module, run for a while.</summary>
    void PlaySine(Module output)
    {
        var rt = new RuntimeContainer("rt");
        var sine = new SineWave();
        sine["Hz"] = 1000;
        sine["A"] = 0.5;
        rt.Add(sine);
        rt.Add(output);
        Module.Wire(sine, 0, 0, output);
        Module.Wire(sine, 0, 1, output);
        Run(rt);
    }

    void AssertSine(string file, int bits)
    {
        var y = ReadChannel(Path.Combine(dir, file), 1, out var format);
        Assert.Equal(bits, format.BitsPerSample);
        // 4800 frames is 100 ms at 48 kHz, a small fraction of the 600 ms run.
        Assert.True(y.Length > 4800, file + " has " + y.Length + " frames");
        // The first quarter is skipped so that start-up silence does not skew the peak and the
        // period.
        var tail = y.Skip(y.Length / 4).Select(v => (double)v).ToArray();
        Assert.Equal(0.5, tail.Max(), 2);
        Assert.Equal(48, FFTTests.Period(tail, 0), 1);
    }

    [Fact]
    public void WasapiOutputsPlayIntoTheSpeakers()
    {
        // Shared mode writes the 32-bit float mix format, WasapiOut in exclusive mode writes 16
        // bits, and WasapiOutExclusive writes 32.
        PlaySine(new WasapiOut { Device = "Speakers" });
        AssertSine("speakers.wav", 32);
        PlaySine(new WasapiOut { Device = "Speakers", Exclusive = true });
        AssertSine("speakers.wav", 16);
        PlaySine(new WasapiOutShared { Device = "Speakers" });
        AssertSine("speakers.wav", 32);
        PlaySine(new WasapiOutExclusive { Device = "Speakers" });
        AssertSine("speakers.wav", 32);
    }

    /// <summary>Keeps every value of its two inputs.</summary>
    [Serializable]
    class Recorder : Module
    {
        public readonly List<double> L = new List<double>(), R = new List<double>();
        public Recorder() : base(2, 0) { }
        public override void Process() { L.Add(Input[0].Value); R.Add(Input[1].Value); }
    }

    static Recorder Record(Module input, int ms = 600)
    {
        var rt = new RuntimeContainer("rt");
        var rec = new Recorder();
        rt.Add(input);
        rt.Add(rec);
        Module.Wire(input, 0, 0, rec);
        Module.Wire(input, 1, 1, rec);
        Run(rt, ms);
        return rec;
    }

    static void AssertRecordedSine(Recorder rec)
    {
        var l = rec.L.Skip(rec.L.Count / 4).ToArray();
        var r = rec.R.Skip(rec.R.Count / 4).ToArray();
        // 2400 values is 50 ms at 48 kHz after the skipped first quarter.
        Assert.True(l.Length > 2400, "recorded " + l.Length);
        Assert.Equal(0.5, l.Max(), 2);
        Assert.Equal(48, FFTTests.Period(l, 0), 1);
        // The right channel of each source file is the negated left, so a swapped or duplicated
        // channel fails here.
        for (int i = 0; i < l.Length; i++) Assert.Equal(-l[i], r[i], 3);
    }

    [Fact]
    public void WasapiInputsRecordTheMicrophone()
    {
        var s = Sine(48000, 1000, 0.5);
        WriteWav(Path.Combine(dir, "microphone.wav"), 48000, s, s.Select(v => -v).ToArray());
        // The default applies only to modules made while it is set. It is removed in finally so
        // that later tests start without it.
        Module.DefaultParameters["inputdevice"] = "Microphone";
        try
        {
            AssertRecordedSine(Record(new WasapiIn()));
            AssertRecordedSine(Record(new WasapiInShared()));
        }
        finally { Module.DefaultParameters.Remove("inputdevice"); }
        // the device chosen by name, as the property grid sets it
        AssertRecordedSine(Record(new WasapiIn { Device = "Microphone" }));
        // with no name the shared input falls back to the first microphone
        AssertRecordedSine(Record(new WasapiInShared()));
    }

    [Fact]
    public void DeviceNamesHoldWhileRunningAndAGoneEndpointIsNotUsed()
    {
        var modules = new Module[]
        {
            new WasapiOut { Device = "Speakers" }, new WasapiOutShared { Device = "Speakers" },
            new WasapiOutExclusive { Device = "Speakers" }, new WasapiIn { Device = "Microphone" },
            new WasapiInShared { Device = "Microphone" }, new AsioIn(), new AsioOut(),
        };
        // the output named in code takes the channels of that device
        Assert.Equal(new[] { "L", "R" }, modules[0].Input.Take(2).Select(p => p.Name));
        // dynamic lets Device, InitDevice and ReleaseDevice be reached on module types that share
        // no declared member for them.
        foreach (dynamic m in modules)
        {
            string name = m.Device;
            var rt = new RuntimeContainer("rt");
            rt.Add((Module)m);
            rt.Start();
            m.Device = "Gone";
            // A rename while the container runs is ignored.
            Assert.Equal(name, (string)m.Device);
            rt.Stop();
            rt.Dispose();
            // the shared input falls back to the first microphone, and ASIO to the first driver
            if (m is AsioIn || m is AsioOut || m is WasapiInShared) continue;
            Assert.True(m.InitDevice());
            m.ReleaseDevice();
            m.Device = "Gone";
            Assert.False(m.InitDevice());
        }
    }

    [Fact]
    public void AsioInAndOutShareTheStandInDriver()
    {
        var s = Sine(48000, 1000, 0.5);
        WriteWav(Path.Combine(dir, "asio-in.wav"), 48000, s, s.Select(v => -v).ToArray());
        var input = new AsioIn();
        var output = new AsioOut();
        Assert.Equal("ASIO Stand-in", output.Device);
        // a driver that does not open leaves the module without a device
        Assert.Equal("No such driver", new AsioOut { Device = "No such driver" }.Device);
        var rt = new RuntimeContainer("rt");
        var rec = new Recorder();
        var sine = new SineWave();
        sine["Hz"] = 1000;
        sine["A"] = 0.5;
        rt.Add(input);
        rt.Add(output);
        rt.Add(rec);
        rt.Add(sine);
        Module.Wire(input, 0, 0, rec);
        Module.Wire(input, 1, 1, rec);
        Module.Wire(sine, 0, 0, output);
        Module.Wire(sine, 0, 1, output);
        Run(rt);
        AssertRecordedSine(rec);
        AssertSine("asio-out.wav", 32);
        // the last holder stops a driver that still runs
        var dev = AsioDevice.GetAsioDevice("ASIO Stand-in", out _);
        dev.Start();
        dev.Dispose();
        // Disposing the last holder must stop a driver that is still started.
        Assert.False(dev.Started);
    }

    [Fact]
    public void DeviceConvertersListTheStandInDevices()
    {
        Assert.Equal(new[] { "Speakers" }, Values(new WasapiOut(), "Device"));
        Assert.Equal(new[] { "Microphone" }, Values(new WasapiIn(), "Device"));
        Assert.Equal(new[] { "ASIO Stand-in" }, Values(new AsioIn(), "Device"));
        var ex = new WasapiOutExclusive { Device = "Speakers" };
        Assert.Equal(new[] { "44100", "48000", "96000", "192000" }, Values(ex, "SampleRate"));
    }

    static string[] Values(Module m, string property)
    {
        var conv = System.ComponentModel.TypeDescriptor.GetProperties(m)[property].Converter;
        var ctx = new InfoModuleTests.Context(m);
        // Every device and rate list must be exclusive, so only listed values can be chosen.
        Assert.True(conv.GetStandardValuesExclusive(ctx));
        return conv.GetStandardValues(ctx).Cast<object>().Select(o => o.ToString()).ToArray();
    }

    [Fact]
    public void NPlayerPlaysAWavFile()
    {
        string wav = Path.Combine(dir, "play.wav");
        var ramp = Enumerable.Range(0, 1000).Select(i => i / 1000f).ToArray();
        WriteWav(wav, 48000, ramp, ramp.Select(v => -v).ToArray());
        var player = new NPlayer();
        player.Load(wav);
        var c = GraphTests.Host(player);
        for (int i = 0; i < 10; i++) c.Process();
        // Ten steps reach frame 9, and 9/1000 is 0.009. R is the negated ramp.
        Assert.Equal(9 / 1000.0, player["L"], 4);
        Assert.Equal(-9 / 1000.0, player["R"], 4);
        player.SetPosition(50);
        c.Process();
        // Position 50 is half of the 1000 frames, and frame 500 holds 0.5.
        Assert.Equal(0.5, player["L"], 4);
        var loaded = (ModuleContainer)Reload(c);
        var p2 = loaded.OfType<NPlayer>().Single();
        loaded.Process();
        // The reloaded player starts again at frame 0.
        Assert.Equal(0, p2["L"], 4);
        for (int i = 0; i < 1200; i++) loaded.Process();
        // 1200 steps pass the 1000-frame end, and past the end the output is exactly zero, not
        // looped.
        Assert.Equal(0, p2["L"]);
        Assert.Equal(0, p2["R"]);
    }

    static Module Reload(Module m)
    {
        string file = Path.GetTempFileName();
        try
        {
            m.Export(file);
            return Module.Import(file);
        }
        finally { File.Delete(file); }
    }

    /// <summary>Writes the file IntervalPlayer reads: A4 alone at 0 s, C5 at 0.5 s, A4 with E5 at 1 s
    /// (no tempo event: 120 BPM). A4 ends with a note-on of velocity 0.</summary>
    public static void WriteIntervalMidi()
    {
        // At 480 ticks per quarter and 120 BPM, 480 ticks is 0.5 s.
        var events = new MidiEventCollection(1, 480);
        events.AddEvent(new TextEvent("Prelude", MetaEventType.SequenceTrackName, 0), 0);
        events.AddEvent(new MetaEvent(MetaEventType.EndTrack, 0, 0), 0);
        var notes = new List<MidiEvent>
        {
            new NoteOnEvent(0, 1, 69, 100, 480), new NoteEvent(480, 1, MidiCommandCode.NoteOn, 69, 0),
            new NoteOnEvent(480, 1, 72, 100, 480), new NoteEvent(960, 1, MidiCommandCode.NoteOff, 72, 0),
            new NoteOnEvent(960, 1, 69, 100, 480), new NoteOnEvent(960, 1, 76, 100, 480),
            new NoteEvent(1440, 1, MidiCommandCode.NoteOff, 69, 0), new NoteEvent(1440, 1, MidiCommandCode.NoteOff, 76, 0),
        };
        foreach (var e in notes) events.AddEvent(e, 1);
        events.AddEvent(new MetaEvent(MetaEventType.EndTrack, 0, 1440), 1);
        MidiFile.Export(@"Y:\Prelude02.mid", events);
    }

    static double Magnitude(double[] y, double f, double rate)
    {
        double re = 0, im = 0;
        for (int i = 0; i < y.Length; i++) { re += y[i] * Math.Cos(2 * Math.PI * f * i / rate); im += y[i] * Math.Sin(2 * Math.PI * f * i / rate); }
        // This is a single-frequency DFT; 2/N scales the sum to a sine amplitude, so a sine of
        // amplitude a at f gives about a.
        return 2 * Math.Sqrt(re * re + im * im) / y.Length;
    }

    [Fact]
    public void IntervalPlayerPlaysTheNotesOfItsMidiFile()
    {
        WriteIntervalMidi();
        var player = new IntervalPlayer();
        Assert.Equal("Prelude", player.Name);
        var c = GraphTests.Host(player);
        c.SampleRate = 44100;
        c.Reset();
        // 66150 samples is 1.5 s at 44100 Hz.
        var y = Enumerable.Range(0, 66150).Select(i => { c.Process(); return player[0]; }).ToArray();
        // Samples 4410 to 22050 span 0.1 s to 0.5 s, where A4 sounds alone.
        var single = y.Skip(4410).Take(17640).ToArray();
        double mean = single.Average();
        // The mean is taken away first so that an offset does not affect the period. 44100/440 is
        // about 100.2 samples.
        Assert.Equal(44100 / 440.0, FFTTests.Period(single.Select(v => v - mean).ToArray(), 0), 1);
        // Samples 26460 to 41460 span 0.6 s to about 0.94 s, inside C5 (523.25 Hz).
        var second = y.Skip(26460).Take(15000).ToArray();
        Assert.True(Magnitude(second, 523.25, 44100) > 5 * Magnitude(second, 440, 44100));
        // Samples 48510 to 66150 span 1.1 s to 1.5 s, where A4 and E5 (about 660 Hz) sound
        // together. 600 Hz belongs to neither note and serves as the floor.
        var pair = y.Skip(48510).Take(17640).ToArray();
        Assert.True(Magnitude(pair, 660, 44100) > 5 * Magnitude(pair, 600, 44100));
        Assert.True(Magnitude(pair, 440, 44100) > 5 * Magnitude(pair, 600, 44100));

        var loaded = (ModuleContainer)Reload(c);
        loaded.Reset();
        var p2 = loaded.OfType<IntervalPlayer>().Single();
        for (int i = 0; i < 10; i++) loaded.Process();
        // A reloaded player must repeat the first samples to 12 decimals.
        Assert.Equal(y[9], p2[0], 12);
        // without its file the player is made and runs silent
        File.Delete(@"Y:\Prelude02.mid");
        var none = new IntervalPlayer();
        GraphTests.Host(none).Process();
        // The file is written back so that other tests find it.
        WriteIntervalMidi();
    }

    /// <summary>Equal within two steps of 16 bits.</summary>
    static void Near(double expected, double actual) => Assert.InRange(actual, expected - 2 / 32767.0, expected + 2 / 32767.0);

    [Fact]
    public void BassPlayerDecodesMonoAndStereoFiles()
    {
        string mono = Path.Combine(dir, "mono.wav"), stereo = Path.Combine(dir, "stereo.wav");
        // The ramp runs over 20000 frames with step 1/40000 and peaks just under 0.5.
        var ramp = Enumerable.Range(0, 20000).Select(i => i / 40000f).ToArray();
        WriteWav(mono, 22050, ramp);
        WriteWav(stereo, 32000, ramp, ramp.Select(v => -v).ToArray());
        var player = new BassPlayer();
        var c = GraphTests.Host(player);
        player.Load(mono);
        // Loading sets the container's rate to the file's rate.
        Assert.Equal(22050, c.SampleRate);
        for (int i = 0; i < 101; i++) c.Process();
        // 101 steps reach frame 100, and 100/40000 is 0.0025. A mono file feeds both outputs.
        Near(100 / 40000.0, player["L"]);
        Assert.Equal(player["L"], player["R"]);

        player = new BassPlayer();
        c = GraphTests.Host(player);
        player.Load(stereo);
        Assert.Equal(32000, c.SampleRate);
        // Position 50 is half the file, frame 10000, which holds 0.25.
        player.Position = 50;
        Assert.Equal(50m, player.Position);
        c.Process();
        Near(0.25, player["L"]);
        Near(-0.25, player["R"]);
        // 12000 more steps pass the 20000-frame end.
        for (int i = 0; i < 12000; i++) c.Process();
        Assert.Equal(0, player["L"]);

        var loaded = (ModuleContainer)Reload(c);
        var p2 = loaded.OfType<BassPlayer>().Single();
        Assert.Equal(stereo, p2.Filename);
        loaded.Process();
        // The reloaded player starts from frame 0, then frame 1.
        Near(0, p2["L"]);
        loaded.Process();
        Near(1 / 40000.0, p2["L"]);

        player.CloseFile();
        // Closing the file resets the position to zero.
        Assert.Equal(0m, player.Position);
        c.Process();
        Assert.False(player.Started);
        // a player with no file plays silence
        var empty = new BassPlayer();
        Assert.Equal(0, GeneratorTests.Run(empty, 10).Max(Math.Abs));
    }
}
