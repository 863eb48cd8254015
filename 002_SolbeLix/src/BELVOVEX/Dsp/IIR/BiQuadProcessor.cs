using System;

namespace BELVOVEX.Dsp.IIR
{	
	[Serializable]
	public class BiQuadProcessor
	{
		#region Private fields
		/// <summary>
		/// Held by reference, so a later Calculate on the same kernel takes effect at the next
		/// Process call.
		/// </summary>
		private BiQuadKernel Kernel;
		private double xn;
		private double xn1;
		private double xn2;
		private double yn;
		private double yn1;
		private double yn2;
		#endregion
		
		#region Constructors
		public BiQuadProcessor(BiQuadKernel kernel)
		{
			Kernel = kernel;		
		}
		#endregion
		
		#region Methods
		public void Reset()
		{
			yn = 0.0; 
			yn1 = 0.0;
			yn2 = 0.0;
			xn = 0.0;
			xn1 = 0.0;
			xn2 = 0.0;			
		}
		
		public double Process(double x)
        {
            xn2 = xn1;
            xn1 = xn;
            xn = x;
            yn2 = yn1;
            yn1 = yn;
            // a0 is never read; the coefficients must already be divided by it, as Calculate does.
            yn = Kernel.b0 * xn + Kernel.b1 * xn1 + Kernel.b2 * xn2 - Kernel.a1 * yn1 - Kernel.a2 * yn2;
            return yn;
        }
		
		#endregion
	}
}
