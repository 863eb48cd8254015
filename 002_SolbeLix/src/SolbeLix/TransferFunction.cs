using System.Collections.Generic;
using System.Numerics;

namespace SolbeLix
{
    /// <summary>
    /// Numerator and denominator of a transfer function, coefficients of z^-k in ascending k.
    /// </summary>
    public class TransferFunction
    {
        public List<double> numerator, denominator;

        public Coefficients getCoefficients()
        {
            Coefficients coef = new Coefficients();
            coef.b = numerator;
            coef.a = denominator;
            return coef;
        }

        /// <summary>
        /// The linear magnitude |N(z)/D(z)| at the point z.
        /// </summary>
        public double getGainAt(Complex z)
        {
            return Complex.Abs(evaluate(numerator, z) / evaluate(denominator, z));
        }

        static Complex evaluate(List<double> coeffs, Complex z)
        {
            Complex sum = Complex.Zero;
            Complex zk = Complex.One;
            for (int k = 0; k < coeffs.Count; ++k)
            {
                sum += coeffs[k] / zk;
                zk *= z;
            }
            return sum;
        }
    }
}
