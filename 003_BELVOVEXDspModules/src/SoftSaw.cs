/*
 * Produces a smooth sawtooth from an arctangent of sine and cosine terms, and larger order values
 * bring it closer to a straight ramp.
 */
namespace BELVOVEX.Dsp.Modules
{
    using System;
    using Core;

    [Serializable]
    public class SoftSaw : Module
    {
        private double phase;

        public SoftSaw()
            : base(3, 1, "sawtooth")
        {
            this.CommentIn[0] = "Hz";
            this.CommentIn[1] = "order";
            this.CommentIn[2] = "A";
            this.Input[0].Value = 440.0;
            this.Input[1].Value = 1.0;
            this.Input[2].Value = 0.5;
        }

        public override void Process()
        {
            double order = this.Input[1].Value;
            this.phase += ((Math.PI * this.Input[0].Value) / base.Container.SampleRate);
            if (this.phase > 0.0)
            {
                this.phase -= 2.0 * Math.PI;
            }
            double order2 = order * order;
            double sin = Math.Sin(this.phase);
            double cos = Math.Cos(this.phase);
            double sin2 = sin * sin;
            // The denominator equals cos² + sin²/order², so the argument is t/(1 + t²/order²) with
            // t = tan(phase); it peaks at t = order with the value order/2, and dividing by
            // atan(order/2) scales that peak to 1.
            double saw = Math.Atan(sin * cos / ((1.0 + (sin2 / order2)) - sin2)) / Math.Atan(order / 2.0);
            this.Output[0].Value = saw * this.Input[2].Value;
        }

        public override void Reset()
        {
            this.phase = 0.0;
            base.Reset();
        }
    }
}
