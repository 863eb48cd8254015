using System;
using BELVOVEX.Dsp.Modules.Core;

namespace BELVOVEX.Dsp.Modules {
    [Serializable]
    public class Pulse2 : Module {
        double sign = 1;
        int pos = 0;
        int counter;
        public double x1 { get; set; } = 0.2;
        public double x2 { get; set; } = 0.4;

        public Pulse2()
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

        /// <summary>
        /// The input is the period in samples and is only read when a period starts, so a width
        /// change takes effect at the next period. A width below 1 starts a period on every sample.
        /// </summary>
        public override void Process() {
            if (counter <= 0) {
                counter = (int)Input[0].Value;
            }
            // k runs from just under 1 down to 0 across a period; with width 10, k is 0.9, 0.8,
            // ... 0.
            double k = (counter - 1) / Input[0].Value;
            // Each change of band flips the sign, so the output toggles three times per period and
            // the pattern alternates polarity between periods.
            if (k < x1) {
                if (pos != 0) {
                    pos = 0;
                    sign = -sign;
                }
            } else if (k < x2) {
                if (pos != 1) {
                    pos = 1;
                    sign = -sign;
                }
            } else {
                if (pos != 2) {
                    pos = 2;
                    sign = -sign;
                }
            }
            
            Output[0].Value = sign;

            counter--;
        }
    }
}
