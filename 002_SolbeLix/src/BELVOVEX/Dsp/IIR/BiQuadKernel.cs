/*
 * Computes the coefficients of one second-order IIR section from a filter type, sample rate,
 * frequency, Q and gain. It then divides them by a0 so that a processor can leave a0 out.
 * BiQuadProcessor reads b0, b1, b2, a1 and a2 straight from these public fields on every sample. A
 * Custom kernel keeps whatever values the caller stored there.
 */
using System;

namespace BELVOVEX.Dsp.IIR
{	
	[Serializable]
	public class BiQuadKernel
	{   
		#region Fields
		/// <summary>
		/// b0 to b2 weight the current and two previous inputs, and a1 and a2 weight the two
		/// previous outputs. After Calculate has normalised, a0 still holds its raw value, for
		/// example about 1.7071.
		/// </summary>
		public double a0;
		public double a1;
		public double a2;		
		public double b0;
		public double b1;
		public double b2;
		#endregion		
		
		#region Constructors
		/// <summary>
		/// Leaves all six coefficients at zero, so a processor built on this kernel outputs 0 until
		/// Calculate runs or the fields are set by hand.
		/// </summary>
		public BiQuadKernel()
		{
			a0 = 0;
			a1 = 0;
			a2 = 0;
			b0 = 0;
			b1 = 0;
			b2 = 0;
		}
		
		public BiQuadKernel(FilterType filter, double samplerate, double freq, double Q = 0.7071067811865475, double gain = 0 )
		{
			Calculate(filter, samplerate, freq, Q, gain);
		}
		#endregion
		
		#region Methods
		/// <summary>
		/// Q defaults to 1/√2. Worked LP case with samplerate 48000 and freq 12000: omega = π/2, cs
		/// = 0, sn = 1 and alpha ≈ 0.7071. The raw values are b = 0.5, 1, 0.5 with a0 ≈ 1.7071, a1
		/// = 0 and a2 ≈ 0.2929. After normalising, b ≈ 0.2929, 0.5858, 0.2929 and a2 ≈ 0.1716, so
		/// the DC gain, sum of b over (1 + a1 + a2), is exactly 1.
		/// </summary>
		public void Calculate(FilterType filter, double samplerate, double freq, double Q = 0.7071067811865475, double gain = 0 )
		{
			// Returns before any field is written, so hand-set Custom values survive.
			if ( filter == FilterType.Custom ) return;
			
			// omega is the frequency in radians per sample; freq equal to half of samplerate gives
			// π.
			double omega = 2 * Math.PI * freq / samplerate;
			double cs = Math.Cos( omega );
			double sn = Math.Sin( omega );
			double alpha = sn / ( 2 * Q );
			double A;
			double beta;
			
			switch (filter)
			{
				case FilterType.LP:
					b0 = ( 1 - cs ) / 2;
					b1 = 1 - cs;
					b2 = ( 1 - cs ) / 2;
					a0 = 1 + alpha;
					a1 = -2 * cs;
					a2 = 1 - alpha;
					break;
				case FilterType.HP:
					b0 = ( 1 + cs ) / 2;
					b1 = -( 1 + cs );
					b2 = ( 1 + cs ) / 2;
					a0 = 1 + alpha;
					a1 = -2 * cs;
					a2 = 1 - alpha;
					break;
				case FilterType.BP:
					b0 = alpha;
					b1 = 0;
					b2 = -alpha;
					a0 = 1 + alpha;
					a1 = -2 * cs;
					a2 = 1 - alpha;
					break;
				case FilterType.Notch:
					b0 = 1;
					b1 = -2 * cs;
					b2 = 1;
					a0 = 1 + alpha;
					a1 = -2 * cs;
					a2 = 1 - alpha;
					break;
				case FilterType.AllPass:
					b0 = 1 - alpha;
					b1 = -2 * cs;
					b2 = 1 + alpha;
					a0 = 1 + alpha;
					a1 = -2 * cs;
					a2 = 1 - alpha;
					break;
				case FilterType.Peak:
					// A is 10^(gain/40), so 0 dB gives A = 1 and the peak filter reduces to unity
					// gain.
					A = Math.Pow(10, gain / 40 );
					b0 = 1 + alpha * A;
					b1 = -2 * cs;
					b2 = 1 - alpha * A;
					a0 = 1 + alpha / A;
					a1 = -2 * cs;
					a2 = 1 - alpha / A;
					break;
				case FilterType.LowShelf:
					// With gain 0, A = 1 and every b coefficient equals its a counterpart, so the
					// shelf passes unity; beta = √A scales alpha in the shelf terms.
					A = Math.Pow(10, gain / 40 );
					beta = Math.Sqrt( A );
					b0 = A * ( (A+1) - (A-1)*cs + 2*beta*alpha );
					b1 = 2*A*( (A-1) - (A+1)*cs );
					b2 = A*( (A+1) - (A-1)*cs - 2*beta*alpha );
					a0 = (A+1) + (A-1)*cs + 2*beta*alpha;
					a1 = -2*( (A-1) + (A+1)*cs);
					a2 = (A+1) + (A-1)*cs - 2*beta*alpha;
					break;
				case FilterType.HighShelf:
					A = Math.Pow(10, gain / 40 );
					beta = Math.Sqrt( A );
					b0 = A*( (A+1) + (A-1)*cs + 2*beta*alpha );
					b1 = -2*A*( (A-1) + (A+1)*cs );
					b2 = A*( (A+1) + (A-1)*cs - 2*beta*alpha );
					a0 =(A+1) - (A-1)*cs + 2*beta*alpha;
					a1 =2*( (A-1) - (A+1)*cs );
					a2 =(A+1) - (A-1)*cs - 2*beta*alpha;
					break;
			}

			// Dividing by a0 lets the processor use the difference equation with an implied
			// leading 1.
			if ( a0 != 0 )
			{
				a1 /= a0;
				a2 /= a0;
				b0 /= a0;
				b1 /= a0;
				b2 /= a0;
			}
			else
			{
			    // A zero a0 cannot be divided out, so every coefficient is zeroed and a processor
			    // on this kernel outputs 0.
			    a0 = 0;
			    a1 = 0;
			    a2 = 0;
			    b0 = 0;
			    b1 = 0;
			    b2 = 0; 
			}
		}
		#endregion
	}
}
