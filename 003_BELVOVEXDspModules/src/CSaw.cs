//Description: The module is complex saw wave
//Created: 25.05.2014
//Modified: 26.05.2016
using System;
using BELVOVEX.Dsp.Modules.Core;

namespace BELVOVEX.Dsp.Modules
{
    [Serializable]
    public class CSaw : Core.Module
    {
        private double phase;
  
        public CSaw()
            : base(3, 1, "saw:")
        {
            this.CommentIn[0] = "Hz";
            this.CommentIn[1] = "k(-1..1)";
            this.CommentIn[2] = "A";
            this.Input[0].Value = 440;
            this.Input[2].Value = 0.5;
        }
      
        public override void Reset()
        {
            this.phase = 0;
            base.Reset();
        }

        public override void Process()
        {
           
            // The phase advances by 2π·Hz/SampleRate and drops by 2π whenever it goes above 0, so
            // for steps below 2π it stays in (-2π, 0].
            this.phase += (2 * Math.PI * this.Input[0].Value) / Container.SampleRate;
            if (this.phase > 0)
            {
                this.phase -= 2 * Math.PI;
            }
            
            var x = Math.Sin(phase);
            var y = Math.Cos(phase);
            var k = Input[1].Value;

           
            // b is 1 over the length of (k + cos, sin), so (s, v) is a unit vector and both
            // outputs have magnitude A; with k = 0 they are A·sin and A·cos.
            var b = 1.0 / Math.Sqrt(1.0 + k*k + 2 * k * y);
            var s = x * b;
            var v = (k + y) * b;
            Output[0].Value = this.Input[2].Value * s;
            Output[0].Imaginary = this.Input[2].Value * v;
        }
    }
}
