//Description: The module is the product of complex signals
//Created: 02.11.2014
//Modified: 2022-04-23
using System;
using System.Linq;
using BELVOVEX.Dsp.Modules.Core;

namespace BELVOVEX.Dsp.Modules
{
    [Serializable]
    public class CMul : Core.Module
    {
         
        /// <summary>
        /// Kept in 2..256 under the global lock; the setter calls Init, which rebuilds the input
        /// ports and resets their defaults.
        /// </summary>
        public int Count
        {
            get { return this.count; }
            set
            {
                lock (Module.GlobalLocker)
                {
                    this.count = Math.Max(2, Math.Min(256, value));
                    this.Init();
                }
            }
        }

        public CMul()
            : this(2)
        {
           
        }

        //default value
        private int count = 2;
        /// <summary>
        /// The base constructor gets the unclamped count; Init then recreates the inputs when the
        /// clamped count differs, e.g. CMul(1) ends with two inputs.
        /// </summary>
        public CMul(int count = 2)
            : base(count, 1, ":*:")
        {
            this.count = Math.Max(2, Math.Min(256, count));
            this.Scheme.Compact = true;
            this.Init();
        }

        public override void Init()
        {

            if (this.Input.Length != this.count)
            {
                this.RecreateInputs(this.count);
            }

            // Inputs whose Module is this module get 1, the neutral factor, so they leave the
            // product unchanged.
            for (int i = 0; i < this.Input.Length; i++)
            {
                if (this.Input[i].Module == this)
                {
                    this.Input[i].Value = 1;
                }
            }
      
            this.Reset();
        }

        /// <summary>
        /// Multiplies the inputs in order into k0 + i·k1, starting from 1; t keeps the old real
        /// part that the next line still needs. Example: (1+i)(1+i) gives 0 + 2i.
        /// </summary>
        public override void Process()
        {
            double k0 = 1;
            double k1 = 0;
            for (int i = 0; i < Input.Length; i++)
            {
                var t = k0;
                k0 = Input[i].Value * k0 - Input[i].Imaginary * k1;
                k1 = Input[i].Value * k1 + Input[i].Imaginary * t;
            }

            Output[0].Value = k0;
            Output[0].Imaginary = k1;
        }
    }
}
