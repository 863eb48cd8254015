/*
 * Checks IIR and FIR filters, delay lines and biquad kernels by measuring their response to test
 * signals instead of reading their coefficients. Gain runs a sine through a per-sample tick
 * function and returns the steady-state amplitude. DcGain feeds a constant 1 and returns the
 * settled output. The filters' own magnitude and phaseDelay methods are compared against these
 * measurements. Filter objects measured through the Iir overloads are reset before each
 * measurement. Most other filters are built new for each call. All frequencies are in hertz at
 * 44.1 kHz.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using BELVOVEX.Dsp.IIR;
using SolbeLix;
using Xunit;

public class FilterTests
{
    const double Fs = 44100;

    /// <summary>Steady-state amplitude of a unit sine at f after running it through tick.</summary>
    public static double Gain(Func<double, double> tick, double f, double fs = Fs)
    {
        int n = 20000, settle = 10000;
        double re = 0, im = 0;
        for (int i = 0; i < n; i++)
        {
            double w = 2 * Math.PI * f * i / fs;
            double y = tick(Math.Sin(w));
            if (i < settle) continue;
            re += y * Math.Cos(w);
            im += y * Math.Sin(w);
        }
        return 2 * Math.Sqrt(re * re + im * im) / (n - settle);
    }

    /// <summary>
    /// Feeds 1 for 20000 samples and returns the last output, which is the DC gain once a stable
    /// filter has settled.
    /// </summary>
    public static double DcGain(Func<double, double> tick)
    {
        double y = 0;
        for (int i = 0; i < 20000; i++) y = tick(1);
        return y;
    }

    /// <summary>
    /// Reset first, so the measurement does not inherit state from an earlier design or frequency
    /// run on the same object.
    /// </summary>
    static double Gain(SolbeLix.Iir f, double freq) { f.Reset(); return Gain(f.tick, freq); }
    static double DcGain(SolbeLix.Iir f) { f.Reset(); return DcGain(f.tick); }

    [Fact]
    public void ButterworthLowHighBandAndStop()
    {
        var f = new SolbeLix.Butterworth();
        // A fourth-order 1 kHz low-pass: unity at DC, √0.5 (−3 dB) at the cutoff, and under 1e-3
        // three octaves up at 8 kHz.
        f.lpf(1000, 4);
        Assert.Equal(1, DcGain(f), 6);
        Assert.Equal(Math.Sqrt(0.5), Gain(f, 1000), 3);
        Assert.True(Gain(f, 8000) < 1e-3);

        f.hpf(1000, 4);
        Assert.Equal(Math.Sqrt(0.5), Gain(f, 1000), 3);
        Assert.Equal(1, Gain(f, 15000), 2);
        Assert.True(Gain(f, 100) < 1e-3);

        f.bpf(1000, 2000, 2);
        // 1420 Hz is near the geometric band center √(1000·2000) ≈ 1414, where the band-pass gain
        // should be 1.
        Assert.Equal(1, Gain(f, 1420), 2);
        Assert.True(Gain(f, 100) < 0.05 && Gain(f, 10000) < 0.05);

        f.bsf(1000, 2000, 2);
        Assert.Equal(1, DcGain(f), 3);
        Assert.True(Gain(f, 1420) < 0.05);
    }

    [Fact]
    public void ChebyshevOneEvenOrderHasItsRippleInThePassband()
    {
        var f = new Cheby1();
        // The −1 gives a 1 dB ripple: with even order and DC held at 1, the peaks in the passband
        // rise to 10^(1/20) ≈ 1.122, checked in 50 Hz steps below.
        f.lpf(1000, -1, 4);
        Assert.Equal(1, DcGain(f), 4);
        double max = 0;
        for (double fr = 100; fr < 1000; fr += 50) max = Math.Max(max, Gain(f, fr));
        Assert.Equal(Math.Pow(10, 1 / 20.0), max, 2);
        // At the 1 kHz band edge the gain has come back to 1.
        Assert.Equal(1, Gain(f, 1000), 2);
        Assert.True(Gain(f, 5000) < 0.01);

        f.hpf(1000, -1, 4);
        Assert.Equal(1, Gain(f, 1000), 2);
        Assert.True(Gain(f, 200) < 0.01);
    }

    [Fact]
    public void BesselLowPassIsUnityAtDcAndFallsMonotonically()
    {
        var f = new Bessel();
        f.lpf(1000, 4);
        Assert.Equal(1, DcGain(f), 6);
        double last = 1;
        foreach (var fr in new double[] { 200, 500, 1000, 2000, 4000 })
        {
            double g = Gain(f, fr);
            // Each step up in frequency must give strictly less gain, so there is no peak anywhere
            // in the passband.
            Assert.True(g < last);
            last = g;
        }
        Assert.True(last < 0.1);
    }

    [Fact]
    public void IirAndFirRunTheirCoefficients()
    {
        var fir = new Fir(new List<double> { 0.5, 0.25, -0.125 });
        var iir = new SolbeLix.Iir(new List<double> { 1, 0.5 }, new List<double> { 1, -0.5 });
        var x = new double[] { 1, 0, 0, 2, 0, 0 };
        // Expected FIR output: the impulse at index 0 gives 0.5, 0.25, −0.125, and the 2 at index
        // 3 gives twice that, 1, 0.5, −0.25.
        var yf = new double[] { 0.5, 0.25, -0.125, 1, 0.5, -0.25 };
        double prevX = 0, prevY = 0;
        for (int i = 0; i < x.Length; i++)
        {
            Assert.Equal(yf[i], fir.tick(x[i]), 12);
            // Reference for b = {1, 0.5}, a = {1, −0.5}: y[n] = x[n] + 0.5·x[n−1] + 0.5·y[n−1], so
            // the a coefficients enter with their sign flipped.
            double y = x[i] + 0.5 * prevX + 0.5 * prevY;
            Assert.Equal(y, iir.tick(x[i]), 12);
            prevX = x[i]; prevY = y;
        }
        // a stable section with a double pole at 0.9
        var bq = new BiQuad();
        bq.setCoefficients(1, 0, 0, -1.8, 0.81);
        Assert.Equal(1, bq.tick(1), 12);
        // Impulse response y0 = b0 = 1, then y1 = 1.8·y0 = 1.8, with a1 = −1.8 again entering with
        // flipped sign.
        Assert.Equal(1.8, bq.tick(0), 12);
        // With a1 = −2 the roots of z² − 2z + 0.81 are 1 ± √0.19 ≈ 1.436 and 0.564, one outside
        // the unit circle, and setCoefficients must throw.
        Assert.Throws<Exception>(() => bq.setCoefficients(1, 0, 0, -2, 0.81));
    }

    /// <summary>
    /// A new Rbj per call, so each measurement starts from zero state.
    /// </summary>
    static Rbj NewRbj(Action<Rbj> set) { var f = new Rbj(); set(f); return f; }

    [Fact]
    public void RbjLowHighAndBandPass()
    {
        // For these RBJ low- and high-pass designs the gain at the cutoff equals Q, so q = √0.5 is
        // both the argument and the expected gain at 1000 Hz.
        double q = Math.Sqrt(0.5);
        Assert.Equal(1, DcGain(NewRbj(f => f.setLpf(1000, q)).tick), 6);
        Assert.Equal(q, Gain(NewRbj(f => f.setLpf(1000, q)).tick, 1000), 3);
        Assert.Equal(q, Gain(NewRbj(f => f.setHpf(1000, q)).tick, 1000), 3);
        Assert.True(Gain(NewRbj(f => f.setHpf(1000, q)).tick, 50) < 0.01);
        Assert.Equal(1, Gain(NewRbj(f => f.setBpf2(1000, 2)).tick, 1000), 3);
        Assert.True(Gain(NewRbj(f => f.setBpf2(1000, 2)).tick, 100) < 0.1);
    }

    [Fact]
    public void OnePoleOneZeroPoleZeroAndAverager()
    {
        var op = new OnePole();
        op.setPole(0.9);
        // y = 0.1·x + 0.9·y_prev: the input gain 1 − 0.9 keeps DC at 1, so an impulse gives 0.1,
        // then 0.09.
        Assert.Equal(0.1, op.tick(1), 12);
        Assert.Equal(0.09, op.tick(0), 12);
        Assert.Equal(1, DcGain(new OnePole().tick), 6);

        var oz = new OneZero();
        oz.setZero(0.5);
        // Outputs (x − 0.5·x_prev) / 1.5: an impulse gives 1/1.5, then −0.5/1.5, then 0 because
        // there are only two taps.
        Assert.Equal(1 / 1.5, oz.tick(1), 12);
        Assert.Equal(-0.5 / 1.5, oz.tick(0), 12);
        Assert.Equal(0, oz.tick(0), 12);

        var pz = new PoleZero();
        pz.setAllpass(0.5);
        // An allpass keeps gain 1 at every frequency; 3000 Hz is one check point.
        Assert.Equal(1, Gain(pz.tick, 3000), 3);
        var block = new PoleZero();
        block.setBlockZero(0.99);
        // The zero placed at DC makes the settled output for a constant input practically zero.
        Assert.True(Math.Abs(DcGain(block.tick)) < 1e-6);

        // a two-point average: its step response and its magnitude agree with b = {0.5, 0.5}
        var av = new Averager();
        Assert.Equal(new[] { 0.5, 1, 1 }, new[] { av.tick(1), av.tick(1), av.tick(1) });
        // At 4410 Hz, a tenth of Fs, |0.5 + 0.5·e^(−jω)| = |cos(0.1π)| ≈ 0.951; magnitude must
        // agree with the measured gain.
        Assert.Equal(Gain(new Averager().tick, 4410), av.magnitude(4410), 6);
    }

    /// <summary>
    /// A new processor for each call, so no state carries between measurements.
    /// </summary>
    static BiQuadProcessor Biquad(FilterType type) =>
        new BiQuadProcessor(new BiQuadKernel(type, Fs, 1000, 2));

    [Fact]
    public void BiQuadKernelWithProcessorGivesLowHighBandAndNotch()
    {
        Assert.Equal(1, DcGain(Biquad(FilterType.LP).Process), 6);
        Assert.True(Gain(Biquad(FilterType.LP).Process, 10000) < 0.02);
        Assert.Equal(1, Gain(Biquad(FilterType.HP).Process, 15000), 2);
        // The high-pass has a zero at DC, so a constant input settles to about 0.
        Assert.True(Math.Abs(DcGain(Biquad(FilterType.HP).Process)) < 1e-6);
        Assert.Equal(1, Gain(Biquad(FilterType.BP).Process, 1000), 3);
        Assert.True(Gain(Biquad(FilterType.Notch).Process, 1000) < 1e-3);
        Assert.Equal(1, Gain(Biquad(FilterType.Notch).Process, 5000), 1);
        var custom = new BiQuadKernel { b0 = 0.5 };
        custom.Calculate(FilterType.Custom, Fs, 1000);
        // A biquad's first output from zero state is b0·x, so 0.5 shows that Calculate with Custom
        // kept the b0 set by the initializer.
        Assert.Equal(0.5, new BiQuadProcessor(custom).Process(1), 12);
    }

    [Fact]
    public void StaticButterworthRootsExpandToAUnityLowPass()
    {
        var rr = BELVOVEX.Dsp.IIR.Butterworth.LowPass(3, 1000, Fs);
        Assert.Equal(3, rr.Poles.Count);
        // All zeros of the low-pass design sit at z = −1, the Nyquist frequency.
        foreach (var z in rr.Zeros.data) Assert.Equal(-1, z.Real, 12);
        var b = rr.Zeros.Expand().data;
        var a = rr.Poles.Expand().data;
        foreach (var p in rr.Poles.data)
        {
            Assert.True(p.Magnitude < 1);
            Complex v = 0;
            // Horner's scheme treats data[0] as the coefficient of the highest power, so each pole
            // must be a root of the expanded denominator.
            foreach (var c in a) v = v * p + c;
            Assert.True(v.Magnitude < 1e-9);
        }
        var bd = new List<double>(); var ad = new List<double>();
        foreach (var c in b) bd.Add(c.Real);
        foreach (var c in a) ad.Add(c.Real);
        double dc = 0, den = 0;
        foreach (var c in bd) dc += c;
        foreach (var c in ad) den += c;
        // Sum(b)/sum(a) is the gain at z = 1 (DC); scaling b by den/dc makes it exactly 1 before
        // building the filter.
        for (int i = 0; i < bd.Count; i++) bd[i] *= den / dc;
        var iir = new SolbeLix.Iir(bd, ad);
        Assert.Equal(Math.Sqrt(0.5), Gain(iir.tick, 1000), 3);
        // A cutoff of 0 gives null rather than a design.
        Assert.Null(BELVOVEX.Dsp.IIR.Butterworth.LowPass(3, 0, Fs));
    }

    [Fact]
    public void DelayLinesGiveExactIntegerAndFractionalDelays()
    {
        foreach (int n in new[] { 1, 3, 5, 1500 })
        {
            var dn = new DelayN { Delay = n };
            // An impulse at i = 0 must come out at exactly i = n and nowhere else in the first n +
            // 7 samples.
            for (int i = 0; i < n + 7; i++) Assert.Equal(i == n ? 1 : 0, dn.tick(i == 0 ? 1 : 0));
            var d = new Delay { Length = n };
            for (int i = 0; i < n + 17; i++)
            {
                // pop comes before push, so at step i it returns the value pushed n steps earlier,
                // i − n, or 0 while the line is still filling.
                double y = d.pop();
                d.push(i);
                Assert.Equal(Math.Max(0, i - n), y);
            }
        }
        foreach (double delay in new[] { 0.5, 1.3, 1.5, 3.25, 10.5 })
        {
            var dl = new DelayL { Delay = delay };
            var da = new DelayA { Delay = delay };
            for (int i = 0; i < 200; i++)
            {
                // The input is a ramp, so an output of i − delay reads the delay directly; the
                // first 100 samples are skipped while the interpolators settle.
                double yl = dl.tick(i), ya = da.tick(i);
                if (i < 100) continue;
                if (delay >= 1) Assert.Equal(i - delay, yl, 9);
                Assert.Equal(i - delay, ya, 6);
            }
        }
    }

    [Fact]
    public void ChebyshevTwoReachesItsStopbandAttenuation()
    {
        var f = new Cheby2();
        // A −40 dB stopband is a gain of 10^(−40/20) = 0.01, reached at the 1 kHz edge and kept
        // below 0.0105 up to 20 kHz.
        f.lpf(1000, -40, 4);
        Assert.Equal(1, DcGain(f), 4);
        Assert.Equal(0.01, Gain(f, 1000), 3);
        for (double fr = 1200; fr < 20000; fr += 700) Assert.True(Gain(f, fr) < 0.0105);
        f.hpf(1000, -40, 4);
        Assert.Equal(1, Gain(f, 20000), 2);
        Assert.Equal(0.01, Gain(f, 1000), 3);
        for (double fr = 100; fr < 1000; fr += 100) Assert.True(Gain(f, fr) < 0.0105);
        // In the high-pass passband the gain may not exceed 1.2.
        for (double fr = 1000; fr < 20000; fr += 1000) Assert.True(Gain(f, fr) < 1.2);
        f.bpf(1000, 4000, -40, 4);
        Assert.Equal(0.01, Gain(f, 1000), 3);
        Assert.Equal(0.01, Gain(f, 4000), 3);
        foreach (double fr in new[] { 200, 600, 900, 4500, 8000, 15000 }) Assert.True(Gain(f, fr) < 0.0105);
        f.bsf(1000, 4000, -40, 3);
        Assert.Equal(0.01, Gain(f, 1000), 3);
        foreach (double fr in new[] { 1500, 2000, 3000, 3900 }) Assert.True(Gain(f, fr) < 0.0105);
    }

    [Fact]
    public void ChebyshevOneOddOrderKeepsItsRealPole()
    {
        var f = new Cheby1();
        // An odd order of 5 still yields 5 poles, the real one included.
        Assert.Equal(5, f.getPoles(5, -1).Count);
        f.lpf(1000, -1, 5);
        Assert.Equal(1, DcGain(f), 4);
        // With odd order DC stays at 1 and the 1 dB ripple puts the edge at 10^(−1/20) ≈ 0.891.
        Assert.Equal(Math.Pow(10, -1 / 20.0), Gain(f, 1000), 2);
        Assert.True(Gain(f, 5000) < 0.001);
        f.hpf(1000, -1, 3);
        Assert.Equal(1, Gain(f, 20000), 2);
        Assert.True(Gain(f, 200) < 0.01);
        // The band-pass design only has to succeed; the band-stop set right after it is the one
        // measured.
        f.bpf(1000, 2000, -1, 3);
        f.bsf(1000, 2000, -1, 3);
        Assert.True(Gain(f, 1420) < 0.01);
    }

    [Fact]
    public void ShelvesAndPeakGiveTheRequestedGain()
    {
        double q = Math.Sqrt(0.5);
        // With the third argument 1 the shelves leave the signal unchanged on their shelf side.
        Assert.Equal(1, DcGain(NewRbj(f => f.setLowShelf(1000, q, 1)).tick), 9);
        Assert.Equal(1, Gain(NewRbj(f => f.setHighShelf(1000, q, 1)).tick, 20000), 3);
        // With 2 the low shelf reaches 4 at DC and stays at 1 far above; the high shelf mirrors
        // this.
        Assert.Equal(4, DcGain(NewRbj(f => f.setLowShelf(1000, q, 2)).tick), 4);
        Assert.Equal(1, Gain(NewRbj(f => f.setLowShelf(1000, q, 2)).tick, 20000), 2);
        Assert.Equal(4, Gain(NewRbj(f => f.setHighShelf(1000, q, 2)).tick, 20000), 2);
        Assert.Equal(1, DcGain(NewRbj(f => f.setHighShelf(1000, q, 2)).tick), 4);

        // 12 dB is a linear gain of 10^(12/20) ≈ 3.981, reached at the peak center and on each
        // shelf's far side.
        double g12 = Math.Pow(10, 12 / 20.0);
        Assert.Equal(g12, Gain(new BiQuadProcessor(new BiQuadKernel(FilterType.Peak, Fs, 1000, 1, 12)).Process, 1000), 3);
        Assert.Equal(g12, DcGain(new BiQuadProcessor(new BiQuadKernel(FilterType.LowShelf, Fs, 1000, q, 12)).Process), 3);
        Assert.Equal(g12, Gain(new BiQuadProcessor(new BiQuadKernel(FilterType.HighShelf, Fs, 1000, q, 12)).Process, 20000), 2);
    }

    [Fact]
    public void MagnitudeReadsTheFrequencyResponse()
    {
        var f = new SolbeLix.Butterworth();
        f.lpf(1000, 2);
        // For this second-order design the magnitude at the cutoff is √0.5, and at 3000 Hz it must
        // agree with the measured gain.
        Assert.Equal(Math.Sqrt(0.5), f.magnitude(1000), 6);
        Assert.Equal(Gain(f, 3000), f.magnitude(3000), 4);
        // A frequency of 0 makes magnitude throw.
        Assert.Throws<Exception>(() => f.magnitude(0));
    }

    [Fact]
    public void ResponseAgreesWithTickWhateverTheStoredLeadingCoefficient()
    {
        double q = Math.Sqrt(0.5);
        var rbj = NewRbj(f => f.setLpf(1000, q));
        // The analytic magnitude at the cutoff equals q, as in the measured test above.
        Assert.Equal(q, rbj.magnitude(1000), 6);
        Assert.Equal(Gain(NewRbj(f => f.setLpf(1000, q)).tick, 441), rbj.magnitude(441), 6);
        var fir = new Fir(new List<double> { 0.5, 0.25, -0.125 });
        Assert.Equal(Gain(fir.tick, 4410), fir.magnitude(4410), 6);
        // a[0] = 2 stays stored as given; b and a[1..] are divided by it
        var iir = new SolbeLix.Iir();
        iir.setCoefficients(new List<double> { 1, 0.5 }, new List<double> { 2, -1 });
        var normal = new SolbeLix.Iir(new List<double> { 0.5, 0.25 }, new List<double> { 1, -0.5 });
        // The Iir overload of Gain resets iir before the measurement.
        Assert.Equal(Gain(iir, 4410), iir.magnitude(4410), 6);
        // normal holds the same coefficients already divided by 2, so equal phase delays show both
        // objects compute the same response.
        Assert.Equal(normal.phaseDelay(4410), iir.phaseDelay(4410), 9);
    }
}
