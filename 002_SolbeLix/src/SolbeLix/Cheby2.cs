using System;
using System.Collections.Generic;
using System.Numerics;

namespace SolbeLix
{
    /// <summary>
    /// Designs a Chebyshev Type 2 Infinite Impulse Response (IIR) filter.
    /// </summary>

    [Serializable]
    public class Cheby2 : Iir
    {
        /// <summary>
        /// Inverse hyperbolic sine via the log identity, so it behaves the same on runtimes whose
        /// Math class has no Asinh.
        /// </summary>
        static double asinh(double x)
        {
            return Math.Log(x + Math.Sqrt(1 + x * x));
        }
                /// <summary>
        /// Returns a list of complex poles of an normalised ChebyshevType2 filter with the given order.
        /// </summary>
        /// <param name="order">The order of the filter.</param>.
        public List<Complex> getPoles(int order,double ripple)
        {
            // With ripple given as a positive stopband attenuation in dB, 10^(-ripple/10) is below
            // 1 and the root is of a negative number, giving NaN. Example: ripple = -40 gives
            // sqrt(10^4 - 1), about 99.995.
            double eps = Math.Sqrt(Math.Pow(10,-ripple/10)-1);
            // The Type 2 poles are the reciprocals of Type 1 shaped poles built from this zeta,
            // which takes eps itself, so the stopband edge lands at the given attenuation.
            double zeta = asinh(eps)/order;
            double sigma = -Math.Sinh(zeta);
            double omega = Math.Cosh(zeta);
            List<Complex> poles = new List<Complex>();
            int k = 1;
            int l = order / 2;

            // Walks order/2 conjugate pairs; k steps over odd values 1, 3, 5, and so on. Order 0
            // or 1 adds no pair.
            while (--l >= 0)
            {
                // (k - order)*pi/(2*order) runs from about -pi/2 toward 0, so sigma*cos stays
                // negative and the pole stays in the left half plane.
                double Re = sigma * Math.Cos((k - order) * Math.PI / (2 * order));
                double Im = omega * Math.Sin((k - order) * Math.PI / (2 * order));
                // Dividing by |p|^2 and keeping Im's sign gives 1/conj(p). Since both members of
                // the pair are added, the set equals the reciprocals of the Type 1 poles.
                double denom = Re * Re + Im * Im;
                Complex p = new Complex(Re / denom, Im / denom);
                poles.Add(p);
                poles.Add(Complex.Conjugate(p));
                k += 2;
            }
            // An odd order leaves one real pole, the reciprocal of sigma, which is negative.
            if (order % 2 != 0)
            {
                poles.Add(Complex.FromPolarCoordinates(1.0 / sigma, 0.0));

            }

            return poles;
        }

        /// <summary>
        /// Returns a list of complex zeros of an normalised ChebyshevType2 filter with the given order and stopband ripple.
        /// </summary>
        /// <param name="order">The order of the filter.</param>.
        /// <param name="ripple">The stop(!)band attenuation in dB</param>.
        public List<Complex> getZeros(int order,double ripple)
        {
            List<Complex> zeros = new List<Complex>();
            int k = 1;
            int l = order/2;

            // One zero pair per pole pair, on the imaginary axis at +-j/cos(k*pi/(2*order)). An
            // odd order gets no extra zero, so zeros.Count is order - (order % 2).
            while (--l >= 0)
            {
                // k*pi/(2*order) stays below pi/2, so the cosine stays positive and nonzero.
                // Example: order 4 gives zeros at +-j1.082 and +-j2.613.
                double denom = Math.Cos(k * Math.PI / (2 * order));
                double y = 1 / (denom);

                Complex zero = new Complex(0, y);
                zeros.Add(zero);
                zeros.Add(Complex.Conjugate(zero));

                k += 2;
            }
            return zeros;
        }

        /// <summary>
        /// Designs a low-pass Chebyshev II Infinite Impulse Response (IIR) filter with the given order and cutoff frequency.
        /// </summary>
        /// <param name="fcf">The cutoff frequency in Hz.</param>
        /// <param name="ripple">The ripple in dB.</param>
        /// <param name="order">The order of the filter.</param>
        public void lpf(double fcf, double ripple,int order)
        {
            
            // Frequency as a fraction of the sample rate; values from 0 up to but not including
            // 0.5 keep the tangent below finite.
            double wa = fcf / SampleRate;
            List<Complex> poles = getPoles(order, ripple);
            List<Complex> zeros = getZeros(order, ripple);
                        
            // Prewarp so the bilinear map lands the cutoff on fcf. This equals 2*tan(pi*wa),
            // matching the s = 2(z-1)/(z+1) form used by Polynomial.BilinearTransform. Example: wa
            // = 0.25 gives 2.
            double analogCutoff = 2*Math.PI* Math.Tan(Math.PI* wa)/Math.PI;
            ComplexPlane plane = new ComplexPlane
            {
                poles = Polynomial.multiply(poles,analogCutoff), 
                zeros = Polynomial.multiply(zeros,analogCutoff),
            };
            // BilinearTransform pads the shorter zero list with z = -1 up to the pole count, so an
            // odd order gains one Nyquist zero here.
            ComplexPlane digitalPlane = plane.BilinearTransform();
            TransferFunction digitalTransferFunction = digitalPlane.getTransferFunction();
            
            Coefficients coeffs = digitalTransferFunction.getCoefficients();
            // Evaluates at z = 1 (DC); dividing the numerator by this gain gives unity DC gain.
            double gain = digitalTransferFunction.getGainAt(Complex.One);

            coeffs.scaleGain(gain);
            setNumerator(coeffs.b);
            setDenominator(coeffs.a);

        }

        

        /// <summary>
        /// Designs a Chebyshev II high-pass Infinite Impulse Response (IIR) filter with the given order and cutoff frequency.
        /// </summary>
        /// <param name="freq">The cutoff frequency in Hz.</param>
        /// <param name="ripple">The ripple in dB.</param>
        /// <param name="order">The filter order.</param>
        /// <return>A coefficient class containing the filter's numerator and denominator coefficients.</return>
        public Coefficients hpf(double freq, double ripple, int order)
        {
            double wr = freq / SampleRate;
            List<Complex> poles = getPoles(order, ripple);
            List<Complex> zeros = getZeros(order, ripple);
            
            // Same prewarping as lpf. For wr = 0.25 this gives 2.
            double analogCutoff = 2 * Math.PI * Math.Tan(Math.PI * wr) / Math.PI;

            ComplexPlane analogPlane = new ComplexPlane(); 
            
            analogPlane.zeros = new List<Complex>();
            // Preallocated so poles can be written by index; indexing assumes getPoles returned
            // exactly order entries.
            analogPlane.poles = new List<Complex>(new Complex[order]);

            for (int i = 0; i < order; i++)
            {

                // Low-pass to high-pass map s -> wc/s inverts each pole and each stopband zero; the
                // zero at infinity of an odd order goes to s = 0.
                analogPlane.poles[i] =analogCutoff / poles[i];
                analogPlane.zeros.Add(i < zeros.Count ? analogCutoff / zeros[i] : new Complex(0, 0));
            }

            TransferFunction digitalTransferFunction = analogPlane.BilinearTransform().getTransferFunction();

            Coefficients coeffs = digitalTransferFunction.getCoefficients();
            
            // Evaluated at z = -1 (Nyquist), where a high-pass should have unity gain.
            double gain = digitalTransferFunction.getGainAt(new Complex(-1,0));

            coeffs.scaleGain(gain);
            setNumerator(coeffs.b);
            setDenominator(coeffs.a);
            
            return coeffs;
        }
        
        /// <summary>
        /// Designs a Chebyshev II band-pass Infinite Impulse Response (IIR) filter with the given order, lower and upper frequency.
        /// </summary>
        /// <param name="freq1">Lower frequency in Hz.</param>
        /// <param name="freq2">Upper frequency in Hz.</param>
        /// <param name="ripple">The ripple in dB.</param>
        /// <param name="order">The filter order.</param>
        /// <return>A coefficient class containing the filter's numerator and denominator coefficients.</return>
        public Coefficients bpf(double freq1, double freq2, double ripple, int order)
        {
            double wr1 = freq1 / SampleRate;
            double wr2 = freq2 / SampleRate;
            List<Complex> poles = getPoles(order, ripple);
            List<Complex> zeros = getZeros(order, ripple);
            
            // Both band edges are prewarped separately so each one lands on its own digital
            // frequency after the bilinear map.
            double analogCutoff1 = 2 * Math.PI * Math.Tan(Math.PI * wr1) / Math.PI;
            double analogCutoff2 = 2 * Math.PI * Math.Tan(Math.PI * wr2) / Math.PI;

            // The geometric centre and width of the analogue band. Example: edges 1 and 4 give w0
            // = 2 and BW = 3.
            double w0 = Math.Sqrt(analogCutoff1 * analogCutoff2);
            double BW = analogCutoff2 - analogCutoff1;


            ComplexPlane analogPlane = new ComplexPlane();
            // Band-pass doubles the order: each prototype pole becomes two poles, stored at i and
            // order + i.
            analogPlane.poles =new List<Complex>(new Complex[order*2]);
            analogPlane.zeros = new List<Complex>();

            for (int i = 0; i < order; i++)
            {
                Complex cs = poles[i] * new Complex(BW / 2, 0);
                // The roots of s^2 - 2*cs*s + w0^2 = 0 are cs*(1 +- sqrt(1 - (w0/cs)^2)), from the
                // low-pass to band-pass substitution.
                Complex tmp2 = Complex.Sqrt(1 - Complex.Pow((w0 / cs), 2));
                analogPlane.poles[i] = cs * (1 + tmp2);
                analogPlane.poles[order + i] = cs * (1 - tmp2);
                // Each stopband zero splits as the poles do; the zero at infinity of an odd order
                // gives one zero at s = 0. BilinearTransform fills the rest with z = -1.
                if (i < zeros.Count)
                {
                    Complex zs = zeros[i] * new Complex(BW / 2, 0);
                    Complex tmpz = Complex.Sqrt(1 - Complex.Pow((w0 / zs), 2));
                    analogPlane.zeros.Add(zs * (1 + tmpz));
                    analogPlane.zeros.Add(zs * (1 - tmpz));
                }
                else
                    analogPlane.zeros.Add(new Complex(0,0));
            }

            TransferFunction digitalTransferFunction = analogPlane.BilinearTransform().getTransferFunction();

            Coefficients coeffs = digitalTransferFunction.getCoefficients();
            

            // Normalises at the arithmetic mean of the normalised edges, not at the warped
            // geometric centre, so the peak may not be exactly unity.
            double center_freq = (wr1+wr2)/2;
            // e^(j*2*pi*f) with f normalised is the point on the unit circle for that frequency.
            Complex w = Complex.FromPolarCoordinates(1,2* Math.PI * center_freq);
            double gain = digitalTransferFunction.getGainAt(w);

            coeffs.scaleGain(gain);
            setNumerator(coeffs.b);
            setDenominator(coeffs.a);

            return coeffs;
        }

        /// <summary>
        /// Designs a Chebyshev II band-stop Infinite Impulse Response (IIR) filter with the given order, lower and upper frequency.
        /// </summary>
        /// <param name="freq1">Lower frequency in Hz.</param>
        /// <param name="freq2">Upper frequency in Hz.</param>
        /// <param name="ripple">The ripple in dB.</param>
        /// <param name="order">The filter order.</param>
        /// <return>A coefficient class containing the filter's numerator and denominator coefficients.</return>
        public Coefficients bsf(double freq1, double freq2, double ripple, int order)
        {
            double wr1 = freq1 / SampleRate;
            double wr2 = freq2 / SampleRate;
            
            List<Complex> poles = getPoles(order, ripple);
            List<Complex> zeros = getZeros(order, ripple);

            double analogCutoff1 = 2 * Math.PI * Math.Tan(Math.PI * wr1) / Math.PI;
            double analogCutoff2 = 2 * Math.PI * Math.Tan(Math.PI * wr2) / Math.PI;

            double w0 = Math.Sqrt(analogCutoff1 * analogCutoff2);
            double BW = analogCutoff2 - analogCutoff1;

            ComplexPlane analogPlane = new ComplexPlane();
            analogPlane.poles = new List<Complex>(new Complex[order*2]);
            analogPlane.zeros = new List<Complex>(new Complex[order*2]);

            for (int i = 0; i < order; i++)
            {
                // Band-stop uses the inverted prototype, BW/2 divided by p, before applying the
                // same quadratic split as the band-pass.
                Complex cs = (new Complex(BW / 2, 0)) / poles[i];
           
                Complex tmp2 = Complex.Sqrt(1 - Complex.Pow((w0 / cs), 2));

                analogPlane.poles[i] = cs * (1 + tmp2);
                analogPlane.poles[order + i] = cs * (1 - tmp2);

                // Each stopband zero is inverted and split as the poles are; the zero at infinity
                // of an odd order gives the pair +-j*w0, the notch centre.
                if (i < zeros.Count)
                {
                    Complex zs = (new Complex(BW / 2, 0)) / zeros[i];
                    Complex tmpz = Complex.Sqrt(1 - Complex.Pow((w0 / zs), 2));
                    analogPlane.zeros[i] = zs * (1 + tmpz);
                    analogPlane.zeros[order + i] = zs * (1 - tmpz);
                }
                else
                {
                    analogPlane.zeros[i] = new Complex(0, w0);
                    analogPlane.zeros[order + i] = new Complex(0, -w0);
                }
            }

            TransferFunction digitalTransferFunction = analogPlane.BilinearTransform().getTransferFunction();
            Coefficients coeffs = digitalTransferFunction.getCoefficients();


            double gaindc = digitalTransferFunction.getGainAt(Complex.One);
            double gainnyq = digitalTransferFunction.getGainAt(new Complex(-1, 0));

            // The geometric mean of the DC and Nyquist gains is the normaliser, so both passbands
            // end up near unity even when they differ.
            double gain = Math.Sqrt(gaindc*gainnyq);
            coeffs.scaleGain(gain);
            setNumerator(coeffs.b);
            setDenominator(coeffs.a);
                        
            return coeffs;
        }
    }
}
