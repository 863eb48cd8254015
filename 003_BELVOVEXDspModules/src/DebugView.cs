/*
 * Shows its single input as the module's name, formatted with Format, and asks the scheme to
 * redraw through the Refresh callback. Process renames only when the input differs from the last
 * value shown, while Reset renames unconditionally; the Value setter ignores what it is given.
 */
using BELVOVEX.Dsp.Modules.Core;
using System;
using System.ComponentModel;
using System.Linq;

namespace BELVOVEX.Dsp.Modules
{
    [Serializable]
    public class DebugView : Module, IValue
    {
        private double old_value = 0;
        [RefreshProperties(System.ComponentModel.RefreshProperties.All)]
        public string Format { get; set; } = "0.#######";

        public DebugView()
            : base(1,0, null)
        { 
            this.Scheme.Compact = true;
        }

        public double Value
        {
            get {return this.Input[0].Value; }
            set { }
        }

        public override void Reset()
        {
            this.Name = this.Input[0].Value.ToString(this.Format);
            this.Scheme.Refresh?.Invoke(this);
      
        }

        public override void Process()
        {
            if(this.old_value != this.Input[0].Value)
            {
                this.old_value = this.Input[0].Value;
                this.Name = this.Input[0].Value.ToString(this.Format);
                this.Scheme.Refresh?.Invoke(this);
            }
        }
    }
}
