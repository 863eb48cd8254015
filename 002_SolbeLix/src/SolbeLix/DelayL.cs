/*
 * Fractional delay line: each read blends the tap at the integer length with the previous read,
 * weighted by the fraction.
 */
namespace SolbeLix
{
    /// <summary>
    /// A class to implement a delay-line with linear interpolation.
    /// </summary>
    public class DelayL : DelayN
    {
        double alpha;
        double xdel;

        public DelayL()
        {            
        }

        public override double pop()
        {
            double x = tapOut(length);
            double val = (1-alpha) * x + (alpha * xdel);
            xdel = x;
            last = val;
            return last;
        }

        public override double Delay
        {
            set
            {
                base.Delay = value;
                // base.Delay has just floored value into length, so alpha is the fraction: 10.3
                // gives 10 and 0.3.
                alpha = value - length;

            }
        }
       
    }


}
