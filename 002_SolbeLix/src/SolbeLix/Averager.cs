using System.Collections.Generic;

namespace SolbeLix
{
    /// <summary>
    /// A one-pole smoother that halves the sum of the input and the previous output; the b list is
    /// not used by tick.
    /// </summary>
    public class Averager : Filter
    {
        private double ydel;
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
            // The filter gain is applied inside the recursion, so it compounds with each step.
            double result = (input + ydel)*0.5 * gain;
            ydel = result;

            return result;
        }
    }
}
