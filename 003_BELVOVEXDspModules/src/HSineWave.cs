/*
 * Generates a complex wave of odd harmonics with alternating signs and falling amplitude, from a
 * per-instance phase accumulator cleared by Reset. Inputs give frequency, decay k and amplitude,
 * and Power sets the harmonic count.
 */
namespace BELVOVEX.Dsp.Modules
{
    using System;
    using System.Numerics;

    using BELVOVEX.Dsp.Modules.Core;


    [Serializable]
    public class HSineWave : Module
    {
        private double phase;


        public HSineWave()
            :
			base(3, 1, "hsine")
        {
            CommentIn[0] = "Hz";
            CommentIn[1] = "k";
            CommentIn[2] = "A";

            Input[0].Value = 440;
            Input[1].Value = 0.625;
            Input[2].Value = 0.5;
        }


        #region Parameters

        public int Power { get; set; } = 5;

	#endregion

	public override void Reset()
        {
            this.phase = 0.0;
            base.Reset();
        }


        public override void Process()
        {
            double freq = this.Input[0].Value;
            double width = 1 / this.Input[1].Value;

            int n = this.Power;

            // When Power is 0 or less, the count keeps the top harmonic 2n−1 near half the sample
            // rate: at 44100 Hz and 440 Hz, floor((22050/440 + 1)/2) = 25, giving harmonic 49 at
            // 21560 Hz.
            if (n <= 0) 
                n = (int)Math.Floor(((this.Container.SampleRate / 2) / freq + 1) / 2);

            this.phase += Math.PI * freq / this.Container.SampleRate;

            if (this.phase > 0.0)
            {
                this.phase -= 2 * Math.PI;
            }

            double p = this.phase * 2.0;
            double pp = p * 2.0;
            double ppn = pp * n;

            double wp = Math.Pow(width, 2 * n);
            double wm = Math.Pow(width, 2 - 2 * n);
            double wwp = width * width;

            Complex e1 = new Complex(Math.Cos(p), Math.Sin(p));
            Complex e2 = new Complex(Math.Cos(pp), Math.Sin(pp));
            Complex e3 = new Complex(Math.Cos(ppn), Math.Sin(ppn));

            // Both branches are the closed form of e^(ip)·Σ_{j=0}^{n−1} (−k²)^j·e^(i2jp), where
            // width is 1/k, and the sign follows (−1)^n. With Power 5 and k 0.625, the weights are
            // 1, −0.39, 0.15, and so on.
            Complex s;
            if ((n & 1) == 1)
            {
                s = wm * e1 * ((wp + e3) / (e2 + wwp));
            }
            else
            {
                s = wm * e1 * ((wp - e3) / (e2 + wwp));
            }

            Output[0].Value = s.Real * this.Input[2].Value;
            Output[0].Imaginary = s.Imaginary * this.Input[2].Value;
        }
    }
}
