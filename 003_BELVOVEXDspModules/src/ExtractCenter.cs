/*
 * Splits a stereo signal into a center part and what remains on each side, working on blocks in
 * the frequency domain. Process hands each sample pair to an OverlapSequence, which calls
 * Os_Plugin on overlapping blocks. The plugin transforms both channels with a Hartley transform,
 * builds one center spectrum, and transforms it back. The center is then subtracted from the
 * sequence's DelayValues to give the L and R outputs, and the sources and center are output too.
 * Changing Size or Overlap rebuilds the sequence and transform, which drops any buffered audio.
 */
using System;
using System.ComponentModel;
using System.Numerics;
using BELVOVEX.Dsp.FFT;
using BELVOVEX.Dsp.Modules.Core;
using BELVOVEX.MathExtensions;

namespace BELVOVEX.Dsp.Modules {
    [Serializable]
    public class ExtractCenter : Module {
        /// <summary>
        /// Rebuilt by Init, which the constructor and the Size and Overlap setters call; not saved
        /// with the module.
        /// </summary>
        [NonSerialized]
        OverlapSequence os;
        [NonSerialized]
        Hartley ht;
        int size = 8192;
        int overlap = 8;

        public ExtractCenter()
            : base(2, 6) {
            CommentIn[0] = "L";
            CommentIn[1] = "R";
            CommentOut[0] = "L";
            CommentOut[1] = "R";
            CommentOut[2] = "C";
            CommentOut[3] = "srcL";
            CommentOut[4] = "srcR";
            CommentOut[5] = "dly";
            Init();
        }

        /// <summary>
        /// Clamped to 64..4194304; any change rebuilds the sequence and transform through Init.
        /// </summary>
        [TypeConverter(typeof(SoftPowerOf2TypeConverter))]
        public int Size {
            get { return size; }
            set {
                lock (GlobalLocker) {
                    size = Math.Max(64, Math.Min(4194304, value));
                    Init();
                }
            }
        }
        /// <summary>
        /// Clamped to 3..256 and passed to OverlapSequence together with the size.
        /// </summary>
        public int Overlap {
            get { return overlap; }
            set {
                lock (GlobalLocker) {
                    overlap = Math.Max(3, Math.Min(256, value));
                    Init();
                }
            }
        }

        public override void Init() {
            os = new OverlapSequence(size, overlap, 2, 1);
            os.ProcessBuffers = Os_Plugin;
            // The transform is sized to the sequence's FullSize, not to Size.
            ht = new Hartley(os.FullSize);
            // Reports the block size on the dly pin. It is set only here, so it changes only when
            // Init runs.
            Output[5].Value = size;
        }

        public override void Reset() {
            os.Clear();
        }

        public override void Process() {
            os.InputValues[0] = Input[0].Value;
            os.InputValues[1] = Input[1].Value;
            os.Process();
            double c = os.OutputValues[0];
            double d = os.DelayValues[0];
            double e = os.DelayValues[1];

            // Remainders: each delayed source minus the center.
            Output[0].Value = d - c;
            Output[1].Value = e - c;
            Output[2].Value = c;
            Output[3].Value = d;
            Output[4].Value = e;
        }

        /// <summary>
        /// Returns a's magnitude with b's phase, so a = 3 and b = 2i give 3i. A zero b leaves a
        /// unchanged.
        /// </summary>
        Complex ImportPhase(Complex a, Complex b) {
            double s = Complex.Abs(b);
            if (s == 0) return a;
            return Complex.Abs(a) * b / s;
        }

        /// <summary>
        /// Builds the center spectrum, reading bin k as the pair (X[k], X[N-k]); bin 0 pairs with
        /// itself. The louder channel's direction, scaled to the quieter channel's magnitude, is
        /// added to the quieter channel and the sum is halved, so the result never exceeds the
        /// smaller magnitude. For example, L = R = (3, 4) gives (3, 4), so identical channels pass
        /// whole into the center. L = (3, 0) and R = (0, 4) give (1.5, 1.5).
        /// </summary>
        void Os_Plugin(double[][] InBuffers, double[][] OutBuffers, int Size, int FullSize) {
            double[] L = InBuffers[0];
            double[] R = InBuffers[1];
            double[] Output = OutBuffers[0]; //-V3138
            ht.Transform(L, true);
            ht.Transform(R, true);
            int length = L.Length;
            int k;
            for (k = 0; k <= length / 2; k++) {
                double L_real = L[k];
                double R_real = R[k];
                double L_imag = L_real;
                double R_imag = R_real;
                if (k > 0) {
                    L_imag = L[length - k];
                    R_imag = R[length - k];
                }
                double L_abs = Math.Sqrt(L_real * L_real + L_imag * L_imag);
                double R_abs = Math.Sqrt(R_real * R_real + R_imag * R_imag);
                double min = Math.Min(L_abs, R_abs);
                double L_out;
                double R_out;
                if (L_abs < R_abs) {
                    double R_cos = 0;
                    double R_sin = 0;
                    if (R_abs != 0) {
                        R_cos = R_real / R_abs;
                        R_sin = R_imag / R_abs;
                    }
                    L_out = (L_real + R_cos * min) * 0.5;
                    R_out = (L_imag + R_sin * min) * 0.5;
                } else {
                    double L_cos = 0;
                    double L_sin = 0;
                    // Equal magnitudes land here. If both are 0, the unit vector stays 0 and the
                    // output bin is 0.
                    if (L_abs != 0) {
                        L_cos = L_real / L_abs;
                        L_sin = L_imag / L_abs;
                    }
                    L_out = (R_real + L_cos * min) * 0.5;
                    R_out = (R_imag + L_sin * min) * 0.5;
                }
                Output[k] = L_out;
                // For even N, k = N/2 gives N-k = k, so this second write replaces L_out at that
                // bin.
                if (k > 0) Output[length - k] = R_out;
            }
            ht.BackTransform(Output);
        }

        /// <summary>
        /// Another center estimate, not the one Init assigns. Each channel is rotated by ang and by
        /// its negative; with ang 0, both rotations leave the values unchanged. XL and XR add to
        /// each channel the other channel's direction at its own magnitude. The result is a quarter
        /// of their sum minus their difference's magnitude laid along the sum's direction. For
        /// example, identical bins (3, 4) give XL = XR = (6, 8), a zero difference, and (3, 4) out.
        /// </summary>
        void Os_Plugin0(double[][] InBuffers, double[][] OutBuffers, int Size, int FullSize) {
            double[] L = InBuffers[0];
            double[] R = InBuffers[1];
            double[] Output = OutBuffers[0]; //-V3138
            ht.Transform(L, true);
            ht.Transform(R, true);
            double ang = 0;
            double s = Math.Sin(ang);
            double c = Math.Cos(ang);
            double ms = Math.Sin(-ang);
            double mc = Math.Cos(-ang);
            int N = L.Length;
            for (int k = 0; k <= N / 2; k++) {
                double L_real = L[k];
                double R_real = R[k];
                double L_imag = L_real;
                double R_imag = R_real;
                if (k > 0) {
                    L_imag = L[N - k];
                    R_imag = R[N - k];
                }
                double x = L_real * c - L_imag * s;
                double y = L_real * s + L_imag * c;
                L_real = x;
                L_imag = y;
                x = R_real * mc - R_imag * ms;
                y = R_real * ms + R_imag * mc;
                R_real = x;
                R_imag = y;
                double L_abs = Math.Sqrt(L_real * L_real + L_imag * L_imag);
                double R_abs = Math.Sqrt(R_real * R_real + R_imag * R_imag);
                double L_cos = L_real;
                double L_sin = L_imag;
                if (R_abs != 0) {
                    L_cos = L_abs * R_real / R_abs;
                    L_sin = L_abs * R_imag / R_abs;
                }
                double R_cos = R_real;
                double R_sin = R_imag;
                if (L_abs != 0) {
                    R_cos = R_abs * L_real / L_abs;
                    R_sin = R_abs * L_imag / L_abs;
                }
                double XL_real = L_real + L_cos;
                double XL_imag = L_imag + L_sin;
                double XR_real = R_real + R_cos;
                double XR_imag = R_imag + R_sin;
                double Xc_real = XL_real + XR_real;
                double Xc_imag = XL_imag + XR_imag;
                double Xs_real = XL_real - XR_real;
                double Xs_imag = XL_imag - XR_imag;
                double Xc_len = Math.Sqrt(Xc_real * Xc_real + Xc_imag * Xc_imag);
                double Xs_len = Math.Sqrt(Xs_real * Xs_real + Xs_imag * Xs_imag);
                double X_real = Xs_real;
                double X_imag = Xs_imag;
                // If the sum is zero, the difference is used as it is.
                if (Xc_len != 0) {
                    X_real = Xs_len * Xc_real / Xc_len;
                    X_imag = Xs_len * Xc_imag / Xc_len;
                }
                double a = (Xc_real - X_real) * 0.25;
                double b = (Xc_imag - X_imag) * 0.25;

                Output[k] = a;
                if (k > 0) Output[N - k] = b;
            }
            ht.BackTransform(Output);
        }

    }
}
