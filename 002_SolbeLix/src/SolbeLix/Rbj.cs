using System;
using System.Linq;

namespace SolbeLix
{
    /// <summary>
    /// This is DAFX 2nd order BiQuad filter with coefficients derived from Robert Bristow-Johnson excellent Audio EQ Cookbook:
    /// http://www.musicdsp.org/files/Audio-EQ-Cookbook.txt .
    /// Conveniently named methods replace the coefficients.
    /// </summary>
    public class Rbj : BiQuad
    {
        /// <summary>
        /// Divides everything by a[0] but leaves a[0] as it is, so it stays at its unnormalised
        /// value.
        /// </summary>
        private void Normalise()
        {
            b[0] /= a[0];
            b[1] /= a[0];
            b[2] /= a[0];
            a[1] /= a[0];
            a[2] /= a[0];
        }

        /// <summary>
        /// Sets the coefficients for a low-pass.
        /// </summary>
        /// <param name="f0">Filter frequency.</param>
        /// <param name="Q">Quality factor.</param>
        public void setLpf(double f0, double Q)
        {
            double w0 = 2 * Math.PI * f0 / SampleRate;
            // alpha sets the bandwidth. Q = 0.707 gives a Butterworth-like response, and Q = 0
            // divides by zero.
            double alpha = Math.Sin(w0) / (2 * Q);
            // Low-pass numerator (1 - cos w0)/2 * [1, 2, 1], which gives a double zero at Nyquist.
            b[0] = (1 - Math.Cos(w0)) / 2;
            b[1] = 1 - Math.Cos(w0);
            b[2] = (1 - Math.Cos(w0)) / 2;
            a[0] = 1 + alpha;
            a[1] = -2 * Math.Cos(w0);
            a[2] = 1 - alpha;
            Normalise();
        }

        /// <summary>
        /// Sets the coefficients for a high-pass.
        /// </summary>
        /// <param name="f0">Filter frequency.</param>
        /// <param name="Q">Quality factor.</param>
        public void setHpf(double f0, double Q)
        {
            double w0 = 2 * Math.PI * f0 / SampleRate;
            double alpha = Math.Sin(w0) / (2 * Q);
            // Mirror of the low-pass: (1 + cos w0)/2 * [1, -2, 1], which gives a double zero at
            // DC.
            b[0] = (1 + Math.Cos(w0)) / 2;
            b[1] = -(1 + Math.Cos(w0));
            b[2] = (1 + Math.Cos(w0)) / 2;
            a[0] = 1 + alpha;
            a[1] = -2 * Math.Cos(w0);
            a[2] = 1 - alpha;
            Normalise();
        }

        /// <summary>
        /// Sets the coefficients for a band-pass with skirt gain at 1.
        /// </summary>
        /// <param name="f0">Filter frequency.</param>
        /// <param name="Q">Quality factor.</param>
        public void setBpf1(double f0, double Q)  //  (constant skirt gain, peak gain = Q)
        {
            double w0 = 2 * Math.PI * f0 / SampleRate;
            double alpha = Math.Sin(w0) / (2 * Q);
            // Peak gain is Q here, since b scales with sin w0 rather than alpha.
            b[0] = Math.Sin(w0) / 2;
            b[1] = 0;
            b[2] = -Math.Sin(w0) / 2;
            a[0] = 1 + alpha;
            a[1] = -2 * Math.Cos(w0);
            a[2] = 1 - alpha;
            Normalise();
        }

        /// <summary>
        /// Sets the coefficients for a band-pass with alpha gain.
        /// </summary>
        /// <param name="f0">Filter frequency.</param>
        /// <param name="Q">Quality factor.</param>
        public void setBpf2(double f0, double Q)  //  (constant 0 dB peak gain)
        {
            double w0 = 2 * Math.PI * f0 / SampleRate;
            double alpha = Math.Sin(w0) / (2 * Q);
            // Using alpha in the numerator gives a peak gain of exactly 1 at f0.
            b[0] = alpha;
            b[1] = 0;
            b[2] = -alpha;
            a[0] = 1 + alpha;
            a[1] = -2 * Math.Cos(w0);
            a[2] = 1 - alpha;
            Normalise();
        }

        /// <summary>
        /// Sets the coefficients for a notch.
        /// </summary>
        /// <param name="f0">Filter frequency.</param>
        /// <param name="Q">Quality factor.</param>
        public void setNotch(double f0, double Q)
        {
            double w0 = 2 * Math.PI * f0 / SampleRate;
            double alpha = Math.Sin(w0) / (2 * Q);
            // Zeros on the unit circle at +-w0 give zero gain at f0; the poles share the same
            // angle.
            b[0] = 1;
            b[1] = -2 * Math.Cos(w0);
            b[2] = 1;
            a[0] = 1 + alpha;
            a[1] = -2 * Math.Cos(w0);
            a[2] = 1 - alpha;
            Normalise();
        }

        /// <summary>
        /// Sets the coefficients for all-pass.
        /// </summary>
        /// <param name="f0">Filter frequency.</param>
        /// <param name="Q">Quality factor.</param>
        public void setApf(double f0, double Q)
        {
            double w0 = 2 * Math.PI * f0 / SampleRate;
            double alpha = Math.Sin(w0) / (2 * Q);
            // The numerator is the reversed denominator, which gives unit magnitude at every
            // frequency.
            b[0] = 1 - alpha;
            b[1] = -2 * Math.Cos(w0);
            b[2] = 1 + alpha;
            a[0] = 1 + alpha;
            a[1] = -2 * Math.Cos(w0);
            a[2] = 1 - alpha;
            Normalise();
        }

       /// <summary>
       ///  Sets the coefficients for peak.
       /// </summary>
       /// <param name="f0">Filter frequency.</param>
       /// <param name="Q">Quality factor.</param>
       /// <param name="A">Amplitude gain.</param>
        public void setPeakingEQ(double f0, double Q, double A)
        {
            double w0 = 2 * Math.PI * f0 / SampleRate;
            double alpha = Math.Sin(w0) / (2 * Q);
            // A is the linear amplitude. A = 1 makes b equal to a, so the filter is flat.
            b[0] = 1 + alpha * A;
            b[1] = -2 * Math.Cos(w0);
            b[2] = 1 - alpha * A;
            a[0] = 1 + alpha / A;
            a[1] = -2 * Math.Cos(w0);
            a[2] = 1 - alpha / A;
            Normalise();
        }

        /// <summary>
        /// Sets the coefficients for a low shelf.
        /// </summary>
        /// <param name="f0">Filter frequency.</param>
        /// <param name="Q">Quality factor.</param>
        /// <param name="A">Amplitude gain.</param>
        public void setLowShelf(double f0, double Q, double A)
        {
            double w0 = 2 * Math.PI * f0 / SampleRate;
            double alpha = Math.Sin(w0) / (2 * Q);
            // Shelving filters use sqrt(A) for the slope terms. A = 1 reduces both shelves to a
            // flat response.
            b[0] = A * ((A + 1) - (A - 1) * Math.Cos(w0) + 2 * Math.Sqrt(A) * alpha);
            b[1] = 2 * A * ((A - 1) - (A + 1) * Math.Cos(w0));
            b[2] = A * ((A + 1) - (A - 1) * Math.Cos(w0) - 2 * Math.Sqrt(A) * alpha);
            a[0] = (A + 1) + (A - 1) * Math.Cos(w0) + 2 * Math.Sqrt(A) * alpha;
            a[1] = -2 * ((A - 1) + (A + 1) * Math.Cos(w0));
            a[2] = (A + 1) + (A - 1) * Math.Cos(w0) - 2 * Math.Sqrt(A) * alpha;
            Normalise();
        }

        /// <summary>
        ///  Sets the coefficients for a high shelf.
        /// </summary>
        /// <param name="f0">Filter frequency.</param>
        /// <param name="Q">Quality factor.</param>
        /// <param name="A">Amplitude gain.</param>
        public void setHighShelf(double f0, double Q, double A)
        {
            double w0 = 2 * Math.PI * f0 / SampleRate;
            double alpha = Math.Sin(w0) / (2 * Q);
            // The high shelf is the low shelf with the sign of cos w0 swapped and A's role
            // mirrored.
            b[0] = A * ((A + 1) + (A - 1) * Math.Cos(w0) + 2 * Math.Sqrt(A) * alpha);
            b[1] = -2 * A * ((A - 1) + (A + 1) * Math.Cos(w0));
            b[2] = A * ((A + 1) + (A - 1) * Math.Cos(w0) - 2 * Math.Sqrt(A) * alpha);
            a[0] = (A + 1) - (A - 1) * Math.Cos(w0) + 2 * Math.Sqrt(A) * alpha;
            a[1] = 2 * ((A - 1) - (A + 1) * Math.Cos(w0));
            a[2] = (A + 1) - (A - 1) * Math.Cos(w0) - 2 * Math.Sqrt(A) * alpha;
            Normalise();
        }
    }
}
