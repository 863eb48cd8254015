/*
 * Turns each input sample into five output samples per channel: every Process call takes one value
 * per channel from InputValues and hands out five consecutive values per channel in OutputValues
 * through OutputValues5. Every BlockSize calls, the Size most recent inputs are Hann-windowed into
 * a zero-padded frame, run through the Hartley transform, PhaseOnlyPentaPower and the back
 * transform, and the first Size5 results are windowed and overlap-added into a circular output
 * buffer of Size5 samples at a hop of BlockSize5. Callers set InputValues, call Process, then read
 * the five output arrays; Clear zeroes the buffers and positions.
 */
using System;

namespace BELVOVEX.Dsp.FFT
{
	/** Overlap sequence, 5x ambience, slower
	 *
	 * Use a larger size for a finer frequency resolution
	 **/	
	public class Overlap5xAmbientSlowerSequence {
		/// <summary>
		/// Size is rounded down to a multiple of this; with 2 the output frames overlap by half, so
		/// Size5 is exactly twice BlockSize5.
		/// </summary>
		const int OverlapDivider = 2;

		public readonly int Size, BlockSize, FFTSize;
		readonly int Size5, BlockSize5;
		
		/// <summary>
		/// block_index counts calls since the last frame; pos_write_input is the oldest input slot,
		/// the next one to be overwritten.
		/// </summary>
		int block_index = 0;
		int pos_write_input = 0;
		/// <summary>
		/// Moves by 5 per call; it starts at 0 and Size5 is a multiple of 5, so it stays a multiple
		/// of 5.
		/// </summary>
		int pos_read_output = 0;
	
		int NumInOuts;
	 
		public double[] InputValues,OutputValues,OutputValues2,OutputValues3,OutputValues4,OutputValues5;
		
		double[][] in_buffers;
		double[][] out_buffers;
		double[][] plugin_buffers;
		Hartley fht;
		double[] input_window;
		double[] output_window;
		
		double[] random_complex_values;
		int random_count2x;
		int random_index;
	
		public Overlap5xAmbientSlowerSequence(int size,int num_inouts)
		{
			// Example: size 1001 gives BlockSize 500, Size 1000, Size5 5000, BlockSize5 2500 and
			// FFTSize 8192, the smallest power of two that holds Size5.
			BlockSize = size / OverlapDivider;
			Size = BlockSize * OverlapDivider;
			Size5 = Size * 5;
			BlockSize5 = BlockSize * 5;
			FFTSize = (int)Math.Pow(2,Math.Ceiling(Math.Log(Size5,2)));
			
			input_window = new double[Size];
			Windows.Hann(input_window,-1,false);
			output_window = new double[Size5];
			Windows.Hann(output_window,-1,false);
			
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
			
			// block_index starts at 0, so the first frame runs on call BlockSize+1 and the first
			// BlockSize calls emit only the zeros the output buffer was created with.
			if(block_index >= BlockSize)
			{
				for(int i = 0;i < num_inouts;i++)
				{
					double[] plugin_buffer = plugin_buffers[i];
					double[] in_buffer = in_buffers[i];
					int dst_pos = 0;
					
					// Unrolls the circular input oldest first, from pos_write_input to the end and
					// then from 0, so the window meets the samples in time order.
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
				
				
				// The previous in-place transforms wrote over the whole array, so the padding past
				// Size is zeroed again before each frame.
				for(int i = 0;i < num_inouts;i++)
					Array.Clear(plugin_buffers[i],Size,FFTSize - Size);
					
				
				for(int c = 0;c < num_inouts;c++)
				{
					double[] d = plugin_buffers[c];
					
					fht.Transform(d,true);
					fht.PhaseOnlyPentaPower(d);
					fht.BackTransform(d);
					
					// Only the first Size5 values of the back transform are kept; the rest of the
					// FFTSize array is ignored.
					for(int p = 0;p < Size5;p++)
						d[p] *= output_window[p];
				}
				
				// The frame moves the read position by BlockSize5 in a buffer of twice that, so
				// here pos_read_output is 0 or BlockSize5. The frame's last BlockSize5 samples
				// overwrite the span just behind the read position, which has already been read
				// out. For example, position 0 gives -2500, wing 0, and the tail goes to
				// 2500..4999.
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
					
					// The frame's first Size5-BlockSize5 samples are summed onto the previous
					// frame's tail from the read position on. end_pos stops at the buffer end and
					// wing counts what wraps past it: position 2500 sums into 2500..4999 with wing
					// 0.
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
				// The +4 read stays in bounds because pos_read_output is a multiple of 5.
				OutputValues[c] = out_buffers[c][pos_read_output];
				OutputValues2[c] = out_buffers[c][pos_read_output+1];
				OutputValues3[c] = out_buffers[c][pos_read_output+2];
				OutputValues4[c] = out_buffers[c][pos_read_output+3];
				OutputValues5[c] = out_buffers[c][pos_read_output+4];
			}
		
			pos_read_output = (pos_read_output+5)%Size5;
			
			// The input is stored after any frame is taken, so the frame covers the Size inputs
			// before this call.
			for(int c = 0;c < NumInOuts;c++)
				in_buffers[c][pos_write_input] = InputValues[c];
				
			pos_write_input = (pos_write_input+1)%Size;
			block_index++;
		}
	}
}
