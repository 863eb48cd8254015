/*
 * Unnormalised windowed sums of the last dly inputs. Output 0 is the plain sum, output 1 weights
 * the samples from 1 (newest) up to dly (oldest), and output 2 weights them from dly−1 (newest)
 * down to 0. The plain sum is kept as a compensated pair Avg/Err, so adding and removing samples
 * over long runs does not drift. Both weighted sums are updated from it in constant time. A change
 * of the length input clears every sum and the line.
 */
using System;
using BELVOVEX.Dsp.FFT;
using BELVOVEX.Dsp.Modules.Core;
using BELVOVEX.MathExtensions;

namespace BELVOVEX.Dsp.Modules
{
    /// <summary>
    /// Running Moving Average filter/detector.
    /// </summary>
    [Serializable]
    public class RMAplus : Core.Module, Core.IBuffer
    {
        /// <summary>
        /// One slot longer than MaxLength, so dly = MaxLength still reads the sample written dly
        /// steps earlier.
        /// </summary>
        [NonSerialized]
        double[] delayline;
        [NonSerialized]
        int readpos;
        [NonSerialized]
        int writepos;
                
        int maxlength = 48000;

        public int MaxLength
        {
            get
            {
                return maxlength;
            }
            set
            {
                lock (GlobalLocker)
                {
                    maxlength = Math.Max(1, value);
                    Init();
                }
            }
        }

        /// <summary>
        /// Avg and Err together hold the window sum: Err keeps the low-order part that Avg could
        /// not represent.
        /// </summary>
        double Avg;
        double Err;
        double RAvgu;
        double RErru;
        double RAvgd;
        double RErrd;
        
        int prevdelay = 0;

        [field: NonSerialized]
        public event EventHandler BufferOverrun;

        public RMAplus() : base(2, 3, null)
        {
            CommentIn[0] = "in";
            CommentIn[1] = "length";
            CommentOut[0] = "S";
            CommentOut[1] = "R/";
            CommentOut[2] = "R\\";
            Input[1].Value = maxlength;
            Init();
        }

        public override void Init()
        {
            if (delayline == null) delayline = new double[maxlength + 1];

            if (delayline.Length != (maxlength + 1))
            {
                // The positions and sums belong to the old line.
                delayline = new double[maxlength + 1];
                Reset();
            }
        }

        public override void Reset()
        {
            Array.Clear(delayline, 0, delayline.Length);
            readpos = 0;
            writepos = 0;            
            Avg = 0;
            Err = 0;
            RAvgu = 0;
            RErru = 0;
            RAvgd = 0;
            RErrd = 0;
            base.Reset();
        }

        public override void Process()
        {
            var dly = (int)Input[1].Value;
            // Sums built for another length do not apply, so all of them and the line restart from
            // zero.
            if (dly != prevdelay)
            {
                prevdelay = dly;
                Avg = 0;
                Err = 0;
                RAvgu = 0;
                RErru = 0;
                RAvgd = 0;
                RErrd = 0;
                Array.Clear(delayline, 0, delayline.Length);
            }

            // Wrapped into the line; a length that is negative or larger than the buffer allows
            // raises BufferOverrun.
            readpos = writepos - dly + delayline.Length;

            if (readpos >= delayline.Length || readpos < 0)
            {
                readpos = (readpos % delayline.Length + delayline.Length) % delayline.Length;
                if (BufferOverrun != null && (dly < 0 || dly >= delayline.Length))
                    BufferOverrun(this, EventArgs.Empty);
            }

            double y;

            // Kahan summation algorithm
            var value = Input[0].Value;
            var old = delayline[readpos++];
            var t = Avg;
            var z = value;
            // Each branch adds the smaller-magnitude operand to the larger, so the difference y is
            // exactly the part of the smaller one that was absorbed, and the remainder is the
            // rounding loss. That loss collects in Err and is then folded back into Avg by a
            // second exact split, which leaves in Err only what Avg cannot hold.
            if (Math.Abs(t) >= Math.Abs(z))
            {
                Avg = t + z;
                y = Avg - t;
                Err += z - y;
                t = Avg;
                z = Err;
                Avg = t + z;
                y = Avg - t;
                Err = z - y;
            }
            else               
            {
                Avg = z + t;
                y = Avg - z;
                Err += t - y;
                t = Avg;
                z = Err;
                Avg = t + z;
                y = Avg - t;
                Err = z - y;
            }
            t = Avg;
            // The second pass removes the sample leaving the window, with the same error handling.
            z = - old;
            if (Math.Abs(t) >= Math.Abs(z))
            {
                Avg = t + z;
                y = Avg - t;
                Err += z - y;
                t = Avg;
                z = Err;
                Avg = t + z;
                y = Avg - t;
                Err = z - y;
            }
            else
            {
                Avg = z + t;
                y = Avg - z;
                Err += t - y;
                t = Avg;
                z = Err;
                Avg = t + z;
                y = Avg - t;
                Err = z - y;
            }
            
            // Uses the same constant-time recurrences as the weighted sums in RMA, driven by the
            // compensated Avg. RAvgu adds the window and drops the leaving sample at weight dly;
            // RAvgd adds the new sample at weight dly and subtracts the window.
            RAvgu += Avg;
            RAvgu -= old * dly;
            RAvgd -= Avg;
            RAvgd += value * dly;

            delayline[writepos++] = value;

            if (dly > 0)
            {
                // These are raw sums, not means: dly = 3 with constant input 1 gives 3, 1+2+3 = 6
                // and 2+1+0 = 3.
                Output[0].Value = Avg;
                Output[1].Value = RAvgu;
                Output[2].Value = RAvgd;                
            }
            else
            {
                Output[0].Value = Input[0].Value;
                Output[1].Value = Input[0].Value;
                Output[2].Value = Input[0].Value;                
            }
                

            if (writepos == delayline.Length)
            {
                writepos = 0;
            }

            if (readpos == delayline.Length)
            {
                readpos = 0;
            }
        }
    }
}
