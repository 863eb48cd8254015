/*
 * Convolves a stream one sample at a time with a SpectralKernel by block-wise fast convolution.
 * Every BlockSize input samples, the gathered block is zero-padded, taken through Hartley,
 * multiplied by the kernel spectrum, brought back and merged into a circular output buffer, from
 * which one sample is returned per call. in_buffer and out_buffer both hold kernel.Size values,
 * and write_pos and read_pos are shared by Load, Clear and Process.
 */
using System;

namespace BELVOVEX.Dsp.FFT
{
    public class FastConvolution
    {
        SpectralKernel kernel;
        Hartley ht;
        double[] in_buffer;
        double[] out_buffer;
        int write_pos, read_pos;

        public int Delay { get { return kernel.BlockSize; } }
        public int Size { get { return kernel.Size; } }

        public FastConvolution()
        {
            kernel = new SpectralKernel(new double[] { 1 }, SpectralKernel.Format.HARTLEY);
            in_buffer = new double[kernel.Size];
            out_buffer = new double[kernel.Size];
            ht = new Hartley(kernel.Size);
        }
        public FastConvolution(SpectralKernel kernel)
        {
            this.kernel = kernel;
            in_buffer = new double[kernel.Size];
            out_buffer = new double[kernel.Size];
            ht = new Hartley(kernel.Size);
        }

        public void Load(SpectralKernel kernel)
        {
            this.kernel = kernel;
            // Buffers and positions are kept when the size is unchanged, so swapping in a kernel
            // of equal size keeps the samples already gathered and the output still pending.
            if (in_buffer.Length != kernel.Size)
            {
                in_buffer = new double[kernel.Size];
                out_buffer = new double[kernel.Size];
                ht = new Hartley(kernel.Size);
                // The positions belong to the old buffers.
                write_pos = 0;
                read_pos = 0;
            }
        }

        public void Clear()
        {
            Array.Clear(in_buffer, 0, in_buffer.Length);
            Array.Clear(out_buffer, 0, in_buffer.Length);
            write_pos = 0;
            read_pos = 0;
        }

        public unsafe double Process(double v)
        {
            int s = kernel.Size;
            int bs = kernel.BlockSize;
            if (write_pos >= bs)
            {
                int fs = kernel.FirSize;
                Array.Clear(in_buffer, bs, fs);
                ht.Transform(in_buffer, true);
                ht.ComplexMultiply(in_buffer, kernel.SpectralData);
                ht.BackTransform(in_buffer);
                int outpos = read_pos;

                // The first FirSize results are added into the ring from read_pos on, wrapping at
                // s; the next BlockSize are then copied, not added. E.g. s = 8, BlockSize = 4,
                // FirSize = 4, read_pos = 6: results 0-1 are added at 6-7 and 2-3 at 0-1, outpos
                // becomes 2, and results 4-7 overwrite 2-5.
                int m = Math.Min(fs, s - outpos);
                int n = fs - m;
                int inpos = m;

                fixed (double* pin = in_buffer, pout = out_buffer)
                {
                    for (int i = 0; i < m; i++)
                    {
                        pout[outpos] += pin[i];
                        outpos++;
                    }
                    for (int i = 0; i < n; i++)
                    {
                        pout[i] += pin[inpos];
                        inpos++;
                    }
                }

                outpos = (outpos + n) % s;

                m = Math.Min(bs, s - outpos);
                n = bs - m;

                Array.Copy(in_buffer, inpos, out_buffer, outpos, m);
                inpos += m;
                Array.Copy(in_buffer, inpos, out_buffer, 0, n);

                write_pos = 0;
            }

            // The pending output is read before v is stored, so a block's results start coming out
            // on the call right after its last sample arrives.
            double ret = out_buffer[read_pos];
            read_pos = (read_pos + 1) % s;
            in_buffer[write_pos] = v;
            write_pos++;
            return ret;
        }
    }
}
