/*
 * Tests the FFT-based modules at 48 kHz: rounding a frequency down to a bin, a periodic spectrum
 * generator, a fast FIR filter checked sample by sample against direct convolution, and two center
 * extractors fed identical and then one-sided stereo sines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BELVOVEX.Dsp.Modules;
using BELVOVEX.Dsp.Modules.Core;
using Xunit;
using static GraphTests;

public class SpectralModuleTests
{
    [Fact]
    public void FftFloorRoundsDownToABinFrequency()
    {
        var floor = new FFTFloor { Size = 2048 };
        // 1000 Hz divided by the bin width 48000/2048 ≈ 23.44 Hz is 42.67, which floors to bin 42
        // at 984.375 Hz.
        Assert.Equal(42 * 48000 / 2048.0, ModuleFilterTests.Feed(floor, new[] { 1000.0 })[0], 9);
    }

    [Fact]
    public void FiniteSpectrumRepeatsAtItsFrequency()
    {
        var fs = new FiniteSpectrum();
        fs["Hz"] = 1000;
        fs["width"] = 0.5;
        var y = GeneratorTests.Run(fs, 4800);
        // 1000 Hz is 48 samples per period, so every sample must equal the one a period later.
        for (int i = 0; i < 4800 - 48; i++) Assert.Equal(y[i], y[i + 48], 6);
        Assert.True(y.Max() > 0.1);
    }

    [Fact]
    public void FastFirFilterEqualsDirectConvolutionDelayed()
    {
        var rnd = new Random(3);
        var fir = Enumerable.Range(0, 20).Select(i => rnd.NextDouble() - 0.5).ToList();
        // a longer kernel runs first, then gives way to the one under test
        var f = new _FastFirFilter(Enumerable.Range(0, 40).Select(i => 0.01 * i).ToList());
        ModuleFilterTests.Feed(f, new double[100]);
        f.UpdateKernel(fir);
        var x = Enumerable.Range(0, 400).Select(i => rnd.NextDouble() - 0.5).ToArray();
        var y = ModuleFilterTests.Feed(f, x);
        // Output 1 gives the latency, here 44, which is 64 minus the 20-tap kernel.
        int d = (int)f[1];
        Assert.Equal(64 - 20, d);
        for (int i = d; i < x.Length; i++)
        {
            double sum = 0;
            // Terms before x[0] are left out, since the warm-up input was all zeros.
            for (int k = 0; k < fir.Count && k <= i - d; k++) sum += fir[k] * x[i - d - k];
            Assert.Equal(sum, y[i], 9);
        }
    }

    [Fact]
    public void CenterExtractorsFindTheCommonPart()
    {
        foreach (var m in new Module[] { new ExtractCenter { Size = 256 }, new StereoSeparator { Size = 256 } })
        {
            var c = Host(m);
            double maxCenter = 0, maxL = 0, maxErr = 0;
            for (int i = 0; i < 4096; i++)
            {
                double s = Math.Sin(2 * Math.PI * 1000 * i / 48000);
                m[0] = s;
                m[1] = s;
                c.Process();
                // The first 1024 samples are skipped so the block processing can settle.
                if (i < 1024) continue;
                maxCenter = Math.Max(maxCenter, Math.Abs(m["C"]));
                maxL = Math.Max(maxL, Math.Abs(m["L"]));
                // With identical channels, C carries the whole sine, L stays near zero, and C
                // matches srcL within 0.05.
                maxErr = Math.Max(maxErr, Math.Abs(m["C"] - m["srcL"]));
            }
            Assert.Equal(256, m["dly"]);
            Assert.Equal(1, maxCenter, 1);
            Assert.True(maxL < 0.05 && maxErr < 0.05);
            // one side only: nothing in common
            c.Reset();
            for (int i = 0; i < 2048; i++)
            {
                m[0] = Math.Sin(2 * Math.PI * 1000 * i / 48000);
                m[1] = 0;
                c.Process();
                // With the right channel silent, C must stay at zero after 1024 samples.
                if (i > 1024) Assert.Equal(0, m["C"], 9);
            }
        }
    }
}
