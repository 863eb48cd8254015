/*
 * Ring of doubles where Write and Read advance separate positions that wrap at maxDelay + 1. Init
 * places the read position dly slots behind the write position, so each Read returns the value
 * written dly writes earlier.
 */
namespace BELVOVEX.Dsp.Modules
{
	using System;

	public class CircularBuffer
	{
		private double[] buffer = null;
		private Int32 maxDelay = 4800 * 10;
		private int length;
		private int readpos;
		private int writepos;
		private int dly;

		public Int32 MaxDelaySamples
		{
			get
			{
				return maxDelay;
			}
			set
			{
				Init(value, -1);
			}
		}

		public CircularBuffer(Int32 max_delay, Int32 initial_delay)
		{
			Init(max_delay, initial_delay);
		}

		public void Init(Int32 max_delay, Int32 initial_delay)
		{
			maxDelay = Math.Max(1, max_delay);
			// One extra slot lets a delay of maxDelay fit: for maxDelay 4, length is 5, and a
			// delay of 4 puts readpos at -4 + 5 = 1.
			length = maxDelay + 1;
			if (buffer == null)
				buffer = new double[length];
			if (buffer.Length != length)
				buffer = new double[length];
			writepos = 0;
			if (initial_delay >= 0)
				dly = initial_delay;
			// A delay longer than the buffer is cut to maxDelay.
			dly = Math.Min(dly, maxDelay);
			readpos = writepos - dly;
			if (readpos < 0)
				readpos += length;
		}

		public void Reset()
		{
			Array.Clear(buffer, 0, length);
			// Read and write restart with dly between them.
			Init(maxDelay, -1);
		}

		/// <summary>
		/// dly follows writes minus reads, so MaxDelaySamples and Reset keep the current gap when
		/// they call Init with -1.
		/// </summary>
		public bool Write(double value)
		{
			buffer[writepos++] = value;
			if (writepos == length)
				writepos = 0;
			++dly;
			return true;
		}

		public double Read()
		{
			double v = buffer[readpos++];
			if (readpos == length)
				readpos = 0;
			--dly;
			return v;
		}
	}
}
