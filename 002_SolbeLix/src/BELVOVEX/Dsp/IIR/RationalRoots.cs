/*
 * Pairs the zero and pole sets of one transfer function, as Butterworth.LowPass returns.
 */
using System.Numerics;

namespace BELVOVEX.Dsp.IIR
{
	public class RationalRoots
	{
		public Roots Zeros;
		public Roots Poles;
		public RationalRoots(Roots zeros, Roots poles)
		{
			Zeros = zeros;
			Poles = poles;
		}
		
	}
}
