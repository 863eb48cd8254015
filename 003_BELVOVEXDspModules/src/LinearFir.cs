/*
 * Direct-form FIR filter that runs the same kernel over one to 256 channels, held interleaved in
 * one circular delay line. A kernel comes from a text file, a list or an array. Each load and each
 * Count change goes through Init, which sizes the delay line to kernel length times channels,
 * rebuilds the pins when the channel count changed, and then resets. Process writes one frame per
 * call and sums the kernel taps against it and the older frames, while the extra last output
 * carries the kernel length.
 */
namespace BELVOVEX.Dsp.Modules
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using Core;

    /// <summary>
    /// FIR filter
    /// </summary>
    [Serializable]
    public class LinearFir : Module
    {
        /// <summary>
        /// Start of the frame slot that the next Process call writes. It steps back one frame per
        /// call, so older frames sit at higher positions, modulo the line length.
        /// </summary>
        private int pos;
        private int count = 1;
        /// <summary>
        /// Interleaved history: each frame takes count consecutive slots, with channel c at offset
        /// c.
        /// </summary>
        private double[] delayline;
        private double[] kernel;

        /// <summary>
        /// Gets the kernel.
        /// </summary>
        public double[] Kernel
        {
            // Returns a copy, so callers cannot change the taps in use.
            get
            {
                double[] res = new double[kernel.Length];
                Array.Copy(kernel, res, kernel.Length);
                return res;
            }
        }

        /// <summary>
        /// Gets or sets the number of inputs.
        /// </summary>
        public int Count
        {
            get
            {
                return count;
            }
            set
            {
                lock (GlobalLocker)
                {
                    // Clamped to 1..256; Init then resizes the delay line and rebuilds the pins
                    // for the new count.
                    count = Math.Max(1, Math.Min(256, value));
                    Init();
                }
            }
        }

        /// <summary>
        /// File name of the kernel.
        /// </summary>
        [Browsable(false)]
        public string Filename { get; private set; }

        /// <summary>
        /// FIR filter
        /// </summary>
        public LinearFir()
            : base(1, 2, "FIR")
        {
            CommentOut[1] = "length";
            Init();
        }

        /// <summary>
        /// Loads a filter kernel from file
        /// </summary>
        /// <param name="filename">The filename.</param>
        public void Load(string filename)
        {
            Filename = filename;
            List<double> fir = new List<double>();
            using (StreamReader sr = new StreamReader(filename, Encoding.Default))
            {
                char[] delim = new char[] { ',' };
                string s;
                while ((s = sr.ReadLine()) != null)
                {
                    // Text after ';' is a comment, also from the first column.
                    int j = s.IndexOf(';');
                    if (j >= 0)
                    {
                        s = s.Substring(0, j);
                    }
                    s = s.Trim();
                    if (s != "")
                    {
                        string[] substr = s.Split(delim);
                        foreach (string ss in substr)
                        {
                            // Each comma-separated field is parsed with the invariant culture, and
                            // a field that does not parse is skipped without error, so "0.5, x,
                            // 0.25" yields two taps.
                            if (double.TryParse(ss, NumberStyles.Any, CultureInfo.InvariantCulture, out double result))
                            {
                                fir.Add(result);
                            }
                        }
                    }
                }
            }
            Load(fir);
        }

        /// <summary>
        /// Loads the kernel from list.
        /// </summary>
        /// <param name="fir">The fir.</param>
        public void Load(List<double> fir)
        {
            kernel = new double[fir.Count];
            for (int i = 0; i < fir.Count; i++)
            {
                kernel[i] = fir[i];
            }
            Init();
        }

        /// <summary>
        /// Loads the kernel from array.
        /// </summary>
        /// <param name="fir">The fir.</param>
        public void Load(double[] fir)
        {
            kernel = new double[fir.Length];

            Array.Copy(fir, kernel, fir.Length);
            Init();
        }

        /// <summary>
        /// Inits internal buffers
        /// </summary>
        public override void Init()
        {
            if (kernel == null)
            {
                // With no kernel loaded, a single tap of 1 passes each input through unchanged.
                kernel = new double[1];
                kernel[0] = 1;
            }
            if (delayline == null)
            {
                delayline = new double[kernel.Length * count];
            }
            if (delayline.Length != kernel.Length * count)
            {
                delayline = new double[kernel.Length * count];
            }
            if (Input.Length != count)
            {
                RecreateInputs(count);  // Synchronizing number of inputs
                // Of the wires found reading this module, only the one on the current last output,
                // the kernel length, is kept to be moved.
                WireInfo outputWire = null;
                if (Container != null)
                {
                    foreach (Module module in Container)  // Restoring output wires
                    {
                        for (int j = 0; j < module.Input.Length; j++)
                        {
                            if (module != this && module.Input[j].Module == this)
                            {
                                var w = new WireInfo(this, module.Input[j].Index, j, module);
                                if (module.Input[j].Index == Output.Length - 1)
                                {
                                    outputWire = w;
                                }
                            }
                        }
                    }
                }
                // The old length pin may become a channel output after the rebuild, so its label
                // is cleared first.
                CommentOut[(Output.Length - 1)] = "";
                RecreateOutputs(count + 1);
                CommentOut[count] = "length";
                if (outputWire != null)
                {
                    // The reader of the length output is rewired to index count; going from 1 to 2
                    // channels moves it from output 1 to output 2.
                    outputWire.Right.Input[outputWire.InputIndex] = Output[count];
                }
            }
            // Reset runs at the end of every Init, so any load or Count change clears the history.
            Reset();
        }

        /// <summary>
        /// Resets delay line
        /// </summary>
        public override void Reset()
        {
            Array.Clear(delayline, 0, delayline.Length);
            pos = 0;
            base.Reset();
            // Process never writes this output, so the length stays there until the next Reset.
            Output[count].Value = kernel.Length; // Feed kernel size to length output
        }

        /// <summary>
        /// Signal processing procedure
        /// PERFORMANCE CRITICAL
        /// </summary>
        public unsafe override void Process()
        {
            for (int c = 0; c < count; c++)
            {
                delayline[pos + c] = Input[c].Value;  // Current input
            }
            int p = pos;
            // Steps back one frame for the next call, wrapping to the last frame, so each new
            // frame lands just before the previous one.
            pos -= count;
            if (pos < 0)
            {
                pos = delayline.Length - count;   // Circular buffer
            }

            // One accumulator per channel on the stack, at most 256 doubles.
            double* res = stackalloc double[count];
            for (int c = 0; c < count; c++)
            {
                res[c] = 0;  // Filter output is 0
            }
            // Walking p forward from the newest frame reaches older frames, so tap i meets the
            // input from i calls ago. With 3 taps and one channel, the first call writes x0 at 0
            // and pos becomes 2. The second call writes x1 at 2 and sums k0*x1 + k1*x0 + k2*d[1],
            // where d[1] is still zero.
            for (int i = 0; i < kernel.Length; i++)
            {
                for (int c = 0; c < count; c++)
                {
                    res[c] += kernel[i] * delayline[p];  // Incrementing output by the kernel product
                    p++;
                    if (p == delayline.Length)
                    {
                        p = 0;  // Circular buffer
                    }
                }
            }
            for (int c = 0; c < count; c++)
            {
                Output[c].Value = res[c];
            }
        }
    }

}
