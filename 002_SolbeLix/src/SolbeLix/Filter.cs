using System;
using System.Collections.Generic;

namespace SolbeLix
{
    /// <summary>
    /// A basic filter class of the general form
    /// y[k] = b[0]*x[k] + b[1]*x[k-1] + ... + b[nb]*x[k-nb]
    ///                  - a[1]*y[k-1] - ... - a[na]*y[k-na]
    /// b and a coefficients normalised so that a[0] = 1.
    /// </summary>

    [Serializable]
    public class Filter
    {
        /// <summary>
        /// A scale applied to the input in tick before filtering.
        /// </summary>
        public double Gain
        {
            get { return gain; }
            set { gain = value; }
        }

        protected double gain = 1;

        public double SampleRate = 44100;
        
        /// <summary>
        /// Vector of output/control signals, y[k]...y[k-na] 
        /// These are normalised feedback coefficients. a[0] must be 1 (in the constructor() function).
        /// Control over  decay and/or resonance are via these feedback coefficients. 
        /// </summary>
       
        protected List<double> a = new List<double>();

        /// <summary>
        /// Vector of input/signal values, x[k]...x[k-nb].  
        /// These are feedforward coefficients. 
        /// </summary>
        
        protected List<double> b = new List<double>();

        /// <summary>
        /// Last output sample.
        /// </summary>
        protected double last = 0;

        protected List<double> outputs = new List<double>();
        protected List<double> inputs = new List<double>();
        

        public Filter()
        { }


        /// <summary>
        /// A tick function to perform a single sample computation.
        /// </summary>
        public virtual double tick(double input)
        {
            return 0.0;
        }

        /// <summary>
        /// Compute the phase delay of the filter at the given frequency in hz.
        /// </summary>
        public virtual double phaseDelay(double frequency)
        {
            // Accepts only 0 < f <= Nyquist; anything else throws, which avoids dividing by omega
            // = 0.
            if (frequency <= 0 || frequency > 0.5 * SampleRate) throw new Exception();
            double omega = 2 * Math.PI * frequency / SampleRate;
            // The leading term of A is the 1 that tick implies, whatever a[0] holds.
            double reNum = 1;
            double imNum = 0;
            double reDenom = 0;
            double imDenom = 0;
            // The sum over a is named "Num" and the sum over b "Denom". The final atan2 difference
            // is arg(B) - arg(A), the filter's phase.
            for (int i = 1; i < a.Count; i++)
            {
                reNum += a[i] * Math.Cos(i * omega);
                imNum -= a[i] * Math.Sin(i * omega);
            }
            for (int i = 0; i < b.Count; i++)
            {
                reDenom += b[i] * Math.Cos(i * omega);
                imDenom -= b[i] * Math.Sin(i * omega);
            }
            reNum *= gain;
            imNum *= gain;
            reDenom *= gain;
            imDenom *= gain;
            // The phase is reduced modulo 2*pi and divided by omega to give the delay in samples;
            // the sign makes a lagging phase positive.
            return -(Math.Atan2(imDenom, reDenom) - Math.Atan2(imNum, reNum)) % (2.0 * Math.PI) / omega;
        }

        /// <summary>
        /// Compute the graph response of the filter at the given frequency in hz.
        /// </summary>		
        public virtual double magnitude(double frequency)
        {
            if (frequency <= 0 || frequency > 0.5 * SampleRate)
                throw new Exception();

            double omega = 2 * Math.PI * frequency / SampleRate;
            // The leading term of A is the 1 that tick implies, whatever a[0] holds.
            double reNum = 1.0;
            double imNum = 0.0;
            double reDenom = 0;
            double imDenom = 0;
            for (int i = 1; i < a.Count; ++i)
            {
                reNum += a[i] * Math.Cos(i * omega);
                imNum -= a[i] * Math.Sin(i * omega);
            }
            for (int i = 0; i < b.Count; ++i)
            {
                reDenom += b[i] * Math.Cos(i * omega);
                imDenom -= b[i] * Math.Sin(i * omega);
            }
            reNum *= gain;
            reDenom *= gain;
            imNum *= gain;
            imDenom *= gain;
            // |B|/|A| is the magnitude response; gain cancels between top and bottom.
            return Math.Sqrt((Math.Pow(reDenom, 2) + Math.Pow(imDenom, 2)) / (Math.Pow(reNum, 2) + Math.Pow(imNum, 2)));
        }

        /// <summary>
        /// Returns the last input/output sample passed through the filter.
        /// </summary>
        public double Last
        {
            get
            {
                return last;
            }
        }

        private void AnalyseResponse()
        {
            Averager averager = new Averager();

            string phase = "";
            string mag = "";
            // Samples 99 frequencies from 1% to 99% of Nyquist, staying inside the range
            // phaseDelay and magnitude accept.
            int no_bins=100;
            for(int i=1; i<no_bins; ++i)
            {
                double p = averager.phaseDelay(SampleRate/2 * ((double)i/no_bins));
                double m = averager.magnitude(SampleRate/2 * ((double)i/no_bins));

                phase += string.Format("{0:0.00},", p);
                mag += string.Format("{0:0.00},", m);
            }
        }
    }
}
