/*
 * Emits a square wave of ±1 that switches at the fractions x1, x2 and x3 of each period of width
 * samples.
 */
using System;
using BELVOVEX.Dsp.Modules.Core;

namespace BELVOVEX.Dsp.Modules {
    [Serializable]
    public class Pulse3 : Module {
        int counter;
        public double x1 { get; set; } = 0.2;
        public double x2 { get; set; } = 0.4;
        public double x3 { get; set; } = 0.6;

        public Pulse3()
            : base(1, 1) {
            CommentIn[0] = "width";
            CommentOut[0] = "";
            Input[0].Value = 1;
        }

        public override void Reset() {
            Output[0].Value = 1;
            counter = 0;

            base.Reset();
        }

        public override void Process() {
            // A width below 1 starts a period on every sample.
            if (counter <= 0) {
                counter = (int)Input[0].Value;
            }
            // k falls from (width-1)/width to 0 over a period. With width 10, the output is +1 for
            // four samples, -1 for two, +1 for two, then -1 for two.
            double k = (counter - 1) / Input[0].Value;
            double v = 1;
            if (k < x1) {
                v = -1;
            } else if (k < x2) {
                v = 1;
            } else if (k < x3) {
                v = -1;
            }

            Output[0].Value = v;

            counter--;
        }
    }
}
