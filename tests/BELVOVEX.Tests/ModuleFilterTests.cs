/*
 * Drives filter, averaging, delay, envelope and shaper modules one sample at a time through a
 * single-module container and compares their outputs with values worked out by hand. Feed is the
 * shared driver, and the signal builders assume the 48 kHz rate that the sine formula divides by.
 * Amplitude ignores the first half of a run, so start-up transients do not count.
 */
using System;
using System.Linq;
using System.Numerics;
using BELVOVEX.Dsp.IIR;
using BELVOVEX.Dsp.Modules;
using BELVOVEX.Dsp.Modules.Core;
using Xunit;
using static GraphTests;
using Delay = BELVOVEX.Dsp.Modules.Delay;

public class ModuleFilterTests
{
    /// <summary>Feeds x into input 0 of m, alone in a 48 kHz container, and collects an output.</summary>
    public static double[] Feed(Module m, double[] x, int output = 0)
    {
        var c = Host(m);
        var y = new double[x.Length];
        // The input is written before Process and the output is read after it, so y[i] already
        // includes x[i]. A module with latency therefore shows its delay as leading samples.
        for (int i = 0; i < x.Length; i++) { m.Input[0].Value = x[i]; c.Process(); y[i] = m.Output[output].Value; }
        return y;
    }

    static double[] Ramp(int n) => Enumerable.Range(0, n).Select(i => (double)i).ToArray();
    internal static double[] Dc(int n, double v = 1) => Enumerable.Repeat(v, n).ToArray();
    internal static double[] Sine(int n, double f) => Enumerable.Range(0, n).Select(i => Math.Sin(2 * Math.PI * f * i / 48000)).ToArray();
    /// <summary>
    /// Takes the peak of the absolute value over the second half only. For 9600 samples the first
    /// 4800 are skipped, which lets a filter settle before its gain is measured.
    /// </summary>
    static double Amplitude(double[] y) => y.Skip(y.Length / 2).Max(Math.Abs);

    [Fact]
    public void BiQuadFilterModuleLowPasses()
    {
        var lp = new BiQuadFilter();
        lp["Hz"] = 1000;
        // A Q of sqrt(0.5) gives a Butterworth response, so the gain at the 1000 Hz corner is
        // about 0.707.
        lp["Q"] = Math.Sqrt(0.5);
        Assert.Equal(1, Feed(lp, Dc(4000)).Last(), 6);
        Assert.Equal(Math.Sqrt(0.5), Amplitude(Feed(lp, Sine(9600, 1000))), 2);
        Assert.True(Amplitude(Feed(lp, Sine(9600, 12000))) < 0.01);
    }

    [Fact]
    public void LinearFirConvolvesWithItsKernel()
    {
        var fir = new LinearFir();
        fir.Load(new[] { 0.5, 0.25, 0.25 });
        var y = Feed(fir, new double[] { 1, 0, 0, 0, 4, 0, 0 });
        // Each impulse yields a scaled copy of the kernel with no delay: 1 gives 0.5, 0.25, 0.25
        // and 4 gives 2, 1, 1.
        Assert.Equal(new[] { 0.5, 0.25, 0.25, 0, 2, 1, 1 }, y);
        Assert.Equal(3, fir[1]);
        string file = System.IO.Path.GetTempFileName();
        // Text after a semicolon is dropped up to the end of the line, so only 1, 2 and 3 load,
        // across comma and newline separators.
        System.IO.File.WriteAllText(file, "; kernel 7, 8\n1, 2\n3 ; tail\n");
        fir.Load(file);
        Assert.Equal(new double[] { 1, 2, 3 }, fir.Kernel);
        System.IO.File.Delete(file);
    }

    [Fact]
    public void SymmetricFilterSplitsIntoComplementaryBands()
    {
        var sf = new SymmetricFilter();
        int d = (int)(sf.Size * 1.5);
        var x = Sine(6 * d, 200).Zip(Sine(6 * d, 8000), (a, b) => a + b).ToArray();
        var c = Host(sf);
        var lp = new double[x.Length];
        for (int i = 0; i < x.Length; i++)
        {
            sf[0] = x[i];
            c.Process();
            lp[i] = sf["LP"];
            // LP + HP must equal the input delayed by d samples, to nine decimals, once d samples
            // have passed.
            if (i >= d) Assert.Equal(x[i - d], sf["LP"] + sf["HP"], 9);
        }
        var low = Sine(6 * d, 200);
        for (int i = 3 * d; i < x.Length; i++) Assert.Equal(low[i - d], lp[i], 2);
    }

    [Fact]
    public void MovingAveragesSettleOnTheInput()
    {
        var sma = new SMA();
        sma["length"] = 4;
        // A 4-sample mean of a ramp lags by 1.5. At i = 8 it is (5+6+7+8)/4 = 6.5.
        Assert.Equal(Ramp(20).Skip(8).Select(v => v - 1.5), Feed(sma, Ramp(20)).Skip(8));
        var rma = new RMA();
        rma["length"] = 16;
        var rm = Host(rma);
        for (int i = 0; i < 100; i++) { rma[0] = 2; rm.Process(); }
        Assert.All(rma.Output, p => Assert.Equal(2, p.Value, 9));
        var plus = new RMAplus();
        plus["length"] = 16;
        // With constant input 1 and length 16, outputs 0, 1 and 2 settle at n, n(n+1)/2 and
        // n(n-1)/2. That is 16, 136 and 120.
        Assert.Equal(new[] { 16.0, 16 * 17 / 2.0, 16 * 15 / 2.0 }, Enumerable.Range(0, 3).Select(o => Feed(plus, Dc(100), o).Last()));
        var cma = new CMA();
        cma["freq"] = 0;
        cma["length"] = 16;
        Assert.Equal(1, Feed(cma, Dc(100)).Last(), 9);
        Assert.Equal(1, Feed(cma, Dc(100), 1).Last(), 9);
    }

    [Fact]
    public void ComplexMovingAverageDemodulatesAtItsFrequency()
    {
        var saw = new CSaw(); saw["Hz"] = 1000; saw["A"] = 0.5;
        var cma = new CMA();
        cma["freq"] = 1000;
        cma["length"] = 48;
        Module.Wire(saw, 0, 0, cma);
        var c = Host(saw, cma);
        for (int i = 0; i < 200; i++) c.Process();
        Assert.Equal(0.5, new Complex(cma.Output[0].Value, cma.Output[0].Imaginary).Magnitude, 9);
    }

    [Fact]
    public void DelayIntegratorAndDifferenceWorkOnSamples()
    {
        var dly = new Delay();
        dly["dly"] = 3;
        // Output i is input i-3, so ramp value 1 first appears at index 4.
        Assert.Equal(new double[] { 0, 0, 0, 0, 1, 2, 3 }, Feed(dly, Ramp(7)));
        dly.Count = 2;
        Assert.Equal(new[] { "L", "R", "dly" }, Enumerable.Range(0, 3).Select(i => dly.CommentIn[i]));
        Assert.Equal(new double[] { 0, 1, 3, 6, 10 }, Feed(new Integrator(), Ramp(5)));
        Assert.Equal(new double[] { 0, 1, 1, 1 }, Feed(new FiniteDifference(), Ramp(4).Select(v => v + 5).ToArray()));
    }

    [Fact]
    public void EnvelopeAndFadeShapeTheirInput()
    {
        var env = new Envelope { Shape = Envelope.EnvelopeShape.HalfTriangle };
        env["duration, sec"] = 4 / 48000.0;
        var c = Host(env);
        c.Process();
        Assert.Equal(0, env[0]);
        env.Trigger(null);
        var y = Enumerable.Range(0, 5).Select(i => { c.Process(); return env[0]; }).ToArray();
        // Once triggered, the output falls from 1 by a quarter per sample and holds at 0. The
        // first Process already gives 0.75.
        Assert.Equal(new[] { 0.75, 0.5, 0.25, 0, 0 }, y);

        var fade = new Fade();
        fade["dur, ms"] = 4 / 48.0;
        // 4/48 ms is 4 samples at 48 kHz, so the gain rises 0.25 per sample: 0.5, 1, 1.5, 2 for
        // input 2, then it holds.
        Assert.Equal(new[] { 0.5, 1, 1.5, 2, 2, 2 }, Feed(fade, Dc(6, 2)));
        var fadeOut = new FadeStereo(true);
        fadeOut[2] = 4 / 48.0;
        Assert.Equal(new[] { 1.5, 1, 0.5, 0, 0 }, Feed(fadeOut, Dc(5, 2)));
    }

    [Fact]
    public void ShapersMapTheirInput()
    {
        var exp = new ExpCurve();
        exp["factor"] = 2;
        Assert.Equal(new[] { -1.0, 1.0 }, Feed(exp, new[] { -1.0, 1.0 }).Select(v => Math.Round(v, 12)));
        Assert.True(Feed(exp, new[] { 0.0 })[0] < 0);
        var mm = new MaxMin();
        mm[1] = 0.5;
        Assert.Equal(new[] { 0.5, 2 }, Feed(mm, new[] { -1.0, 2 }));
        Assert.Equal(new[] { -1.0, 0.5 }, Feed(mm, new[] { -1.0, 2 }, 1));
        Assert.Equal(new double[] { -1, 0, 1 }, Feed(new Sign(), new[] { -3.0, 0, 0.1 }));
        // -0.2 and 0.3 both give 0, so Sign3 has a dead band around zero.
        Assert.Equal(new double[] { -1, 0, 0, 1 }, Feed(new Sign3(), new[] { -0.5, -0.2, 0.3, 0.4 }));
        var sc = new Scaler { Scale = 2.5 };
        Assert.Equal(new[] { 5.0 }, Feed(sc, new[] { 2.0 }));
        Assert.Equal("×2.5", sc.Name);
    }
}
