/*
 * Complex narrow-band detector centred on the freq input. Each sample is multiplied by a unit
 * phasor that advances 2π·freq/SampleRate per step, then scaled into 2^32 fixed point and smoothed
 * by two cascaded running sums whose lengths come from the length input. The result is scaled
 * back, rotated back by the conjugate phasor and output as real and imaginary parts, together with
 * its phase step per sample. A change of freq or length calls Reset, which sets and clears the
 * DelayCoreLongComplex lines, clears the sums and restarts the phasor at 1.
 */
using System;
using System.Reflection;
using System.Numerics;
using System.ComponentModel;
using BELVOVEX.Dsp.Modules.Core;
using BELVOVEX.Dsp.FFT;
using BELVOVEX.MathExtensions;

namespace BELVOVEX.Dsp.Modules
{
    /// <summary>
    /// Sine-Based Processor.
    /// </summary>
    [Serializable]
    public class SBP : Core.Module, Core.IBuffer
    {
        /// <summary>
        /// Running sums held as fixed-point integers, so adding each new sample and later
        /// subtracting the same value cancel exactly and the sums do not drift.
        /// </summary>
        LongComplex Avg = new LongComplex(0);
        LongComplex AvgB = new LongComplex(0);
        LongComplex AvgC = new LongComplex(0);

        /// <summary>
        /// Rotator is the current phasor; Shift is the constant per-sample step it is multiplied
        /// by.
        /// </summary>
        Complex Rotator = new Complex(0,0);
        Complex Shift = new Complex(0,0);

        [NonSerialized]
        DelayCoreLongComplex delayline;

        [NonSerialized]
        DelayCoreLongComplex delaylineB;

        [NonSerialized]
        DelayCoreLongComplex delaylineC;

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
        double prevfreq = 0;
        double dlydiv = 1;

        [field: NonSerialized]
        public event EventHandler BufferOverrun;

        public SBP() : base(3, 3, null)
        {
            CommentIn[0] = "in";
            CommentIn[1] = "freq";
            CommentIn[2] = "length";
            CommentOut[0] = "re";
            CommentOut[1] = "im";
            CommentOut[2] = "mf";
            Input[2].Value = maxlength;
            Init();
        }

        /// <summary>
        /// Previous complex output, kept for the phase step on output 2.
        /// </summary>
        Complex pv = new Complex(0,0);

        public override void Init()
        {
            if (delayline == null)
            {
                delayline = new DelayCoreLongComplex(maxlength, 0);
                delaylineB = new DelayCoreLongComplex(maxlength, 0);
                delaylineC = new DelayCoreLongComplex(maxlength, 0);
            }

            if (delayline.Length != (maxlength + 1))
            {
                delayline = new DelayCoreLongComplex(maxlength, 0);
                delaylineB = new DelayCoreLongComplex(maxlength, 0);
                delaylineC = new DelayCoreLongComplex(maxlength, 0);
            }
        }
              
        public override void Reset()
        {
            var dly = (int)Math.Round(Input[2].Value);
            var dlyB = (int)Math.Round(1.39470 * Input[2].Value);
            var dlyC = (int)Math.Round(1.28098 * Input[2].Value);
            delayline.Delay = dly;
            delaylineB.Delay = dlyB;
            delaylineC.Delay = dlyC;
            delayline.Reset();
            delaylineB.Reset();
            delaylineC.Reset();
            // Two cascaded boxcars give a gain of the product of their lengths, so this factor
            // normalises the triangle output to unity gain at DC. The lines cap each delay below
            // their length, so the delays they really have are used.
            dlydiv = 1.0 / ((double)delayline.Delay * delaylineB.Delay);
            Avg = new LongComplex(0);
            AvgB = new LongComplex(0);
            AvgC = new LongComplex(0);
            Rotator = new Complex(1, 0);

            // Per-sample phase step: freq 1000 at 48000 Hz gives 2π/48 ≈ 0.1309 rad.
            var phase = 2 * Math.PI * Input[1].Value / Container.SampleRate;
            Shift = new Complex(Math.Cos(phase), Math.Sin(phase));
        }

        public override void Process()
        {            
            var freq = Input[1].Value;

            if(freq != prevfreq)
            {
                prevfreq = freq;
                Reset();
            }

            var dly = (int)Math.Round(Input[2].Value);

            if (dly != prevdelay)
            {
                prevdelay = dly;                
                Reset();
            }

            // A real tone at freq splits into e^{iωn} and e^{−iωn} halves. Mixing with the phasor
            // moves the second half to DC, where the running sums keep it while other offsets are
            // attenuated.
            var Data = new LongComplex(Rotator * Input[0].Value);

            // Read comes before Write, so Old is the value written Delay steps earlier and Avg
            // stays the sum of the last Delay mixed samples.
            var Old = delayline.Read();
                                    
            Avg += Data;
            Avg -= Old;            
            delayline.Write(Data);

            var OldB = delaylineB.Read();
            // Feeding Avg through a second running sum of a different length cascades two boxcars;
            // dlydiv scales this kernel.
            AvgB += Avg;
            AvgB -= OldB;
            delaylineB.Write(Avg);
            
            AvgC = AvgB;
  
            // Removes the 2^32 fixed-point scale and the boxcar gain.
            var re = AvgC.Re / (1.0 + UInt32.MaxValue) * dlydiv;
            var im = AvgC.Im / (1.0 + UInt32.MaxValue) * dlydiv;

            var Value = new Complex(re, im);
            // Rotating back by the conjugate phasor returns the kept component to its own
            // frequency, so Value turns like the input tone instead of sitting at DC.
            Value *= Complex.Conjugate(Rotator);

            Output[0].Value = Value.Real;
            Output[0].Imaginary = Value.Imaginary;
            Output[1].Value = Value.Imaginary;
            
            // Advanced after use, so the sample n steps after Reset is mixed with e^{iωn}.
            Rotator *= Shift;

            var a = Value.Real;
            var b = Value.Imaginary;
            var c = pv.Real;
            var d = pv.Imaginary;

            // r and i are the real part and the negated imaginary part of Value·conj(pv), so the
            // atan2 is minus the phase step from pv to Value: a Value turning as e^{−iωn} gives +ω
            // rad per sample.
            var i = a * d - b * c;
            var r = a * c + b * d;

            Output[2].Value = Math.Atan2(i,r);
            pv = Value;
        }
    }

    /// <summary>
    /// Circular line of LongComplex whose length is a power of two, so positions wrap with a bit
    /// mask.
    /// </summary>
    [Serializable]
    public class DelayCoreLongComplex
    {
        public int Length {
            get
            {
                return length;
            }
            set
            {
                Init(value, -1);
            }
        }

        public int Delay
        {
            get
            {
                return dly;
            }
            set
            {
                // Capped at length − 1. readpos sits dly slots behind writepos, so Read before
                // Write returns the value written dly steps ago.
                dly = Math.Min(value, length - 1);
                readpos = writepos - dly;
                if (readpos < 0) readpos += length;
            }
        }

        LongComplex[] buffer;

        int readpos, writepos, mask, length, dly;

        public DelayCoreLongComplex(int poweroftwo_length, int initial_delay)
        {
            Init(poweroftwo_length, initial_delay);
        }

        public void Init(int poweroftwo_length, int initial_delay)
        {
            length = Math.Max(1, poweroftwo_length);

            // Rounds up to a power of two: 48000 becomes 65536 with mask 65535, and 1 stays 1 with
            // mask 0.
            length = (int)Math.Pow(2, Math.Ceiling(Math.Log(length,2)));            
                             
            mask = length - 1;

            if (buffer == null) buffer = new LongComplex[length];

            if (buffer.Length != length) buffer = new LongComplex[length];

            writepos = 0;

            // A negative initial_delay keeps the current delay, which is how the Length setter
            // re-inits.
            // A kept delay is capped as a new one is, for a line that got shorter.
            if (initial_delay >= 0)
                dly = initial_delay;
            dly = Math.Min(dly, length - 1);

            readpos = writepos - dly;

            if (readpos < 0) readpos += length;
        }

        public void Reset()
        {
            Array.Clear(buffer, 0, length);
        }

        /// <summary>
        /// Process one sample.
        /// </summary>
        public LongComplex Process(LongComplex value)
        {
            // Writes before reading, unlike the Read-then-Write order that SBP uses, so a Delay of
            // 0 returns the value just passed in.
            buffer[writepos] = value;
            writepos = (writepos + 1) & mask;

            value = buffer[readpos];
            readpos = (readpos + 1) & mask;

            return value;
        }

        /// <summary>
        /// Write one sample.
        /// </summary>
        public void Write(LongComplex value)
        {
            buffer[writepos] = value;
            writepos = (writepos + 1) & mask;
        }

        /// <summary>
        /// Read one sample.
        /// </summary>
        public LongComplex Read()
        {
            var r = buffer[readpos];
            readpos = (readpos + 1) & mask;
            return r;
        }


    }
}
