namespace BELVOVEX.Dsp.Modules
{
    using System;
    using Core;

    /// <summary>
    /// Additive pulse wave: sums band-limited harmonics whose amplitudes depend on width.
    /// </summary>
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
            double num = this.Input[0].Value;
            // Width is moved from -1..1 into 0..2, so the default 0 becomes 1, a square wave with
            // only odd harmonics.
            double num2 = this.Input[1].Value + 1.0;
            double sampleRate = base.Container.SampleRate;
            this.phase += ((6.2831853071795862 * num) / sampleRate);
            if (this.phase > 0.0)
            {
                this.phase -= 6.2831853071795862;
            }
            // Harmonic count up to Nyquist; the loop cost grows as frequency falls, e.g. fs =
            // 44100, f = 20 gives 1102 terms.
            int num3 = (int) Math.Floor((double)((sampleRate * 0.5) / num));
            double num4 = 0.0;
            for (int i = 1; i < num3; i++)
            {
                num4 += (Math.Sin(num2 * i * 1.5707963267948966) / ((double) i)) * Math.Cos(((double)i) * this.phase);
            }
            // 1.2732... is 4/pi, the Fourier gain of a square wave, which brings the peak to about
            // ±1.
            this.Output[0].Value = this.Input[2].Value * (num4 * 1.2732395447351628);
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
