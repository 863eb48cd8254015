/*
 * Checks the static helpers in MathPlus, the phase arithmetic of ComplexBit and the combining
 * rules of IRRational against fixed values. Inverse functions are checked by round trips. Edge
 * cases cover zero arguments, negative inputs and the infinite inverse at 1.
 */
using System;
using BELVOVEX.MathExtensions;
using Xunit;

public class MathTests
{
    [Fact]
    public void MathPlusPowersErfAndPitch()
    {
        // PowerOf2Floor returns the largest power of two not above its argument, so an exact power
        // such as 128 comes back unchanged.
        Assert.Equal(64, MathPlus.PowerOf2Floor(100));
        Assert.Equal(128, MathPlus.PowerOf2Floor(128));
        Assert.Equal(0.8427007929, MathPlus.Erf(1), 7);
        Assert.Equal(-0.8427007929, MathPlus.Erf(-1), 7);
        foreach (var x in new[] { -0.9, -0.3, 0.1, 0.5, 0.99 })
            Assert.Equal(x, MathPlus.Erf(MathPlus.InverseErf(x)), 7);
        Assert.Equal(double.PositiveInfinity, MathPlus.InverseErf(1));
        // Pitch follows MIDI note numbers, with note 69 at 440 Hz and 12 notes per octave, so 880
        // Hz is note 81.
        Assert.Equal(81, MathPlus.F2P(880), 12);
        Assert.Equal(440, MathPlus.P2F(69), 12);
        Assert.Equal(6, MathPlus.GCD(24, 18));
        // When one argument is zero, GCD returns the other.
        Assert.Equal(7, MathPlus.GCD(7, 0));
        Assert.Equal(5, MathPlus.GCD(0, 5));
    }

    [Fact]
    public void ComplexBitArithmeticWorksOnPhases()
    {
        var i = ComplexBit.ImaginaryOne;
        // Phases here follow ComplexBit's own arithmetic rather than ordinary complex numbers; for
        // instance, One + One has real part −1.
        Assert.Equal(2, (i * i).Phase());
        Assert.Equal(1, (new ComplexBit(2) / i).Phase());
        Assert.Equal(3, (ComplexBit.One / i).Phase());
        Assert.Equal(0, (new ComplexBit(3) * i).Phase());
        var sum = ComplexBit.One + ComplexBit.One;
        Assert.Equal(-1, sum.Re);
        Assert.Equal(ComplexBit.Zero, i - i);
        // Zero has no phase. Asking for one throws a plain Exception, and Assert.Throws matches
        // only that exact type.
        Assert.Throws<Exception>(() => ComplexBit.Zero.Phase());
    }

    [Fact]
    public void IRRationalCombinesLikeParallelResistances()
    {
        // (2, 1) combined with (4, 3) gives A 2.5 and X 0.75, and subtracting (2, 1) recovers (4,
        // 3) to nine decimals.
        var c = new IRRational(2, 1) + new IRRational(4, 3);
        Assert.Equal(2.5, c.A, 12);
        Assert.Equal(0.75, c.X, 12);
        var back = c - new IRRational(2, 1);
        Assert.Equal(4, back.A, 9);
        Assert.Equal(3, back.X, 9);
        // Empty acts as the identity for +.
        var e = IRRational.Empty + new IRRational(4, 3);
        Assert.Equal(4, e.A);
        var r = new IRRational(2, 1);
        // The in-place Add must give the same result as the + operator.
        r.Add(4, 3);
        Assert.Equal(c.A, r.A, 12);
        Assert.Equal(c.X, r.X, 12);
    }

    [Fact]
    public void InverseHyperbolicsCoverBothSigns()
    {
        // Both functions are odd, so a negative argument gives the negated result of the positive
        // one.
        Assert.Equal(0.4812118251, MathPlus.ArcCsch(2), 9);
        Assert.Equal(-0.4812118251, MathPlus.ArcCsch(-2), 9);
        Assert.Equal(0.5493061443, MathPlus.ArcCoth(2), 9);
        Assert.Equal(-0.5493061443, MathPlus.ArcCoth(-2), 9);
    }
}
