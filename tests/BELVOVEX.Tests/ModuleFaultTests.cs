/*
 * Tests DSP modules at their edges: generator amplitude, impulse timing, bounded random integers,
 * moving averages across length changes and overruns, delay lines, a sine-based measuring
 * processor, a symmetric filter, a biquad, and modules built with a pin count. Host comes from
 * GraphTests, Feed, Dc and Sine from ModuleFilterTests, and Run from GeneratorTests. The Delay
 * alias names the module type explicitly.
 */
using System;
using System.Linq;
using BELVOVEX.Dsp.Modules;
using BELVOVEX.Dsp.Modules.Core;
using Xunit;
using static GraphTests;
using static ModuleFilterTests;
using Delay = BELVOVEX.Dsp.Modules.Delay;

public class ModuleFaultTests
{
    [Fact]
    public void CosineWaveTakesItsAmplitude()
    {
        var cw = new CosineWave();
        cw["Hz"] = 1000;
        cw["A"] = 0.5;
        // The peak magnitude must equal the amplitude, 0.5, in both forms of Run.
        Assert.Equal(0.5, GeneratorTests.Run(cw, 480).Max(Math.Abs), 6);
        Assert.Equal(0.5, GeneratorTests.Run(cw, 480, 1).Max(Math.Abs), 6);
    }

    [Fact]
    public void DiracCombFiresEverySampleBelowWidthOneAndAfterReset()
    {
        var comb = new DiracComb();
        comb["width"] = 0.5;
        // A width below one sample fires on every sample.
        Assert.All(GeneratorTests.Run(comb, 10), v => Assert.Equal(1, v));
        comb["width"] = 3;
        var c = Host(comb);
        // Right after hosting, before any Process, the output is already 1. Width 3 then gives one
        // pulse every three samples.
        Assert.Equal(1, comb[0]);
        Assert.Equal(new double[] { 1, 0, 0, 1, 0, 0 }, Enumerable.Range(0, 6).Select(i => { c.Process(); return comb[0]; }));
    }

    [Fact]
    public void RandomIntegersStayBelowTheirBoundAndCoverIt()
    {
        // a state whose first double is 1 − 2⁻⁵³
        Assert.Equal(9, new Rnd.Xoroshiro128PlusRNG(0xFFFFFFFFFFFFF800UL, 0UL).Next(10));
        // Next(min, max) excludes max, so the highest draw from [5, 15) is 14; in the same way,
        // Next(10) tops out at 9.
        Assert.Equal(14, new Rnd.Xoroshiro128PlusRNG(0xFFFFFFFFFFFFF800UL, 0UL).Next(5, 15));
        var rng = new Rnd.Xoroshiro128PlusRNG(12345UL);
        // A bound just above 10⁸ checks that odd results come up about half the time; the range
        // 9500 to 10500 out of 20000 is a 5% band.
        int odd = Enumerable.Range(0, 20000).Count(i => rng.Next(100000001) % 2 == 1);
        Assert.InRange(odd, 9500, 10500);
    }

    [Fact]
    public void MovingAveragesAtFullLengthAndAfterALengthChange()
    {
        var cma = new CMA();
        cma["freq"] = 0;
        // With freq 0, a constant input of 1 settles at 1.
        Assert.Equal(1, Feed(cma, Dc(100000), 1).Last(), 6);

        var sma = new SMA();
        var rma = new RMA();
        var plus = new RMAplus();
        var c = Host(sma, rma, plus);
        // The run at length 4 and then at 8, with no Reset between, checks the switch to a longer
        // window.
        foreach (int len in new[] { 4, 8 })
        {
            foreach (var m in new Module[] { sma, rma, plus }) { m[0] = 1; m[1] = len; }
            for (int i = 0; i < 30; i++) c.Process();
            Assert.Equal(1, sma[0], 12);
            Assert.All(rma.Output, p => Assert.Equal(1, p.Value, 12));
            // The three RMAplus outputs at length n are n, n(n+1)/2 and n(n−1)/2: 4, 10 and 6 for
            // length 4, and 8, 36 and 28 for length 8.
            Assert.Equal(new double[] { len, len * (len + 1) / 2, len * (len - 1) / 2 }, plus.Output.Select(p => p.Value));
        }
    }

    [Fact]
    public void MovingAveragesForgetTheirTriangleHistory()
    {
        var rma = new RMA { MaxLength = 16 };
        var c = Host(rma);
        rma[1] = 8;
        for (int i = 0; i < 40; i++) { rma[0] = 1; c.Process(); }
        c.Reset();
        rma[0] = 0;
        // After Reset with zero input, the triangle output must read 0 from the first sample, so
        // no earlier input lingers in its sum.
        for (int i = 0; i < 16; i++) { c.Process(); Assert.Equal(0, rma["Tri/\\"]); }

        // CMA resets on a length change: its Tri then equals a new CMA's
        var changed = new CMA { MaxLength = 16 };
        var fresh = new CMA { MaxLength = 16 };
        changed["freq"] = fresh["freq"] = 0;
        changed["length"] = 4;
        fresh["length"] = 8;
        c = Host(changed);
        for (int i = 0; i < 40; i++) { changed[0] = 1; c.Process(); }
        changed["length"] = 8;
        // fresh is an untouched length-8 CMA fed 16 ones. changed ran 40 samples at length 4 and
        // must give the same Tri sequence once switched to 8.
        Assert.Equal(Feed(fresh, Dc(16), 1), Dc(16).Select(x => { changed[0] = x; c.Process(); return changed["Tri"]; }));
    }

    [Fact]
    public void MovingAveragesOverrunOnlyBeyondTheirLineAndStartOverOnASmallerOne()
    {
        var sma = new SMA { MaxLength = 16 };
        var rma = new RMA { MaxLength = 16 };
        var plus = new RMAplus { MaxLength = 16 };
        var cma = new CMA { MaxLength = 16 };
        cma["freq"] = 0;
        int overruns = 0;
        sma.BufferOverrun += (s, e) => overruns++;
        rma.BufferOverrun += (s, e) => overruns++;
        plus.BufferOverrun += (s, e) => overruns++;
        cma.BufferOverrun += (s, e) => overruns++;
        var all = new Module[] { sma, rma, plus, cma };
        var c = Host(all);
        foreach (var m in all) { m[0] = 1; m["length"] = 8; }
        // Lengths within MaxLength 16 raise no overrun over 40 samples.
        for (int i = 0; i < 40; i++) c.Process();
        Assert.Equal(0, overruns);
        // a length beyond the line wraps and tells of it
        foreach (var m in all) m["length"] = 40;
        c.Process();
        // One Process at length 40 raises four overruns in total, as many as there are modules.
        Assert.Equal(4, overruns);
        // a smaller line starts over
        sma.MaxLength = rma.MaxLength = plus.MaxLength = 4;
        foreach (var m in all) m["length"] = 4;
        for (int i = 0; i < 10; i++) c.Process();
        Assert.Equal(1, sma[0], 12);
        Assert.All(rma.Output, p => Assert.Equal(1, p.Value, 12));
        // RMAplus's first output is the length, 4.
        Assert.Equal(4, plus[0], 12);
    }

    [Fact]
    public void DelayLinesKeepTheirDelayOverResetAndOnAShorterLine()
    {
        var cb = new CircularBuffer(10, 3);
        var core = new DelayCore(16, 3);
        cb.Reset();
        core.Reset();
        // Both lines must give three zeros before echoing 1, 2, 3, a delay of three samples.
        Assert.Equal(new double[] { 0, 0, 0, 1, 2, 3 }, Enumerable.Range(1, 6).Select(i => { cb.Write(i); return cb.Read(); }));
        Assert.Equal(new double[] { 0, 0, 0, 1, 2, 3 }, Enumerable.Range(1, 6).Select(i => core.Process(i)));
        // Shrinking the line below the delay must not make the following Read or Process throw.
        cb.MaxDelaySamples = 1;
        cb.Read();
        core.Length = 2;
        core.Process(1);
    }

    [Fact]
    public void SineBasedProcessorMeasuresUnityAndFrequency()
    {
        var dc = new SBP();
        dc["freq"] = 0;
        dc["length"] = 100;
        Assert.Equal(1, Feed(dc, Dc(1000)).Last(), 6);
        // at the default length the B window is longer than its line can hold
        var full = new SBP();
        full["freq"] = 0;
        Assert.Equal(0.5, Feed(full, Dc(120000, 0.5)).Last(), 6);
        var tone = new SBP();
        tone["freq"] = 1000;
        tone["length"] = 480;
        // Once past 2000 samples, the values Feed returns must equal 2π·1000/48000, the 1000 Hz
        // tone's frequency in radians per sample at 48 kHz.
        var mf = Feed(tone, Sine(4000, 1000), 2);
        Assert.All(mf.Skip(2000), v => Assert.Equal(2 * Math.PI * 1000 / 48000, v, 6));
    }

    [Fact]
    public void SymmetricFilterKeepsALoadedKernelAndReportsItsDelay()
    {
        var sf = new SymmetricFilter();
        var c = Host(sf);
        sf[0] = 1;
        c.Process();
        // One Process exposes the delay output in samples, and the impulse response is recorded
        // over three times that length.
        int delay = (int)sf["delay"];
        var impulse = new double[3 * delay];
        impulse[0] = 1;
        c.Reset();
        var lp = impulse.Select(x => { sf[0] = x; c.Process(); return sf["LP"]; }).ToArray();
        // the kernel is symmetric: its peak is at the reported delay
        Assert.Equal(lp.Max(), lp[delay], 9);
        // The peak must exceed ten times the tap 100 samples earlier.
        Assert.True(lp[delay] > 10 * Math.Abs(lp[delay - 100]));

        // A kernel of Size taps with 2 at tap 0 and zeros elsewhere. After Load, a run of ones
        // over 2·Size samples must end at 2, which shows the loaded kernel took effect.
        var gain2 = new double[sf.Size];
        gain2[0] = 2;
        sf.Load(gain2);
        var y = Dc(2 * sf.Size).Select(x => { sf[0] = x; c.Process(); return sf["LP"]; }).ToArray();
        Assert.Equal(2, y.Last(), 9);
        // a Reset forgets the input: silence then gives silence on both bands
        c.Reset();
        sf[0] = 0;
        for (int i = 0; i < 2 * sf.Size; i++) { c.Process(); Assert.Equal(0, sf["LP"]); Assert.Equal(0, sf["HP"]); }
        // a smaller size while it runs
        c.Process();
        // Lowering Size between two Process calls must not throw.
        sf.Size = 1024;
        c.Process();
    }

    [Fact]
    public void BiQuadFilterResetClearsItsHistory()
    {
        var lp = new BiQuadFilter();
        var c = Host(lp);
        // 100 samples of 1 fill the filter history; after Reset, a zero input must give exactly 0.
        for (int i = 0; i < 100; i++) { lp[0] = 1; c.Process(); }
        c.Reset();
        lp[0] = 0;
        c.Process();
        Assert.Equal(0, lp[0]);
    }

    [Fact]
    public void DelayKeepsItsDelayValueWhenItsInputsAreRebuilt()
    {
        var dly = new Delay();
        // Reads an input pin's current value by its label, which is found through CommentIn.
        Func<string, double> input = name => dly.Input[dly.CommentIn[name]].Value;
        // The dly input starts at 48000.
        Assert.Equal(48000, input("dly"));
        dly.Input[1].Value = 5;
        // Changing Count rebuilds the inputs. The dly value 5 must carry over, and the new R input
        // starts at 0.
        dly.Count = 2;
        Assert.Equal(5, input("dly"));
        Assert.Equal(0, input("R"));
        // A wire on pin 1, followed by a drop back to one input, must still leave dly at 5.
        Module.Wire(new Const { Value = 7 }, 0, 1, dly);
        dly.Count = 1;
        Assert.Equal(5, input("dly"));
        // BufferOverrun tells only of a delay beyond the line, which may shrink while it runs
        var c = Host(dly);
        int overruns = 0;
        dly.BufferOverrun += (s, e) => overruns++;
        for (int i = 0; i < 100; i++) c.Process();
        Assert.Equal(0, overruns);
        // A 20-sample delay on a 10-sample line goes beyond it, so overruns must appear within 12
        // samples.
        dly.MaxDelaySamples = 10;
        dly["dly"] = 20;
        for (int i = 0; i < 12; i++) c.Process();
        Assert.True(overruns > 0);
    }

    [Fact]
    public void CountConstructorsMakeThatManyPins()
    {
        // The constructor argument sets the pin count: outputs for the scalers, inputs for the
        // others.
        Assert.Equal(3, new Scaler(3).Output.Length);
        Assert.Equal(3, new RationalScaler(3).Output.Length);
        Assert.Equal(3, new CAdd(3).Input.Length);
        Assert.Equal(3, new CMul(3).Input.Length);
        Assert.Equal(3, new Sub(3).Input.Length);
        var mix = new Mix(3);
        Assert.Equal(3, mix.Input.Length);
        var c = Host(mix);
        mix[0] = 3; mix[1] = 3; mix[2] = 3;
        c.Process();
        // Three inputs of 3 average to 3.
        Assert.Equal(3, mix[0]);
    }
}
