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

        public override double tick(double input)
        {
            // Writes before reading, so the allpass can take the current input and the integer
            // part of the delay may be 0.
            push(input * gain);
            return pop();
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
                // alpha is the fraction. If it is below 0.5, one sample is borrowed from the
                // integer part, so alpha falls in [0.5, 1.5) and coeff stays away from 1; for
                // value 10.3, length is 9 with alpha 1.3. Delays from 0.5 samples up are exact.
                alpha = value - length;

                if (alpha < 0.5)
                {
                    length--;
                    alpha += 1.0;
                }
                // coeff = (1 - alpha)/(1 + alpha); alpha 1.5 gives -0.2.
                coeff = (1.0 - alpha) / (1.0 + alpha);
                // tick writes before it reads, so a line of length + 1 delays by length samples.
                base.Delay = length + 1;
            }
        }
       
    }


}
