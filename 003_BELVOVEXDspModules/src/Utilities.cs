/*
 * Two compact one-in, one-out modules: Abs outputs the magnitude √(re² + im²) of the complex
 * input, and BitSign outputs 1 for samples at or above zero and 0 otherwise.
 */
using System;

namespace BELVOVEX.Dsp.Modules
{
    [Serializable]
    public class Abs : Core.Module
    {       

        public Abs()
            : base(1, 1)
        {
            Scheme.Compact = true;
        }

        public override void Process()
        {
            Output[0].Value = Math.Sqrt(Input[0].Value * Input[0].Value + Input[0].Imaginary * Input[0].Imaginary);
        }
    }

    [Serializable]
    public class BitSign : Core.Module
    {       

        public BitSign() : base(1, 1, "bs")
        {
            Scheme.Compact = true;
        }

        public override void Process()
        {
            // NaN compares false, so it maps to 0.
            Output[0].Value = Input[0].Value >= 0 ? 1 : 0;
        }
    }
}
