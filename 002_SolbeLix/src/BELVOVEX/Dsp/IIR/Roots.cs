/*
 * Holds complex roots and transforms them in place. Scale multiplies each root by a factor, and
 * BilinearTransform maps each s-plane root to the z-plane. Expand multiplies the first-order
 * factors {1, -r} together through multiply to give a Coefficients polynomial.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace BELVOVEX.Dsp.IIR
{
	public class Roots
	{
		public List<Complex> data;		
		
		public int Count 
		{ 
			get 
			{
				return data.Count;
			}	
		}
		
		/// <summary>
		/// Keeps the caller's list rather than a copy.
		/// </summary>
		public Roots(List<Complex> data)
		{
			this.data = data;
		}
		
		public Roots() 
		{
			data = new List<Complex>(16);
		}
		
		public Roots(int n, Complex value)
		{
			data = new List<Complex>(n);
            for (int i = 0; i < n; i++)
            {
                data.Add(value);
            }
		}
		
		public void Scale(double w)
		{
		    for (int i = 0; i < data.Count; i++)
            {
                data[i] *= w;
            }
		}
		
		public void BilinearTransform()
		{
		    for (int i = 0; i < data.Count; i++)
            {
                Complex sp = data[i];
                // Applies z = (2 + s)/(2 - s), the bilinear map with T = 1. s = 0 goes to z = 1,
                // and a root with negative real part lands inside the unit circle.
                data[i] = ( new Complex(2.0, 0.0) + sp)
                    / ( new Complex(2.0, 0.0) - sp);
            }
		}
		
		public Coefficients Expand()
		{
			Coefficients result = null;
			
			int order = Count;
            // With no roots the result is the constant polynomial 1.
            if ( order == 0)
            {
                result = new Coefficients(1, 1);
            }
			else
            {
                Coefficients product = new Coefficients(new List<Complex>() { 1, -data[0] });

                for (int j = 1; j < order; j++)
                {
                    Coefficients factor = new Coefficients(new List<Complex>() { 1, -data[j] });
                    product = multiply(product, factor);
                }

                result = product;
            }
            return result;			
		}
		
		/// <summary>
		/// Convolves two coefficient lists into one of length n1 + n2 + 1. For {1, -p} and {1, -q}:
		/// n = 0 gives c[2] = pq, n = 1 gives c[1] = -(p + q), and n = 2 gives c[0] = 1.
		/// </summary>
		public static Coefficients multiply(
            Coefficients a1,
            Coefficients a2)
        {

            int n1 = a1.Count - 1;
            int n2 = a2.Count - 1;
            int n3 = (n1 + n2); 
            
            Complex[] c = new Complex[n3 + 1];

            for (int n = 0; n <= n3; n++)
            {
                Complex x = 0;
                // The k range keeps both the a1 index and the a2 index inside their lists.
                for (int k = Math.Max(0, n - n2),
                    kend = Math.Min(n1, n); k <= kend; k++)
                {
                    x += a1.data[n1 - k] * a2.data[n2 - n + k];
                }
                c[n3 - n] = x;
            }
            return new Coefficients(new List<Complex>(c));
        }
		
		
	}
}
