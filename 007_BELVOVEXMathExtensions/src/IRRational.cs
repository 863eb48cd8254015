/*
 * Holds a pair (A, X) that merges with another pair: A becomes a mean weighted by the other pair's
 * X, and X becomes the product over the sum. A NaN in A marks Empty, which the operators treat as
 * an identity.
 */
using System;

namespace BELVOVEX.MathExtensions
{
    [Serializable]
    public struct IRRational
    {
        public double A;
        public double X;

        public IRRational(double a, double x)
        {
            A = a;
            X = x;
        }

        /// <summary>
        /// A is computed first because it needs the old X. For example, A=2, X=1 with Add(4, 1)
        /// gives X2=2, A=(2+4)/2=3 and X=0.5.
        /// </summary>
        public void Add(double B, double Z)
        {
            double X2 = X + Z;
            A = (A * Z + B * X) / X2;
            X = X * Z / X2;
        }

        public static IRRational operator +(IRRational a, IRRational b)
        {
            if (Double.IsNaN(a.A))
                return b;
            if (Double.IsNaN(b.A))
                return a;
            return new IRRational((a.A * b.X + b.A * a.X) / (a.X + b.X), a.X * b.X / (a.X + b.X));
        }

        public static IRRational operator -(IRRational a, IRRational b)
        {
            if (Double.IsNaN(a.A))
                return -b;
            if (Double.IsNaN(b.A))
                return a;
            return new IRRational((a.A * b.X - b.A * a.X) / (b.X - a.X), a.X * b.X / (b.X - a.X));
        }

        public static IRRational operator -(IRRational a)
        {
            return new IRRational(a.A, -a.X);
        }

        public static IRRational Empty
        {
            get { return new IRRational(Double.NaN, Double.NaN); }
        }
    }
}
