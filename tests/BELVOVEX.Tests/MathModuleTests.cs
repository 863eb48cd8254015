/*
 * Tests the arithmetic and function modules by putting values on their input pins and reading the
 * outputs after one Process. Out does this for a single module: it hosts the module, sets inputs 0
 * onward from its arguments and returns output 0. CAdd and CMul are instead wired to the
 * complex-valued CSaw, so both the real and imaginary parts of their inputs are set.
 */
using System;
using System.Linq;
using BELVOVEX.Dsp.Modules;
using BELVOVEX.Dsp.Modules.Core;
using Xunit;
using static GraphTests;

public class MathModuleTests
{
    static double Out(Module m, params double[] inputs)
    {
        var c = Host(m);
        for (int i = 0; i < inputs.Length; i++) m[i] = inputs[i];
        c.Process();
        return m[0];
    }

    [Fact]
    public void ArithmeticModulesCombineTheirInputs()
    {
        var a = new Const { Value = 3 };
        var saw = new CSaw(); saw["Hz"] = 12000; saw["A"] = 1;
        var cadd = new CAdd();
        var cmul = new CMul();
        Module.Wire(saw, 0, 0, cadd); Module.Wire(a, 0, 1, cadd);
        // Both cmul inputs take the saw, so its output must be the square of the saw's complex
        // value.
        Module.Wire(saw, 0, 0, cmul); Module.Wire(saw, 0, 1, cmul);
        var c = Host(a, saw, cadd, cmul);
        c.Process();
        // Adding the real constant 3 shifts only the real part, and the imaginary part passes
        // through unchanged.
        Assert.Equal(saw.Output[0].Value + 3, cadd[0], 12);
        Assert.Equal(saw.Output[0].Imaginary, cadd.Output[0].Imaginary, 12);
        var z = new System.Numerics.Complex(saw.Output[0].Value, saw.Output[0].Imaginary);
        Assert.Equal((z * z).Real, cmul[0], 12);
        Assert.Equal((z * z).Imaginary, cmul.Output[0].Imaginary, 12);

        Assert.Equal(1, Out(new Sub(), 5, 4));
        // With a single input, Sub negates it.
        var neg = new Sub { Count = 1 };
        Assert.Equal(-5, Out(neg, 5));
        // Mix averages its inputs: (3+4+2)/3 = 3. Add sums the same inputs to 9 and Mul multiplies
        // them to 24.
        Assert.Equal(3, Out(new Mix { Count = 3 }, 3, 4, 2));
        Assert.Equal(9, Out(new Add { Count = 3 }, 3, 4, 2));
        Assert.Equal(24, Out(new Mul { Count = 3 }, 3, 4, 2));
        Assert.Equal(0.75, Out(new Div(), 3, 4));
        var ms = new MSMatrix();
        // From left 3 and right 1, MSMatrix gives M = (3+1)/2 = 2 and S = (3−1)/2 = 1.
        Out(ms, 3, 1);
        Assert.Equal(new[] { 2.0, 1.0 }, new[] { ms["M"], ms["S"] });
        // RationalScaler multiplies by _Numerator/Denominator: 8 × 3/4 = 6. Its Name shows the
        // factor as *3/4.
        var rs = new RationalScaler { _Numerator = 3, Denominator = 4 };
        Assert.Equal(6, Out(rs, 8));
        Assert.Equal("*3/4", rs.Name);
    }

    [Fact]
    public void FunctionModulesComputeTheirFunctions()
    {
        // A2dB is 20·log10 of the amplitude, so 0.5 gives about −6.0206, and Db2A inverts it.
        Assert.Equal(-6.0206, Out(new A2dB(), 0.5), 4);
        Assert.Equal(0.5, Out(new Db2A(), -6.0205999), 6);
        // Each inverse function is checked by a round trip through its forward function.
        Assert.Equal(0.4, Out(new InverseErf(), Out(new Erf(), 0.4)), 7);
        Assert.Equal(0.8427007929, Out(new Erf(), 1), 7);
        // Log takes its base on input 1 (log₂ 8 = 3), Pow its exponent (2³ = 8), and ArcTan two
        // inputs, where (1, 1) gives π/4.
        Assert.Equal(3, Out(new Log(), 8, 2), 12);
        Assert.Equal(8, Out(new Pow(), 2, 3), 12);
        Assert.Equal(Math.PI / 4, Out(new ArcTan(), 1, 1), 12);
        Assert.Equal(0.5, Out(new ArcTanh(), Out(new Tanh(), 0.5)), 12);
        Assert.Equal(0.5, Out(new ArcSinh(), Out(new Sinh(), 0.5)), 12);
        Assert.Equal(1.5, Out(new ArcCosh(), Out(new Cosh(), 1.5)), 12);
        // Sinc is sin(x)/x without a π factor, and at 0 it gives the limit value 1.
        Assert.Equal(1, Out(new Sinc(), 0), 12);
        Assert.Equal(Math.Sin(2) / 2, Out(new Sinc(), 2), 12);
        Assert.Equal(5, Out(new Abs(), -5));
        // BitSign maps a negative input to 0.
        Assert.Equal(0, Out(new BitSign(), -0.1));
        var sc = new SinCos();
        Out(sc, Math.PI / 3);
        // The Cos output at π/3 is 0.5.
        Assert.Equal(0.5, sc["Cos"], 12);
        // Gaussian is exp(−x²), so 2 gives e⁻⁴.
        Assert.Equal(Math.Exp(-4), Out(new Gaussian(), 2), 12);
        Assert.Equal(9, Out(new Sqr(), Out(new Sqrt(), 9)), 12);
    }
}
