/*
 * Rounds the input frequency down to the nearest multiple of SampleRate/Size, which is the bin
 * spacing of a Size-point FFT.
 */
using System;
using System.Linq;

namespace BELVOVEX.Dsp.Modules
{
    /// <summary>
    /// "Floors" value down to the nearest bin according to FFT size.
    /// </summary>
    [Serializable]
    public class FFTFloor : Core.Module
    {
        public int Size
        {
            get
            {
                return size;
            }
            set
            {
                // Clamped to 1..4194304, so Process never divides by zero.
                size = Math.Max(1, Math.Min(4 * 1024 * 1024, value));
            }
        }

        int size = 2048;

        public FFTFloor() : base (1,1)
        { }

        public override void Process()
        {
            var Fs = Container.SampleRate;

            // At 48000 Hz with Size 2048, 1000·2048/48000 = 42.67 floors to 42, which gives
            // 42·48000/2048 = 984.375 Hz.
            Output[0].Value = Math.Floor(Input[0].Value * Size/Fs) * Fs / Size;
        }
    }
}
