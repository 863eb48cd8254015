namespace BELVOVEX.Dsp.Modules
{
    using System;
    using Core;

    /// <summary>
    /// Sine wave generator
    /// </summary>
    [Serializable]
    public class SineWave : Module
    {
        private double phase;

        /// <summary>
        /// Sine wave generator
        /// </summary>
        public SineWave()
            : base(2, 1, "Sine")
        {
            CommentIn[0] = "Hz";
            CommentIn[1] = "A";
            Input[0].Value = 440;
            Input[1].Value = 0.5;
        }

        /// <summary>
        /// Resets internal buffers
        /// </summary>
        public override void Reset()
        {
            phase = 0;
            base.Reset();
        }

        /// <summary>
        /// Performs the specified signal processing
        /// PERFORMANCE CRITICAL
        /// </summary>
        public override void Process()
        {
            // The phase step is 2π·f/SampleRate per sample. For example, 440 Hz at 48000 gives
            // about 0.0576 rad. Container must be set.
            phase += 2 * Math.PI * Input[0].Value / Container.SampleRate;

            // Whenever the phase goes above zero it is pulled back by 2π. For positive frequencies
            // this keeps it in (-2π, 0], so precision does not degrade over time.
            if (phase > 0)
            {
                phase -= 2 * Math.PI;
            }

            Output[0].Value = Input[1].Value * Math.Sin(phase);
        }
    }
}
