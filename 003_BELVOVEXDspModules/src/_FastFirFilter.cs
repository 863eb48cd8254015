/*
 * Block convolution with the Hartley transform, using overlap-add. Input samples fill a block of
 * block_size. When the block is full, it is zero-padded, transformed, multiplied with the kernel
 * spectrum prepared in UpdateKernel, and transformed back. Its result is then added into a
 * circular output buffer that Process reads one sample per call. The output lags the input by
 * block_size samples, which is reported on the second output.
 */
namespace BELVOVEX.Dsp.Modules
{
    using System;
    using System.Collections.Generic;
    using Core;
    using FFT;

    /// <summary>
    /// This module is not intended to use! Slow!
    /// </summary>
    [Serializable]
    public class _FastFirFilter : Module
    {
        private double[] fir_data;
        private double[] in_buffer;
        private double[] out_buffer;
        private int write_pos;
        private int read_pos;
        [NonSerialized]
        private Hartley ht;

        int size;
        int block_size;
        int tail_size;

        /// <summary>
        /// Initializes a new instance of the <see cref="_FastFirFilter"/> class.
        /// </summary>
        /// <param name="fir">The fir.</param>
        public _FastFirFilter(List<double> fir)
            : base(1, 2)
        {
            CommentIn[0] = "in";
            CommentOut[0] = "out";
            CommentOut[1] = "delay";
            UpdateKernel(fir);
        }

        /// <summary>
        /// Updates the kernel.
        /// </summary>
        /// <param name="fir">The fir.</param>
        public void UpdateKernel(List<double> fir)
        {
            tail_size = fir.Count;
            // Smallest power of two that is at least max(64, 2 * taps). For example, 100 taps give
            // 256 with a block of 156 and a tail of 100, and 20 taps give 64 with a block of 44.
            size = (int)Math.Pow(2, Math.Ceiling(Math.Log(Math.Max(64, 2 * fir.Count), 2)));
            block_size = size - tail_size;
            ht = new Hartley(size);
            in_buffer = new double[size];
            fir_data = new double[size];
            out_buffer = new double[size];
            // The positions belong to the old buffers.
            write_pos = 0;
            read_pos = 0;
            Array.Clear(in_buffer, 0, size);
            Array.Clear(fir_data, 0, fir_data.Length);
            for (int i = 0; i < fir.Count; i++)
            {
                fir_data[i] = fir[i];
            }

            // The kernel is transformed once here and reused for every block.
            ht.Transform(fir_data, true);
            Output[1].Value = block_size; // Delay info.
        }

        /// <summary>
        /// The transform is not saved with the module; a loaded one makes it again.
        /// </summary>
        public override void Init()
        {
            if (ht == null)
                ht = new Hartley(size);
        }

        /// <summary>
        /// Resets internal buffers
        /// </summary>
        public override void Reset()
        {
            Array.Clear(in_buffer, 0, size);
            Array.Clear(out_buffer, 0, size);
        }

        /// <summary>
        /// Signal processing procedure
        /// </summary>
        public override void Process()
        {
            double input = Input[0].Value;  // Input
            double output;

            if (write_pos >= block_size)
            {
                write_pos = 0;
                // Zeroing the last tail_size slots leaves room for the full linear convolution of
                // block_size samples with tail_size taps.
                Array.Clear(in_buffer, block_size, tail_size);
                ht.Transform(in_buffer, true);
                ht.ComplexMultiply(in_buffer, fir_data, true);
                ht.BackTransform(in_buffer);
                int pos = read_pos;
                int first_part = Math.Min(tail_size, size - pos);
                int second_part = tail_size - first_part;
                int inpos;
                // The first tail_size result samples are added onto what the previous block left
                // from read_pos on, wrapping at size.
                for (int i = 0; i < first_part; i++)
                {
                    out_buffer[pos] += in_buffer[i];
                    pos++;
                }
                inpos = first_part;
                for (int i = 0; i < second_part; i++)
                {
                    out_buffer[i] += in_buffer[inpos];

                    inpos++;
                }

                pos = (pos + second_part) % size;
                // The remaining block_size samples overwrite the following slots, which no earlier
                // block reached. read_pos moves block_size further before the next block, so that
                // block lands on this one's tail.
                first_part = Math.Min(block_size, size - pos);
                second_part = block_size - first_part;
                Array.Copy(in_buffer, inpos, out_buffer, pos, first_part);
                inpos += first_part;
                Array.Copy(in_buffer, inpos, out_buffer, 0, second_part);
            }

            // Read before the new input is stored, so a sample reaches the output only after its
            // block has been processed.
            output = out_buffer[read_pos];
            read_pos = (read_pos + 1) % size;
            in_buffer[write_pos] = input;
            write_pos++;
            Output[0].Value = output;   // Output
        }
    }
}
