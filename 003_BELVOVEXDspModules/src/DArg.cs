/*
 * Estimates the frequency in Hz of a complex input from the angle between each sample and the
 * previous one.
 */
using System;
using BELVOVEX.Dsp.Modules.Core;

namespace BELVOVEX.Dsp.Modules
{
    [Serializable]
    public class DArg : Core.Module
    {
        public double x0 = 0;
        public double y0 = 0;
        private bool first;
        public DArg()
            : base(1, 1, ":darg")
        { }

        public override void Reset()
        {
            this.x0 = 0;
            this.y0 = 0;
            this.first = true;
        }

        public override void Process()
        {
            if(this.first)
            {
               this.Output[0].Value = 0;
               this.first = false;
               return;
            }
            var x = this.Input[0].Value;
            var y = this.Input[0].Imaginary;
            // Atan2 of the cross and dot products gives that angle between -π and π; dividing by
            // 2π and multiplying by the rate gives Hz, e.g. a quarter turn per sample at 48000 Hz
            // gives 12000 Hz.
            this.Output[0].Value = Math.Atan2(this.x0 * y - x * this.y0, this.x0 * x + this.y0 * y) * (1.0 / (2*Math.PI)) * Container.SampleRate;
            this.x0 = x;
            this.y0 = y;
        }
    }
}
