/*
 * Emits a unit impulse followed by zeros, with the width input giving the spacing between impulses
 * in samples.
 */
namespace BELVOVEX.Dsp.Modules
{
    using System;
    using Core;

    [Serializable]
    public class DiracComb : Module
    {
        private int counter;

        public DiracComb()
            : base(1, 1, null)
        {
            this.CommentIn[0] = "width";
            this.CommentOut[0] = "";
            this.Input[0].Value = 1.0;
        }

        public override void Process()
        {
            // With width 3 this gives 1, 0, 0, 1, ... because counter is reloaded to 3 and
            // decremented after every sample; widths of 1 or less give 1 every sample, and
            // fractions are truncated.
            if (this.counter <= 0)
            {
                this.Output[0].Value = 1.0;
                this.counter = (int) this.Input[0].Value;
            }
            else
            {
                this.Output[0].Value = 0.0;
            }
            this.counter--;
        }

        public override void Reset()
        {
            base.Reset();
            this.Output[0].Value = 1.0;
            // A zero counter makes the next Process emit an impulse.
            this.counter = 0;
        }
    }
}
