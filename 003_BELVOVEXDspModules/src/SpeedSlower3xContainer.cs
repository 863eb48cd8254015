//Description: The container modules
//Created: 2012
//Modified: 2015-10-23
using System;
using System.Collections.Generic;
using System.Linq;
using BELVOVEX.Dsp.Modules.Core;
using BELVOVEX.Dsp.FFT;

namespace BELVOVEX.Dsp.Modules
{
    [Serializable]
    public class SpeedSlower3xContainer : ModuleContainer
    {
        //Transform 
       int size = 2000;

        
        /// <summary>
        /// Outer Process calls per inner frame; the counter cycles through three states.
        /// </summary>
        public const int factor = 3;

        /// <summary>
        /// Stored as given; Process rebuilds both sequences when it differs from the first
        /// sequence's Size.
        /// </summary>
        public int Size
        {
            get { return this.size; }
            set { this.size = value; }
        }


        public int Factor
        {
			get { return SpeedSlower3xContainer.factor; }
        }

        //Counter
        private int counter;
        /// <summary>
        /// None of these are serialized; Reset rebuilds them through Init when ov or ov2 is null.
        /// </summary>
        [NonSerialized]
        Delay dly;
        [NonSerialized]
        private Overlap3xSlowerSequence ov;
        [NonSerialized]
        private Overlap3xSlowerSequence ov2;
        /// <summary>
        /// When set, the inner modules run on every call and each output copies its PortOut
        /// directly.
        /// </summary>
        public bool ByPass { get; set; }

        public SpeedSlower3xContainer()
            : this(0, 0, "3x slower")
        {
        }
        public SpeedSlower3xContainer(int input_count, int output_count, string name = "3x slower")
            : base(input_count, output_count, name)
        {
            this.Description = "Замедление воспроизведения через FFT";
        }

        /// <summary>
        /// A size of 0 falls back to 1800. ov2 gets 3/2 of the size in integer arithmetic, and the
        /// delay gets Count equal to the PortOut count, with its input at index count set to
        /// (ov2.Size − ov.Size) / 3 × 5; if the sequences keep sizes 2000 and 3000, that is 333 × 5
        /// = 1665.
        /// </summary>
        public override void Init()
        {
			if (this.size == 0)
			{
				this.size = 1800;
			}
            this.ov = new Overlap3xSlowerSequence(this.size, this.PortOut.Count);
            this.ov2 = new Overlap3xSlowerSequence(this.size * 3/2, this.PortOut.Count);
            this.dly = new Delay();
            var count = this.PortOut.Count;

            this.dly.Count = count;
            this.dly.Input[count].Value = (this.ov2.Size - this.ov.Size) / Factor * 5;

            base.Init();
        }
        public override void Reset()
        {
			// Starting at 2 makes the first Process after Reset count to 3 and compute a frame
			// immediately.
			this.counter = 2;
            if (this.ov != null)
            {
                this.ov.Clear();
            }
            else
            {
                this.Init();
            }
            if (this.ov2 != null)
            {
                this.ov2.Clear();
            }
            else
            {
                this.Init();
            }
            this.dly.Reset();
            base.Reset();
        }

        public override void Process()
        {
            var count = PortOut.Count;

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
                // When the port count or size changes, the delay, both sequences and the delay
                // input are rebuilt in the same order as in Init.
                this.dly.Count = count;
                this.ov = new Overlap3xSlowerSequence(this.size, count);
                this.size = ov.Size;
                this.ov2 = new Overlap3xSlowerSequence(this.size * 3/2, count);
                this.dly.Input[count].Value = (this.ov2.Size - this.ov.Size) / Factor * 5;
            }

            //do we need to calculate a new frame?
            this.counter++;
            // After a frame the counter is 0; the next two calls see 1 and 2 and replay
            // OutputValues2 and OutputValues3 of that frame, and the third sees 3 and computes a
            // new one, so the inner modules and Position advance once per three calls.
            if (this.counter == 1)
            {
                for (int i = 0; i < this.Output.Length; i++)
                {
                    // Even-numbered outputs come from ov, odd-numbered outputs from ov2.
                    if(i%2 == 0)
                    { 
                        this.Output[i].Value = ov.OutputValues2[i];
                    }
                    else
                    {
                        this.Output[i].Value = ov2.OutputValues2[i];
                    }
                }
                return;
            }
            if(this.counter == 2)
            {
                for (int i = 0; i < this.Output.Length; i++)
                {
                    if (i % 2 == 0)
                    {
                        this.Output[i].Value = ov.OutputValues3[i];
                    }
                    else
                    {
                        this.Output[i].Value = ov2.OutputValues3[i];
                    }
                }
                return;

            }
            this.counter = 0;
            foreach (var module in this.Modules)
            {
                module.Process();
            }
            this.Position++;

            // ov2 gets each PortOut value directly, while ov gets it through the delay, offsetting
            // the two differently sized sequences in time.
            for (var i = 0; i < count; i++)
            {
                this.dly.Input[i].Value = this.PortOut[i].Input[0].Value;
            }

             // The delay is processed before its outputs are read below, so ov receives this
             // frame's delayed values.
             this.dly.Process();

             for (var i = 0; i < count; i++)
            {
                this.ov2.InputValues[i] = this.PortOut[i].Input[0].Value;
                this.ov.InputValues[i] = this.dly.Output[i].Value;
            }

            this.ov.Process();
            this.ov2.Process();

            //send data from the delay line to the output
            for (int i = 0; i < this.Output.Length; i++)
            {
                if(i%2 == 0)
                {
                    this.Output[i].Value = ov.OutputValues[i];
                }
                else
                {
                    this.Output[i].Value = ov2.OutputValues[i];
                }
            }

        }
      


        #region Добавление модулей
        /// <summary>
        /// These operators change the container itself and return it, so additions can be chained.
        /// </summary>
        public static SpeedSlower3xContainer operator +(SpeedSlower3xContainer container, Module module)
        {
            container.Add(module);
            return container;
        }
        public static SpeedSlower3xContainer operator -(SpeedSlower3xContainer container, Module module)
        {
            container.Remove(module);
            return container;
        }
        public static SpeedSlower3xContainer operator +(SpeedSlower3xContainer container, ModuleCollector mc)
        {
            container.Add(mc);
            return container;
        }
        public static SpeedSlower3xContainer operator -(SpeedSlower3xContainer container, ModuleCollector mc)
        {
            container.Remove(mc);
            return container;
        }
        #endregion Добавление модулей
    }
}
