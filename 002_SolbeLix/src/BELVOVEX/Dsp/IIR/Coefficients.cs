/*
 * Holds polynomial coefficients as a list of complex numbers, as Roots.Expand and Roots.multiply
 * produce them.
 */
using System.Collections.Generic;
using System.Numerics;

namespace BELVOVEX.Dsp.IIR
{
	public class Coefficients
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
		/// Keeps the caller's list itself, so later changes to that list show up here.
		/// </summary>
		public Coefficients(List<Complex> data)
		{
			this.data = data;
		}
		
		public Coefficients(int n, Complex value)
		{
			data = new List<Complex>(n);
            for (int i = 0; i < n; i++)
            {
                data.Add(value);
            }
		}
		
		/// <summary>
		/// Starts empty, with room for 16 entries.
		/// </summary>
		public Coefficients() 
		{
			data = new List<Complex>(16);
		}
		
		
				
	}
}
