/*
 * Moving-average detector over the last N inputs, with N read from input 1 on every sample. A
 * circular line of past inputs supplies the sample leaving the window, and three sums update from
 * it in constant time: a plain sum, one weighted toward older samples and one weighted toward
 * newer ones. A second line stores past newer-weighted sums so that the fourth output extends them
 * into a triangle. Each output is its sum divided by the total of its weights.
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
    public class RMA : Core.Module, Core.IBuffer
    {
        /// <summary>
        /// One slot longer than MaxLength, so N = MaxLength still reads the sample written N steps
        /// earlier, because the read comes before the write.
        /// </summary>
        [NonSerialized]
        double[] delayline;
        [NonSerialized]
        int readpos;
        [NonSerialized]
        int writepos;

        /// <summary>
        /// Holds each step's RAvgD, so reading N steps back gives the falling-weighted sum of the
        /// previous window.
        /// </summary>
        [NonSerialized]
        double[] delaylineRAvgD;
        [NonSerialized]
        int readposRAvgD;
        [NonSerialized]
        int writeposRAvgD;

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
                    // Init reallocates and resets only when the length differs, so assigning the
                    // current value keeps all state.
                    Init();
                }
            }
        }

        /// <summary>
        /// Avg sums the last N inputs; RAvgU weights them from 1 (newest) up to N (oldest); RAvgD
        /// weights them from N−1 (newest) down to 0 (oldest).
        /// </summary>
        double Avg;
        double RAvgU;
        double RAvgD;
        
        int prevn = 0;

        [field: NonSerialized]
        public event EventHandler BufferOverrun;

        public RMA() : base(2, 4, null)
        {
            CommentIn[0] = "in";
            CommentIn[1] = "length";
            CommentOut[0] = "A-";
            CommentOut[1] = "R/";
            CommentOut[2] = "R\\";
            CommentOut[3] = "Tri/\\";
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

            if (delaylineRAvgD == null) delaylineRAvgD = new double[maxlength + 1];

            if (delaylineRAvgD.Length != (maxlength + 1)) delaylineRAvgD = new double[maxlength + 1];

        }

        public override void Reset()
        {
            Array.Clear(delayline, 0, delayline.Length);
            Array.Clear(delaylineRAvgD, 0, delaylineRAvgD.Length);
            readpos = 0;
            writepos = 0;
            readposRAvgD = 0;
            writeposRAvgD = 0;
            Avg = 0;
            RAvgU = 0;
            RAvgD = 0;
            base.Reset();
        }

        public override void Process()
        {
            var N = (int)Input[1].Value;
            // Sums built for another length do not apply, so everything restarts from zero and the
            // outputs ramp up over the next N samples while the window refills.
            if (N != prevn)
            {
                prevn = N;
                Avg = 0;
                RAvgU = 0;
                RAvgD = 0;
                Array.Clear(delayline, 0, delayline.Length);
                Array.Clear(delaylineRAvgD, 0, delaylineRAvgD.Length);
            }

            // Reading N samples behind the write position, wrapped into the line. An N that is
            // negative or larger than the buffer allows raises BufferOverrun.
            readpos = writepos - N + delayline.Length;

            if (readpos >= delayline.Length || readpos < 0)
            {
                readpos = (readpos % delayline.Length + delayline.Length) % delayline.Length;
                if (BufferOverrun != null && (N < 0 || N >= delayline.Length))
                    BufferOverrun(this, EventArgs.Empty);
            }

            readposRAvgD = writeposRAvgD - N + delaylineRAvgD.Length;

            if (readposRAvgD >= delaylineRAvgD.Length || readposRAvgD < 0)
            {
                readposRAvgD = (readposRAvgD % delaylineRAvgD.Length + delaylineRAvgD.Length) % delaylineRAvgD.Length;
            }

            var value = Input[0].Value;
            var old = delayline[readpos++];
            var oldrad = delaylineRAvgD[readposRAvgD++];

            Avg += value - old;
            // RAvgU adds the whole window once more and drops the leaving sample at its top weight
            // N. RAvgD adds N times the new sample and subtracts the window, which already
            // contains it, so every weight drops by one and the new sample enters at N−1.
            RAvgU += Avg - old * N;
            RAvgD += value * N - Avg;

            delayline[writepos++] = value;            
            delaylineRAvgD[writeposRAvgD++] = RAvgD;

            if (N > 0)
            {
                Output[0].Value = Avg / N;
                // Dividing by the weight totals N(N+1)/2 and N(N−1)/2 gives unity gain: N = 3 with
                // constant input 1 gives RAvgU = 1+2+3 = 6, and 6·2/12 = 1.
                Output[1].Value = RAvgU * 2 / (N * (N + 1.0));
                Output[2].Value = RAvgD * 2 / (N * (N - 1.0));
                // RAvgU plus the previous window's RAvgD forms a triangle over the last 2N
                // samples, with weights 1…N then N−1…0 that total N².
                Output[3].Value = (RAvgU + oldrad) / (N * (double)N);
            }
            else
            {
                // With no window (N ≤ 0), every output passes the input through.
                Output[0].Value = Input[0].Value;
                Output[1].Value = Input[0].Value;
                Output[2].Value = Input[0].Value;
                Output[3].Value = Input[0].Value;
            }
                

            if (writepos == delayline.Length)
            {
                writepos = 0;
            }

            if (readpos == delayline.Length)
            {
                readpos = 0;
            }

            if (writeposRAvgD == delaylineRAvgD.Length)
            {
                writeposRAvgD = 0;
            }

            if (readposRAvgD == delaylineRAvgD.Length)
            {
                readposRAvgD = 0;
            }
        }
    }
}
