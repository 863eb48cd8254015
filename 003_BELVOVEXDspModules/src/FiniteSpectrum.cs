/*
 * Produces a wave as a weighted sum of sine harmonics from a per-instance phase accumulator
 * cleared by Reset; inputs give frequency, weight ratio and amplitude.
 */
namespace BELVOVEX.Dsp.Modules
{
    using System;

    using BELVOVEX.Dsp.Modules.Core;


    [Serializable]
    public class FiniteSpectrum : Module
    {
        private double phase;


        public FiniteSpectrum()
            :
			base(3, 1, "wave")
        {
            CommentIn[0] = "Hz";
            CommentIn[1] = "width";
            CommentIn[2] = "A";

            Input[0].Value = 440;
            Input[1].Value = 0.99;
            Input[2].Value = 0.5;
        }


        #region Parameters

        public int Power { get; set; } = 2;

	#endregion

	public override void Reset()
        {
            this.phase = 0.0;
            base.Reset();
        }


        public override void Process()
        {
            double freq = Input[0].Value;
            double width = Input[1].Value;

            // Wrapping keeps phase in (−2π, 0], so p advances by 2π·f/SR each sample.
            this.phase += Math.PI * Input[0].Value / this.Container.SampleRate;

            if (this.phase > 0.0)
            {
                this.phase -= 2 * Math.PI;
            }

            double p = this.phase * 2.0;

            double y;

            {
                int n = Power;

                double pn = Math.Pow(width, 1 + n); // pow(width, n+1);
                // Closed form of the sum over k = 1..Power+1 of width^(k−1)·sin(k·p); with Power 2
                // that is harmonics 1, 2, 3 weighted 1, width, width².
                y = Math.Sin(p) + (pn) * (width * Math.Sin((1 + n) * p) - Math.Sin((2 + n) * p));
                y /= 1 + width * width - 2 * width * Math.Cos(p);
            }

            // Catches the 0/0 that occurs at width 1 and p = 0.
            if (y != y) //NAN CHECK
            {
                y = 0;
            }

            Output[0].Value = y * Input[2].Value;
        }
    }
}
