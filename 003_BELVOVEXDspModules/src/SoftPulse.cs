/*
 * Produces a smooth pulse by warping a sine through a map that depends on width, then sharpening
 * it with a curve set by Power.
 */
namespace BELVOVEX.Dsp.Modules
{
    using System;
    using Core;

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
            double width = this.Input[1].Value;
            // Phase gains π·f/sampleRate per sample, and the sine uses 2·phase, so one output
            // cycle takes π of phase and gives f cycles per second.
            this.phase += ((Math.PI * this.Input[0].Value) / base.Container.SampleRate);
            if (this.phase > 0.0)
            {
                this.phase -= 2.0 * Math.PI;
            }
            int power = this.Power;
            double level = Math.Sin(this.phase * 2.0);
            // Maps [−1, 1] onto itself with both ends fixed; width 0.99 sends a zero sine to
            // −0.99, so the output stays low except near the sine's peak.
            level = (level - width) / (1.0 - (level * width));
            // With Power 2 and level 0.5, rising is 2.25 and falling is 0.25, so the pulse is
            // 2/2.5 = 0.8.
            double rising = Math.Pow(1.0 + level, power);
            double falling = Math.Pow(1.0 - level, power);
            // Equals tanh(Power * atanh(level)), which keeps the output in [-1, 1].
            double pulse = (rising - falling) / (rising + falling);
            this.Output[0].Value = pulse * this.Input[2].Value;
        }

        public override void Reset()
        {
            this.phase = 0.0;
            base.Reset();
        }
    }
}
