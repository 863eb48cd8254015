namespace BELVOVEX.Dsp.Modules
{
    using System;
    using Core;

    /// <summary>
    /// Smooth pulse made by warping a sine with a Möbius map, then squashing it with a rational
    /// tanh-like curve of degree Power.
    /// </summary>
    [Serializable]
    public class SoftPulse : Module
    {
        private double phase;

        public SoftPulse()
            : base(3, 1, "pulse")
        {
            this.CommentIn[0] = "Hz";
            this.CommentIn[1] = "width";
            this.CommentIn[2] = "A";
            this.Input[0].Value = 440.0;
            this.Input[1].Value = 0.99;
            this.Input[2].Value = 0.5;
        }

        public int Power { get; set; } = 2;

        public override void Process()
        {
            double num2 = this.Input[1].Value;
            // Half-rate phase, as in SoftSaw; doubling it on the sine below restores the full
            // frequency.
            this.phase += (((Math.PI * this.Input[0].Value) / base.Container.SampleRate));
            if (this.phase > 0.0)
            {
                this.phase -= 2.0 * Math.PI;
            }
            double num3;
            double num4;
            int power = this.Power;
            num3 = Math.Sin(this.phase * 2.0);
            // Shifts the sine level by width. A width near ±1 pushes it towards ±1, which narrows
            // the pulse; at exactly 1 it divides by zero.
            num3 = (num3 - num2) / (1.0 - (num3 * num2));
            double num6 = Math.Pow(1.0 + num3, power);
            double num7 = Math.Pow(1.0 - num3, power);
            // Equals tanh(Power * atanh(num3)), which keeps the output in [-1, 1].
            num4 = (num6 - num7) / (num6 + num7);
            this.Output[0].Value = num4 * this.Input[2].Value;
        }

        public override void Reset()
        {
            this.phase = 0.0;
            base.Reset();
        }
    }
}
