/*
 * Designs digital Butterworth low-pass, high-pass, band-pass and band-stop filters. Each design
 * transforms the unit-circle prototype poles in the analog plane using tan-prewarped frequencies,
 * then maps them with ComplexPlane.BilinearTransform. It normalises the transfer function's gain
 * at one z-plane point, stores numerator and denominator in the Iir base and returns the
 * coefficients.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace SolbeLix
{
    [Serializable]
    public class Butterworth : Iir
    {
        /// <summary>
        /// The same pole placement as the BELVOVEX Butterworth, written as order / 2.0.
        /// </summary>
        public List<Complex> getPoles(int order)
        {
            Complex[] poles = new Complex[order];
            for (int k = 0; k < order; k++)
            {
                // For order 3 the angles are 2π/3, π and 4π/3, so the middle pole is the real
                // value -1.
                double theta = ((order / 2.0 + 0.5 + k) * Math.PI) / order;
                poles[k] = Complex.FromPolarCoordinates(1, theta);
            }
            return new List<Complex>(poles);
        }

        public Coefficients lpf(double freq, int order)
        {
            // A cutoff of 0 returns null before anything is stored.
            if (freq == 0) return null;
            double fNorm = freq / SampleRate;
            List<Complex> poles = getPoles(order);
            // Prewarped cutoff: fNorm = 0.25 gives tan(π/4) = 1, so wN = 2.
            double wN = 2 * Math.Tan(Math.PI * fNorm);
            ComplexPlane ctPlane = new ComplexPlane();
            ctPlane.poles = Polynomial.multiply(poles, wN);
            ctPlane.zeros = new List<Complex>();
            ComplexPlane zPlane = ctPlane.BilinearTransform();
            TransferFunction transferFunction = zPlane.getTransferFunction();
            Coefficients coef = transferFunction.getCoefficients();
            // Normalised at z = 1, which is DC.
            double gain = transferFunction.getGainAt(Complex.One);
            coef.scaleGain(gain);
            setNumerator(coef.b);
            setDenominator(coef.a);
            return coef;
        }

        public Coefficients hpf(double freq, int order)
        {
            double fNorm = freq / SampleRate;
            List<Complex> poles = getPoles(order);
            // Equals 2·tan(π·fNorm), since the 2π and the π cancel.
            double wN = 2 * Math.PI*Math.Tan(Math.PI * fNorm) / Math.PI;
            ComplexPlane ctPlane = new ComplexPlane();
            ctPlane.poles = new List<Complex>(new Complex[order]);
            ctPlane.zeros = new List<Complex>();
            for (int i = 0; i < order; i++)
            {
                // Low-pass to high-pass: each pole p becomes wN/p and brings a zero at s = 0.
                ctPlane.poles[i] = wN / poles[i];
                ctPlane.zeros.Add(new Complex(0.0, 0.0));
            }

            ComplexPlane zPlane = ctPlane.BilinearTransform();
            TransferFunction transferFunction = zPlane.getTransferFunction();
            Coefficients coef = transferFunction.getCoefficients();
            // z = -1 is half the sample rate, where the high-pass gain is normalised.
            double gain = transferFunction.getGainAt(new Complex(-1.0, 0.0));
            coef.scaleGain(gain);
            setNumerator(coef.b);
            setDenominator(coef.a);
            return coef;
        }

        public Coefficients bpf(double freq1, double freq2, int order)
        {
            double f1Norm = freq1 / SampleRate;
            double f2Norm = freq2 / SampleRate;
            List<Complex> poles = getPoles(order);

            double w1 = 2 * Math.PI*Math.Tan(Math.PI * f1Norm) / Math.PI;
            double w2 = 2 * Math.PI*Math.Tan(Math.PI * f2Norm) / Math.PI;
            // w0 is the geometric centre and bw the width, for example w1 = 1 and w2 = 4 give w0 =
            // 2 and bw = 3.
            double w0 = Math.Sqrt(w1*w2);
            double bw = w2 - w1;
            ComplexPlane ctPlane = new ComplexPlane();
            ctPlane.poles = new List<Complex>(new Complex[(order * 2)]);
            ctPlane.zeros = new List<Complex>();
            for (int i = 0; i < order; i++)
            {
            	// Each prototype pole p gives the two roots of s² - p·bw·s + w0² = 0, namely hba(1
            	// ± √(1 - (w0/hba)²)) with hba = p·bw/2. The result is 2·order poles and order
            	// zeros at s = 0.
            	Complex hba = poles[i] * (bw / 2.0);
            	Complex temp = Complex.Sqrt(1.0 - Complex.Pow(w0/hba, 2.0));
            	ctPlane.poles[i] = hba*(1.0+temp);
            	ctPlane.poles[order + i] = hba*(1.0-temp);
                ctPlane.zeros.Add(new Complex(0.0, 0.0));
            }

            ComplexPlane zPlane = ctPlane.BilinearTransform();
            TransferFunction transferFunction = zPlane.getTransferFunction();
            Coefficients coef = transferFunction.getCoefficients();
            // The gain point lies on the unit circle at the mean normalised edge; 1000 and 3000 at
            // 48000 put it at angle 2π·0.0417.
            double fce = (f1Norm + f2Norm) / 2.0;
            Complex center = Complex.FromPolarCoordinates(1, 2 * Math.PI * fce);
            double gain = transferFunction.getGainAt(center);
            coef.scaleGain(gain);
            setNumerator(coef.b);
            setDenominator(coef.a);
            return coef;
        }

        public Coefficients bsf(double freq1, double freq2, int order)
        {
            double f1Norm = freq1 / SampleRate;
            double f2Norm = freq2 / SampleRate;
            List<Complex> poles = getPoles(order);

            double w1 = 2 * Math.PI*Math.Tan(Math.PI * f1Norm) / Math.PI;
            double w2 = 2 * Math.PI*Math.Tan(Math.PI * f2Norm) / Math.PI;
            double w0 = Math.Sqrt(w1 * w2);
            double bw = w2 - w1;
            ComplexPlane ctPlane = new ComplexPlane();
            ctPlane.poles = new List<Complex>(new Complex[(order * 2)]);
            ctPlane.zeros = new List<Complex>(new Complex[(order * 2)]);
            for (int i = 0; i < order; i++)
            {
                // Band-stop uses hba = (bw/2)/p instead, with order zeros at +jw0 and order zeros
                // at -jw0.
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

            // Normalises by the geometric mean of the gains at DC and half the sample rate, both
            // of which lie in a band-stop passband.
            double geometricAvg = Math.Sqrt(gain1 * gain2);

            coef.scaleGain(geometricAvg);
            setNumerator(coef.b);
            setDenominator(coef.a);
            return coef;
        }
    }
}
