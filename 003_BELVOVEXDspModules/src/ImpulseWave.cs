/*
 * Generates a band-limited impulse train from the ratio sin(n·x)/(n·sin x), where n is a harmonic
 * count fitted to the sample rate and x follows the phase. Near the zeros of sin x the ratio is
 * 0/0, so a rational approximation replaces it there. The Odd property picks the parity of n,
 * which decides whether the two peaks in each phase cycle share a sign.
 */
namespace BELVOVEX.Dsp.Modules
{
    using System;
    using Core;

    [Serializable]
    public class ImpulseWave : Module
    {
        private double phase;

        public bool Odd { get; set; }

        public ImpulseWave()
            : base(2, 1, null)
        {
            this.CommentIn[0] = "Hz";
            this.CommentIn[1] = "A";
            this.Input[0].Value = 440.0;
            this.Input[1].Value = 0.5;
        }

        public override void Process()
        {
            double freq = this.Input[0].Value;
            // Phase runs from 0 to 2 at half the input frequency, so x = phase·π covers 0 to 2π
            // with peaks at 0 and π, one per input period.
            freq *= 0.5;
            double sampleRate = base.Container.SampleRate;
            this.phase += 2.0 * freq / sampleRate;
            if (this.phase >= 2.0)
            {
                this.phase -= 2.0;
            }
            // Because freq was halved this is floor(sampleRate / input Hz): 48000 Hz and 440 Hz
            // give 109, which is kept when Odd is false and lowered to 108 when Odd is true.
            int harmonics = (int) Math.Floor((sampleRate * 0.5) / freq);
            if (this.Odd)
            {
                if ((harmonics & 1) == 1)
                {
                    harmonics--;
                }
            }
            else if ((harmonics & 1) == 0)
            {
                harmonics--;
            }
            // An input above half the sample rate leaves at most one harmonic and gives silence.
            if (harmonics < 2)
            {
                this.Output[0].Value = 0.0;
            }
            else
            {
                double x = this.phase * Math.PI;
                double d = x * harmonics;
                if (this.phase < 1E-08)
                {
                    this.Output[0].Value = this.Input[1].Value * this.pade(x, harmonics);
                }
                else if ((2.0 - this.phase) < 1E-08)
                {
                    this.Output[0].Value = this.Input[1].Value * this.pade(x - 2.0 * Math.PI, harmonics);
                }
                else if (Math.Abs(1.0 - this.phase) < 1E-08)
                {
                    // With an even n the ratio tends to −1 at x = π, so Odd negates the
                    // approximation there.
                    if (this.Odd)
                    {
                        this.Output[0].Value = -(this.Input[1].Value * this.pade(x - Math.PI, harmonics));
                    }
                    else
                    {
                        this.Output[0].Value = this.Input[1].Value * this.pade(x - Math.PI, harmonics);
                    }
                }
                else
                {
                    this.Output[0].Value = (this.Input[1].Value * Math.Sin(d)) / (Math.Sin(x) * harmonics);
                }
            }
        }

        /// <summary>
        /// Equals 1 at x = 0 and matches the x² term of sin(n·x)/(n·sin x), about 1 + (1 − n²)x²/6.
        /// </summary>
        private double pade(double x, double n)
        {
            double x2 = x * x;
            double n2 = n * n;
            return ((60.0 + ((3.0 - (7.0 * n2)) * x2)) / (60.0 + ((-7.0 + (3.0 * n2)) * x2)));
        }

        public override void Reset()
        {
            this.phase = 0.0;
            base.Reset();
        }
    }
}
