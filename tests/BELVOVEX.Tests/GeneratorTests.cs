/*
 * Runs each signal generator alone, or wired to analysers, in a 48 kHz container and checks the
 * stream it produces. The checks cover period, peak amplitude, exact repetition, allowed values
 * and long-run average. Run sets up a container with GraphTests.Host and records one output port
 * per sample. The period of smooth waveforms is measured with FFTTests.Period after removing the
 * mean. The local Period instead finds the shortest lag at which a discrete sequence repeats
 * exactly.
 */
using System;
using System.Linq;
using System.Numerics;
using BELVOVEX.Dsp.Modules;
using BELVOVEX.Dsp.Modules.Core;
using Xunit;
using static GraphTests;

public class GeneratorTests
{
    /// <summary>Output 0 of m over n samples, with m alone in a 48 kHz container.</summary>
    public static double[] Run(Module m, int n, int output = 0)
    {
        var c = Host(m);
        var y = new double[n];
        for (int i = 0; i < n; i++) { c.Process(); y[i] = m.Output[output].Value; }
        return y;
    }

    /// <summary>
    /// The largest absolute sample.
    /// </summary>
    static double Peak(double[] y) => y.Max(Math.Abs);

    [Fact]
    public void PeriodicGeneratorsRunAtTheirFrequencyAndAmplitude()
    {
        // 1000 Hz at 48 kHz is a period of 48 samples.
        var sine = new SineWave(); sine["Hz"] = 1000; sine["A"] = 0.25;
        var saw = new CSaw(); saw["Hz"] = 1000; saw[1] = 0.5; saw["A"] = 0.5;
        var soft = new SoftSaw(); soft["Hz"] = 1000;
        var pulse = new SoftPulse(); pulse["Hz"] = 1000; pulse["width"] = 0.5;
        var square = new PulseWave0(); square["Hz"] = 1000;
        var hsine = new HSineWave(); hsine["Hz"] = 1000;
        foreach (var m in new Module[] { sine, saw, soft, pulse, square, hsine })
        {
            var y = Run(m, 4800);
            // Subtracting the mean gives every waveform a zero crossing per period whatever its
            // offset.
            double mean = y.Average();
            Assert.Equal(48, FFTTests.Period(y.Select(v => v - mean).ToArray(), 0), 1);
        }
        // Peaks are read from 480 samples, ten periods at 48 samples each.
        Assert.Equal(0.25, Peak(Run(sine, 480)), 3);
        Assert.Equal(0.5, Peak(Run(soft, 480)), 2);
        Assert.Equal(0.5, Peak(Run(pulse, 480)), 2);
        // a band-limited square: about A on the flat part
        var sq = Run(square, 480);
        // The sample at three quarters of the sorted values lies on the upper flat part;
        // one-decimal rounding accepts roughly 0.45 to 0.55.
        Assert.Equal(0.5, sq.OrderBy(v => v).ElementAt(sq.Length * 3 / 4), 1);
    }

    [Fact]
    public void ComplexGeneratorsFeedReImAndDArg()
    {
        var saw = new CSaw(); saw["Hz"] = 1000; saw["A"] = 0.5;
        var reim = new ReIm();
        var darg = new DArg();
        Module.Wire(saw, 0, 0, reim);
        Module.Wire(saw, 0, 0, darg);
        var c = Host(saw, reim, darg);
        for (int i = 0; i < 100; i++)
        {
            c.Process();
            // The squared magnitude re² + im² stays A² = 0.25 at every sample.
            Assert.Equal(0.25, reim["re"] * reim["re"] + reim["im"] * reim["im"], 9);
            // From the third sample on, DArg reports the phase step of the complex saw as ±1000
            // Hz.
            if (i > 1) Assert.Equal(1000, Math.Abs(darg[0]), 6);
        }
        // The expected values work out with the Complex scaled by 2^32 (0.5 → 2^31, −0.25 → −2^30)
        // and the long arguments and the subtracted 1 as raw units: Re = 2^31 + 1 − 1, Im = −2^30
        // + 2.
        var lc = new LongComplex(new Complex(0.5, -0.25)) + new LongComplex(1, 2) - 1;
        Assert.Equal(2147483648L, lc.Re);
        Assert.Equal(-1073741822L, lc.Im);
    }

    [Fact]
    public void ImpulseWaveGivesOnePeakPerPeriod()
    {
        var imp = new ImpulseWave(); imp["Hz"] = 1000; imp["A"] = 1;
        var y = Run(imp, 480);
        var peaks = Enumerable.Range(0, y.Length).Where(i => y[i] > 0.99).ToList();
        // 480 samples at a period of 48 hold ten peaks above 0.99, each 48 samples after the one
        // before.
        Assert.Equal(10, peaks.Count);
        Assert.All(peaks.Skip(1).Zip(peaks, (a, b) => a - b), d => Assert.Equal(48, d));
    }

    [Fact]
    public void PulseSequencesSwitchAtTheirBreakpoints()
    {
        var p3 = new Pulse3(); p3["width"] = 10;
        Assert.Equal(new double[] { 1, 1, 1, 1, -1, -1, 1, 1, -1, -1, 1, 1, 1, 1 }, Run(p3, 14));
        var p2 = new Pulse2(); p2["width"] = 10;
        var y = Run(p2, 20);
        // Pulse2 holds its first value for six samples, flips for two, then returns, and is
        // flipped again at index 10.
        Assert.Equal(new[] { y[0], y[0], y[0], y[0], y[0], y[0], -y[0], -y[0], y[0], y[0] }, y.Take(10));
        Assert.Equal(-y[0], y[10]);
        // a width below 1 for a while, then the periods start again
        foreach (var p in new Module[] { p2, p3 })
        {
            var c = Host(p);
            // Holding width at 0.5 for two samples and then restoring 10 must not leave the output
            // stuck: within 20 samples it has to take the opposite sign of its first value.
            p["width"] = 0.5;
            c.Process();
            c.Process();
            p["width"] = 10;
            var z = Enumerable.Range(0, 20).Select(i => { c.Process(); return p[0]; }).ToArray();
            Assert.Contains(-z[0], z);
        }
    }

    [Fact]
    public void SweepToneIsNormalizedAndRepeatsEverySize()
    {
        var sweep = new SweepTone { Size = 1024 };
        sweep["A"] = 0.5;
        var y = Run(sweep, 2048);
        Assert.Equal(0.5, Peak(y), 9);
        // Each sample repeats exactly 1024 samples later, and the peak is normalized to A = 0.5.
        for (int i = 0; i < 1024; i++) Assert.Equal(y[i], y[i + 1024]);
        sweep.Size = 1000;
        // A Size of 1000 reads back as 512, the largest power of two not above 1000.
        Assert.Equal(512, sweep.Size);
    }

    [Fact]
    public void NoiseSourcesStayInTheirRange()
    {
        var white = Run(new Noise(), 20000);
        // Noise must stay in [−1, 1), reach below −0.9 so it spans the range, and average near 0
        // over 20000 samples.
        Assert.True(white.Min() >= -1 && white.Max() < 1 && white.Min() < -0.9);
        Assert.InRange(white.Average(), -0.05, 0.05);
        Assert.True(Run(new Noise { Scaling = ScaleEnum._01 }, 1000).All(v => v >= 0 && v < 1));
        var rnd = Run(new BELVOVEX.Dsp.Modules.Rnd(), 20000);
        Assert.True(rnd.Min() >= -1 && rnd.Max() < 1);
        Assert.InRange(rnd.Average(), -0.05, 0.05);
        // Two new instances must not produce the same first ten values.
        Assert.NotEqual(Run(new BELVOVEX.Dsp.Modules.Rnd(), 10), Run(new BELVOVEX.Dsp.Modules.Rnd(), 10));
        // pink noise is dominated by low frequencies: neighbouring samples are close
        var pink = Run(new PinkNoise(), 20000);
        double var = pink.Select(v => v * v).Average();
        // diff is the mean squared step between neighbours; for independent zero-mean samples it
        // would be about twice the mean square, so requiring under half of it needs strong
        // low-frequency content.
        double diff = pink.Skip(1).Zip(pink, (a, b) => (a - b) * (a - b)).Average();
        Assert.True(var > 0 && diff < 0.5 * var);
    }

    /// <summary>
    /// Returns the smallest lag p under half the length at which y[i] == y[i+p] holds for every i,
    /// or −1; exact equality suits the discrete sequences tested here.
    /// </summary>
    static int Period(double[] y)
    {
        for (int p = 1; p < y.Length / 2; p++)
            if (Enumerable.Range(0, y.Length - p).All(i => y[i] == y[i + p])) return p;
        return -1;
    }

    [Fact]
    public void ShiftRegisterSequencesHaveMaximalLength()
    {
        var lfsr = new LFSR2 { Bits = 5 };
        var y = Run(lfsr, 200);
        // A 5-bit register has a maximal period of 2^5 − 1 = 31, and one period holds 16 of one
        // value and 15 of the other, so the ±1 values sum to ±1.
        Assert.Equal(31, Period(y));
        Assert.Equal(1, Math.Abs(y.Take(31).Sum()));
        Assert.True(Run(new LFSR2 { Bits = 5, Scaling = ScaleEnum._01 }, 31).All(v => v == 0 || v == 1));
        var q = new QLFSR { Bits = 5 };
        var c = Host(q);
        for (int i = 0; i < 100; i++)
        {
            c.Process();
            // The magnitudes of the two outputs add to 1 at every sample.
            Assert.Equal(1, Math.Abs(q[0]) + Math.Abs(q[1]));
        }
        // taps written by hand wrap into the register whatever their sign or size
        q.Manual = "-5000, 5000";
        c.Process();
        Assert.Equal(1, Math.Abs(q[0]) + Math.Abs(q[1]));
        var cl = new CLFSR { Bits = 5 };
        c = Host(cl);
        for (int i = 0; i < 100; i++)
        {
            c.Process();
            // The complex output keeps unit magnitude at every sample.
            Assert.Equal(1, new Complex(cl.Output[0].Value, cl.Output[0].Imaginary).Magnitude, 9);
        }
    }

    [Fact]
    public void SigmaDeltaModulatorAveragesToItsInput()
    {
        foreach (int order in new[] { 1, 2, 3 })
        {
            var sdm = new SDM { order = order };
            sdm["in"] = 0.3;
            var y = Run(sdm, 10000);
            // Each output is exactly 1 or −1, and over 10000 samples the average equals the 0.3
            // input to two decimals, for orders 1 to 3.
            Assert.True(y.All(v => v == 1 || v == -1));
            Assert.Equal(0.3, y.Average(), 2);
        }
    }
}
