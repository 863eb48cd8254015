/*
 * Checks the transform, convolution, overlap and window code against direct reference
 * computations. The Hartley transform is compared with a summed cosine-plus-sine series, and block
 * convolution with a plain FIR sum. The overlap sequences must give delayed or pitch-keeping
 * output, and the windows must have known values at fixed points. Inputs come from seeded random
 * vectors, so every run sees the same data. Period measures a waveform's period from its rising
 * zero crossings, and the generator and graph tests reuse it.
 */
using System;
using BELVOVEX.Dsp.FFT;
using Xunit;

public class FFTTests
{
    /// <summary>
    /// Returns n values in [-1, 1), because NextDouble lies in [0, 1) and is mapped by v*2-1; the
    /// fixed seed makes each call with the same arguments repeat exactly.
    /// </summary>
    static double[] RandomVector(int n, int seed)
    {
        var rnd = new Random(seed);
        var v = new double[n];
        for (int i = 0; i < n; i++) v[i] = rnd.NextDouble() * 2 - 1;
        return v;
    }

    [Fact]
    public void HartleyTransformIsScaledDhtAndBackTransformInvertsIt()
    {
        int n = 64;
        var x = RandomVector(n, 1);
        var h = (double[])x.Clone();
        var ht = new Hartley(n);
        var spare = new Hartley(n);
        // An instance that was never used must survive two Dispose calls without throwing, or the
        // test fails here.
        spare.Dispose();
        spare.Dispose();
        ht.Transform(h);
        for (int k = 0; k < n; k++)
        {
            double sum = 0;
            for (int i = 0; i < n; i++)
            {
                // Reference DHT bin k is the sum of x[i]·(cos a + sin a) with a = 2πik/n; the
                // assert divides it by n, so Transform includes the 1/n scaling and the round trip
                // below needs BackTransform to be the unscaled sum.
                double a = 2 * Math.PI * i * k / n;
                sum += x[i] * (Math.Cos(a) + Math.Sin(a));
            }
            Assert.Equal(sum / n, h[k], 10);
        }
        ht.BackTransform(h);
        for (int i = 0; i < n; i++) Assert.Equal(x[i], h[i], 10);
        // Assert.Throws requires exactly Exception, not a subclass, for the length 12, which is
        // not a power of two like the other sizes used here.
        Assert.Throws<Exception>(() => new Hartley(12));
    }

    [Fact]
    public void FastConvolutionEqualsDirectConvolutionDelayedByBlockSize()
    {
        var fir = RandomVector(40, 2);
        var conv = new FastConvolution(new SpectralKernel(fir));
        var x = RandomVector(600, 3);
        var y = new double[x.Length];
        for (int i = 0; i < x.Length; i++) y[i] = conv.Process(x[i]);
        int d = conv.Delay;
        // The test pins the delay for a 40-tap kernel at 128 − 40 = 88 samples.
        Assert.Equal(128 - 40, d);
        for (int i = d; i < x.Length; i++)
        {
            double sum = 0;
            // Direct FIR sum for output i shifted back by d; the k <= i - d bound drops taps that
            // would reach before x[0], which count as zero.
            for (int k = 0; k < fir.Length && k <= i - d; k++) sum += fir[k] * x[i - d - k];
            Assert.Equal(sum, y[i], 9);
        }
        // a kernel of another size: the output starts over from the new buffers
        conv.Load(new SpectralKernel(new double[] { 1 }));
        // After loading the one-tap unit kernel, the output is zero for the first 63 calls and
        // then equals x delayed by 63, so no value from the previous kernel appears.
        for (int i = 0; i < 200; i++) Assert.Equal(i < 63 ? 0 : x[i - 63], conv.Process(x[i]), 9);
    }

    [Fact]
    public void OverlapSequenceWithCopyThroughGivesInputDelayedBySize()
    {
        int size = 256;
        var seq = new OverlapSequence(size, 4, 1, 1);
        // The callback copies the first input buffer to the first output buffer over the full
        // length it is given, so the sequence should only add delay.
        seq.ProcessBuffers = (inb, outb, s, full) => Array.Copy(inb[0], outb[0], full);
        var x = RandomVector(3000, 4);
        var y = new double[x.Length];
        for (int i = 0; i < x.Length; i++)
        {
            seq.InputValues[0] = x[i];
            seq.Process();
            y[i] = seq.OutputValues[0];
        }
        // The first 2·size outputs are skipped while the overlapping blocks fill; after that the
        // output must equal the input delayed by size, to 6 decimals.
        for (int i = 2 * size; i < x.Length; i++) Assert.Equal(x[i - size], y[i], 6);
    }

    /// <summary>
    /// Averages the spacing of rising crossings (a sample &lt;= 0 followed by one &gt; 0) from
    /// index from: span from first to last crossing divided by the crossings after the first, e.g.
    /// crossings at 0, 48, 96 give 96 / 2 = 48; with fewer than two crossings this is 0/0, NaN.
    /// </summary>
    public static double Period(double[] y, int from)
    {
        int first = -1, last = -1, count = 0;
        for (int i = from; i < y.Length - 1; i++)
            if (y[i] <= 0 && y[i + 1] > 0)
            {
                if (first < 0) first = i; else count++;
                last = i;
            }
        return (double)(last - first) / count;
    }

    [Fact]
    public void SlowerSequencesKeepTheFrequencyOfASine()
    {
        int size = 512, n = 8192;
        double period = 32;
        var s2 = new Overlap2xSlowerSequence(size, 1);
        var s3 = new Overlap3xSlowerSequence(size, 1);
        var y2 = new double[2 * n];
        var y3 = new double[3 * n];
        for (int i = 0; i < n; i++)
        {
            double v = Math.Sin(2 * Math.PI * i / period);
            s2.InputValues[0] = v;
            s2.Process();
            // Each Process call yields two (or three) output samples, stored interleaved so y2 and
            // y3 are continuous streams at the higher sample count.
            y2[2 * i] = s2.OutputValues[0];
            y2[2 * i + 1] = s2.OutputValues2[0];
            s3.InputValues[0] = v;
            s3.Process();
            y3[3 * i] = s3.OutputValues[0];
            y3[3 * i + 1] = s3.OutputValues2[0];
            y3[3 * i + 2] = s3.OutputValues3[0];
        }
        // Measured after 8·size (12·size) output samples of warm-up, the period must still be 32
        // samples, the same as the input sine.
        Assert.Equal(period, Period(y2, 8 * size), 1);
        Assert.Equal(period, Period(y3, 12 * size), 1);
        double peak = 0;
        for (int i = 8 * size; i < y2.Length; i++) peak = Math.Max(peak, Math.Abs(y2[i]));
        // Amplitude is only bounded loosely, 0.3 to 3, since the overlap-add level is not checked
        // exactly.
        Assert.InRange(peak, 0.3, 3);
    }

    [Fact]
    public void WindowsFillOrMultiply()
    {
        var w = new double[8];
        // A periodic Hann of length 8: 0.5·(1 − cos(2πi/8)) gives 0 at i=0, 0.5 at i=2 and 1 at
        // i=4.
        Windows.Hann(w);
        Assert.Equal(0, w[0], 12);
        Assert.Equal(1, w[4], 12);
        Assert.Equal(0.5, w[2], 12);
        var d = new double[] { 2, 2, 2, 2, 2, 2, 2, 2 };
        // With true as the third argument the window multiplies the existing data instead of
        // overwriting it, so each 2 becomes 2·w[i].
        Windows.Hann(d, -1, true);
        for (int i = 0; i < 8; i++) Assert.Equal(2 * w[i], d[i], 12);
        var b = new double[16];
        Windows.Blackman(b);
        // The 16-point Blackman window peaks at 1 in its middle index 8 and rises toward it.
        Assert.Equal(1, b[8], 9);
        Assert.True(b[1] < b[4] && b[4] < b[8]);
    }

    [Fact]
    public void FhthdAgreesWithHartleyAndSurvivesDisposeAndFinalizer()
    {
        int n = 256;
        var x = RandomVector(n, 5);
        var expected = (double[])x.Clone();
        var ht = new Hartley(n);
        ht.Transform(expected);
        var f = new FHTHD(n);
        var inPlace = (double[])x.Clone();
        f.Transform(inPlace);
        var copy = new double[n];
        // Both the in-place overload and the separate-output overload must match the Hartley
        // result, and the source x must stay unchanged for the later comparisons.
        f.Transform(x, copy);
        for (int i = 0; i < n; i++)
        {
            Assert.Equal(expected[i], inPlace[i], 10);
            Assert.Equal(expected[i], copy[i], 10);
        }
        var back = new double[n];
        f.BackTransform(copy, back);
        f.BackTransform(inPlace);
        for (int i = 0; i < n; i++)
        {
            Assert.Equal(x[i], back[i], 10);
            Assert.Equal(x[i], inPlace[i], 10);
        }
        // Dropping the last reference and forcing a collection runs the finalizer after Dispose;
        // the test only requires this to finish without error.
        f.Dispose();
        f = null;
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }
}
