/*
 * A second-order section built on the Filter base lists b, a, inputs and outputs. setCoefficients
 * checks stability before writing, while setResonance and setNotch place poles or zeros at a given
 * radius and angle. tick runs the difference equation and shifts the history.
 */
using System;

namespace SolbeLix
{
    public class BiQuad : Filter
    {
        /// <summary>
        /// Appends 1, 0, 0 to b and to a, and three zeros to each history list. With these values
        /// tick returns gain times input.
        /// </summary>
        public BiQuad()
            : base()
        {
            b.Add(1);
            b.Add(0);
            b.Add(0);

            a.Add(1);
            a.Add(0);
            a.Add(0);

            inputs.Add(0);
            inputs.Add(0);
            inputs.Add(0);

            outputs.Add(0);
            outputs.Add(0);
            outputs.Add(0);
        }

        public double b0 { set { b[0] = value; } }
        public double b1 { set { b[1] = value; } }
        public double b2 { set { b[2] = value; } }
        public double a1 { set { a[1] = value; } }
        public double a2 { set { a[2] = value; } }

        public void setCoefficients(double b0, double b1, double b2,
                            double a1, double a2)
        {
            // Rejects an unstable section: stable needs |a2| < 1 and |a1| < 1 + a2.
            if (Math.Abs(a2) >= 1.0 || Math.Abs(a1) >= 1.0 + a2)
            {
                throw new Exception();
            }
            // For example, a1 = -1.8 with a2 = 0.81 passes because 1.8 < 1.81, while a1 = -1.9
            // throws. a[0] is left as it is.
            this.b[0] = b0;
            this.b[1] = b1;
            this.b[2] = b2;
            this.a[1] = a1;
            this.a[2] = a2;
        }

        public void setResonance(double frequency, double radius)
        {
            // frequency may run from 0 up to and including half of SampleRate; radius must lie in
            // [0, 1).
            if (frequency < 0.0 || frequency > (0.5 * SampleRate))
            {
                throw new Exception();
            }
            if (radius < 0.0 || radius >= 1.0)
            {
                throw new Exception();
            }

            // Poles sit at radius r and angle 2π·frequency/SampleRate. b0 = (1 - r²)/2 with b2 =
            // -b0 puts zeros at z = 1 and z = -1. For frequency = SampleRate/4 and r = 0.9 this
            // gives a1 = 0, a2 = 0.81 and b0 = 0.095.
            this.a[2] = radius * radius;
            this.a[1] = -2.0 * radius * Math.Cos(2.0 * Math.PI * frequency / SampleRate);
            this.b[0] = 0.5 - 0.5 * this.a[2];
            this.b[1] = 0.0;
            this.b[2] = -this.b[0];
        }

        public void setNotch(double frequency, double radius)
        {
            if (frequency < 0.0 || frequency > (0.5 * SampleRate))
            {
                throw new Exception();
            }
            if (radius < 0.0)
            {
                throw new Exception();
            }

            // Places zeros at this radius and angle. b0 is not changed, and radius has no upper
            // limit here.
            this.b[2] = radius * radius;
            this.b[1] = -2.0 * radius * Math.Cos(2.0 * Math.PI * frequency / SampleRate);
        }

        public void setEqualGainZeros()
        {
            // Puts zeros at z = 1 and z = -1, so the gain is zero at DC and at half the sample
            // rate.
            this.b[0] = 1.0;
            this.b[1] = 0.0;
            this.b[2] = -1.0;
        }

        public override double tick(double input)
        {
            // Direct form I: gain scales the input before it enters the history, and a[0] is never
            // read.
            inputs[0] = gain * input;
            last = b[0] * inputs[0] + b[1] * inputs[1] + b[2] * inputs[2];
            last -= a[1] * outputs[1] + a[2] * outputs[2];

            // The history shifts only after last is computed, so indexes 1 and 2 hold the previous
            // and second previous values during the sum.
            inputs[2] = inputs[1];
            inputs[1] = inputs[0];
            outputs[2] = outputs[1];
            outputs[1] = last;

            return last;
        }
    }
}
