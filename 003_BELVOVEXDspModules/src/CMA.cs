/*
 * Shifts a complex input by an oscillator set by the freq input, then averages it over the last
 * length samples: output 0 is a rectangular average, output 1 a triangular-weighted one. Init
 * sizes two circular delay lines and calls Reset, which clears them and recomputes the rotation
 * step from the sample rate. Process resets whenever freq or length changes, then updates running
 * sums in constant time per sample.
 */
using BELVOVEX.Dsp.Modules.Core;
using System;
using System.Linq;
using System.Numerics;

namespace BELVOVEX.Dsp.Modules
{
    [Serializable]
    public class CMA : Core.Module, IBuffer
    {

        /// <summary>
        /// At least 1; the setter reallocates both delay lines through Init, which also calls Reset
        /// and drops all filter state. Lines hold MaxLength+1 slots, so a length input equal to
        /// MaxLength stays below the line length and raises no BufferOverrun.
        /// </summary>
        public int MaxLength
        {
            get { return this.maxlength; }
            set
            {
                lock (Module.GlobalLocker)
                {
                    this.maxlength = Math.Max(1, value);
                    this.Init();
                }
            }
        }

        /// <summary>
        /// Not serialized; Init allocates them when null, as after deserialization, and again when
        /// their size no longer matches MaxLength+1.
        /// </summary>
        [NonSerialized]
        private Complex[] delayline;
        [NonSerialized]
        private Complex[] delaylineRAvgD;

        /// <summary>
        /// Avg is the sum of the last n rotated samples; RAvgU and RAvgD are the two running sums
        /// combined for the triangular output; Rotator is the current oscillator phase and Shift
        /// its per-sample step.
        /// </summary>
        private Complex Avg = 0;
        private Complex RAvgU = 0;
        private Complex RAvgD = 0;
        private Complex Rotator = 0;
        private Complex Shift = 0;

        [NonSerialized]
        private int readpos;
        [NonSerialized]
        private int writepos;
        [NonSerialized]
        private int readposRAvgD;
        [NonSerialized]
        private int writeposRAvgD;
        /// <summary>
        /// Last frequency and length seen by Process; both start at 0, so the first Process call
        /// with nonzero inputs always resets.
        /// </summary>
        private int prevn;
        private double prevfreq;
        
        //default value
        private int maxlength = 48000;
        public CMA()
            : base(3, 2, null)
        {
            this.CommentIn[0] = "in";
            this.CommentIn[1] = "freq";
            this.CommentIn[2] = "length";
            this.CommentOut[0] = "Rect";
            this.CommentOut[1] = "Tri";
            this.Input[1].Value = 1000;
            this.Input[2].Value = this.maxlength;
            this.Init();
        }
       
 
        public override void Init()
        {
            if (this.delayline == null)
            {
                this.delayline = new Complex[this.maxlength + 1];
            }

            if (this.delayline.Length != this.maxlength + 1)
            {
                this.delayline = new Complex[this.maxlength + 1];
            }
            if (this.delaylineRAvgD == null)
            {
                this.delaylineRAvgD = new Complex[this.maxlength + 1];
            }

            if (this.delaylineRAvgD.Length != this.maxlength + 1)
            {
                this.delaylineRAvgD = new Complex[this.maxlength + 1];
            }
            this.Reset();
        }

        [field: NonSerialized]
        public event EventHandler BufferOverrun;

        public override void Reset()
        {
            Array.Clear(this.delayline, 0, this.delayline.Length);
            Array.Clear(this.delaylineRAvgD, 0, this.delaylineRAvgD.Length);
            this.readpos = 0;
            this.writepos = 0;
            this.readposRAvgD = 0;
            this.writeposRAvgD = 0;
            this.Avg = 0;
            this.RAvgU = 0;
            this.RAvgD = 0;
            this.Rotator = new Complex(1,0);
            // Per-sample angle of the frequency shift: at 1000 Hz and a 48000 Hz rate it is 2π/48,
            // about 0.131 rad.
            var ang = 2 * Math.PI * this.Input[1].Value / this.Container.SampleRate;
            this.Shift = new Complex(Math.Cos(ang), Math.Sin(ang));
        }

        public override void Process()
        {
            var f = this.Input[1].Value;
            var n = (int)this.Input[2].Value;
            if (n != this.prevn || this.prevfreq != f)
            {
                this.prevn = n;
                this.prevfreq = f;
                this.Reset();
            }

            // The read slot holds the sample written n calls earlier, which is the one leaving the
            // window now. The index is wrapped into the line; an n outside 0..MaxLength raises
            // BufferOverrun.
            this.readpos = this.writepos - n + this.delayline.Length;
            if (this.readpos >= this.delayline.Length || this.readpos < 0)
            {
                this.readpos = (this.readpos % this.delayline.Length + this.delayline.Length) % this.delayline.Length;
                if (n < 0 || n >= this.delayline.Length)
                    BufferOverrun?.Invoke(this, EventArgs.Empty);
            }

            this.readposRAvgD = this.writeposRAvgD - n + this.delaylineRAvgD.Length;
            if (this.readposRAvgD >= this.delaylineRAvgD.Length || this.readposRAvgD < 0)
            {
                this.readposRAvgD = (this.readposRAvgD % this.delaylineRAvgD.Length + this.delaylineRAvgD.Length) % this.delaylineRAvgD.Length;
            }

            // Each sample is multiplied by the oscillator before it advances, so sample k turns by
            // k times the Shift angle; a component rotating at minus the freq input becomes
            // constant and passes the averages.
            Complex z = new Complex(this.Input[0].Value, this.Input[0].Imaginary);
            z *= this.Rotator;
            this.Rotator *= this.Shift;
            var z2 = this.delayline[this.readpos++];
            var z3 = this.delaylineRAvgD[this.readposRAvgD++];
            // Adding the new sample and subtracting the one from n calls ago keeps Avg a window
            // sum in constant time.
            this.Avg += z - z2;
            this.RAvgU += this.Avg - z2 * n;
            this.RAvgD += z * n - this.Avg;
            this.delayline[this.writepos++] = z;
            this.delaylineRAvgD[this.writeposRAvgD++] = this.RAvgD;
            if (n > 0)
            {
                var y1 = this.Avg / n;
                this.Output[0].Value = y1.Real;
                this.Output[0].Imaginary = y1.Imaginary;

                // n is widened to double before squaring because n*n overflows int at the default
                // length: 48000 squared is 2,304,000,000, above Int32.MaxValue.
                var y2 = (this.RAvgU + z3) / (n * (double)n);
                this.Output[1].Value = y2.Real;
                this.Output[1].Imaginary = y2.Imaginary;
            }
            else
            {
                // With a length of 0 or less, both outputs pass the unrotated input through.
                this.Output[0].Value = this.Input[0].Value;
                this.Output[0].Imaginary = this.Input[0].Imaginary;

                this.Output[1].Value = this.Input[0].Value;
                this.Output[1].Imaginary = this.Input[0].Imaginary;
            }

            if (this.writepos == this.delayline.Length)
            {
                this.writepos = 0;
            }
            if (this.readpos == this.delayline.Length)
            {
                this.readpos = 0;
            }
            if (this.writeposRAvgD == this.delaylineRAvgD.Length)
            {
                this.writeposRAvgD = 0;
            }
            if (this.readposRAvgD == this.delaylineRAvgD.Length)
            {
                this.readposRAvgD = 0;
            }
        }

    }
}
