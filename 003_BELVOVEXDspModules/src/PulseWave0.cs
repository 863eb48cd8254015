/*
 * Synthesizes a pulse wave as a band-limited cosine series. The width input shapes the weight of
 * each harmonic, and the last input scales the amplitude.
 */
namespace BELVOVEX.Dsp.Modules
{
    using System;
    using Core;

    [Serializable]
    public class PulseWave0 : Module
    {
        private double err;
        private double phase;
        private long pos;
        private double sign;

        public PulseWave0()
            : base(3, 1, null)
        {
            this.CommentIn[0] = "Hz";
            this.CommentIn[1] = "width";
            this.CommentIn[2] = "A";
            this.Input[0].Value = 440.0;
            this.Input[1].Value = 0.0;
            this.Input[2].Value = 0.5;
        }

        public override void Process()
        {
            double freq = this.Input[0].Value;
            double width = this.Input[1].Value + 1.0;
            double sampleRate = base.Container.SampleRate;
            this.phase += ((2.0 * Math.PI * freq) / sampleRate);
            // Subtracting 2π whenever phase turns positive keeps it in (−2π, 0].
            if (this.phase > 0.0)
            {
                this.phase -= 2.0 * Math.PI;
            }
            // Counts the harmonics below half the sample rate: 48000 Hz and 440 Hz give 54, so
            // terms i = 1 to 53 are summed.
            int harmonics = (int) Math.Floor((sampleRate * 0.5) / freq);
            double sum = 0.0;
            for (int i = 1; i < harmonics; i++)
            {
                // A width input of 0 makes width 1, so the weights sin(iπ/2)/i run 1, 0, −1/3, 0,
                // ..., the odd-harmonic series of a square wave.
                sum += (Math.Sin(width * i * (Math.PI / 2)) / i) * Math.Cos(i * this.phase);
            }
            this.Output[0].Value = this.Input[2].Value * (sum * 1.2732395447351628);
        }

        public override void Reset()
        {
            this.phase = 0.0;
            this.pos = 0L;
            this.sign = 1.0;
            base.Reset();
        }
    }
}
