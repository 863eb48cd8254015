/*
 * Emits a fixed number on its single output every sample. Setting Value writes the output at once
 * and renames the module with the number formatted as "0.#####", so 2.0 shows as "2" and
 * 3.14159265 as "3.14159".
 */
using BELVOVEX.Dsp.Modules.Core;
using System;
using System.ComponentModel;
using System.Linq;

namespace BELVOVEX.Dsp.Modules
{
    [Serializable]
    public class Const : Module, IValue
    {
        public double value;

        [RefreshProperties( System.ComponentModel.RefreshProperties.All )]
        public double Value
        {
            get
            {
                return value;
            }
            set
            {
                this.value = value;
                Output[ 0 ].Value = this.value;
                Name = value.ToString( "0.#####" );
            }
        }

        public Const()
            : base( 0, 1, "0" )
        {
            Scheme.Compact = true;
        }

        public override void Reset()
        {
            Output[ 0 ].Value = value;
        }

        public override void Process()
        {
            // Rewriting the output each sample also picks up changes made directly to the public
            // value field, which skip the setter.
            Output[ 0 ].Value = value;
        }
    }
}
