/*
 * Drives an OverlapSequence of block size 99 and overlap divider 3 with a ramp 1, 2, 3, …. Its
 * block callback copies each input block to the output unchanged. After each step the sequence's
 * output value and delay value go to the two outputs, rounded to the nearest 1/16.
 */
using System;
using BELVOVEX.Dsp.FFT;
using BELVOVEX.MathExtensions;

namespace BELVOVEX.Dsp.Modules
{    
    [Serializable]
    public class OverlapTest : Core.Module
    {
        public int Size { get; set; }

        public int OverlapDivider { get; set; }

        [NonSerialized]
        BELVOVEX.Dsp.FFT.OverlapSequence os;        

        public OverlapTest() : base(0, 2)
        {
            Size = 99;
            OverlapDivider = 3;
            Init();
        }

        public override void Init()
        {
            // Init must run again after Size or OverlapDivider change, because those
            // auto-properties do not rebuild the sequence.
            os = new OverlapSequence(Size, OverlapDivider, 1, 1);
            os.ProcessBuffers = Os_ProcessBuffers;
        }

        private void Os_ProcessBuffers(double[][] InBuffers, double[][] OutBuffers, int Size, int FullSize)
        {
            Array.Copy(InBuffers[0], OutBuffers[0], Size);            
        }

        int index = 0;

        public override void Process()
        {
            index++;

            os.InputValues[0] = index;
            os.Process();

            var a = Math.Round(os.OutputValues[0] * 16) / 16;
            var b = Math.Round(os.DelayValues[0] * 16) / 16;

            Output[0].Value = a;
            Output[1].Value = b; 
        }
    }
}
