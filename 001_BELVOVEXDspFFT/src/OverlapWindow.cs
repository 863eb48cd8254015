/*
 * Builds overlap-add window shapes from clip functions. Each ClipShape maps x to a smooth curve
 * that is clamped to -1 and 1 outside that range. OverlapWindow takes the difference of two
 * shifted, scaled copies of such a curve, which gives a window over x from -1 to 1 for a given
 * overlap ratio. It is evaluated by x, by sample index, or written into an array with Fill.
 */
using System;

namespace BELVOVEX.Dsp.FFT
{
	class ClipShape_2_40db : IClipFunction
	{
		public double this[double x]
		{
			get
			{
				// Clamps outside -1..1, which gives the flat shoulders of the window.
				if(x <= -1.0) return -1.0;
				if(x >= 1.0) return 1.0;
				
				double a = Math.Sin(x*Math.PI*0.5);
				double b = Math.Cos(x*Math.PI*0.5);
				
				// At x = ±1 the cosine is 0 and the result is x itself, so the curve meets the
				// clamp.
				return x + 2.0 * a * b * (625 - 69.11503837897544 * (5 + a * a)) / 1963.4954084936207;
			}
		}
	}
	
	class ClipShape_3_60db : IClipFunction
	{
		public double this[double x]
		{
			get
			{
				if(x <= -1.0) return -1.0;
				if(x >= 1.0) return 1.0;
				
				double a = Math.Sin(x*Math.PI*0.5);
				double b = Math.Cos(x*Math.PI*0.5);
				
				return x + (a*b) * (400000 + 292.16811678385073 * (-200 + 3.0 * a * a)) / 628318.5307179586;
			}
		}
	}

	class ClipShape_4_90db : IClipFunction
	{
		public double this[double x]
		{
			get
			{
				if(x <= -1.0) return -1.0;
				if(x >= 1.0) return 1.0;
				
				x = Math.Sin(x*Math.PI*0.5);
				double a = x * x;
				// At x = 1 the sine is 1 and the coefficients add up to 1.0, so this shape also
				// meets the clamp without a step.
				return x * (1.5769628099173554 + a * (-0.6869834710743802 + 0.11002066115702479 * a));
			}
		}
	}
	
	class ClipShape_6_130db : IClipFunction
	{
		public double this[double x]
		{
			get
			{
				if(x <= -1.0) return -1.0;
				if(x >= 1.0) return 1.0;
				
				double a1 = Math.Sin(x*Math.PI*0.5);
				double a2 = Math.Cos(x*Math.PI*0.5);
				double a3 = a1 * a1;
				return x + a2*a1 * (1.431363499208679 + a3 * 
				(-1.2367150721038076 + a3*
				(0.512503345262710 + (-0.0694232 - 0.0011088 * a3) * a3)));
			}
		}
	}
	
	class ClipShape_8_160db : IClipFunction
	{
		public double this[double x]
		{
			get
			{
				if(x <= -1.0) return -1.0;
				if(x >= 1.0) return 1.0;
				
				double a1 = Math.Sin(x*Math.PI*0.5);
				double a2 = Math.Cos(x*Math.PI*0.5);
				double a3 = a1 * a1;
				return x + a2*a1 * (1.974279620110209530 + a3 * 
				(-3.17331257405617830 + a3*
				(3.1739727257106390 + a3*
				(-1.82268193864486780 + a3 *
				(0.5540339392477791 + (-0.070896 + 0.001224 * a3) * a3)))));
			}
		}
	}
	
	class OverlapWindow
	{
		double overlap_level;
		double size;
		IClipFunction shape;
		
		public OverlapWindow(IClipFunction shape,double overlap_level)
		{
			this.shape = shape;
			this.overlap_level = overlap_level;
			this.size = 1.0;
		}

		public OverlapWindow(IClipFunction shape,int size,int step)
		{
			this.shape = shape;
			this.size = size;
			// The overlap ratio is size over step; for example, 1000 and 250 give 4.
			this.overlap_level = (double)size / (double)step;
		}

		public double this[double x]
		{
			get
			{
				double ol = overlap_level;
				// Example with ol 4: x = -1 gives shape[-1] and shape[-5/3], both -1, so the
				// result is 0; x = 0 gives half the difference between shape[1/3] and shape[-1/3].
				return 0.5 * shape[(ol*x+1.0)/(ol-1.0)] - 0.5 * shape[(ol*x-1.0)/(ol-1.0)];
			}
		}
		
		public double this[int index]
		{
			get
			{
				// Maps index 0..size onto x from -1 to 1, so index size/2 is the centre.
				return this[2.0*index/size-1.0];
			}
		}
		
		public static void Fill(double[] data,int size,int step,IClipFunction shape,bool multiply = false)
		{
			OverlapWindow ow = new OverlapWindow(shape,size,step);
			
			for(int c = 0;c < size;c++)
			{
				// Covers indexes 0 to size-1, so x reaches -1 but not 1.
				double value = ow[2.0*c/size-1.0];
				
				if(multiply)
					data[c] *= value;
				else
					data[c] = value;
			}
		}
	}

}
