/*
 * Runs a streaming block process over several channels at once and gives three output samples for
 * each input sample. Once BlockSize new inputs are in, a Process call windows the last Size inputs
 * of each channel with a Hann window, zero-pads them to FFTSize, takes them through Hartley with
 * PhaseOnlyCubePower, windows the first 3·Size results and overlap-adds them into a ring of 3·Size
 * values. Every call then reads three outputs per channel into OutputValues, OutputValues2 and
 * OutputValues3 and stores InputValues.
 */
using System;

namespace BELVOVEX.Dsp.FFT
{
    public class Overlap3xSlowerSequence
    {
        private const int OverlapDivider = 18; 
        int block_index;
        int pos_write_input, pos_read_output;

        public readonly int Size;
        public readonly int BlockSize;
        readonly int Size3;
        readonly int BlockSize3;
        public readonly int FFTSize;

        int NumInOuts;

        public double[] InputValues, OutputValues, OutputValues2, OutputValues3;
        double[][] in_buffers, out_buffers, plugin_buffers;

        Hartley fht;
        double[] input_window, output_window;

        public Overlap3xSlowerSequence(int size, int num_inouts)
        {
            // Size is rounded down to a multiple of 18 so that BlockSize divides it exactly, and
            // it may differ from the argument: size 1000 gives BlockSize 55, Size 990, Size3 2970
            // and BlockSize3 165.
            BlockSize = size / OverlapDivider;
            Size = BlockSize * OverlapDivider;
            Size3 = Size * 3;
            BlockSize3 = BlockSize * 3;
            // Next power of two not below Size3, as Hartley requires; for Size3 = 2970 that is
            // 4096.
            FFTSize = (int)Math.Pow(2, Math.Ceiling(Math.Log(Size3, 2)));
            input_window = new double[Size];
            Windows.Hann(input_window, -1, false);
            output_window = new double[Size3];
            Windows.Hann(output_window, -1, false);

            Windows.Scale(input_window, 1.0);

            NumInOuts = num_inouts;
            in_buffers = new double[num_inouts][];
            out_buffers = new double[num_inouts][];
            plugin_buffers = new double[num_inouts][];
            InputValues = new double[num_inouts];
            OutputValues = new double[num_inouts];
            OutputValues2 = new double[num_inouts];
            OutputValues3 = new double[num_inouts];

            for (int i = 0; i < num_inouts; i++)
            {
                in_buffers[i] = new double[Size];
            }
            for (int i = 0; i < num_inouts; i++)
            {
                out_buffers[i] = new double[Size3];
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
                Array.Clear(out_buffers[i], 0, Size3);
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
                    // Frames are built oldest input first, starting at ring position
                    // pos_write_input.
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
                    // The transform overwrites the whole buffer, so the padding has to be cleared
                    // again for every frame.
                    Array.Clear(plugin_buffers[io], Size, FFTSize - Size);
                }

                for (int io = 0; io < ninout; io++)
                {
                    double[] plb = plugin_buffers[io];
                    fht.Transform(plb);
                    fht.PhaseOnlyCubePower(plb);
                    fht.BackTransform(plb);
                    for (int i = 0; i < Size3; i++)
                    {
                        plb[i] *= output_window[i];
                    }
                }

                // The frame's last BlockSize3 samples overwrite the BlockSize3 slots just read,
                // wrapping when pos_read_output < BlockSize3. E.g. with Size3 2970, BlockSize3 165
                // and pos_read_output 99: inpos = −66, so frame samples 2805–2870 go to 2904–2969
                // and 2871–2969 go to 0–98.
                inpos = pos_read_output - BlockSize3;
                if (inpos < 0)
                {
                    int n = BlockSize3 + inpos;
                    inpos += Size3;
                    for (int io = 0; io < ninout; io++)
                    {
                        double[] plb = plugin_buffers[io];
                        double[] outb = out_buffers[io];                       
                        int j = Size3 - BlockSize3;
                        for (int i = inpos; i < Size3; i++)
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
                        int j = Size3 - BlockSize3;
                        for (int i = inpos; i < inpos + BlockSize3; i++)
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
                        // The rest of the frame, Size3 − BlockSize3 samples, is added from
                        // pos_read_output on and wraps past the end only when pos_read_output >
                        // BlockSize3; in the example, samples 0–2804 are added at 99–2903.
                        inpos = Math.Min(Size3, pos_read_output + Size3 - BlockSize3);
                        for (int i = pos_read_output; i < inpos; i++)
                        {
                            outb[i] += plb[j];
                            j++;
                        }

                    }
                    {
                        int n = pos_read_output - BlockSize3;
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
                OutputValues2[io] = out_buffers[io][pos_read_output + 1];
                // Size3 is a multiple of three and the read position steps by three from 0, so it
                // always stays a multiple of three no larger than Size3 − 3, and pos_read_output +
                // 2 stays in range.
                OutputValues3[io] = out_buffers[io][pos_read_output + 2];
            }

            pos_read_output = (pos_read_output + 3) % Size3;

            for (int io = 0; io < ninout; io++)
            {
                in_buffers[io][pos_write_input] = InputValues[io];
            }
            pos_write_input = (pos_write_input + 1) % Size;
            // A frame runs on the call after BlockSize inputs; those BlockSize inputs yield
            // 3·BlockSize outputs, matching the BlockSize3 slots each frame rewrites.
            block_index++;
        }
    }
}
