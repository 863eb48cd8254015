/*
 * Averages a configurable number of inputs, from 2 to 256, into one output.
 */
namespace BELVOVEX.Dsp.Modules
{
    using System;
    using Core;

    [Serializable]
    public class Mix : Module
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
                // Clamping and rebuilding the inputs happen under GlobalLocker, so the count and
                // the input array change together.
                lock (GlobalLocker)
                {
                    this.count = (int)Math.Max(2, Math.Min(256, value));
                    this.Reset();
                }
            }
        }

        public Mix()
            : this(2)
        {
        }

        public Mix(int count)
            : base(count, 1, "mix")
        {
            // The base constructor created the raw count of inputs, and Reset then rebuilds them
            // to the clamped count, so Mix(1) ends with two inputs.
            this.count = Math.Max(2, Math.Min(256, count));
            this.Scheme.Compact = true;
            this.Reset();
        }

        public override void Process()
        {
            double sum = 0.0;
            for (int i = 0; i < this.Input.Length; i++)
            {
                sum += this.Input[i].Value;
            }
            // Divides by count rather than by the number of inputs summed, so inputs 1 and 0.5
            // give 0.75.
            this.Output[0].Value = sum / this.count;
        }

        public override void Reset()
        {
            if (this.Input.Length != this.count)
            {
                base.RecreateInputs(this.count);
            }
        }
    }
}
