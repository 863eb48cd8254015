using System;

namespace SolbeLix
{
    /// <summary>
    /// A class to implement a delay-line with allpass interpolation.
    /// </summary>
    public class DelayA : DelayN
    {
        double alpha;
        double coeff;
        double ydel;
        double xdel;

        public DelayA()
        {
            
        }

        public override double pop()
        {
            // The integer part of the delay is read; the allpass section below supplies the
            // fraction.
            double x = tapOut(length);
            // First-order allpass y = coeff*x + x[n-1] - coeff*y[n-1]. Its low-frequency delay is
            // about alpha samples.
            double val = -coeff * ydel + xdel + coeff * x;
            xdel = x;
            ydel = val;
            last = val;
            return last;
        }

        public override double Delay
        {
            set
            {
                int length = (int)Math.Floor(value);
                // Borrows one sample from the integer part so alpha falls in [1, 2). If it is
                // below 0.5, alpha is raised into [1.5, 2) to keep coeff away from -1. The integer
                // part is then one lower than floor(value); for value 10.3, length is 10 with
                // alpha 1.3.
                alpha = 1.0 + value - length;

                if (alpha < 0.5)
                {
                    length++;
                    alpha += 1.0;
                }
                // coeff = (1 - alpha)/(1 + alpha); alpha 1.5 gives -0.2.
                coeff = (1.0 - alpha) / (1.0 + alpha);
                base.Delay = length - 1;
            }
        }
       
    }


}
