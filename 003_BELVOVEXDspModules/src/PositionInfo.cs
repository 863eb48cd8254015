/*
 * Source with no inputs that writes the container's current sample position to its single output
 * on every Process call.
 */
using BELVOVEX.Dsp.Modules.Core;
using System;

namespace BELVOVEX.Dsp.Modules
{
    [Serializable]
    public class PositionInfo : Core.Module, IConst
    {
        public PositionInfo()
            : base(0, 1, "sample pos")
        {
            this.Scheme.Compact = true;
        }

        public override void Process()
        {
            this.Output[0].Value = this.Container.Position;
        }
    }
}
