namespace BELVOVEX.Dsp.Modules
{
	using System;

	/// <summary>
	/// Fixed delay line whose length is rounded up to a power of two so positions wrap with a bit
	/// mask.
	/// </summary>
	public class DelayCore
	{
		private double[] buffer = null;
		private int readpos;
		private int writepos;
		private int mask;
		private int length;
		private int dly;

		/// <summary>
		/// Length must be a power of two number
		/// </summary>
		public int Length
		{
			get
			{
				return length;
			}
			set
			{
				Init(value, -1);
			}
		}

		public int Delay
		{
			get
			{
				return dly;
			}
			set
			{
				// Capped at length-1 because the read position may not pass the write position.
				dly = Math.Min(value, length - 1);
				readpos = writepos - dly;
				if (readpos < 0)
					readpos += length;
			}
		}

		public DelayCore(int poweroftwo_length, int initial_delay)
		{
			Init(poweroftwo_length, initial_delay);
		}

		public void Init(int poweroftwo_length, int initial_delay)
		{
			length = Math.Max(1, poweroftwo_length);
			// Rounds up to the next power of two: 1000 becomes 1024 and 1 stays 1.
			double d2 = Math.Pow(2, Math.Ceiling(Math.Log(length, 2)));
			length = (int)d2;
			mask = length - 1;
			if (buffer == null)
				buffer = new double[length];
			if (buffer.Length != length)
				buffer = new double[length];
			writepos = 0;
			// A kept delay is capped as a new one is, for a line that got shorter.
			if (initial_delay >= 0)
				dly = initial_delay;
			dly = Math.Min(dly, length - 1);
			readpos = writepos - dly;
			if (readpos < 0)
				readpos += length;
		}

		public void Reset()
		{
			Array.Clear(buffer, 0, length);
			// Both positions restart with the delay between them.
			Init(length, -1);
		}

		public double Process(double value)
		{
			// The value is written before the read, so a delay of 0 returns the input at once.
			buffer[writepos] = value;
			writepos = (writepos + 1) & mask;

			value = buffer[readpos];
			readpos = (readpos + 1) & mask;

			return value;
		}
	}
}
