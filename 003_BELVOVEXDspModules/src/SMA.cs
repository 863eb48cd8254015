/*
 * Simple moving average of input 0 over the last delay samples, where delay is input 1 rounded. A
 * circular line of past inputs supplies the sample leaving the window. Each step, the compensated
 * pair Avg/Err adds the new sample and subtracts the old one, and the output is that sum divided
 * by delay. Changing the length clears the sum and the line; MaxLength sets the line size through
 * Init.
 */
using System;
using System.Linq;

namespace BELVOVEX.Dsp.Modules
{
    [Serializable]
    public class SMA : Core.Module, Core.IBuffer
    {
        /// <summary>
        /// One slot longer than MaxLength, so delay = MaxLength reads the sample written delay
        /// steps earlier, because the read comes before the write.
        /// </summary>
        [NonSerialized]
        double[] delayline;
        [NonSerialized]
        int readpos;
        [NonSerialized]
        int writepos;
        
        /// <summary>
        /// Err holds the low-order part of the window sum that Avg could not represent.
        /// </summary>
        double Avg;
        double Err;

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

        int prevdelay = 0;
  
        [field: NonSerialized]
        public event EventHandler BufferOverrun;

        public SMA() : base(2, 1)
        {
            CommentIn[0] = "in";
            CommentIn[1] = "length";
            CommentOut[0] = "out";                        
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
            base.Reset();
        }
        
        public override void Process()
        {
            var delay = (int)Math.Round(Input[1].Value);
            // A new length restarts the sum and the line from zero, so the output ramps up while
            // the window refills: delay 4 with constant input 1 gives 0.25, 0.5, 0.75, 1.
            if(delay != prevdelay)
            {
                prevdelay = delay;
                Avg = 0;
                Err = 0;
                Array.Clear(delayline, 0, delayline.Length);
            }

            // Reads `delay` samples behind the write position, wrapped into the line. Out-of-range
            // lengths raise BufferOverrun.
            readpos = writepos - delay + delayline.Length;

            if (readpos >= delayline.Length || readpos < 0)
            {
                readpos = (readpos % delayline.Length + delayline.Length) % delayline.Length;
                if(BufferOverrun != null && (delay < 0 || delay >= delayline.Length))
                    BufferOverrun(this, EventArgs.Empty);
            }; // protection                       

            double y;

            // Kahan summation algorithm
            var value = Input[0].Value;
            var old = delayline[readpos++];
            var t = Avg;
            var z = value;
            // Adding the smaller magnitude to the larger makes y the exact absorbed part, so the
            // remainder is the rounding loss. Err collects that loss and is then folded back into
            // Avg by a second exact split.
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
            // Removes the sample leaving the window in the same compensated way.
            z = -old;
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

            delayline[writepos++] = value;
            
            // A delay of zero or below has no window, so the input passes through unchanged.
            if(delay > 0)
                Output[0].Value = Avg / delay;
            else
                Output[0].Value = Input[0].Value;

            // readpos is recomputed from writepos on each call; wrapping both keeps the next
            // indices in range.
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
