/*
 * First-order section computing y = b0 x + b1 x[k-1] - a1 y[k-1], with presets that write the
 * coefficients directly.
 */
using System;

namespace SolbeLix
{
    /// <summary>
    /// A general single-zero, single-pole filter example class.
    /// 
    /// </summary>

    public class PoleZero : Filter
    {
        public PoleZero()
        {
            b.Add(1.0);
            b.Add(0.0);
            a.Add(1.0);
            a.Add(0.0);

            inputs.Add(0);
            inputs.Add(0);
            outputs.Add(0);
            outputs.Add(0);
        }
        public double b0 { set { b[0] = value; } }
        public double b1 { set { b[1] = value; } }
        public double a1 { set { a[1] = value; } }
        public void setCoefficients(double b0, double b1, double a1)
        {
            if (Math.Abs(a1) >= 1) throw new Exception();
            b[0] = b0; b[1] = b1; a[1] = a1;
        }
        public void setAllpass(double coefficient)
        {
            // b0 = c, b1 = 1 and a1 = c give (c + z^-1)/(1 + c z^-1), which has a flat magnitude;
            // |c| < 1 keeps the pole inside the unit circle.
            if (Math.Abs(coefficient) >= 1) throw new Exception();
            b[0] = coefficient;
            b[1] = 1;
            a[0] = 1;
            a[1] = coefficient;
        }

        public void setBlockZero(double pole)
        {
            if (Math.Abs(pole) >= 1) throw new Exception();
            // The zero at z = 1 blocks DC, and a pole near 1 narrows the notch around it.
            b[0] = 1;
            b[1] = -1;
            a[0] = 1;
            a[1] = -pole;
        }
        
        public override double tick(double input)
        {
            // Only inputs[1] and outputs[1] hold history; tick never reads a[0].
            inputs[0] = gain * input;
            last = b[1] * inputs[1] + b[0] * inputs[0] - a[1] * outputs[1];
            inputs[1] = inputs[0];
            outputs[1] = last;
            return last;
        }
    }
}
