/*
 * Splits one complex input into two real outputs: the real part goes to output 0 and the imaginary
 * part to output 1.
 */
using System;
using BELVOVEX.Dsp.Modules.Core;

namespace BELVOVEX.Dsp.Modules
{
    [Serializable]
    public class ReIm : Core.Module
    {
        public ReIm()
            : base(1, 2, ":reim")
        {
            this.CommentOut[0] = "re";
            this.CommentOut[1] = "im";
        }
       
        public override void Process()
        {
            Output[0].Value = this.Input[0].Value;
            Output[1].Value = this.Input[0].Imaginary;
        }
    }
}
