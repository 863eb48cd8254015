/*
 * Builds a digital Butterworth low-pass as z-plane zeros and poles. Prototype poles are scaled by
 * a prewarped cutoff and mapped by the bilinear transform.
 */
using System;
using System.Collections.Generic;
using System.Numerics;


namespace BELVOVEX.Dsp.IIR
{		
	public static class Butterworth
	{
	
		private static Roots getPoles(int order)
		{
		    Complex[] poles = new Complex[order];
		    for (int k = 0; k < order; k++)
            {
                // For order 2, k = 0 gives 3π/4 and k = 1 gives 5π/4, both on the unit circle in
                // the left half plane.
                double theta = ((order * 0.5 + 0.5 + k) * Math.PI) / order;
                poles[k] = Complex.FromPolarCoordinates(1,theta);
            }
            return new Roots(new List<Complex>(poles));

		}
		
		public static RationalRoots LowPass(int order, double freq, double samplerate)
		{
		    // A cutoff of 0 returns null.
		    if (freq == 0) return null;
		    // Prewarps the cutoff to match the bilinear map in Roots, which uses T = 1.
		    double w0 = 2 * Math.Tan(Math.PI * freq / samplerate);
            
		    Roots poles = Butterworth.getPoles(order);
		    poles.Scale(w0);
		    poles.BilinearTransform();
            
		    Roots zeros = new Roots(poles.Count,-1);

            return new RationalRoots(zeros, poles);

		}
	}
}
