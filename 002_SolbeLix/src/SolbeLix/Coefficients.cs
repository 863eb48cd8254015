using System.Collections.Generic;

namespace SolbeLix
{
    /// <summary>
    /// A class to hold numerator and denominator coefficients.
    /// </summary>
    public class Coefficients
    {
        /// <summary>
        /// Denominator (a) and numerator (b) in descending powers of z^-1, matching the Filter
        /// layout.
        /// </summary>
        public List<double> a;
        public List<double> b;

        /// <summary>
        /// Adjusts the filter gain to the given value, 
        /// gain is applied only to the numerator coefficients.
        /// </summary>
        /// <param name="gain">The gain to be set.</param>
        public void scaleGain(double gain)
        {
            // Divides rather than multiplies: passing the current measured gain brings that point
            // to unity.
            for (int i = 0; i < b.Count; ++i)
             b[i] = b[i]/gain;
        }
    }
}
