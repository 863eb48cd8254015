//Description: The module is the sum of complex signals
//Created: 02.11.2014
//Modified: 2022-04-23
using System;
using System.Linq;
using BELVOVEX.Dsp.Modules.Core;

namespace BELVOVEX.Dsp.Modules
{
    [Serializable]
    public class CAdd : Core.Module
    {
      
        /// <summary>
        /// Kept in 1..256 under the global lock, so setting 0 gives 1 and setting 300 gives 256;
        /// the setter then calls Reset, which rebuilds the input ports only when their number
        /// differs.
        /// </summary>
        public int Count
        {
            get { return this.count; }
            set
            {
                lock (Module.GlobalLocker)
                {
                    this.count = Math.Max(1, Math.Min(256, value));
                    this.Reset();
                }
            }
        }
         
        public CAdd()
            : this(2)
        {
           
        }

        //default value
        private int count = 2;
        /// <summary>
        /// The base constructor receives the unclamped count, so its ports may not match; the clamp
        /// here and the Reset call bring the inputs in line, e.g. CAdd(0) ends with one input.
        /// </summary>
        public CAdd(int count)
            : base(count, 1, ":+:")
        {
            this.count = Math.Max(1, Math.Min(256, count));
            this.Scheme.Compact = true;
            this.Reset();
        }

        public override void Reset()
        {
            if (this.Input.Length != this.count)
            {
                this.RecreateInputs(this.count);
            }
            base.Reset();
        }

        /// <summary>
        /// Sums real and imaginary parts separately, starting from input 0, which always exists
        /// because the count is at least 1.
        /// </summary>
        public override void Process()
        {
            double z0 = this.Input[0].Value;
            double z1 = this.Input[0].Imaginary;

            for (int i = 1; i < this.Input.Length; i++)
            {
                z0 += this.Input[i].Value;
                z1 += this.Input[i].Imaginary;
            }
            this.Output[0].Value = z0;
            this.Output[0].Imaginary = z1;
        }
    }
}
