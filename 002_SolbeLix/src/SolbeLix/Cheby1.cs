using System;
using System.Collections.Generic;
using System.Numerics;


namespace SolbeLix
{
    [Serializable]
    public class Cheby1 : Iir
    {
        /// <summary>
        /// Inverse hyperbolic sine in its log form ln(x + √(1 + x²)); x = 1.9654 gives about 1.428.
        /// </summary>
        static private double asinh(double x)
        {
            return Math.Log(x + Math.Sqrt(1 + x * x));
        }

        public List<Complex> getPoles(int order, double ripple)
        {
            // The value under the root is positive only for negative ripple, so ripple is a
            // negative dB figure. A ripple of -1 gives 10^0.1 - 1 ≈ 0.2589 and epsilon ≈ 0.5088.
            double epsilon = Math.Sqrt(Math.Pow(10.0, -ripple/10) - 1);
            // With epsilon 0.5088 and order 2, asinh(1/epsilon) ≈ 1.428, so v0 ≈ 0.714.
            double v0 = asinh(1/epsilon)/order;
            // Negating sinh makes every real part negative. With v0 = 0.714, sinh_v0 ≈ -0.776 and
            // cosh_v0 ≈ 1.266.
            double sinh_v0 = -Math.Sinh(v0);
            double cosh_v0 = Math.Cosh(v0);

            List<Complex> poles = new List<Complex>();
            // Poles are produced in conjugate pairs; an odd order adds its real pole below.
            for (int k = 0; k < order/2;k++)
            {
                // pointer takes the values -order+1, -order+3 and so on below 0, which keeps the
                // angles inside (-π/2, 0). For order 2, k = 0 gives pointer -1, angle -π/4 and
                // pole ≈ -0.549 - 0.895j, followed by its conjugate.
                int pointer = 2 * k + 1 - order;
                double real = sinh_v0 * Math.Cos(pointer*Math.PI/(2.0*order));
                double img = cosh_v0 * Math.Sin(pointer * Math.PI / (2.0 * order));
                Complex pole = new Complex(real,img);
                poles.Add(pole);
                poles.Add(Complex.Conjugate(pole));
            }
            // The middle index, pointer 0, gives the real pole of an odd order.
            if (order % 2 != 0)
                poles.Add(new Complex(sinh_v0, 0));
            return poles;
        }

        public Coefficients lpf(double freq, double ripple, int order)
        {
            double fNorm = freq / SampleRate;
            List<Complex> poles = getPoles(order,ripple);
            // Equals 2·tan(π·fNorm), the prewarped cutoff.
            double wN = 2 * Math.PI*Math.Tan(Math.PI * fNorm) / Math.PI;
            ComplexPlane ctPlane = new ComplexPlane();
            ctPlane.poles = Polynomial.multiply(poles, wN);
            ctPlane.zeros = new List<Complex>();
            ComplexPlane zPlane = ctPlane.BilinearTransform();
            TransferFunction transferFunction = zPlane.getTransferFunction();
            Coefficients coef = transferFunction.getCoefficients();
            // Normalised at z = 1, frequency 0.
            double gain = transferFunction.getGainAt(Complex.One);
            coef.scaleGain(gain);
            setNumerator(coef.b);
            setDenominator(coef.a);
            return coef;
        }

        public Coefficients hpf(double freq, double ripple, int order)
        {
            double fNorm = freq / SampleRate;
            List<Complex> poles = getPoles(order, ripple);
            double wN = 2 * Math.PI*Math.Tan(Math.PI * fNorm) / Math.PI;
            ComplexPlane ctPlane = new ComplexPlane();
            ctPlane.zeros = new List<Complex>();
            ctPlane.poles = new List<Complex>(new Complex[order]);
            for (int i = 0; i < order; i++)
            {
                // As in the Butterworth high-pass, each pole p becomes wN/p and brings a zero at s
                // = 0.
                ctPlane.poles[i] = wN / poles[i];
                ctPlane.zeros.Add(new Complex(0.0, 0.0));
            }

            ComplexPlane zPlane = ctPlane.BilinearTransform();
            TransferFunction transferFunction = zPlane.getTransferFunction();
            Coefficients coef = transferFunction.getCoefficients();
            // Normalised at z = -1, half the sample rate.
            double gain = transferFunction.getGainAt(new Complex(-1.0, 0.0));
            coef.scaleGain(gain);
            setNumerator(coef.b);
            setDenominator(coef.a);
            return coef;
        }

        public Coefficients bpf(double freq1, double freq2, double ripple, int order)
        {
            double f1Norm = freq1 / SampleRate;
            double f2Norm = freq2 / SampleRate;
            List<Complex> poles = getPoles(order, ripple);

            double w1 = 2 * Math.PI*Math.Tan(Math.PI * f1Norm) / Math.PI;
            double w2 = 2 * Math.PI*Math.Tan(Math.PI * f2Norm) / Math.PI;
            double w0 = Math.Sqrt(w1 * w2);
            double bw = w2 - w1;
            ComplexPlane ctPlane = new ComplexPlane();
            ctPlane.poles = new List<Complex>(new Complex[(order * 2)]);
            ctPlane.zeros = new List<Complex>();
            for (int i = 0; i < order; i++)
            {
                // Each pole p splits into the two roots of s² - p·bw·s + w0² = 0, giving 2·order
                // poles and order zeros at s = 0.
                Complex hba = poles[i] * (bw / 2.0);
                Complex temp = Complex.Sqrt(1.0 - Complex.Pow(w0 / hba, 2.0));
                ctPlane.poles[i] = hba * (1.0 + temp);
                ctPlane.poles[order + i] = hba * (1.0 - temp);
                ctPlane.zeros.Add(new Complex(0.0, 0.0));
            }

            ComplexPlane zPlane = ctPlane.BilinearTransform();
            TransferFunction transferFunction = zPlane.getTransferFunction();
            Coefficients coef = transferFunction.getCoefficients();
            // The gain point lies at angle 2π times the mean of the normalised edges.
            double fce = (f1Norm + f2Norm) / 2.0;
            Complex center = Complex.FromPolarCoordinates(1, 2 * Math.PI * fce);
            double gain = transferFunction.getGainAt(center);
            coef.scaleGain(gain);
            setNumerator(coef.b);
            setDenominator(coef.a);
            return coef;
        }

        public Coefficients bsf(double freq1, double freq2, double ripple, int order)
        {
            double f1Norm = freq1 / SampleRate;
            double f2Norm = freq2 / SampleRate;
            List<Complex> poles = getPoles(order, ripple);

            double w1 = 2 * Math.PI*Math.Tan(Math.PI * f1Norm) / Math.PI;
            double w2 = 2 * Math.PI*Math.Tan(Math.PI * f2Norm) / Math.PI;
            double w0 = Math.Sqrt(w1 * w2);
            double bw = w2 - w1;
            ComplexPlane ctPlane = new ComplexPlane();
            ctPlane.poles = new List<Complex>(new Complex[(order * 2)]);
            ctPlane.zeros = new List<Complex>(new Complex[(order * 2)]);
            for (int i = 0; i < order; i++)
            {
                // Band-stop uses hba = (bw/2)/p, with order zeros at +jw0 and order zeros at -jw0.
                Complex hba = (bw / 2.0) / poles[i];
                Complex temp = Complex.Sqrt(1.0 - Complex.Pow(w0 / hba, 2.0));
                ctPlane.poles[i] = hba * (1.0 + temp);
                ctPlane.poles[order + i] = hba * (1.0 - temp);
                ctPlane.zeros[i] = new Complex(0.0, w0);
                ctPlane.zeros[order + i] = new Complex(0.0, -w0);
            }

            ComplexPlane zPlane = ctPlane.BilinearTransform();
            TransferFunction transferFunction = zPlane.getTransferFunction();
            Coefficients coef = transferFunction.getCoefficients();
            
            double gain1 = transferFunction.getGainAt(new Complex(1.0, 0.0));
            double gain2 = transferFunction.getGainAt(new Complex(-1.0, 0.0));

            // Takes the geometric mean of the gains at DC and half the sample rate as the
            // normalising value.
            double geometricAvg = Math.Sqrt(gain1 * gain2);

            coef.scaleGain(geometricAvg);
            setNumerator(coef.b);
            setDenominator(coef.a);
            return coef;
        }
    }
}
