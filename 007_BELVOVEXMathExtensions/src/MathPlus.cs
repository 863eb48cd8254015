using System;

namespace BELVOVEX.MathExtensions
{
    /// <summary>
    /// An extension of the .NET Framework math methods.
    /// </summary>
    public static class MathPlus
    {
        /// <summary>
        /// The nearest power of 2 equal to or less than x.
        /// </summary>
        public static int PowerOf2Floor(int x)
        {
            // x must be positive; zero or negative input gives a NaN or infinite log and the cast
            // to int has no defined result. Example: 100 gives log2 6.64, floor 6, 64.
            return (int)Math.Pow(2d, Math.Floor(Math.Log(x, 2d)));
        }

        /// <summary>
        /// Base 10 logarithmic rounding down to a power of 10:
        /// 100 > x >= 10 -> x = 10
        /// 10 > x >= 1 -> x = 1
        /// 1 > x >= 0.1 -> x = 0.1
        /// Negative numbers are rounded down as well: -1 > x >= -10 -> x = -10.
        /// </summary>
        public static double LogFloor(double x)
        {
            bool sign = true;
            if (x < 0d)
            {
                sign = false;
                x = -x;
            }
            // Zero gives log -Infinity and p = 0, so the p != 0 guards leave r = x and the result
            // is 1 times nothing, i.e. 1.
            double log = Math.Log10(x);
            log = Math.Floor(log);
            double p = Math.Pow(10d, log);

            double r = x;
            if (p != 0d)
                r = x / p;

            // For positive x the result is always p itself; for negative x the magnitude moves up
            // to the next power so the value still rounds toward minus infinity. Example: -3 gives
            // p = 1, r = 3, y = 10, result -10.
            double y = 1d;
            if (sign)
            {
                if (r > 1d)
                    y = 1d;
            }
            else
            {
                if (r > 1d)
                    y = 10d;
            }

            double z = y;
            if (p != 0d)
                z *= p;
            if (!sign)
                z = -z;
            return z;
        }

        /// <summary>
        /// Base 10 logarithmic rounding down to 1, 2, 2.5 or 5 times a power of 10:
        /// 10 > x > 5 -> x = 5
        /// 5 >= x > 2.5 -> x = 2.5
        /// 2.5 >= x > 2 -> x = 2
        /// 2 >= x >= 1 -> x = 1
        /// and likewise for every power of 10.
        /// Negative numbers are rounded down as well. 
        /// </summary>
        public static double LogFloor125(double x)
        {
            bool sign = true;
            if (x < 0d)
            {
                sign = false;
                x = -x;
            }
            // The sign is split off first so the 1-2-2.5-5 steps work on the magnitude; negative
            // inputs then use the ceiling steps on the magnitude so the result still rounds down.
            double log = Math.Log10(x);
            log = Math.Floor(log);
            double p = Math.Pow(10d, log);

            double r = x;
            if (p != 0d)
                r = x / p;

            double y = 1d;
            if (sign)
            {
                // Conditions run in rising order so the last true one wins. Example: 3.7 gives r =
                // 3.7, y = 2.5.
                if (r > 1d)
                    y = 1d;  
                if (r > 2d)
                    y = 2d;  
                if (r > 2.5)
                    y = 2.5;
                if (r > 5d)
                    y = 5d;  
            }
            else
            {
                // Descending order lets the smallest step not below r win. Example: -3.7 gives y =
                // 5, result -5.
                if (r < 10d)
                    y = 10d;  
                if (r < 5d)
                    y = 5d;   
                if (r < 2.5)
                    y = 2.5; 
                if (r < 2d)
                    y = 2d; 
                if (r < 1d)
                    y = 1d; 
            }

            double z = y;
            if (p != 0d)
                z *= p;
            if (!sign)
                z = -z;
            return z;
        }

        /// <summary>
        /// Base 10 logarithmic rounding up to a power of 10:
        /// 100 >= x > 10 -> x = 100
        /// 10 >= x > 1 -> x = 10
        /// 1 >= x > 0.1 -> x = 1
        /// Negative numbers are rounded up as well: -1 >= x > -10 -> x = -1.
        /// </summary>
        public static double LogCeiling(double x)
        {
            bool sign = true;
            if (x < 0d)
            {
                sign = false;
                x = -x;
            }
            double log = Math.Log10(x);
            log = Math.Floor(log);
            double p = Math.Pow(10d, log);

            double r = x;
            if (p != 0d)
                r = x / p;

            // For negative x the magnitude is floored so the value rounds up, toward zero.
            // Example: -37 gives p = 10, r = 3.7, y = 1, result -10.
            double y = 1d;
            if (sign)
            {
                if (r > 1d)
                    y = 10d;
            }
            else
            {
                if (r > 1d)
                    y = 1d;
            }

            double z = y;
            if (p != 0d)
                z *= p;
            if (!sign)
                z = -z;
            return z;
        }

        /// <summary>
        /// Base 10 logarithmic rounding up to 1, 2, 2.5 or 5 times a power of 10:
        /// 10 > x >= 5 -> x = 10
        /// 5 > x >= 2.5 -> x = 5
        /// 2.5 > x >= 2 -> x = 2.5
        /// 2 > x >= 1 -> x = 2
        /// and likewise for every power of 10.
        /// Negative numbers are rounded up as well. 
        /// </summary>
        public static double LogCeiling125(double x)
        {
            bool sign = true;
            if (x < 0d)
            {
                sign = false;
                x = -x;
            }
            double log = Math.Log10(x);
            log = Math.Floor(log);
            double p = Math.Pow(10d, log);

            double r = x;
            if (p != 0d)
                r = x / p;

            double y = 1d;
            if (sign)
            {
                // Smallest of 1, 2, 2.5, 5, 10 not below r. Example: 37 gives r = 3.7, y = 5,
                // result 50.
                if (r < 10d)
                    y = 10d;
                if (r < 5d)
                    y = 5d;
                if (r < 2.5)
                    y = 2.5;
                if (r < 2d)
                    y = 2d;
                if (r < 1d)
                    y = 1d;
            }
            else
            {
                if (r > 1d)
                    y = 1d;
                if (r > 2d)
                    y = 2d;
                if (r > 2.5)
                    y = 2.5;
                if (r > 5d)
                    y = 5d;
            }

            double z = y;
            if (p != 0d)
                z *= p;
            if (!sign)
                z = -z;
            return z;
        }

        /// <summary>
        /// Whether is is a round number -
        /// integer within the precision of the floating-point representation.
        /// </summary>
        public static bool IsRound(double x)
        {
            // double.Epsilon is the smallest positive subnormal, so only an exact difference of
            // zero counts as round.
            if (Math.Abs(Math.Floor(x) - x) < double.Epsilon)
                return true;
            return false;
        }

        /// <summary>
        /// Round to a nearest - less or equal - multiple.
        /// </summary>
        public static double FloorTo(double x, double delta)
        {
            // delta must be non-zero; a negative delta reverses the rounding direction. Example:
            // FloorTo(7.3, 2) = 6.
            return Math.Floor(x / delta) * delta;
        }

        /// <summary>
        /// Round to a nearest - more or equal - multiple.
        /// </summary>
        public static double CeilingTo(double x, double delta)
        {
            return Math.Ceiling(x / delta) * delta;
        }

        /// <summary>
        /// Round to a nearest multiple.
        /// </summary>
        public static double RoundTo(double x, double delta)
        {
            return Math.Round(x / delta) * delta;
        }

        /// <summary>
        /// Rescale a value from one range to another.
        /// </summary>
        public static double Rescale(double x, double xmin, double xmax, double lo, double hi)
        {
            // Maps xmin to lo and xmax to hi; xmin equal to xmax divides by zero. x outside the
            // source range extrapolates. Example: 5 in 0..10 to 100..200 gives 150.
            return lo + (x - xmin) * (hi - lo) / (xmax - xmin);
        }

        /// <summary>
        /// Rescale a value from one range to another.
        /// </summary>
        public static float Rescale(float x, float xmin, float xmax, float lo, float hi)
        {
            return lo + (x - xmin) * (hi - lo) / (xmax - xmin);
        }

        /// <summary>
        /// Interpolate between a and b where x is the point between 0 and 1.
        /// </summary>
        public static double Interpolate(double a, double b, double x)
        {
            // x is not clamped, so values outside 0..1 extrapolate.
            return a + x * (b - a);
        }

        /// <summary>
        /// Interpolate between a and b where x is the point between 0 and 1.
        /// </summary>
        public static float Interpolate(float a, float b, float x)
        {
            return a + x * (b - a);
        }

        /// <summary>
        /// Zoom a range.
        /// </summary>
        public static void Zoom(ref double l, ref double r, double factor)
        {
            // Keeps the centre fixed and scales the width by factor; factor below 1 narrows.
            // Example: l = 0, r = 10, factor 0.5 gives 2.5..7.5.
            double d1 = r - l;
            double d2 = d1 * factor;
            double d3 = d1 - d2;
            l = l + 0.5 * d3;
            r = r - 0.5 * d3;
        }

        /// <summary>
        /// Zoom a range.
        /// </summary>
        public static void Zoom(ref float l, ref float r, float factor)
        {
            float d1 = r - l;
            float d2 = d1 * factor;
            float d3 = d1 - d2;
            l = l + 0.5f * d3;
            r = r - 0.5f * d3;
        }

        /// <summary>
        /// Compute a panning value relative to a range.
        /// </summary>
        public static double Pan(double l, double r)
        {
            // Balance of two levels in -1..1 for non-negative inputs; l = -r with l != r divides
            // by zero.
            if (l == r)
                return 0d;
            return (r - l) / (r + l);
        }

        /// <summary>
        /// Compute a panning value relative to a range.
        /// </summary>
        public static double Pan(double low, double x, double high)
        {
            if (high == low)
                return 0d;
            // Maps low to -1, high to 1 and the midpoint to 0.
            return -1d + 2d * (x - low) / (high - low);
        }

        /// <summary>
        /// Compute a panning value relative to a range.
        /// </summary>
        public static double Pan(double low, double x1, double x2, double high)
        {
            double a = x1;
            double b = x2;
            if (b < a)
            {
                a = x2;
                b = x1;
            }

            // Positions a window of width b - a inside the range: -1 when it touches low, 1 when
            // it touches high. Example: range 0..10, window 2..4 gives r = 8 and -1 + 2*2/8 =
            // -0.5.
            double r = (high - low) + a - b;
            if (r == 0d)
                return 0d;
            return -1d + 2d * (a - low) / r;
        }

        /// <summary>
        /// Compute a pitch number (MIDI) from its frequency in hertz
        /// where A₄ = 440 Hz = pitch 69.
        /// </summary>
        public static double F2P(double frequency)
        {
            // Frequency must be positive. Example: 880 Hz gives 69 + 12 = 81.
            return 69d + 12d * Math.Log(frequency / 440d, 2d);
        }

        /// <summary>
        /// Compute frequency (hertz) from a MIDI note (pitch) number
        /// where A₄ = 440 Hz = pitch 69.
        /// </summary>
        public static double P2F(double pitch)
        {
            return 440d * Math.Pow(2d, (pitch - 69d) / 12d);
        }

        /// <summary>
        /// Convert from decibels to amplitude.
        /// </summary>
        public static double dB2A(double level)
        {
            // Example: -6 dB gives about 0.501; A2dB is its inverse, and amplitude 0 gives
            // -Infinity.
            return Math.Pow(10d, level / 20d);
        }

        /// <summary>
        /// Convert from amplitude to decibels.
        /// </summary>
        public static double A2dB(double amplitude)
        {
            return 20d * Math.Log10(amplitude);
        }

        /// <summary>
        /// Compute the error function.
        /// </summary>
        public static double Erf(double x)
        {
            if (double.IsNegativeInfinity(x))
                return -1d;
            if (double.IsPositiveInfinity(x))
                return 1d;
            // Works on |x| and restores the sign at the end, since erf(-x) = -erf(x).
            int s = (x < 0d) ? 1 : 0;
            x = Math.Abs(x);
            double r = 0d;
            // Two rational fits of erfc(x)·exp(x²), one below 0.8 and one in z = x - 0.8 above, so
            // each stays in the range it was fitted for.
            if (x < 0.8)
            {
                r = (1d + x * (0.907148801721917 + x * (0.44193897830942064 + x * (0.1050200062823498 + (0.011048918643974809 - 7.96235475543561e-06d * x) * x)))) /
                    (1d + x * (2.0355279688175925 + x * (1.7387863323529718 + x * (0.7837550892440851 + (0.1878670671621824 + 0.019366234303930457d * x) * x))));
            }
            else
            {
                double z = x - 0.8;
                r = (0.48910058922311506 + z * (0.506600457638951 + z * (0.22855768772281393 + z * (0.05043831302845723 + (0.004588221212144761 - 1.035121625111112e-07d * z) * z)))) /
                    (1d + z * (1.7428289819313885 + z * (1.2652074347300915 + z * (0.4803796772117726 + (0.09594812463750917 + 0.008128336427848108d * z) * z))));
            }
            // erf = 1 - erfc; at large x exp(-x*x) underflows to zero and the result becomes
            // exactly 1.
            r = 1d - r * Math.Exp(-x * x);
            // error function is antisymmetric
            if(s == 0)
                return r;
            else
                return -r;
        }

        /// <summary>
        /// Compute the inverse error function.
        /// </summary>
        /// <param name="x">The argument within +/-1, exclusive.</param>
        public static double InverseErf(double x)
        {
            // The domain ends at ±1 exclusive; at or beyond it an infinity is returned, never an
            // exception. NaN passes every test and yields NaN.
            if (x >= 1d)
                return double.PositiveInfinity;
            if (x <= -1d)
                return double.NegativeInfinity;
            bool negative = false;
            if (x < 0d)
            {
                negative = true;
                x = -x;
            }
            double q, r, num, den;
            // Central region: rational approximation in q = 0.180625 - x²/4, multiplied by x to
            // keep the odd symmetry.
            if (x <= 0.85)
            {
                q = 0.180625 - 0.25 * x * x;
                num = (((((((887.0940696254552 * q +
                  11819.493347062295) * q +
                  23782.041382114385) * q +
                  16235.862515167575) * q +
                  4854.886889384388) * q +
                  697.062665343896) * q +
                  47.07268811238398) * q +
                  1.1975323115670913);
                den = (((((((5.2264952788528545610e+3 * q +
                 2.8729085735721942674e+4) * q +
                 3.9307895800092710610e+4) * q +
                 2.1213794301586595867e+4) * q +
                 5.3941960214247511077e+3) * q +
                 6.8718700749205790830e+2) * q +
                 4.2313330701600911252e+1) * q + 1.0);
                r = x * num / den;
            }
            else
            {
                // Tail region: q = sqrt(ln 2 - ln(1 - x)), with a separate fit for q above 5 so
                // values very close to 1 keep precision.
                q = System.Math.Sqrt(0.6931471805599453 - System.Math.Log(1.0 - x));
                if (q <= 5.0)
                {
                    q = q - 1.6e+0;
                    num = (((((((7.7454501427834140764e-4 * q +
              2.2723844989269184944e-2) * q +
              2.4178072517745061177e-1) * q +
              1.2704582524523684015e+0) * q +
              3.6478483247632045036e+0) * q +
              5.7694972214606914055e+0) * q +
              4.6303378461565452959e+0) * q +
              1.4234371107496835512e+0);
                    den = (((((((1.4859850019840355905e-9 * q +
              7.7441459065157709165e-4) * q +
              2.1494160384252876777e-2) * q +
              2.0945065210512749128e-1) * q +
              9.7547832001787427186e-1) * q +
              2.3707661626024532365e+0) * q +
              2.9036514445419946173e+0) * q +
              1.4142135623730950761e+0);
                }
                else
                {
                    q = q - 5.0;
                    num = (((((((2.0103343992922881010e-7 * q +
              2.7115555687434876613e-5) * q +
              1.2426609473880784386e-3) * q +
              2.6532189526576123093e-2) * q +
              2.9656057182850489123e-1) * q +
              1.7848265399172913358e+0) * q +
              5.4637849111641143699e+0) * q +
              6.6579046435011037772e+0);
                    den = (((((((2.8910246058729655977e-15 * q +
              2.0103212076839430299e-7) * q +
              2.6110884050805935e-5) * q +
              1.1128009970788596446e-3) * q +
              2.1036937682720693510e-2) * q +
              0.19364809469506591) * q +
              8.4829084165951638274e-1) * q +
              1.4142135623730950761e+0);
                }
                r = num / den;
            }
            if (negative)
                return -r;
            else
                return r;        
        }

        /// <summary>
        /// Greatest common divisor.
        /// </summary>
        public static int GCD(int a, int b)
        {
            // Subtraction form of Euclid; arguments must not be negative, since a negative value
            // never reaches a == b, and a zero gives the other argument. Large ratios take many
            // steps, for example GCD(1000000, 1) loops 999999 times.
            while (a != b && a != 0 && b != 0)
            {
                if (a > b)
                    a -= b;
                else
                    b -= a;
            }
            return a == 0 ? b : a;
        }

        /// <summary>
        /// Evaluate the unnormalized sinc function.
        /// </summary>
        public static double Sinc(double x)
        {
            x = Math.Abs(x);
            // Near zero sin(x)/x loses precision and is 0/0 at zero, so a rational approximation
            // is used that gives exactly 1 at x = 0.
            if (x < 0.01)
            {
                double d = x * x;
                return (166320d + d * (-22260d + 551d * d)) / (166320d + d * (5460d + 75d * d));
            }
            return Math.Sin(x) / x;
        }

        /// <summary>
        /// Cotangent.
        /// </summary>
        public static double Cot(double x)
        {
            // Infinite or very large at multiples of pi, where the sine is zero or near it.
            return Math.Cos(x) / Math.Sin(x);
        }

        /// <summary>
        /// Hyperbolic sine.
        /// </summary>
        public static double Sinh(double x)
        {
            return 0.5 * (Math.Exp(x) - Math.Exp(-x));
        }

        /// <summary>
        /// Hyperbolic cosine.
        /// </summary>
        public static double Cosh(double x)
        {
            return 0.5 * (Math.Exp(x) + Math.Exp(-x));
        }

        /// <summary>
        /// Hyperbolic tangent.
        /// </summary>
        public static double Tanh(double x)
        {
            // Both exponentials overflow for |x| above about 710, giving Infinity/Infinity = NaN
            // rather than ±1.
            return (Math.Exp(x) - Math.Exp(-x)) / (Math.Exp(x) + Math.Exp(-x));
        }

        /// <summary>
        /// Hyperbolic cotangent.
        /// </summary>
        public static double Coth(double x)
        {
            // x = 0 divides by zero.
            return (Math.Exp(x) + Math.Exp(-x)) / (Math.Exp(x) - Math.Exp(-x));
        }

        /// <summary>
        /// Hyperbolic secant.
        /// </summary>
        public static double Sech(double x)
        {
            return 2d / (Math.Exp(x) + Math.Exp(-x));
        }

        /// <summary>
        /// Hyperbolic cosecant.
        /// </summary>
        public static double Csch(double x)
        {
            return 2d / (Math.Exp(x) - Math.Exp(-x));
        }

        /// <summary>
        /// Inverse hyperbolic sine.
        /// </summary>
        public static double ArcSinh(double x)
        {
            return Math.Log(x + Math.Sqrt(x * x + 1d));
        }

        /// <summary>
        /// Inverse hyperbolic cosine.
        /// </summary>
        public static double ArcCosh(double x)
        {
            // Using |x| returns the positive branch for negative inputs too; |x| below 1 gives
            // NaN.
            x = Math.Abs(x);
            return Math.Log(x + Math.Sqrt(x - 1d) * Math.Sqrt(x + 1d));
        }

        /// <summary>
        /// Inverse hyperbolic tangent.
        /// </summary>
        public static double ArcTanh(double x)
        {
            // Defined for |x| < 1; ±1 gives ±Infinity.
            return 0.5 * (Math.Log(1d + x) - Math.Log(1d - x));
        }

        /// <summary>
        /// Inverse hyperbolic cotangent.
        /// </summary>
        public static double ArcCoth(double x)
        {
            return 0.5 * Math.Log((x + 1d) / (x - 1d));
        }

        /// <summary>
        /// Inverse hyperbolic secant.
        /// </summary>
        public static double ArcSech(double x)
        {
            // Defined for 0 < x <= 1; zero gives Infinity.
            return Math.Log((1d + Math.Sqrt(1d - x * x)) / x);
        }

        /// <summary>
        /// Inverse hyperbolic cosecant.
        /// </summary>
        public static double ArcCsch(double x)
        {
            // The function is odd; the log form below holds for positive x.
            if (x < 0d)
                return -ArcCsch(-x);
            return Math.Log((1d + Math.Sqrt(1d + x * x)) / x);
        }

        /// <summary>
        /// The sign of a number.
        /// </summary>
        public static double Sign(double x)
        {
            // Math.Abs folds -0.0 into the zero case, and NaN falls through to 1.
            if (Math.Abs(x) == 0d)
                return 0d;
            else if (x < 0d)
                return -1d;
            else
                return 1d;
        }
    }
}
