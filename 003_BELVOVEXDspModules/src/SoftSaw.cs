namespace BELVOVEX.Dsp.Modules
{
    using System;
    using Core;

    /// <summary>
    /// Smooth sawtooth that turns into a sine as order approaches 0 and sharpens as order grows.
    /// </summary>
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
            double num2 = this.Input[1].Value;
            // Phase advances by pi*f/fs per sample and stays in (-2pi, 0]; this runs at half rate,
            // giving one saw period per pi.
            this.phase += (((Math.PI * this.Input[0].Value) / base.Container.SampleRate));
            if (this.phase > 0.0)
            {
                this.phase -= 2.0 * Math.PI;
            }
            double num3 = num2 * num2;
            double num4 = Math.Sin(this.phase);
            double num5 = Math.Cos(this.phase);
            double num6 = num4 * num4;
            // Divides by atan(order/2) to normalise the peak to about ±1; an order of 0 divides by
            // zero.
            double num7 = Math.Atan(num4 * num5 / ((1.0 + (num6 / num3)) - num6)) / Math.Atan(num2 / 2.0);
            this.Output[0].Value = num7 * this.Input[2].Value;
        }

        public override void Reset()
        {
            this.phase = 0.0;
            base.Reset();
        }
    }
}
