/*
 * Feedforward-only filter: tick sums each coefficient times its matching stored input, then shifts
 * the history by one.
 */
using System.Collections.Generic;

namespace SolbeLix
{
    /// <summary>
    /// Direct-Form-I implementation of an arbitrary N-order FIR digital filter.
    /// </summary>
    
    public class Fir : Filter
    {
        public Fir()
        {
            b.Add(1.0);
            inputs.Add(0);
        }

        public Fir(List<double> bcoeff)
        {
            // The caller's list is kept, not copied, so later edits to it change the filter.
            b = bcoeff;
            for (int i = 0; i < b.Count; ++i)
                inputs.Add(0);
            gain = 1;
        }

        public void setCoefficients(List<double> bcoeff)
        {
            b = bcoeff;
            inputs.Clear();
            for (int i = 0; i < b.Count; ++i)
                inputs.Add(0);
        }

        public override double tick(double input)
        {
            last = 0;
            inputs[0] = input * gain;
            // Running from the end reads each slot before it is overwritten with its newer
            // neighbour.
            for (int i = b.Count - 1; i > 0; --i)
            {
                last += b[i] * inputs[i];
                inputs[i] = inputs[i - 1];
            }
            last += b[0] * inputs[0];
            return last;
        }
    }
}
