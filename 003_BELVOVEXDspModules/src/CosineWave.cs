//Description: The module is cosine wave
//Created: 25.05.2014
//Modified: 26.05.2016
using System;
using BELVOVEX.Dsp.Modules.Core;

namespace BELVOVEX.Dsp.Modules
{
    [Serializable]
    public class CosineWave : Core.Module
    {
        //current value
        private double vx;
        private double vy;
        /// <summary>
        /// cc and ss are the cosine and sine of the per-sample angle; prevfreq lets Process
        /// recompute them only when the Hz input changes.
        /// </summary>
        private double cc;
        private double ss;
        private double prevfreq;

        public CosineWave()
            : base(2, 2, null)
        {
            this.CommentIn[0] = "Hz";
            this.CommentIn[1] = "A";
            this.Input[0].Value = 440;
            this.Input[1].Value = 1;
        }

        public override void Init()
        {
            this.Reset();
        }

        /// <summary>
        /// Restarts the phase at angle 0 and recomputes the step; e.g. 440 Hz at a 48000 Hz rate
        /// gives about 0.0576 rad per sample.
        /// </summary>
        public override void Reset()
        {
            this.vx = 1;
            this.vy = 0;
            var f = this.Input[0].Value;
            this.prevfreq = f;
            var w = f * 2 * Math.PI / Container.SampleRate;
            this.cc = Math.Cos(w);
            this.ss = Math.Sin(w);
            this.Output[0].Value = this.vx;
            this.Output[1].Value = this.vy;
        }

        public override void Process()
        {
            var f = Input[0].Value;

            if (f != this.prevfreq)
            {
                this.prevfreq = f;
                var w = f * 2 * Math.PI / Container.SampleRate;
                this.cc = Math.Cos(w);
                this.ss = Math.Sin(w);
            }
            double a, b;
			
            // Rotates (vx, vy) by the step angle; a frequency change swaps only the step, so the
            // phase continues without a jump.
            a = this.vx * this.cc - this.vy * this.ss;
            b = this.vy * this.cc + this.vx * this.ss;

            this.vx = a;
            this.vy = b;

            var amp = this.Input[1].Value;
            // Output 0 is A·(cos + i·sin) and output 1 is A·(sin − i·cos), the same signal turned
            // a quarter turn clockwise.
            this.Output[0].Value = this.vx * amp;
            this.Output[1].Value = this.vy * amp;

            this.Output[0].Imaginary = this.vy * amp;
            this.Output[1].Imaginary = -this.vx * amp;
        }
    }
}
