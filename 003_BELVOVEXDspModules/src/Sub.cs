/*
 * Subtracts every later input from the first, or negates the single input when Count is 1. Count
 * is kept within 1..256, and the input array is rebuilt to match it.
 */
namespace BELVOVEX.Dsp.Modules
{
    using System;
    using Core;

    [Serializable]
    public class Sub : Module
    {
        private int count = 2;

        public int Count
        {
            get
            {
                return this.count;
            }
            set
            {
                lock (GlobalLocker)
                {
                    this.count = (int) Math.Max(1, Math.Min(256, value));
                    this.Reset();
                }
            }
        }

        public Sub()
            : this(2)
        {
        }

        public Sub(int count)
            : base(count, 1, "-")
        {
            this.count = Math.Max(1, Math.Min(256, count));
            this.Scheme.Compact = true;
            this.Reset();
        }

        public override void Process()
        {
            // A zero count is set back to 2, and the inputs are rebuilt before the result is
            // computed.
            if (this.count == 0)
            {
                this.count = 2;
                this.Reset();
            }
            if (this.count == 1)
            {
                this.Output[0].Value = -this.Input[0].Value;
            }
            else
            {
                // Inputs 5, 2 and 1 give 5 − 2 − 1 = 2.
                double difference = this.Input[0].Value;
                for (int i = 1; i < this.Input.Length; i++)
                {
                    difference -= this.Input[i].Value;
                }
                this.Output[0].Value = difference;
            }
        }

        public override void Reset()
        {
            // Inputs are recreated only when their number differs, and base.Reset runs in both
            // cases.
            if (this.Input.Length != this.count)
            {
                base.RecreateInputs(this.count);
            }
            base.Reset();
        }
    }
}
