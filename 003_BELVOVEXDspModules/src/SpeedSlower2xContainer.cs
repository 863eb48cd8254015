//Description: The container modules
//Created: 2012
//Modified: 2015-10-23
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using BELVOVEX.Dsp.Modules.Core;
using BELVOVEX.Dsp.FFT;

namespace BELVOVEX.Dsp.Modules
{
    [Serializable]
    public class SpeedSlower2xContainer : ModuleContainer
    {
        //Transform 
       int size = 16;

        
        /// <summary>
        /// Number of outer Process calls per inner frame; the counter logic in Process compares
        /// against it.
        /// </summary>
        public const int factor = 2;

        /// <summary>
        /// The setter stores any value; Process rebuilds the sequence when it differs and then
        /// adopts the sequence's own Size, which may not equal the value set.
        /// </summary>
        [TypeConverter(typeof(PowerOf2TypeConverter))]
        public int Size
        {
            get { return this.size; }
            set { this.size = value; }
        }

        public int Factor
        {
            get { return SpeedSlower2xContainer.factor; }
            
        }

        //Counter
        private int counter;
        /// <summary>
        /// Not serialized, so it is null after deserialization until Reset calls Init.
        /// </summary>
        [NonSerialized]
        private Overlap2xSlowerSequence ov;
        /// <summary>
        /// When set, the inner modules run on every call and the outputs copy the PortOut values
        /// directly, with no slowdown; each output index needs a matching PortOut.
        /// </summary>
        public bool ByPass { get; set; }

        public SpeedSlower2xContainer()
            : this(0, 0, "2x slower")
        {
        }
        public SpeedSlower2xContainer(int input_count, int output_count, string name = "2x slower")
            : base(input_count, output_count, name)
        {
            this.Description = "Замедление воспроизведения через FFT";
        }

        /// <summary>
        /// A size of 0 falls back to 16; the sequence gets one channel per PortOut and must exist
        /// before Reset and Process use it.
        /// </summary>
        public override void Init()
        {
            if (this.size == 0)
            {
                this.size = 16;
            }
            this.ov = new Overlap2xSlowerSequence(this.size, this.PortOut.Count);
            base.Init();
        }
        public override void Reset()
        {
            // Starting at 1 makes the first Process after Reset count to 2 and compute a frame at
            // once.
            this.counter = 1;
            if (this.ov != null)
            {
                this.ov.Clear();
            }
            else
            {
                this.Init();
            }
            base.Reset();
        }

        public override void Process()
        {
            var count = this.PortOut.Count;

            if (this.ByPass)
            {
                foreach (var module in this.Modules)
                {
                    module.Process();
                }
                for (var i = 0; i < this.Output.Length; i++)
                {
                    this.Output[i].Value = this.PortOut[i].Input[0].Value;
                }
                return;
            }

            //check need rebuild
            if (this.ov.InputValues.Length != count || this.ov.Size != this.size)
            {
                this.ov = new Overlap2xSlowerSequence(this.size, count);
                this.size = this.ov.Size;
            }

            //do we need to calculate a new frame?
            this.counter++;
            // The counter alternates between 1 and 0, so the inner modules and Position advance on
            // every second call; the call in between repeats OutputValues2 from the last frame.
            if (this.counter < Factor)
            {
                for (int i = 0; i < this.Output.Length; i++)
                {
                    this.Output[i].Value = ov.OutputValues2[i];
                }
                return;
            }
           
            this.counter = 0;
            foreach (var module in this.Modules)
            {
                module.Process();
            }
            this.Position++;

            for (var i = 0; i < this.PortOut.Count; i++)
            {
                // Each channel is read from the first input of its PortOut after the inner modules
                // have run.
                this.ov.InputValues[i] = this.PortOut[i].Input[0].Value;
            }

            this.ov.Process();

            //send data from the delay line to the output
            for (int i = 0; i < this.Output.Length; i++)
            {
                this.Output[i].Value = ov.OutputValues[i];
            }

        }
  


        #region Добавление модулей
        /// <summary>
        /// These operators change the container itself and return it, so additions can be chained.
        /// </summary>
        public static SpeedSlower2xContainer operator +(SpeedSlower2xContainer container, Module module)
        {
            container.Add(module);
            return container;
        }
        public static SpeedSlower2xContainer operator -(SpeedSlower2xContainer container, Module module)
        {
            container.Remove(module);
            return container;
        }
        public static SpeedSlower2xContainer operator +(SpeedSlower2xContainer container, ModuleCollector mc)
        {
            container.Add(mc);
            return container;
        }
        public static SpeedSlower2xContainer operator -(SpeedSlower2xContainer container, ModuleCollector mc)
        {
            container.Remove(mc);
            return container;
        }
        #endregion Добавление модулей
    }
}
