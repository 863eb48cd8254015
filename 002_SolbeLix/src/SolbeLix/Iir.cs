/*
 * Recursive filter evaluated sample by sample: tick adds the feedforward sum over the input
 * history, subtracts the feedback sum over the output history, and shifts both. Coefficients and
 * their history lists are replaced together, so history sizes follow coefficient counts.
 * setDenominator rescales the numerator already set, so setNumerator goes first, as
 * setCoefficients does.
 */
using System;
using System.Collections.Generic;

namespace SolbeLix
{
    /// <summary>
    /// Direct-Form-I implementation of an arbitrary N-order IIR digital filter.
    /// </summary>
    
    [Serializable]
    public class Iir : Filter
    {
        /// <summary>
        /// Unit coefficients with one-slot histories make the default a pass-through.
        /// </summary>
        public Iir()
        {
            b.Add(1.0);
            a.Add(1.0);
            inputs.Add(0);
            outputs.Add(0);
        }

        public Iir(List<double> bcoeff, List<double> acoeff)
        {
            b = bcoeff;
            a = acoeff;
            for (int i = 0; i < b.Count; ++i)
                inputs.Add(0);
            for (int i = 0; i < a.Count; ++i)
                outputs.Add(0);
            gain = 1;

            
        }

        public void setCoefficients(List<double> bcoeff, List<double> acoeff)
        {
            setNumerator(bcoeff);
            setDenominator(acoeff);
        }

        public void setNumerator(List<double> bcoeff)
        {
            b = bcoeff;
            inputs.Clear();
            for (int i = 0; i < b.Count; ++i)
                inputs.Add(0);
        }

        public void setDenominator(List<double> acoeff)
        {
            a = acoeff;
            outputs.Clear();
            for (int i = 0; i < a.Count; ++i)
                outputs.Add(0);

            // Dividing by a[0] lets tick treat the leading feedback term as 1; a[0] = 2 halves
            // every b and every later a.
            if (a[0] != 1)
            {
                for (int i = 0; i < b.Count; ++i)
                    b[i] /= a[0];
                for (int i = 1; i < a.Count; ++i)
                    a[i] /= a[0];
            }
        }

        public void Reset()
        {
            for (int i = 0; i < inputs.Count; i++)
                inputs[i] = 0;

            for (int i = 0; i < outputs.Count; i++)
                outputs[i] = 0;
        }

        public override double tick(double input)
        {
            outputs[0] = 0;
            inputs[0] = input * gain;
            for (int i = b.Count - 1; i > 0; --i)
            {
                outputs[0] += b[i] * inputs[i];
                inputs[i] = inputs[i - 1];
            }
            outputs[0] += b[0] * inputs[0];
            for (int i = a.Count - 1; i > 0; --i)
            {
                // At i = 1 the output is complete, and it is stored as y[k-1] for the next call.
                outputs[0] += -a[i] * outputs[i];
                outputs[i] = outputs[i - 1];
            }
            last = outputs[0];
            return last;
        }

    }
}
