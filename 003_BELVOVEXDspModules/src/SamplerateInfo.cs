/*
 * Source with no inputs that writes the container's sample rate to its single output on every
 * Process call.
 */
using BELVOVEX.Dsp.Modules.Core;
using System;

namespace BELVOVEX.Dsp.Modules
{
    [Serializable]
    public class SamplerateInfo : Core.Module, IConst
    {
        public SamplerateInfo()
            : base(0, 1, "samplerate")
        {
            this.Scheme.Compact = true;
        }

        public override void Process()
        {
            this.Output[0].Value = this.Container.SampleRate;
        }
    }
}
