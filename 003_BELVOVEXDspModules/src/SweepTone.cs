/*
 * Plays a fixed table of size samples over and over, scaled by input A. UpdateSweep builds the
 * table in two passes: it turns a small odd-harmonic spectrum into a phase curve with a Hartley
 * transform, then turns that curve into cas-style samples and transforms them again, optionally
 * scaling to a peak of 1. The Size, Width, Decimate and Normalize setters rebuild the table while
 * holding Module.GlobalLocker, and Init also restarts playback at sample 0. Process advances a
 * read position that wraps at size, so the table must exist before it runs; the constructor
 * ensures this by calling Init.
 */
using System;
using System.ComponentModel;
using System.Linq;
using BELVOVEX.Dsp.Modules.Core;
using BELVOVEX.Dsp.FFT;

namespace BELVOVEX.Dsp.Modules
{
    [Serializable]
    public class SweepTone : Module
    {
        /// <summary>
        /// Table length: Process wraps readpos here and UpdateSweep uses it as the transform
        /// length.
        /// </summary>
        int size = 2048;
        [TypeConverter(typeof(PowerOf2TypeConverter))]
        public int Size
        {
            get
            {
                return size;
            }
            set
            {
                if (value != size)
                {
                    lock (Module.GlobalLocker)
                    {
                        // Any change calls Init, even one that rounds back to the current size;
                        // Init reallocates only when the length differs but always resets readpos
                        // to 0.
                        size = MathExtensions.MathPlus.PowerOf2Floor(value);
                        Init();
                    }
                }
            }
        }

        private double width = 1;
        public double Width
        {
            get
            {
                return width;
            }
            set
            {
                if (value != width)
                {
                    lock (Module.GlobalLocker)
                    {
                        // Floored at 0.1 so the phase term in UpdateSweep always keeps a nonzero
                        // scale.
                        width = Math.Max(0.1, value);
                        UpdateSweep();
                    }
                }
            }
        }

        private uint decimate;
        public uint Decimate
        {
            get
            {
                return decimate;
            }
            set
            {
                if (value != decimate)
                {
                    lock (Module.GlobalLocker)
                    {
                        // With 0 the phase curve is read sample by sample; UpdateSweep shows how
                        // larger values step through it.
                        decimate = value;
                        UpdateSweep();
                    }
                }
            }
        }

        private bool normalize = true;
        public bool Normalize
        {
            get
            {
                return normalize;
            }
            set
            {
                if (value != normalize)
                {
                    lock (Module.GlobalLocker)
                    {
                        normalize = value;
                        UpdateSweep();
                    }
                }
            }
        }

        /// <summary>
        /// Not serialized; Init rebuilds these whenever data is null or its length no longer
        /// matches size.
        /// </summary>
        [NonSerialized]
        double[] data;
        [NonSerialized]
        double[] data_phase;
        [NonSerialized]
        Hartley fht;

        public SweepTone()
            : base(1, 1, null)
        {
            CommentIn[0] = "A";
            // The gain defaults to 1, so the output equals the table until A is changed.
            Input[0].Value = 1;
            Init();
        }

        public override void Init()
        {
            readpos = 0;
            if ((data == null))
            {
                data = new double[size];
                data_phase = new double[size];
                fht = new Hartley(size);
            }
            if ((data.Length != size))
            {
                data = new double[size];
                data_phase = new double[size];
                fht = new Hartley(size);
            }
            UpdateSweep();
        }

        private void UpdateSweep()
        {
            const int decimatefirst = 64;
            double current;
            double temp;
            double tempf;

            // Clears the spectrum, then fills odd bins below size/64 with an odd-symmetric 1/f³
            // weight. For size 2048 these are bins 1,3,…,31: bin 1 gets -1 and bin 2047 gets +1,
            // bin 3 gets -1/27 and bin 2045 gets +1/27.
            Array.Clear(data_phase, 0, data_phase.Length);
            for (int freq = 1; (freq < size / decimatefirst); freq += 2)
            {
                current = (double)(freq);
                temp = 1d / Math.Pow(current, 3);	// spectral weighting

                data_phase[freq] = -temp;
                data_phase[size - freq] = temp;
            }
            // Turns that spectrum into the phase curve, then scales it to a peak magnitude of 1;
            // an all-zero result keeps a divisor of 1 so nothing divides by zero.
            fht.Transform(data_phase, false);

            temp = 0d;
            for (int i = 0; (i < size); i++)
                temp = Math.Max(temp, Math.Abs(data_phase[i]));
            if ((temp == 0))
                temp = 1;
            tempf = 1d / temp;
            for (int i = 0; (i < size); i++)
                data_phase[i] *= tempf;

            for (int i = 0; (i < size); i++)
            {
                current = (double)(i);
                // The angle is the phase curve scaled by size/4·width/(decimate+1), read with
                // stride decimate+1 and wrapping, plus i·π, which flips the sign of every other
                // sample. With decimate 1 the curve is traversed twice per table at half
                // amplitude.
                double re = size / 4d * width / (decimate + 1) * data_phase[(i * (decimate + 1)) % size] + current * Math.PI;

                double s = Math.Sin(re);
                double c = Math.Cos(re);
                // sin+cos is the cas kernel of the Hartley transform; halving it keeps each value
                // within about ±0.71.
                data[i] = (s + c) / 2;
            }
            // The second transform yields the table Process plays; Normalize then scales it to a
            // peak of 1.
            fht.Transform(data, false);
            if (normalize)
            {
                temp = 0.0;
                for (int i = 0; (i < Size); i++)
                    temp = Math.Max(temp, Math.Abs(data[i]));
                if (temp == 0)
                    temp = 1;
                tempf = 1.0 / temp;
                for (int i = 0; (i < Size); i++)
                    data[i] *= tempf;
            }
        }

        int readpos;
        public override void Reset()
        {
            base.Reset();
            readpos = 0;
        }

        public override void Process()
        {
            // Relies on Init having sized data to size; the wrap below keeps readpos in range.
            Output[0].Value = data[readpos] * Input[0].Value;
            readpos++;
            if ((readpos >= size))
            {
                readpos = 0;
            }
        }
    }
}
