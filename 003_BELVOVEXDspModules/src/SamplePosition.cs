/*
 * Puts the container's position on the first pin on every sample. The sample rate on the second
 * pin is read only at Reset.
 */
using System;
using BELVOVEX.Dsp.Modules.Core;

namespace BELVOVEX.Dsp.Modules {
    [Serializable]
    public class SamplePosition : Module {
        public SamplePosition() : base(0, 2) {
            CommentOut[0] = "Position";
            CommentOut[1] = "Samplerate";
        }
        public override void Reset() {
            Output[1].Value = Container.SampleRate;
        }
        public override void Process() {
            Output[0].Value = Container.Position;
        }
    }
}
