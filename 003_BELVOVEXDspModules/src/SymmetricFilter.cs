/*
 * Splits the input into complementary low-pass and high-pass outputs around the freq input, with a
 * transition band whose total span in octaves is set by input 2. Calculate samples an amplitude
 * response on a log-frequency scale, turns it into a centred linear-phase kernel and loads it into
 * a FastConvolution, which yields LP. HP is the input delayed by 1.5·size samples minus LP. Init
 * builds the transforms, buffers and kernel for the current Size, and Process recalculates the
 * kernel whenever freq or width changes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using BELVOVEX.Dsp.FFT;
using BELVOVEX.Dsp.Modules.Core;
using BELVOVEX.MathExtensions;

namespace BELVOVEX.Dsp.Modules
{
    /// <summary>
    /// Symmetric Filter. Uses FFT-based Hartley transform to create low-pass and high-pass outputs.
    /// </summary>
    [Serializable]
    public class SymmetricFilter : Core.Module
    {      
        [Browsable(false)]
        public string Filename
        {
            get;
            private set;
        }

        /// <summary>
        /// Write index into buffer; it counts down, so a slot p2 ahead holds the sample from p2
        /// steps ago.
        /// </summary>
        int pos;        

        [NonSerialized]
        double[] buffer;
        [NonSerialized]
        double[] data;

        [NonSerialized]
        SpectralKernel FilterKernel;
        [NonSerialized]
        FastConvolution convolver;
        [NonSerialized]
        Hartley fht;
        [NonSerialized]
        Hartley fht2;

        /// <summary>
        /// The inputs the current kernel was built for; Process compares against them on every
        /// sample.
        /// </summary>
        double last_freq;
        double last_width;

        int size = 8192;
        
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
                    lock (GlobalLocker)
                    {
                        // Rounded down to a power of two by MathPlus.PowerOf2Floor; Init then
                        // rebuilds everything sized from it.
                        size = MathPlus.PowerOf2Floor(value);
                        Init();
                    }
                }
            }
        }

        /// <summary>
        /// Symmetric Filter.
        /// </summary>
        public SymmetricFilter() : base(3, 3)
        {
            CommentIn[0] = "in";
            CommentIn[1] = "freq";
            CommentIn[2] = "width";
            CommentOut[0] = "LP";
            CommentOut[1] = "HP";
            CommentOut[2] = "delay";
            Input[1].Value = 1000;
            Input[2].Value = 2;
            Init();
        }

        public override void Init()
        {
            // A new Size invalidates the transforms, buffers and kernel; dropping them makes the
            // steps below rebuild them and makes Calculate run again.
            if (fht != null && fht.Size != Size)
            {
                fht = null;
                data = null;
                buffer = null;
                FilterKernel = null;
                pos = 0;
            }

            if(fht == null)
            {
                fht = new Hartley(Size);
                fht2 = new Hartley(Size*2);
            }

            if (data == null)
                data = new double[size * 2];

            if (buffer == null)
                buffer = new double[size * 2];

            // Runs only when no kernel exists, so Init with an unchanged Size keeps the current
            // kernel.
            if (FilterKernel == null) Calculate(Input[1].Value, Input[2].Value, Container.SampleRate);      
        }

        public void Load(double [] fir)
        {
          FilterKernel = new SpectralKernel(fir, 0);                    
          // convolver is created by the first Calculate, which Init runs from the constructor, so
          // it exists here.
          convolver.Load(FilterKernel);
          // The loaded kernel stands for the current inputs, so Process does not recalculate it.
          last_freq = Input[1].Value;
          last_width = Input[2].Value;
        }

        public override void Reset()
        {
            pos = 0;

            Array.Clear(buffer, 0, buffer.Length);
            convolver.Clear();

            base.Reset();

            // Reports the latency of the LP and HP outputs: the convolver's block plus the centre
            // of the symmetric kernel, 1.5·size in all.
            Output[2].Value = convolver.Delay + size / 2;
        }

        public override void Process()
        {
            var f0 = Input[1].Value;
            var width = Input[2].Value;

            if ((last_freq != f0) || (last_width != width))
            {
                last_freq = f0;
                last_width = width;
                Calculate(f0, width, Container.SampleRate);                
            }

            var inp = Input[0].Value;
            var val2 = convolver.Process(inp);

            Output[0].Value = val2;

            buffer[pos] = inp;

            // Delay of the HP path, 1.5·size: 12288 samples at the default size of 8192, matching
            // the latency that Reset reports for LP.
            int p2 = (int)(size * 1.5);
            
            int n =  pos + p2;

            if (n >= buffer.Length) n -= buffer.Length;
            
            // The LP response and its complement sum to one, so the delayed input minus LP is the
            // high-pass part.
            Output[1].Value = buffer[n] - val2;

            // Because pos counts down, the write slot moves backward and pos + p2, wrapped at
            // 2·size, is p2 samples older.
            pos--;

            if (pos < 0) pos += buffer.Length;
        }

        void Calculate(double f0, double width, double samplerate)
        {
            int k = 0;
            int n = size;
            // Bin spacing: at 48000 Hz and size 8192, step ≈ 5.86 Hz.
            var step = samplerate / size;            
            
            // Walks k up and n down together, writing each amplitude to bin k and to its mirror
            // size − k. This makes data[0..size] a real spectrum symmetric about size/2, and k
            // only reaches frequencies up to half the sample rate.
            while (k <= n)
            {
                var freq = k * step;

                var v = GetSymmFilterAmp(freq, f0, width, FilterSlope.PARABOLIC);
                
                data[k] = v;
                data[n] = v;

                k++; n--;
            }

            // k = 0; remains.

            k = 1;

            // Negating odd bins multiplies the spectrum by (−1)^k, which circularly shifts the
            // impulse response by size/2, centring the symmetric kernel in the block and making it
            // linear-phase.
            while (k < size)
            {
                data[k] = -data[k];
                k +=2;
            }

            // Zeroes data[size..2·size), including the data[size] written by the loop, so only the
            // first size entries carry the response.
            Array.Clear(data, size, size);

            // For a real, symmetric spectrum the Hartley transform gives the impulse response
            // directly.
            fht.Transform(data, true);

            Windows.InverseKaiser(9, data, size, true);

            fht2.Transform(data, true);

            FilterKernel = new SpectralKernel(ref data, size, 0);            

            if (convolver == null)
                convolver = new FastConvolution(FilterKernel);
            else
                convolver.Load(FilterKernel);
        }

        double GetSymmFilterAmp(double f, double f0, double width, FilterSlope slope)
        {
            double y0 = 0;
            double res = 0;

            double e = Math.E;

            // x is the distance from f0 in octaves divided by half the width: f0 = 1000 with width
            // 2 puts x = −1 at 500 Hz and +1 at 2000 Hz, and f = 0 gives x = −∞ and gain 1.
            double x = 2 * Math.Log(f / f0) / (width * Math.Log(2));

            // Full pass below the transition band and full stop above it.
            if (x < -1) res = 1;
            else if (x > 1) res = 0;
            else
            {
                // Every slope is built so that res(x) + res(−x) = 1 and res(0) = 0.5, which is
                // what lets HP be the delayed input minus LP.
                switch (slope)
                {
                    case FilterSlope.EDGE:                        
                        if (x < 0)
                        {
                            res = Math.Pow(2, -1 - x);
                        }
                        else
                        {
                            res = 1 - Math.Pow(2, -1 + x);
                        }
                        break;
                    case FilterSlope.MEAN:
                        if (x < 0)
                        {
                            res = -1 - Math.Pow(2, (-1 - 2 * x)) + Math.Pow(2, (1 - x));
                        }
                        else
                        {
                            res = Math.Pow(-2 + Math.Pow(2, x), 2) / 2;
                        }
                        break;

                    case FilterSlope.SOFT:
                        if (x < 0)
                        {
                            y0 = -1 + Math.Log(1 + (1 - e) * x);
                            res = 1 / (1 + y0 * y0);
                        }
                        else
                        {
                            y0 = -1 + Math.Log(1 + (e - 1) * x);
                            res = 1 - (1 / (1 + y0 * y0));
                        }
                        break;

                    case FilterSlope.HYPERBOLIC:
                        if (x < 0)
                        {
                            y0 = 1 + x;
                            res = 1 / (1 + y0 * y0);
                        }
                        else
                        {
                            y0 = 1 - x;
                            res = 1 - (1 / (1 + y0 * y0));
                        }
                        break;

                    case FilterSlope.GAUSSIAN:
                        if (x < 0)
                        {
                            y0 = 1 + x;
                            res = Math.Pow(2, -(y0 * y0));
                        }
                        else
                        {
                            y0 = 1 - x;
                            res = 1 - Math.Pow(2, -(y0 * y0));
                        }

                        break;

                    case FilterSlope.SINUSOID:
                        if (x < 0)
                        {
                            y0 = 1 + Math.Sin(x * Math.PI / 2);
                            res = 1 - 0.5 * y0;
                        }
                        else
                        {
                            y0 = 1 - Math.Sin(x * Math.PI / 2);
                            res = 0.5 * y0;
                        }
                        break;

                    case FilterSlope.PARABOLIC:
                        // At f ≈ 707 Hz with f0 = 1000 and width 2, x = −0.5, y0 = 0.5 and res = 1
                        // − 0.125 = 0.875; the mirror point x = 0.5 gives 0.125.
                        if (x < 0)
                        {
                            y0 = 1 + x;
                            res = 1 - 0.5 * y0 * y0;
                        }
                        else
                        {
                            y0 = 1 - x;
                            res = 0.5 * y0 * y0;
                        }
                        break;

                    case FilterSlope.LOGARITHMIC:
                        if (x < 0)
                        {
                            y0 = x;
                            y0 = -y0 + (y0 + 1) * Math.Exp(-Math.Sqrt(1.0 / 2.0));
                            y0 = Math.Log(y0);
                            res = 1 - y0 * y0;
                        }
                        else
                        {
                            y0 = x;
                            y0 -= (y0 - 1) * Math.Exp(-Math.Sqrt(1.0 / 2.0));
                            y0 = Math.Log(y0);
                            res = y0 * y0;
                        }
                        break;
                }
            }
            return res;
        }

        public enum FilterSlope {
            EDGE, MEAN, SOFT, HYPERBOLIC, GAUSSIAN, SINUSOID, PARABOLIC, LOGARITHMIC
        }
     
    }
}
