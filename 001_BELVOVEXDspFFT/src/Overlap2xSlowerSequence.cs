/*
 * Runs a streaming block process over several channels at once and gives two output samples for
 * each input sample. Once BlockSize new inputs have come in, a Process call windows the last Size
 * inputs of each channel, zero-pads them to four times Size, takes them through Hartley with
 * PhaseOnlySquare, windows the first 2·Size results and overlap-adds them into a ring of 2·Size
 * values. Every call then reads two outputs per channel into OutputValues and OutputValues2 and
 * stores InputValues, which callers set before the call.
 */
using System;

namespace BELVOVEX.Dsp.FFT
{
    public class Overlap2xSlowerSequence
    {
        private const int OverlapDivider = 16;
        int block_index;
        int pos_write_input, pos_read_output;

        public readonly int Size;
        public readonly int BlockSize;
        readonly int Size2;
        readonly int BlockSize2;
        readonly int FFTSize;

        int NumInOuts;
        
        public double[] InputValues, OutputValues, OutputValues2;
        double[][] in_buffers, out_buffers, plugin_buffers;

        Hartley fht;
        double[] input_window, output_window;

        public Overlap2xSlowerSequence(int size, int num_inouts)
        {
            Size = size;
            // Sixteen frames overlap; FFTSize = 4·Size goes to Hartley, which throws unless it is
            // a power of two, so Size must be a power of two too.
            BlockSize = Size / OverlapDivider;

            Size2 = Size * 2;
            BlockSize2 = BlockSize * 2;
            FFTSize = Size * 4;
            input_window = new double[size];
            Windows.ES60(input_window, -1, false);
            output_window = new double[Size2];
            Windows.ES60(output_window, -1, false);

            Windows.Scale(input_window, 0.5);

            NumInOuts = num_inouts;
            in_buffers = new double[num_inouts][];
            out_buffers = new double[num_inouts][];
            plugin_buffers = new double[num_inouts][];
            InputValues = new double[num_inouts];
            OutputValues = new double[num_inouts];
            OutputValues2 = new double[num_inouts];

            for (int i = 0; i < num_inouts; i++)
            {
                in_buffers[i] = new double[size];
            }
            for (int i = 0; i < num_inouts; i++)
            {
                out_buffers[i] = new double[Size2];
            }
            for (int i = 0; i < num_inouts; i++)
            {
                plugin_buffers[i] = new double[FFTSize];
            }

            fht = new Hartley(FFTSize);
        }

        public void Clear()
        {
            for (int i = 0; i < NumInOuts; i++)
            {
                Array.Clear(in_buffers[i], 0, Size);
            }
            for (int i = 0; i < NumInOuts; i++)
            {
                Array.Clear(out_buffers[i], 0, Size2);
            }
            block_index = 0;
            pos_write_input = 0;
            pos_read_output = 0;
        }

        public void Process()
        {
            int ninout = NumInOuts;
            if (block_index >= BlockSize)
            {
                int inpos;

                for (int io = 0; io < ninout; io++)
                {
                    double[] plb = plugin_buffers[io];
                    double[] inb = in_buffers[io];
                    int j = 0;
                    // in_buffers is a ring whose oldest sample sits at pos_write_input, so the
                    // frame is built oldest first as j runs 0..Size−1.
                    for (int i = pos_write_input; i < Size; i++)
                    {
                        plb[j] = inb[i] * input_window[j];
                        j++;
                    }
                    for (int i = 0; i < pos_write_input; i++)
                    {
                        plb[j] = inb[i] * input_window[j];
                        j++;
                    }
                }


                for (int io = 0; io < ninout; io++)
                {
                    Array.Clear(plugin_buffers[io], Size, FFTSize - Size);
                }

                for (int io = 0; io < ninout; io++)
                {
                    double[] plb = plugin_buffers[io];
                    fht.Transform(plb);
                    fht.PhaseOnlySquare(plb);
                    fht.BackTransform(plb);
                    for (int i = 0; i < Size2; i++)
                    {
                        plb[i] *= output_window[i];
                    }
                }

                // The last BlockSize2 samples of the new frame overwrite the slots the reader has
                // just passed, which is where the frame's end falls when it starts at
                // pos_read_output. E.g. Size = 256 (BlockSize 16, Size2 512, BlockSize2 32) and
                // pos_read_output = 16: inpos = −16, so frame samples 480–495 go to 496–511 and
                // 496–511 go to 0–15.
                inpos = pos_read_output - BlockSize2;
                if (inpos < 0)
                {
                    int n = BlockSize2 + inpos;
                    inpos += Size * 2;
                    for (int io = 0; io < ninout; io++)
                    {
                        double[] plb = plugin_buffers[io];
                        double[] outb = out_buffers[io];    
                        int j = Size2 - BlockSize2;
                        for (int i = inpos; i < Size2; i++)
                        {
                            outb[i] = plb[j];
                            j++;
                        }
                        for (int i = 0; i < n; i++)
                        {
                            outb[i] = plb[j];
                            j++;
                        }
                    }
                }
                else
                {
                    for (int io = 0; io < ninout; io++)
                    {
                        double[] plb = plugin_buffers[io];
                        double[] outb = out_buffers[io];
                        int j = Size2 - BlockSize2;
                        for (int i = inpos; i < inpos + BlockSize2; i++)
                        {
                            outb[i] = plb[j];
                            j++;
                        }
                    }
                }

                for (int io = 0; io < ninout; io++)
                {
                    double[] plb = plugin_buffers[io];
                    double[] outb = out_buffers[io];
                    int j = 0;
                    {
                        // The first Size2 − BlockSize2 frame samples are added from
                        // pos_read_output on, wrapping to 0; in the example above they land at
                        // 16–495, and the wrap count n is negative, so nothing wraps.
                        inpos = Math.Min(Size2, pos_read_output + Size2 - BlockSize2);
                        for (int i = pos_read_output; i < inpos; i++)
                        {
                            outb[i] += plb[j];
                            j++;
                        }

                    }
                    {
                        int n = pos_read_output - BlockSize2;
                        for (int i = 0; i < n; i++)
                        {
                            outb[i] += plb[j];
                            j++;
                        }
                    }
                }

                block_index = 0;
            }

            for (int io = 0; io < ninout; io++)
            {
                OutputValues[io] = out_buffers[io][pos_read_output];
                // Size2 is even and the read position steps by two from 0, so pos_read_output + 1
                // stays inside the ring.
                OutputValues2[io] = out_buffers[io][pos_read_output + 1];
            }
            pos_read_output = (pos_read_output + 2) % Size2;

            for (int io = 0; io < ninout; io++)
            {
                in_buffers[io][pos_write_input] = InputValues[io];
            }
            pos_write_input = (pos_write_input + 1) % Size;
            // block_index counts inputs since the last frame; the first frame runs on the call
            // after BlockSize inputs have been stored.
            block_index++;
        }
    }
}
