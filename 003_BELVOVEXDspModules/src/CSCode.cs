using System;
using System.Numerics;
using BELVOVEX.Dsp.Modules.Core;
using BELVOVEX.MathExtensions;

namespace BELVOVEX.Dsp.Modules {
    [Serializable]
    public class CSCode : Module {
        int incount = 2;
        int outcount = 1;
        string text = @"[GLOBAL]

[INIT]

[RESET]

[PROCESS]
var x = Input[0];
var y = Input[1];

Output[0] = x+y;

";
        public int InCount {
            get { return incount; }
            set {
                lock (GlobalLocker) {
                    // Clamped to 1..256; Reset rebuilds the inputs to match, under the lock so
                    // processing never sees a half-built set.
                    incount = Math.Max(1, Math.Min(256, value));
                    Reset();
                }
            }
        }
        public int OutCount {
            get { return outcount; }
            set {
                lock (GlobalLocker) {
                    // Same 1..256 clamp as InCount, with Reset rebuilding the outputs.
                    outcount = Math.Max(1, Math.Min(256, value));
                    Reset();
                }
            }
        }

        public CSCode()
            : this(1) {
        }

        public CSCode(int count) : base(count, 1, "csharp") {
            Scheme.Compact = true;
            Reset();
        }

        public override void Reset() {
            // Inputs and outputs are rebuilt only when the count differs, so connections survive a
            // plain reset.
            if (Input.Length != incount) RecreateInputs(incount);
            if (Output.Length != outcount) RecreateOutputs(outcount);
            base.Reset();
        }

        public override void Process() {
        }

    }
}
