/*
 * Source module with no inputs that copies the container's BPM to its single output on every
 * Process call.
 */
using BELVOVEX.Dsp.Modules.Core;
using System;

namespace BELVOVEX.Dsp.Modules
{
    [Serializable]
    public class BPMInfo: Core.Module, IConst
    {
        public BPMInfo()
            : base(0, 1, "BPM")
        {
            this.Scheme.Compact = true;
        }

        public override void Process()
        {
            this.Output[0].Value = Container.BPM;
        }
    }
}
