namespace BELVOVEX.Dsp.Modules
{
    using System;
    using Core;
    using FFT;

    /// <summary>
    /// Noise generator
    /// </summary>
    [Serializable]
    public class Noise : Module
    {
        /// <summary>
        /// The random
        /// </summary>
        [NonSerialized]
        private Random rnd = new Random();

        /// <summary>
        /// The default scaling is ScaleEnum._11, which Process maps to -1..1.
        /// </summary>
        private ScaleEnum scaling = ScaleEnum._11;

        /// <summary>
        /// Gets or sets the type of the output scaling.
        /// </summary>
        public ScaleEnum Scaling
        {
            get
            {
                return scaling;
            }
            set
            {
                scaling = value;
            }
        }

        /// <summary>
        /// Noise generator
        /// </summary>
        public Noise()
            : base(0, 1)
        {
        }

        /// <summary>
        /// Inits internal buffers
        /// </summary>
        public override void Init()
        {
            // The generator is not serialized, so it is recreated here after loading.
            if (rnd == null)
            {
                rnd = new Random();
            }

            // Init calls base.Reset directly, because this class's own Reset does nothing.
            base.Reset();
        }

        /// <summary>
        /// Resets internal buffers
        /// </summary>
        public override void Reset()
        {
        }

        /// <summary>
        /// Performs the specified signal processing
        /// </summary>
        public override void Process()
        {
            double res = rnd.NextDouble();
            // For scaling values other than the two handled, the output keeps its previous value.
            switch (scaling)
            {
                case ScaleEnum._01:
                    Output[0].Value = res;
                    break;

                case ScaleEnum._11:
                    Output[0].Value = 2 * res - 1;
                    break;
            }
        }
    }

    /// <summary>
    /// Noise generator
    /// </summary>
    [Serializable]
    public class PinkNoise : Module
    {
        /// <summary>
        /// The spectral kernel is built once in the static constructor and shared by all instances.
        /// </summary>
        [NonSerialized]
        private static SpectralKernel PinkKernel;

        [NonSerialized]
        private FastConvolution convolver;

        /// <summary>
        /// The random
        /// </summary>
        [NonSerialized]
        private Random rnd;

        static PinkNoise()
        {
            InitPinkFilterKernel(4096);
        }

        /// <summary>
        /// Initializes the pink filter kernel.
        /// </summary>
        /// <param name="sz">The sz (FFT size).</param>
        private static void InitPinkFilterKernel(int sz)
        {
            double[] pinkfilka_kernel = new double[sz];
            double sign = -1.0;
            // Each bin gets a magnitude of 1/sqrt(k/sz), so power falls as 1/f, about 3 dB per
            // octave. The sign alternates per bin, and the spectrum is mirrored so the transform
            // is real.
            for (int k = 1; k <= sz / 2; k++)
            {
                double amp = sign / Math.Sqrt((double)k / (double)sz);  // 3 dB slope
                sign = -sign;
                pinkfilka_kernel[k] = amp;
                pinkfilka_kernel[sz - k] = amp;
            }
            Hartley ht = new Hartley(sz);
            ht.Transform(pinkfilka_kernel, true);
            // The first value is subtracted from all samples.
            double rmin = pinkfilka_kernel[0];
            for (int i = 0; i < sz; i++)
            {
                pinkfilka_kernel[i] -= rmin;
            }
            // normalization
            double energy = 0;
            for (int i = 0; i < sz; i++)
            {
                energy += pinkfilka_kernel[i];
            }
            for (int i = 0; i < sz; i++)
            {
                // The kernel is scaled by the inverse of its sum, times sqrt(sz)/9. For sz = 4096
                // that factor is 64/9.
                pinkfilka_kernel[i] *= (1.0 / energy) * Math.Sqrt(sz) / 9.0;
            }
            PinkKernel = new SpectralKernel(pinkfilka_kernel, SpectralKernel.Format.HARTLEY);
        }

        /// <summary>
        /// Noise generator
        /// </summary>
        public PinkNoise()
            : base(0, 1)
        {
            Init();
        }

        /// <summary>
        /// Inits internal buffers
        /// </summary>
        public override void Init()
        {
            if (convolver == null)
            {
                convolver = new FastConvolution(PinkKernel);
            }
            if (rnd == null)
            {
                rnd = new Random();
            }
        }

        /// <summary>
        /// Resets internal buffers
        /// </summary>
        public override void Reset()
        {
            // Reset runs one full convolver length of noise through the filter, so output starts
            // in steady state instead of rising from silence.
            convolver.Clear();

            for (int i = 0; i < convolver.Size; i++)
            {
                Process();
            }
        }

        /// <summary>
        /// Performs the specified signal processing
        /// </summary>
        public override void Process()
        {
            Output[0].Value = convolver.Process(-1 + 2 * rnd.NextDouble());
        }
    }
}
