/*
 * Keeps a running sum of the input: each Process adds the sample to accum, which only Reset
 * clears, so a constant input of 1 gives 1, 2, 3, …
 */
using System;

namespace BELVOVEX.Dsp.Modules
{
    [Serializable]
    public class Integrator : Core.Module
    {       
        double accum = 0;

        public Integrator() : base(1, 1, "|+>")
        {
            Scheme.Compact = true;
        }

        public override void Reset()
        {
            accum = 0;
            base.Reset();
        }
        
        public override void Process()
        {
            accum += Input[0].Value;
            Output[0].Value = accum;            
        }
    }
}
