/*
 * Gives five output samples per input sample and channel, like the half-overlap variant, but with
 * frames overlapping fifteen times. Every BlockSize calls, the last Size inputs are windowed and
 * zero-padded, then pass through the Hartley transform, PhaseOnlyPentaPower and the back
 * transform. The first Size5 results are then Hann-windowed and overlap-added into a circular
 * Size5 buffer, moving BlockSize5 samples each time. Each Process call reads five outputs and
 * stores one input per channel. Clear zeroes the buffers and positions.
 */
using System;

namespace BELVOVEX.Dsp.FFT
{
	/** Overlap sequence, x5, slower
	 *
	 *  Use a larger size for a finer frequency resolution
	 **/	
	public class Overlap5xSlowerSequence {
		/// <summary>
		/// Size is rounded down to a multiple of 15, and each output position ends up summed from
		/// 15 overlapping frames.
		/// </summary>
		const int OverlapDivider = 15;
		
		public readonly int Size,BlockSize,FFTSize;
		readonly int Size5,BlockSize5;
		
		int block_index = 0;
		int pos_write_input = 0;
		/// <summary>
		/// Moves by 5 per call from 0 in a buffer that is a multiple of 5, so the five reads at +0
		/// to +4 stay in bounds.
		/// </summary>
		int pos_read_output = 0;
	
		int NumInOuts;
		
		public double[] InputValues,OutputValues,OutputValues2,OutputValues3,OutputValues4,OutputValues5;

		double[][] in_buffers;
		double[][] out_buffers;
		double[][] plugin_buffers;
		Hartley fht;
		double[] input_window,output_window;
	
		public Overlap5xSlowerSequence(int size,int num_inouts)
		{
			// Example: size 1000 gives BlockSize 66, Size 990, Size5 4950, BlockSize5 330 and
			// FFTSize 8192.
			BlockSize = size / OverlapDivider;
			Size = BlockSize * OverlapDivider;
			Size5 = Size * 5;
			BlockSize5 = BlockSize * 5;
			FFTSize = (int)Math.Pow(2,Math.Ceiling(Math.Log(Size5,2)));
			
			input_window = new double[Size];
			Windows.Hann(input_window,-1,false);
			output_window = new double[Size5];
			Windows.Hann(output_window,-1,false);
			// Unlike the Hann output window, the input window is also passed through Windows.Scale
			// with 1.0.
			Windows.Scale(input_window,1.0);
			
			NumInOuts = num_inouts;
			in_buffers = new double[num_inouts][];
			out_buffers = new double[num_inouts][];
			plugin_buffers = new double[num_inouts][];
			
			InputValues = new double[num_inouts];
			OutputValues = new double[num_inouts];
			OutputValues2 = new double[num_inouts];
			OutputValues3 = new double[num_inouts];
			OutputValues4 = new double[num_inouts];
			OutputValues5 = new double[num_inouts];
			
			for(int c = 0;c < num_inouts;c++)
				in_buffers[c] = new double[Size];
				
			for(int c = 0;c < num_inouts;c++)
				out_buffers[c] = new double[Size5];
				
			for(int c = 0;c < num_inouts;c++)
				plugin_buffers[c] = new double[FFTSize];
				
			fht = new Hartley(FFTSize);
		}

		public void Clear()
		{
			for(int c = 0;c < NumInOuts;c++)
				Array.Clear(in_buffers[c],0,Size);
				
			for(int c = 0;c < NumInOuts;c++)
				Array.Clear(out_buffers[c],0,Size5);
				
			block_index = 0;
			pos_write_input = 0;
			pos_read_output = 0;
		}
		
		public void Process()
		{
			int num_inouts = NumInOuts;
			
			// The first frame runs on call BlockSize+1; until then the outputs are zeros.
			if(block_index >= BlockSize)
			{
				for(int i = 0;i < num_inouts;i++)
				{
					double[] plugin_buffer = plugin_buffers[i];
					double[] in_buffer = in_buffers[i];
					int dst_pos = 0;
					
					// Reads the circular input oldest first, starting at pos_write_input, so
					// window index 0 meets the oldest sample.
					for(int p = pos_write_input;p < Size;p++)
					{
						plugin_buffer[dst_pos] = in_buffer[p] * input_window[dst_pos];
						dst_pos++;
					}
					
					for(int p = 0;p < pos_write_input;p++)
					{
						plugin_buffer[dst_pos] = in_buffer[p] * input_window[dst_pos];
						dst_pos++;
					}
				}
				
				
				// The padding past Size is zeroed again for every frame because the in-place
				// transforms overwrite all FFTSize values.
				for(int i = 0;i < num_inouts;i++)
					Array.Clear(plugin_buffers[i],Size,FFTSize - Size);
					
				
				for(int c = 0;c < num_inouts;c++)
				{
					double[] d = plugin_buffers[c];
					
					fht.Transform(d,true);
					fht.PhaseOnlyPentaPower(d);
					fht.BackTransform(d);
					
					for(int p = 0;p < Size5;p++)
						d[p] *= output_window[p];
				}
				
				// At a frame the read position is a multiple of BlockSize5, one of 15 values. The
				// frame's last BlockSize5 samples replace the span just behind it, which was
				// already read and will be read again only after the rest.
				int block_read_pos = pos_read_output - BlockSize5;
				
				if(block_read_pos < 0)
				{
					int wing = BlockSize5 + block_read_pos;
						
					block_read_pos += Size5;
				
					for(int c = 0;c < num_inouts;c++)
					{
						double[] src = plugin_buffers[c];
						double[] dst = out_buffers[c];   
						int src_pos = Size5-BlockSize5;
						
						for(int p = block_read_pos;p < Size5;p++)
						{
							dst[p] = src[src_pos];
							src_pos++;
						}
							
						for(int p = 0;p < wing;p++)
						{
							dst[p] = src[src_pos];
							src_pos++;
						}
					}
				}
				else 
				{
					for(int c = 0;c < num_inouts;c++)
					{
						double[] src = plugin_buffers[c];
						double[] dst = out_buffers[c];   
						int src_pos = Size5-BlockSize5;
						
						for(int p = block_read_pos;p < block_read_pos+BlockSize5;p++)
						{
							dst[p] = src[src_pos];
							src_pos++;
						}
						
					}
				}
				//Add ------------
				for(int i = 0;i < num_inouts;i++)
				{
					double[] src = plugin_buffers[i];
					double[] dst = out_buffers[i];
					int src_pos = 0;
					
					// Adds the frame's first 14 hops onto the buffer from the read position and
					// wraps the remainder to the start. Example: position 4620 fills 4620..4949
					// (330 samples), then wing = 4620 - 330 = 4290 more from 0, which makes 4620
					// in all.
					int end_pos = Math.Min(Size5,pos_read_output + (Size5-BlockSize5));
					
					for(int p = pos_read_output;p < end_pos;p++)
					{
					
						dst[p] += src[src_pos];
						src_pos++;
					}
					
					int wing = pos_read_output - BlockSize5;
				
					for(int p = 0;p < wing;p++)
					{
						dst[p] += src[src_pos];
						src_pos++;
					}
				}
				block_index = 0;
			}
			
			for(int c = 0;c < NumInOuts;c++)
			{
				OutputValues[c] = out_buffers[c][pos_read_output];
				OutputValues2[c] = out_buffers[c][pos_read_output+1];
				OutputValues3[c] = out_buffers[c][pos_read_output+2];
				OutputValues4[c] = out_buffers[c][pos_read_output+3];
				OutputValues5[c] = out_buffers[c][pos_read_output+4];
			}
		
			pos_read_output = (pos_read_output+5)%Size5;
			
			// The input is written after any frame is built, so the current sample joins the next
			// frame.
			for(int c = 0;c < NumInOuts;c++)
				in_buffers[c][pos_write_input] = InputValues[c];
				
			pos_write_input = (pos_write_input+1)%Size;
			block_index++;
		}
	}
}
