/*
 * Computes a fast Hartley transform of power-of-two length and offers spectrum operations on data
 * held in Hartley form, where bins k and length−k together carry one complex value. The
 * constructor builds, under a static lock, trig tables shared by all sizes and a bit-reversal swap
 * table per size, and counts live instances per size; Dispose counts the instance off and drops
 * tables no live size needs. Transform and BackTransform run the same recursive butterfly passes
 * and then the bit-reversal permutation, Transform also scaling by 1/size. The spectrum methods
 * work in place between the two.
 */
using System;
using System.Numerics;

namespace BELVOVEX.Dsp.FFT
{
    public class Hartley
    {
        private const double pi = Math.PI;
        private const double pi4 = Math.PI / 4;
        private const double sqrt2 = 1.41421356237309504880168872421;
        private const double cos45 = 1 / sqrt2;       /* cos 45*/
        private const double cos22 = 0.923879532511286756128183189397;	/* cos 22.5 */
        private const double sin22 = 0.382683432365089771728459984030;	/* sin 22.5 */

        /// <summary>
        /// ldn is log2(size) and indexes every static table.
        /// </summary>
        readonly int size;
        readonly int ldn;
        bool disposed;

        public int Size { get { return size; } }

        /// <param name="size">Size must be power of 2.</param>
        /// <exception cref="Exception">Size not power of 2.</exception>
        public Hartley(int size) 
        {
            this.size = size;
            ldn = 0;
            int i = size;
            // Counts how often size can be halved, so ldn = floor(log2 size); the check below then
            // rejects any size that is not exactly 1 << ldn, zero and negatives included.
            while ((i = i >> 1) > 0)
            {
                ldn++;
            }

            if (1 << ldn != size)
            {
                throw new Exception("Size must be power of 2.");
            }

            lock (Locker)
            {
                fht_instance_count[ldn]++;

                int k, j;
                
                // Table m holds, for n = 2^(m−2), sin and cos of kπ/(4n) and of 3kπ/(4n) for k =
                // 1..n, four values per k. Tables go up to n = size/4, i.e. m = ldn, and are
                // reused if another size already built them. E.g. size 16 builds tables 2, 3 and 4
                // with 4, 8 and 16 entries.
                int m = 2;
                for (int n = 1; n <= size / 4; n *= 2)
                {
                    if (fht_trig_tables[m] == null)
                    {
                        double[] tb = new double[n * 4];
                        fht_trig_tables[m] = tb;
                        j = 0;
                        double n4 = n * 4;
                        for (k = 1; k <= n; k++)
                        {
                            tb[j] = Math.Sin(k * pi / n4);
                            tb[j + 1] = Math.Cos(k * pi / n4);
                            tb[j + 2] = Math.Sin(3 * k * pi / n4);
                            tb[j + 3] = Math.Cos(3 * k * pi / n4);

                            j += 4;
                        }
                    }
                    m++;
                }

                if (fht_revbin_tables[ldn] == null)
                {
                    m = 0;
                    // m is the number of index pairs bit reversal swaps: half of all indices minus
                    // half of those that are their own reverse, of which there are 2^(ldn/2) for
                    // even and 2^((ldn+1)/2) for odd ldn. E.g. ldn = 3 gives 4 − 2 = 2 pairs,
                    // (1,4) and (3,6).
                    if (ldn % 2 == 0)
                    {
                        // Shift binds looser than minus, so 1 << ldn - 1 means 1 << (ldn - 1).
                        m = (1 << ldn - 1) - (1 << ldn / 2 - 1);
                    }
                    else
                    {
                        m = (1 << ldn - 1) - (1 << (ldn + 1) / 2 - 1);
                    }
                    fht_revbin_counts[ldn] = m;
                    fht_revbin_tables[ldn] = new int[m * 2];
                    j = 0;
                    for (int i1 = 1; i1 < size; i1++)
                    {
                        int x = i1;
                        int y = 0;
                        for (k = 0; k < ldn; k++)
                        {
                            y <<= 1;
                            y += x & 1;
                            x >>= 1;
                        }
                        // Each pair is stored once, smaller index first, so revbin_permute swaps
                        // it exactly once.
                        if (y > i1)
                        {
                            fht_revbin_tables[ldn][j] = i1;
                            fht_revbin_tables[ldn][j + 1] = y;
                            j += 2;
                        }
                    }
                }
            }
        }

        public void Dispose()
        {
            lock (Locker)
            {
                // A second Dispose must not count this instance off again.
                if (disposed)
                    return;
                fht_instance_count[ldn]--;
                if (fht_instance_count[ldn] == 0)
                {
                    fht_revbin_tables[ldn] = null;
                }
                // Finds the largest ldn still in use; trig tables above it serve no live instance,
                // since size 2^L uses tables up to index L. With no instances left the search
                // stops at 1, and every table from 1 up is dropped.
                int i = 31;
                while (i > 0 && fht_instance_count[i] == 0)
                {
                    i--;
                }
                i++;
                for (int j = i; j < 32; j++)
                {
                    if (fht_trig_tables[j] != null)
                    {
                        fht_trig_tables[j] = null;
                    }
                }
                disposed = true;
            }
        }

        ~Hartley()
        {
            if (!disposed)
                Dispose();
        }

        public void ComplexMultiply(double[] fht_data, double[] fht_fir, bool scaled = true)
        {
            int length = fht_data.Length;
            if (length != fht_fir.Length)
            {
                throw new Exception("Data size not match");
            }
            // The 0.5 in v1 is the half from the Hartley convolution identity; with scaled set,
            // every output bin also gets a factor of length.
            double v1 = 0.5, v2 = 1;
            if (scaled)
            {
                v1 *= length;
                v2 *= length;
            }
            // j and k walk in from both ends, so each pair (j, length − j) is read before either
            // is overwritten; bins 0 and length/2 have no partner and become plain products after
            // the loop.
            int j = 1, k = length - 1;
            double A, B;
            do
            {
                A = fht_data[j] + fht_data[k];
                A *= v1;
                B = fht_data[j] - fht_data[k];
                B *= v1;
                fht_data[j] = fht_fir[j] * A + fht_fir[k] * B;
                fht_data[k] = fht_fir[k] * A - fht_fir[j] * B;
                j++;
                k--;
            } while (j < k);
            fht_data[0] *= fht_fir[0] * v2;
            fht_data[length / 2] *= fht_fir[length / 2] * v2;
        }

        public void ComplexSquare(double[] fht_data, bool scaled = true)
        {
            int length = fht_data.Length;
            double v1 = 0.5, v2 = 1;
            if (scaled)
            {
                v1 *= length;
                v2 *= length;
            }
            int j = 1, k = length - 1;
            double re, im, A, B;
            do
            {
                // Same pairing as ComplexMultiply with the spectrum as both factors; re and im are
                // saved first because the two stores would otherwise read overwritten values.
                re = fht_data[j];
                im = fht_data[k];
                A = (re + im) * v1;
                B = (re - im) * v1;
                fht_data[j] = A * re + B * im;
                fht_data[k] = A * im - B * re;
                j++;
                k--;
            } while (j < k);
            fht_data[0] *= fht_data[0] * v2;
            fht_data[length / 2] *= fht_data[length / 2] * v2;
        }

        public void PhaseOnlySquare(double[] fht_data) 
        {
            int len = fht_data.Length;
            int pos = 1, neg = len - 1;
            do
            {
                double re = fht_data[pos];
                double im = fht_data[neg];
                // With re and im as bins k and length−k, the complex bin is Z = ((re+im) +
                // i(re−im))/2, and the new pair is the Hartley form of Z²/|Z|: the phase doubles
                // and the magnitude stays. The 1e-16 keeps an all-zero bin from dividing by zero;
                // bins 0 and length/2 are left as they are.
                double mag = Math.Sqrt(1e-16 + re * re + im * im) * sqrt2;
                double re2 = re * re;
                double im2 = im * im;
                double reim = 2 * re * im;
                fht_data[pos] = (re2 + reim - im2) / mag;
                fht_data[neg] = (reim + im2 - re2) / mag;
                pos++;
                neg--;
            } while (pos < neg);
        }

        public void PhaseOnlyCubePower(double[] fht_data)
        {
            int len = fht_data.Length;
            int pos = 1, neg = len - 1;
            do
            {
                double re = fht_data[pos];
                double im = fht_data[neg];
                // Hartley form of Z³/|Z|², so the phase triples and the magnitude stays; mag here
                // is re²+im², which is 2|Z|². E.g. re = 1, im = 0 (Z = (1+i)/2) gives 0 and −1,
                // which is Z = (−1+i)/2.
                double mag = 1e-16 + re * re + im * im;
                double re2 = re * re;
                double im2 = im * im;
                fht_data[pos] = (3 * re2 * im - im * im2) / mag;
                fht_data[neg] = (3 * im2 * re - re * re2) / mag;
                pos++;
                neg--;
            } while (pos < neg);
        }

        public void PhaseOnlyPentaPower(double[] fht_data)
        {
            int len = fht_data.Length;
            int pos = 1, neg = len - 1;
            do
            {
                double re = fht_data[pos];
                double im = fht_data[neg];
                // Hartley form of Z⁵/|Z|⁴ with mag = (re²+im²)² = 4|Z|⁴: the phase is multiplied
                // by five and the magnitude stays. The 1e-16 is added after squaring, so it guards
                // the same zero bin.
                double mag = (re * re + im * im);
                mag = 1e-16 + mag * mag;
                double re2 = re * re;
                double im2 = im * im;
                double re4 = re2 * re2;
                double im4 = im2 * im2;
                double reim = 10 * re2 * im2;
                fht_data[pos] = re * (reim - re4 - 5 * im4) / mag;
                fht_data[neg] = im * (reim - 5 * re4 - im4) / mag;
                pos++;
                neg--;
            } while (pos < neg);
        }

        /// <param name="fht_data"></param>
        /// <param name="index">Start from zero, Falling from Nyquist</param>
        public Complex GetFrequency(double[] fht_data, int index)
        {
            // Bins 0 and length/2 are real. Any other bin has real part (H[k]+H[length−k])/2 and
            // imaginary part (H[k]−H[length−k])/2; e.g. H[k] = 3 and H[length−k] = 1 give 2 + 1i.
            if (index == 0 || index == fht_data.Length / 2)
            {
                return new Complex(fht_data[index], 0);
            }
            
            double A = 0.5 * fht_data[index];
            double B = 0.5 * fht_data[fht_data.Length - index];

            return new Complex(A + B, A - B);
        }

        /// <param name="fht_data"></param>
        /// <param name="index">Start from zero, Falling from Nyquist</param>
        /// <param name="v"></param>
        public void SetFrequency(double[] fht_data, int index, Complex v)
        {
            if (index == 0)
            {
                fht_data[0] = v.Real;
                return;
            }
            if (index == fht_data.Length / 2)
            {
                fht_data[fht_data.Length / 2] = v.Real;
                return;
            }
            // Inverse of GetFrequency: 2 + 1i stores 3 and 1. For bins 0 and length/2 the
            // imaginary part is dropped.
            double A = v.Real + v.Imaginary;
            double B = v.Real - v.Imaginary;
            fht_data[index] = A;
            fht_data[fht_data.Length - index] = B;
        }

        public unsafe void Transform(double[] data, bool scaled = true)
        {
            // The passes index through a raw pointer over size values, so data needs at least size
            // elements.
            fixed (double* regP = data)
            {
                step_addsub(regP, ldn);
                double rez_n = 1.0 / size;
                // The transform is its own inverse up to a factor of size, so scaling here lets
                // BackTransform skip it and still return the original input.
                if (scaled)
                {
                    for (int i = 0; i < size; i++)
                    {
                        regP[i] *= rez_n;
                    }
                }
            }
            revbin_permute(data);
        }

        public unsafe void BackTransform(double[] fht_data)
        {
            fixed (double* regP = fht_data)
            {
                step_addsub(regP, ldn);
            }
            revbin_permute(fht_data);
        }

        private unsafe void revbin_permute(double[] data)
        {
            int cnt = fht_revbin_counts[ldn];
            int[] tb = fht_revbin_tables[ldn];
            fixed (double* pda = data)
            {
                for (int i = 0; i < cnt; i++)
                {
                    int j, k;
                    j = tb[i * 2];
                    k = tb[i * 2 + 1];

                    double tmp = pda[k];
                    pda[k] = pda[j];
                    pda[j] = tmp;
                }
            }
        }

        /// <summary>
        /// Transforms 2^ldn points at data in place. The general case does butterflies between the
        /// four quarters (t+s, t−s, u, v), then recurses: the first quarter by step_addsub at
        /// ldn−2, and the second quarter and the second half by step_rotate at ldn−2 and ldn−1. ldn
        /// 1 to 4 are written out by hand and end the recursion.
        /// </summary>
        private unsafe void step_addsub(double* data, int ldn)
        {
            double* pda = data;
            if (ldn == 4)
            {
                double A, B;
                
                for (int k = 0; k < 4; k++)
                {
                    double x = *pda;
                    double y1 = pda[4];
                    double y2 = pda[8];
                    double y3 = pda[12];
                    double u = x + y2;
                    double v = x - y2;
                    double s = y1 + y3;
                    double w = y1 - y3;
                    *pda = u + s;
                    pda[4] = u - s;
                    pda[8] = v;
                    pda[12] = w;
                    pda++;
                }
                // pda has moved on by four, so these are elements 5 and 7: the same 45° step that
                // step_addsub8 ends with, applied to the second quarter.
                A = pda[1] + pda[3];
                B = pda[1] - pda[3];
                pda[1] = A * cos45;
                pda[3] = B * cos45;
                step_addsub4(data);
                step_addsub4(data + 4);
                step_rotate8(data + 8);
                step_addsub4(data + 8);
                step_addsub4(data + 12);
                return;
            } 
            else if (ldn == 3) 
            {
                step_addsub8(data);
                step_addsub4(data);
                step_addsub4(data + 4);
                return;
            } 
            else if (ldn == 2) 
            {
                step_addsub4(data);
                return;
            } 
            else if (ldn == 1) 
            {
                pda = data;
                double A = *pda + pda[1];
                double B = *pda - pda[1];
                *pda = A;
                pda[1] = B;
                return;
            }

            // n is half and m a quarter of the 2^ldn points.
            int n = 1 << ldn - 1;
            int m = n >> 1;
            for (int k = 0; k < m; k++)
            {
                double x = *pda;
                double y1 = pda[m];
                double y2 = pda[n];
                double y3 = pda[n + m];
                double t = x + y2;
                double u = x - y2;
                double s = y1 + y3;
                double v = y1 - y3;
                *pda = t + s;
                pda[m] = t - s;
                pda[n] = u;
                pda[n + m] = v;
                pda++;
            }

            step_addsub(data, ldn - 2);
            step_rotate(data + m, ldn - 2);
            step_rotate(data + n, ldn - 1);
        }

        /// <summary>
        /// Works on 2^ldn points: a sum and difference of elements 0 and n, a √2 factor on m and
        /// n+m, then pairs (p, n−p) in both halves rotated with the angle and triple-angle values
        /// from fht_trig_tables[ldn], four per step, and finally each half transformed by
        /// step_addsub at ldn−1.
        /// </summary>
        private unsafe void step_rotate(double* data, int ldn)
        {
            int n = 1 << ldn - 1;
            int m = n >> 1;
            double* x = data;
            double A = *x + x[n];
            double B = *x - x[n];
            *x = A;
            x[n] = B;
            x[m] *= sqrt2;
            x[n + m] *= sqrt2;
            fixed (double* tb = fht_trig_tables[ldn])
            {
                double* stb = tb;
                x++;

                int i;
                for (i = n - 2; i > 0; i -= 2)
                {
                    double x0 = *x;
                    double x1 = x[i];
                    double x2 = x[n];
                    double x3 = x[i + n];

                    double u = x0 + x1;
                    double v = x0 - x1;
                    double s = x2 + x3;
                    double t = x2 - x3;

                    double s1 = *stb;
                    double c1 = (stb + 1)[0];
                    *x = u * c1 - t * s1;	/* actual multiplication */
                    x[i] = u * s1 + t * c1;	/* actual multiplication */

                    double s3 = (stb + 2)[0];
                    double c3 = (stb + 3)[0];
                    x[n] = v * c3 + s * s3;	/* actual multiplication */
                    x[i + n] = v * s3 - s * c3;	/* actual multiplication */

                    stb += 4;
                    x++;
                }
            }
            step_addsub(data, ldn - 1);
            step_addsub(data + n, ldn - 1);
        }

        /// <summary>
        /// First stage of an 8-point transform: the halves are combined by sum and difference, then
        /// elements 5 and 7 get the 45° rotation; step_addsub4 on each half completes it.
        /// </summary>
        private unsafe void step_addsub8(double* pda)
        {
            double A = *pda + pda[4];
            double B = *pda - pda[4];
            *pda = A;
            pda[4] = B;

            A = pda[1] + pda[5];
            B = pda[1] - pda[5];
            pda[1] = A;
            pda[5] = B;

            A = pda[2] + pda[6];
            B = pda[2] - pda[6];
            pda[2] = A;
            pda[6] = B;

            A = pda[3] + pda[7];
            B = pda[3] - pda[7];
            pda[3] = A;
            pda[7] = B;

            A = pda[5] + pda[7];
            B = pda[5] - pda[7];
            pda[5] = A * cos45;
            pda[7] = B * cos45;
        }

        /// <summary>
        /// 8-point form of step_rotate, with the 22.5° values written in instead of read from a
        /// table.
        /// </summary>
        private unsafe void step_rotate8(double* pda)
        {
            double A = *pda;
            double a4 = pda[4];
            *pda = A + a4;
            A -= a4;
            pda[4] = A;

            pda[2] *= sqrt2;
            pda[6] *= sqrt2;

            A = pda[1];
            double B = pda[3];
            double C = pda[5];
            double D = pda[7];

            double E = A + B, F = A - B, G = C + D, H = C - D;

            pda[1] = E * cos22 - H * sin22;
            pda[3] = E * sin22 + H * cos22;
            pda[5] = G * cos22 + F * sin22;
            pda[7] = F * cos22 - G * sin22;
        }

        /// <summary>
        /// 4-point Hartley transform with results in bit-reversed order: outputs 0..3 are X0, X2,
        /// X1, X3.
        /// </summary>
        private unsafe void step_addsub4(double* pda)
        {
            double a0 = *pda + pda[2];
            double a1 = pda[1] + pda[3];
            double a2 = *pda - pda[2];
            double a3 = pda[1] - pda[3];
            *pda = a0 + a1;
            pda[1] = a0 - a1;
            pda[2] = a2 + a3;
            pda[3] = a2 - a3;
        }

        /// <summary>
        /// All static tables are indexed by ldn (at most 31) and shared by every instance; Locker
        /// guards their building and release.
        /// </summary>
        static readonly object Locker = new object();
        private static int[] fht_instance_count = new int[32];
        private static double[][] fht_trig_tables = new double[32][];
        private static int[][] fht_revbin_tables = new int[32][];
        private static int[] fht_revbin_counts = new int[32];
    }
}
