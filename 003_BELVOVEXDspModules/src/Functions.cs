namespace BELVOVEX.Dsp.Modules
{
    using System;
    using Core;

    /// <summary>
    /// Amplitude to dB conversion
    /// </summary>
    [Serializable]
    public class A2dB : Module
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="A2dB"/> class.
        /// </summary>
        public A2dB()
            : base(1, 1, "")
        {
            CommentIn[0] = "A";
            CommentOut[0] = "dB";
            Scheme.Compact = true;
        }

        /// <summary>
        /// Signal processing procedure
        /// </summary>
        public override void Process()
        {
            // Zero gives negative infinity, and negative input gives NaN.
            Output[0].Value = 20 * Math.Log(Input[0].Value, 10);
        }
    }

    /// <summary>
    /// Inverse cosine
    /// </summary>
    [Serializable]
    public class ArcCos : Module
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ArcCos"/> class.
        /// </summary>
        public ArcCos()
            : base(1, 1)
        {
            Scheme.Compact = true;
        }

        /// <summary>
        /// Performs the specified filter math function
        /// </summary>
        public override void Process()
        {
            Output[0].Value = Math.Acos(Input[0].Value);
        }
    }

    /// <summary>
    /// Inverse cosine hyperbolic
    /// </summary>
    [Serializable]
    public class ArcCosh : Module
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ArcCosh"/> class.
        /// </summary>
        public ArcCosh()
            : base(1, 1)
        {
            Scheme.Compact = true;
        }

        /// <summary>
        /// Performs the specified filter math function
        /// </summary>
        public override void Process()
        {
            double x = Input[0].Value;
            // This is defined only for x >= 1; below that the square root gives NaN.
            Output[0].Value = Math.Log(x + Math.Sqrt(x * x - 1));
        }
    }

    /// <summary>
    /// Inverse sine
    /// </summary>
    [Serializable]
    public class ArcSin : Module
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ArcSin"/> class.
        /// </summary>
        public ArcSin()
            : base(1, 1)
        {
            Scheme.Compact = true;
        }

        /// <summary>
        /// Performs the specified filter math function
        /// </summary>
        public override void Process()
        {
            Output[0].Value = Math.Asin(Input[0].Value);
        }
    }

    /// <summary>
    /// Inverse sine hyperbolic
    /// </summary>
    [Serializable]
    public class ArcSinh : Module
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ArcSinh"/> class.
        /// </summary>
        public ArcSinh()
            : base(1, 1)
        {
            Scheme.Compact = true;
        }

        /// <summary>
        /// Performs the specified filter math function
        /// </summary>
        public override void Process()
        {
            double x = Input[0].Value;
            Output[0].Value = Math.Log(x + Math.Sqrt(x * x + 1));
        }
    }

    /// <summary>
    /// Inverse tangent
    /// </summary>
    [Serializable]
    public class ArcTan : Module
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ArcTan"/> class.
        /// </summary>
        public ArcTan()
            : base(2, 1)
        {
            // The second input defaults to 1, so an unwired atan2 behaves like plain atan(x).
            Input[1].Value = 1;
            Scheme.Compact = true;
        }

        /// <summary>
        /// Performs the specified filter math function
        /// </summary>
        public override void Process()
        {
            Output[0].Value = Math.Atan2(Input[0].Value, Input[1].Value);
        }
    }

    /// <summary>
    /// Inverse tangent hyperbolic
    /// </summary>
    [Serializable]
    public class ArcTanh : Module
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ArcTanh"/> class.
        /// </summary>
        public ArcTanh()
            : base(1, 1)
        {
            Scheme.Compact = true;
        }

        /// <summary>
        /// Performs the specified filter math function
        /// </summary>
        public override void Process()
        {
            double x = Input[0].Value;
            // x = ±1 gives ±infinity, and |x| > 1 gives NaN.
            Output[0].Value = 0.5 * Math.Log((1 + x) / (1 - x));
        }
    }

    /// <summary>
    /// Cosine
    /// </summary>
    [Serializable]
    public class Cos : Module
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Cos"/> class.
        /// </summary>
        public Cos()
            : base(1, 1)
        {
            Scheme.Compact = true;
        }

        /// <summary>
        /// Performs the specified filter math function
        /// </summary>
        public override void Process()
        {
            Output[0].Value = Math.Cos(Input[0].Value);
        }
    }

    /// <summary>
    /// Hyperbolic cosine
    /// </summary>
    [Serializable]
    public class Cosh : Module
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Cosh"/> class.
        /// </summary>
        public Cosh()
            : base(1, 1)
        {
            Scheme.Compact = true;
        }

        /// <summary>
        /// Performs the specified filter math function
        /// </summary>
        public override void Process()
        {
            Output[0].Value = Math.Cosh(Input[0].Value);
        }
    }

    /// <summary>
    /// dB to Amplitude conversion
    /// </summary>
    [Serializable]
    public class Db2A : Module
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Db2A"/> class.
        /// </summary>
        public Db2A()
            : base(1, 1, "")
        {
            CommentIn[0] = "dB";
            CommentOut[0] = "A";
            Scheme.Compact = true;
        }

        /// <summary>
        /// Signal processing procedure
        /// </summary>
        public override void Process()
        {
            Output[0].Value = Math.Pow(10, Input[0].Value / 20);
        }
    }

    /// <summary>
    /// Error function
    /// </summary>
    [Serializable]
    public class Erf : Module
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Erf"/> class.
        /// </summary>
        public Erf()
            : base(1, 1)
        {
            Scheme.Compact = true;
        }

        private double erf(double x)
        {
            // Infinities are handled first, because exp(-x*x) times a rational fit would give NaN
            // or a wrong result.
            if (double.IsNegativeInfinity(x)) { return -1; }
            if (double.IsPositiveInfinity(x)) { return 1; }
            // The fit is evaluated for |x| and the sign is restored at the end, since erf is odd.
            int sign = x < 0 ? 1 : 0;
            x = Math.Abs(x);
            double result;
            // Two rational fits of erfc(x)·exp(x²) are used, switching at 0.8. The second is in t
            // = x - 0.8.
            if (x < 0.8)
            {
                result = (1 + x * (0.907148801721917 + x * (0.4419389783094206 + x * (0.1050200062823498 + (0.011048918643974809 - 7.96235475543561E-06 * x) * x)))) /
                         (1 + x * (2.0355279688175925 + x * (1.7387863323529718 + x * (0.7837550892440851 + (0.1878670671621824 + 0.019366234303930457 * x) * x))));
            }
            else
            {
                double t = x - 0.8;
                result = (0.48910058922311506 + t * (0.5066004576389510 + t * (0.22855768772281393 + t * (0.05043831302845723 + (0.0045882212121447610 - 1.035121625111112E-07 * t) * t)))) /
                         (1 + t * (1.7428289819313885 + t * (1.2652074347300915 + t * (0.4803796772117726 + (0.09594812463750917 + 0.008128336427848108 * t) * t))));
            }
            // The exponential factor is put back here: erf = 1 - fit·exp(-x²).
            result = 1 - result * Math.Exp(-x * x);
            if (sign == 0)
            {
                return result;
            }

            return -result;
        }

        /// <summary>
        /// Performs the specified filter math function
        /// </summary>
        public override void Process()
        {
            Output[0].Value = erf(Input[0].Value);
        }
    }

    /// <summary>
    /// Exponent
    /// </summary>
    [Serializable]
    public class Exp : Module
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Exp"/> class.
        /// </summary>
        public Exp()
            : base(1, 1)
        {
            Scheme.Compact = true;
        }

        /// <summary>
        /// Performs the specified filter math function
        /// </summary>
        public override void Process()
        {
            Output[0].Value = Math.Exp(Input[0].Value);
        }
    }

    /// <summary>
    /// Gaussian function
    /// </summary>
    [Serializable]
    public class Gaussian : Module
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Gaussian"/> class.
        /// </summary>
        public Gaussian()
            : base(1, 1)
        {
        }

        /// <summary>
        /// Performs the specified filter math function
        /// </summary>
        public override void Process()
        {
            double x = Input[0].Value;
            Output[0].Value = Math.Exp(-x * x);
        }
    }

    /// <summary>
    /// Inverse error function
    /// </summary>
    [Serializable]
    public class InverseErf : Module
    {
        private double erfinv(double x)
        {
            // Inputs at or beyond ±1 map to ±infinity instead of going through the logarithm.
            if (x >= 1) { return double.PositiveInfinity; }
            if (x <= -1) { return double.NegativeInfinity; }
            bool sign = x < 0;
            x = Math.Abs(x);
            double a;
            double b;
            double c;
            double res;
            // A central rational fit in a = 0.180625 - x²/4 covers |x| ≤ 0.85. Tail fits are in
            // sqrt(ln 2 - ln(1 - x)).
            if (x <= 0.85)
            {
                a = 0.180625 - 0.250 * x * x;
                b = ((((((887.0940696254552 * a + 11819.493347062295) * a + 23782.041382114385) * a + 16235.862515167575) * a + 4854.886889384388) * a + 697.062665343896) * a + 47.07268811238398) * a + 1.1975323115670913;
                c = ((((((5226.495278852854 * a + 28729.085735721943) * a + 39307.89580009271) * a + 21213.794301586597) * a + 5394.196021424751) * a + 687.1870074920579) * a + 42.31333070160091) * a + 1;
                res = x * b / c;
            }
            else
            {
                a = Math.Sqrt(0.69314718055994530 - Math.Log(1 - x));
                // The tail is split at a = 5 into two fits, shifted by 1.6 and 5.
                if (a <= 5)
                {
                    a -= 1.6;
                    b = ((((((0.0007745450142783414 * a + 0.02272384498926918400) * a + 0.2417807251774506) * a + 1.27045825245236840) * a + 3.6478483247632045) * a + 5.769497221460691) * a + 4.63033784615654600) * a + 1.4234371107496835;
                    c =
                        ((((((1.48598500198403550e-9 * a + 0.0007744145906515771) * a + 0.02149416038425287800) * a + 0.2094506521051275) * a + 0.97547832001787430) * a +
                          2.3707661626024534) * a + 2.903651444541994800) * a + 1.4142135623730951;
                }
                else
                {
                    a -= 5;
                    b = ((((((0.0000002010334399292288 * a + 0.000027115555687434876) * a + 0.0012426609473880784) * a + 0.02653218952657612400) * a + 0.29656057182850487) * a + 1.7848265399172913) *
                         a + 5.463784911164114) * a + 6.657904643501103;
                    c = ((((((2.8910246058729655e-15 * a + 2.0103212076839430e-7) * a + 0.000026110884050805935) * a + 0.00111280099707885970) * a + 0.021036937682720690) * a + 0.19364809469506591) *
                        a + 0.8482908416595164) * a + 1.4142135623730951;
                }
                res = b / c;
            }
            if (sign)
            {
                return -res;
            }

            return res;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InverseErf"/> class.
        /// </summary>
        public InverseErf()
            : base(1, 1)
        {
            Scheme.Compact = true;
        }

        /// <summary>
        /// Performs the specified filter math function
        /// </summary>
        public override void Process()
        {
            Output[0].Value = erfinv(Input[0].Value);
        }
    }

    /// <summary>
    /// Logarithm
    /// </summary>
    [Serializable]
    public class Log : Module
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Log"/> class.
        /// </summary>
        public Log()
            : base(2, 1)
        {
            CommentIn[0] = "argument";
            CommentIn[1] = "base";
            // The base defaults to e, so an unwired base gives the natural logarithm.
            Input[1].Value = Math.E;
        }

        /// <summary>
        /// Performs the specified filter math function
        /// </summary>
        public override void Process()
        {
            Output[0].Value = Math.Log(Input[0].Value, Input[1].Value);
        }
    }

    /// <summary>
    /// Power
    /// </summary>
    [Serializable]
    public class Pow : Module
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Pow"/> class.
        /// </summary>
        public Pow()
            : base(2, 1)
        {
            CommentIn[0] = "argument";
            CommentIn[1] = "power";
        }

        /// <summary>
        /// Performs the specified filter math function
        /// </summary>
        public override void Process()
        {
            Output[0].Value = Math.Pow(Input[0].Value, Input[1].Value);
        }
    }

    /// <summary>
    /// Signum
    /// </summary>
    [Serializable]
    public class Sgn : Module
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Sgn"/> class.
        /// </summary>
        public Sgn()
            : base(1, 1)
        {
            Scheme.Compact = true;
        }

        /// <summary>
        /// Performs the specified filter math function
        /// </summary>
        public override void Process()
        {
            Output[0].Value = Math.Sign(Input[0].Value);
        }
    }

    /// <summary>
    /// Sine
    /// </summary>
    [Serializable]
    public class Sin : Module
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Sin"/> class.
        /// </summary>
        public Sin()
            : base(1, 1)
        {
            Scheme.Compact = true;
        }

        /// <summary>
        /// Performs the specified filter math function
        /// </summary>
        public override void Process()
        {
            Output[0].Value = Math.Sin(Input[0].Value);
        }
    }

    /// <summary>
    /// Sinc
    /// </summary>
    [Serializable]
    public class Sinc : Module
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Sinc"/> class.
        /// </summary>
        public Sinc()
            : base(1, 1)
        {
        }

        /// <summary>
        /// Performs the specified filter math function
        /// </summary>
        public override void Process()
        {
            double x = Input[0].Value;
            // Near zero, sin(x)/x loses precision, and at exactly zero it is NaN. A rational
            // approximation is used instead, and it gives 1 at x = 0.
            if (Math.Abs(x) < 1e-8)
            {
                double xx = x * x;
                Output[0].Value = (1 - 7 * xx / 60) / (1 + xx / 20);
            }
            else
            {
                Output[0].Value = Math.Sin(x) / x;
            }
        }
    }

    /// <summary>
    /// Sine and Cosine
    /// </summary>
    [Serializable]
    public class SinCos : Module
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SinCos"/> class.
        /// </summary>
        public SinCos()
            : base(1, 2)
        {
            CommentOut[0] = "Sin";
            CommentOut[1] = "Cos";
        }

        /// <summary>
        /// Performs the specified filter math function
        /// </summary>
        public override void Process()
        {
            Output[0].Value = Math.Sin(Input[0].Value);
            Output[1].Value = Math.Cos(Input[0].Value);
        }
    }

    /// <summary>
    /// Hyperbolic sine
    /// </summary>
    [Serializable]
    public class Sinh : Module
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Sinh"/> class.
        /// </summary>
        public Sinh()
            : base(1, 1)
        {
            Scheme.Compact = true;
        }

        /// <summary>
        /// Performs the specified filter math function
        /// </summary>
        public override void Process()
        {
            Output[0].Value = Math.Sinh(Input[0].Value);
        }
    }

    /// <summary>
    /// Square
    /// </summary>
    [Serializable]
    public class Sqr : Module
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Sqr"/> class.
        /// </summary>
        public Sqr()
            : base(1, 1)
        {
            Scheme.Compact = true;
        }

        /// <summary>
        /// Performs the specified filter math function
        /// </summary>
        public override void Process()
        {
            Output[0].Value = Input[0].Value * Input[0].Value;
        }
    }

    /// <summary>
    /// Square root
    /// </summary>
    [Serializable]
    public class Sqrt : Module
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Sqrt"/> class.
        /// </summary>
        public Sqrt()
            : base(1, 1)
        {
            Scheme.Compact = true;
        }

        /// <summary>
        /// Performs the specified filter math function
        /// </summary>
        public override void Process()
        {
            Output[0].Value = Math.Sqrt(Input[0].Value);
        }
    }

    /// <summary>
    /// Tangent
    /// </summary>
    [Serializable]
    public class Tan : Module
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Tan"/> class.
        /// </summary>
        public Tan()
            : base(1, 1)
        {
            Scheme.Compact = true;
        }

        /// <summary>
        /// Performs the specified filter math function
        /// </summary>
        public override void Process()
        {
            Output[0].Value = Math.Tan(Input[0].Value);
        }
    }

    /// <summary>
    /// Hyperbolic tangent
    /// </summary>
    [Serializable]
    public class Tanh : Module
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Tanh"/> class.
        /// </summary>
        public Tanh()
            : base(1, 1)
        {
            Scheme.Compact = true;
        }

        /// <summary>
        /// Performs the specified filter math function
        /// </summary>
        public override void Process()
        {
            Output[0].Value = Math.Tanh(Input[0].Value);
        }
    }
}
