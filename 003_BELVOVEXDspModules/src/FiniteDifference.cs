/*
 * Outputs each input sample minus the one before it: inputs 1, 4, 6 give 0, 3, 2.
 */
using System;
using BELVOVEX.Dsp.Modules.Core;

namespace BELVOVEX.Dsp.Modules {
    [Serializable]
    public class FiniteDifference : Module {
        double prev;
        bool initialized = false;

        public FiniteDifference() : base(1, 1, "[-]") {
            Scheme.Compact = true;
        }

        public override void Reset() {
            this.prev = 0;
            this.initialized = false;
            base.Reset();
        }

        public override void Process() {
            // After construction or Reset, the first sample serves as its own predecessor, so the
            // output starts at 0 rather than at the raw input.
            if (!initialized) {
                initialized = true;
                Output[0].Value = 0;
                prev = Input[0].Value;
            }
            Output[0].Value = Input[0].Value - prev;
            prev = Input[0].Value;
        }
    }
}
