/*
 * Holds a filter's poles and zeros through the design chain: BilinearTransform maps an analog set
 * into the z-plane, and getTransferFunction then multiplies the roots out into real numerator and
 * denominator coefficients. MatchedZTransform is another mapping, which keeps the zero count as it
 * is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace SolbeLix
{
    public class ComplexPlane
    {
        public List<Complex> poles, zeros;

        public ComplexPlane BilinearTransform()
        {
            ComplexPlane res = new ComplexPlane();
            res.poles = Polynomial.BilinearTransform(poles);
            List<Complex> newZeros = Polynomial.BilinearTransform(zeros);


            // Zeros short of the pole count lie at analog infinity, which the bilinear map sends
            // to z = -1. Padding gives the numerator the same degree as the denominator.
            res.zeros = Polynomial.extend(newZeros, poles.Count, new Complex(-1, 0));

            return res;
        }

        public TransferFunction getTransferFunction()
        {
            List<Complex> num = Polynomial.expand(zeros);
            List<Complex> den = Polynomial.expand(poles);


            TransferFunction res = new TransferFunction();
            double eps = 1e-10;
            res.numerator = Polynomial.toDouble(num, eps);
            res.denominator = Polynomial.toDouble(den, eps);
            return res;
        }

        public ComplexPlane MatchedZTransform()
        {
            ComplexPlane plane = new ComplexPlane();
            plane.poles = new List<Complex>();
            plane.zeros = new List<Complex>();
            // Maps s to exp(s) with unit sample spacing: magnitude e^Re, angle Im.
            for (int i = 0; i < poles.Count; ++i)
                plane.poles.Add(Complex.FromPolarCoordinates(Math.Exp(poles[i].Real), poles[i].Imaginary));
            for (int i = 0; i < zeros.Count; ++i)
                plane.zeros.Add(Complex.FromPolarCoordinates(Math.Exp(zeros[i].Real), zeros[i].Imaginary));

            return plane;
        }
    }
}
