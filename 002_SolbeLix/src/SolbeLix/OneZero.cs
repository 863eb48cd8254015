namespace SolbeLix
{
    /// <summary>
    /// A class which computes the filter response of the transfer function
    /// 
    /// H(z) = (B1 + a1 z-1)/b0
    /// 
    /// where the zero is adjustable between -1 and 1 on the real axis. 
    /// The amplitude response is normalized to have:
    /// 
    /// 1/(-1 + b1) gain at 0hz 
    /// -1/(b1 + 1) gain at the nyquist frequency.
    /// </summary>
    
    public class OneZero : Filter
    {
        public OneZero()
        {
            // b = [b0, b1], with no feedback.
            b.Add(0.0);
            b.Add(0.0);
            // The default zero at -1 gives b = [0.5, 0.5], a two-point average.
            setZero(-1.0);
            inputs.Add(0);
            inputs.Add(0);
        }

        /// <summary>
        /// Sets the zero position along the real axis, -1 &lt; zero &lt; 1, 
        /// for a stable system.
        /// As zero gets closer to -1.0, the response is more like a high-pass or differentiator. 
        /// For small positive zeroes it is more like an integrator.
        /// </summary>
        public void setZero(double zero)
        {
            if (zero > 0.0)
            {
                // Normalises so the peak of |b0 + b1 z^-1| is 1. For zero 0.5, b0 = 1/1.5 and b1 =
                // -1/3, giving Nyquist gain 1.
                b[0] = 1.0 / (1.0 + zero);
            }	
            else
            {
                b[0] = 1.0 / (1.0 - zero);
            }
            b[1] = -zero * b[0];
        }

        public double b0 { set { b[0] = value; } }
        public double b1 { set { b[1] = value; } }
        public void setCoefficients(double b0, double b1)
        {
            b[0] = b0;
            b[1] = b1;
        }
        public override double tick(double input)
        {
            inputs[0] = gain * input; ;
            // inputs[1] still holds the previous sample here; it is shifted after use.
            last = b[1] * inputs[1] + b[0] * inputs[0];
            inputs[1] = inputs[0];
            return last;
        }
    }
}
