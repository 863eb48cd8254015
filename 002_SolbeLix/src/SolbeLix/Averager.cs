using System.Collections.Generic;

namespace SolbeLix
{
    /// <summary>
    /// A two-point average that halves the sum of the input and the previous input, as the b list
    /// describes.
    /// </summary>
    public class Averager : Filter
    {
        private double xdel;
        public Averager()
        {
            b = new List<double>() { 0.5, 0.5 };
        }
        /// <summary>
        /// Reports a fixed half-sample delay for every frequency.
        /// </summary>
        public override double phaseDelay(double frequency)
        {
            return 0.5;
        }

        public override double tick(double input)
        {
            double result = (input + xdel)*0.5 * gain;
            xdel = input;

            return result;
        }
    }
}
