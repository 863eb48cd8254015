using System;

namespace SolbeLix
{
    /// <summary>
    /// A class which computes the filter response of the transfer function
    /// 
    /// H(z) = b[0]/(1 - a1[1] z^-1)
    /// 
    /// where the pole position is adjustable between -1 and 1 on the real axis. 
    /// The amplitude response is normalized for 0 Hertz frequency and +1 placement of 
    /// the pole, but not at the Nyquist frequency.
    /// </summary>
    
    public class OnePole : Filter
    {
        public OnePole()
        {
            // A one-pole filter: b = [b0] and a = [1, a1].
            b.Add(0.0);
            a.Add(1.0);
            a.Add(0.0);
            // setPole runs before the history lists are filled; it only touches b and a.
            setPole(0.9);
            inputs.Add(0);
            outputs.Add(0);
            // outputs[1] is the y[k-1] slot read in tick.
            outputs.Add(0);
        }


       
        /// <summary>
        /// Sets the filter pole position along the real axis, 0 &lt; pole &lt; 1, 
        /// for stability and monotonic smoothing.
        /// </summary>
        public void setPole(double pole)
        {
            // |pole| < 1 is the only check, which keeps the pole inside the unit circle.
            if (Math.Abs(pole) >= 1)
            {
                throw new Exception();
            }

            // Normalize coefficients for peak unity gain.
            if (pole > 0.0)
            {
                // Scales b0 by 1 - |pole| so the peak gain is 1. Example: pole 0.9 gives b0 = 0.1,
                // and DC gain 0.1/(1 - 0.9) = 1.
                b[0] = 1.0 - pole;
            }
            else
            {
                b[0] = 1.0 + pole;
            }
            // H = b0/(1 + a1 z^-1), so a1 = -pole puts the pole at z = pole.
            a[1] = -pole;
        }
        public double b0 { set { b[0] = value; } }
        public double a1 { set { a[1] = value; } }
        public void setCoefficients(double b0, double a1)
        {
            // |a1| < 1 keeps the pole inside the unit circle.
            if (Math.Abs(a1) >= 1) { throw new Exception(); }
            b[0] = b0;
            a[1] = a1;
        }
        /// <summary>
        /// Input one sample to the filter and return one output.
        /// </summary>
        public override double tick(double input)
        {
            inputs[0] = gain * input;

            last = b[0] * inputs[0] - a[1] * outputs[1];
            outputs[1] = last;
            return last;
        }
    }
}
