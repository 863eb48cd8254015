/*
 * Runs a caller-supplied block process as a streaming overlap-add effect. Each Process call stores
 * one sample per input channel from InputValues, yields one sample per output channel in
 * OutputValues, and puts the input from Size calls back in DelayValues. Every BlockSize calls, the
 * last Size inputs are multiplied by input_window, zero-padded to FullSize and passed to
 * ProcessBuffers. Its output frames are multiplied by output_window and overlap-added into
 * circular buffers of Size samples. RecreateWindows chooses and scales the window pair from the
 * effective overlap ratio.
 */
using System;

namespace BELVOVEX.Dsp.FFT
{
	public class OverlapSequence {
		
		/// <summary>
		/// The constructor replaces this with the real ratio Size / BlockSize.
		/// </summary>
		double OverlapDivider = 2.0;

		public readonly int Size,FullSize,BlockSize;
		
		int block_index = 0;
		int write_pos = 0;
		int read_pos = 0;
	
		int num_inputs;
		int num_outputs;

		public double[] InputValues,OutputValues,DelayValues;
		
		double[][] in_buffers;
		double[][] out_buffers;
		double[][] in_plugin_buffers;
		double[][] out_plugin_buffers;
		
		double[] input_window;
		double[] output_window;
		

		/// <summary>
		/// Called with the windowed input frames, the output frames, Size and FullSize. It must
		/// fill at least the first Size values of every output frame, and it must be set before the
		/// first frame, or invoking it throws a NullReferenceException.
		/// </summary>
		public Action<double[][],double[][],int,int> ProcessBuffers;
	
		public OverlapSequence(int size,double overlap_divider,int num_inputs,int num_outputs)
		{
			Size = size;
			FullSize = (int)Math.Pow(2,Math.Ceiling(Math.Log(size,2)));
			// Dividers below 1 count as 1, and BlockSize is at least 1. Example: size 1000 with
			// divider 4 gives BlockSize 250 and ratio 4.0, with FullSize 1024. Divider 3 gives
			// BlockSize 333 and ratio about 3.003.
			BlockSize = Math.Max(1,(int)(size / Math.Max(overlap_divider,1.0)));
			OverlapDivider = (double)size / (double)BlockSize;
			input_window = new double[size];
			output_window = new double[size];
			
			RecreateWindows();
			
			this.num_inputs = num_inputs;
			this.num_outputs = num_outputs;
			in_buffers = new double[num_inputs][];
			out_buffers = new double[num_outputs][];
			in_plugin_buffers = new double[num_inputs][];
			out_plugin_buffers = new double[num_outputs][];
			
			InputValues = new double[num_inputs];
			OutputValues = new double[num_outputs];
			DelayValues = new double[num_inputs];
			
			for(int c = 0;c < num_inputs;c++)
				in_buffers[c] = new double[size];
				
			for(int c = 0;c < num_outputs;c++)
				out_buffers[c] = new double[size];
				
			for(int c = 0;c < num_inputs;c++)
				in_plugin_buffers[c] = new double[FullSize];
				
			for(int c = 0;c < num_outputs;c++)
				out_plugin_buffers[c] = new double[FullSize];
		}
		
		public void RecreateWindows()
		{
			int overlap_divider = (int)OverlapDivider;
			
			// The fixed window pairs are used only when Size divides exactly into at least four
			// blocks; ratios such as 1000/333 take the shaped windows below.
			if(overlap_divider*BlockSize == Size && overlap_divider >= 4)
			{
				// Blackman,Hann
				// Nuttal,Hann
				// Nuttal,Blackman
				// Nuttal,Nuttal
				// Nuttal,Peak(4)
				switch(overlap_divider)
				{
					case 4:
						Windows.Blackman(input_window);
						Windows.Hann(output_window);
						break;
					case 5:
						Windows.Nuttal(input_window);
						Windows.Hann(output_window);
						break;
					case 6:
						Windows.Nuttal(input_window);
						Windows.Blackman(output_window);
						break;
					case 7:
						Windows.Nuttal(input_window);
						Windows.Nuttal(output_window);
						break;
					case 8:
						Windows.Nuttal(input_window);
						Windows.Peak(4,output_window);
						break;	
					default:
						Windows.Nuttal(input_window);
						Windows.CosPower(overlap_divider-4,output_window);
						break;					
				}	
				// Adds the window product at offsets 0, BlockSize, 2*BlockSize and so on, which is
				// the total gain of the overlapping frames at one sample. Dividing the output
				// window by this sum sets that gain to 1; with ratio 4 it adds indexes 0, 250, 500
				// and 750.
				double scale = 0;
				for(int c = 0;c < Size;c += BlockSize)
					scale += input_window[c] * output_window[c];
				
				for(int c = 1;c < Size;c++)
					output_window[c] /= scale;
			}
			else
			{
				OverlapWindow win_in = new OverlapWindow(new ClipShape_4_90db(),Size,BlockSize);
				OverlapWindow win_out = new OverlapWindow(new ClipShape_8_160db(),Size,BlockSize);
	
				// At index 0 both shaped windows evaluate to 0 (x = -1 clamps both shape arguments
				// to -1), so setting index 0 directly keeps the division below from giving 0/0.
				input_window[0] = 0;
				output_window[0] = 0;
				
				for(int f = 1;f < Size;f++)
				{
					input_window[f] = win_in[f];
					// Dividing by the input window makes the product of the two windows equal the
					// 8-term shape window.
					output_window[f] = win_out[f] / win_in[f];
				}
			}		
		}

		public void Clear()
		{
			for(int c = 0;c < num_inputs;c++)
				Array.Clear(in_buffers[c],0,Size);
				
			for(int c = 0;c < num_outputs;c++)
				Array.Clear(out_buffers[c],0,Size);
				
			block_index = 0;
			write_pos = 0;
			read_pos = 0;
		}
		
		public void Process()
		{
			int num_inputs = this.num_inputs;
			int num_outputs = this.num_outputs;

			
			if(block_index >= BlockSize)
			{
				for(int i = 0;i < num_inputs;i++)
				{
					double[] plugin_buffer = in_plugin_buffers[i];
					double[] in_buffer = in_buffers[i];
					int dst_pos = 0;
					
					for(int p = write_pos;p < Size;p++)
					{
						plugin_buffer[dst_pos] = input_window[dst_pos] * in_buffer[p];
						dst_pos++;
					}
					
					for(int p = 0;p < write_pos;p++)
					{
						plugin_buffer[dst_pos] = input_window[dst_pos] * in_buffer[p];
						dst_pos++;
					}
				}

				// The padding is zeroed for each frame, so the callback sees exactly Size windowed
				// samples followed by zeros.
				for(int i = 0;i < num_inputs;i++)
					Array.Clear(in_plugin_buffers[i],Size,FullSize-Size);
				
				ProcessBuffers(in_plugin_buffers,out_plugin_buffers,Size,FullSize);
				
				// The frame's last BlockSize samples replace the span just behind read_pos, which
				// was already read; the output window is applied here as they are copied.
				int block_read_pos = read_pos - BlockSize;
				
				if(block_read_pos < 0)
				{
					int wing = BlockSize + block_read_pos;
						
					block_read_pos += Size;
				
					for(int c = 0;c < num_outputs;c++)
					{
						double[] src = out_plugin_buffers[c];
						double[] dst = out_buffers[c];   
						int src_pos = Size-BlockSize;
						
						for(int p = block_read_pos;p < Size;p++)
						{
							dst[p] = src[src_pos] * output_window[src_pos];
							src_pos++;
						}
							
						for(int p = 0;p < wing;p++)
						{
							dst[p] = src[src_pos] * output_window[src_pos];
							src_pos++;
						}
					}
				}
				else 
				{
					for(int c = 0;c < num_outputs;c++)
					{
						double[] src = out_plugin_buffers[c];
						double[] dst = out_buffers[c];   
						int src_pos = Size-BlockSize;
						
						for(int p = block_read_pos;p < block_read_pos+BlockSize;p++)
						{
							dst[p] = src[src_pos] * output_window[src_pos];
							src_pos++;
						}
						
					}
				}
				
				//Add ------------
				
				for(int i = 0;i < num_outputs;i++)
				{
					double[] src = out_plugin_buffers[i];
					double[] dst = out_buffers[i];
					int src_pos = 0;
					
					// The frame's first Size-BlockSize samples are added onto the previous frames
					// from read_pos, up to the buffer end; wing counts the ones that wrap to the
					// start.
					int end_pos = Math.Min(Size,read_pos + (Size-BlockSize));
					
					for(int p = read_pos;p < end_pos;p++)
					{
					
						dst[p] += src[src_pos] * output_window[src_pos];
						src_pos++;
					}
					
					int wing = read_pos - BlockSize;
				
					for(int p = 0;p < wing;p++)
					{
						dst[p] += src[src_pos] * output_window[src_pos];
						src_pos++;
					}
				}

				block_index = 0;
			}
				
			// Read before the slot is overwritten, so each channel returns the input stored Size
			// calls earlier, and zeros until then.
			for(int c = 0;c < num_inputs;c++)
				DelayValues[c] = in_buffers[c][write_pos];
				
			for(int c = 0;c < num_outputs;c++)
				OutputValues[c] = out_buffers[c][read_pos];
		
			read_pos = (read_pos+1)%Size;
			
			for(int c = 0;c < num_inputs;c++)
				in_buffers[c][write_pos] = InputValues[c];
				
			write_pos = (write_pos+1)%Size;
			block_index++;
		}
	}

}
