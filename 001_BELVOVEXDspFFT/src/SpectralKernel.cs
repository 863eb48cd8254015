/*
 * Holds an FIR kernel together with its Hartley spectrum. The kernel is zero-padded to a
 * power-of-two Size, at least 64 and at least twice the FIR length. Two constructors copy the taps
 * and transform them. The third adopts a spectrum computed elsewhere as given.
 */
using System;
using System.Collections.Generic;

namespace BELVOVEX.Dsp.FFT
{
	[Serializable]
	public class SpectralKernel {
		public readonly double[] Source;
		public readonly double[] SpectralData;
		public readonly int Size;
		public readonly int FirSize;
		public readonly int BlockSize;

		public enum Format
		{
			HARTLEY,
			FFT,
			RFFT_NYQUIST_LEFT,
			RFFT_NYQUIST_RIGHT,
			UNORDERED_HARTLEY,
			UNORDERED_FFT,
			UNORDERED_RFFT_NYQUIST_LEFT,
			UNORDERED_RFFT_NYQUIST_RIGHT
		};
		public readonly Format KernelFormat;
		
		/// <summary>
		/// Field initialisers run before the constructor bodies, so this is set when Size is
		/// computed.
		/// </summary>
		readonly int min_size = 64;
		
		public SpectralKernel(List<double> fir,Format innerformat = Format.HARTLEY)
		{
			// Only HARTLEY is accepted; every other listed format throws here.
			if(innerformat != Format.HARTLEY)
				throw new Exception("'"+innerformat.ToString()+"' format not supported");
				
			KernelFormat = innerformat;
			FirSize = fir.Count;
			// Example: 100 taps give max(64, 200) = 200, rounded up to Size 256 and BlockSize 156,
			// while 20 taps give Size 64 and BlockSize 44.
			Size = (int)Math.Pow(2,Math.Ceiling(Math.Log(Math.Max(min_size,2*FirSize),2)));
			// Since Size is at least 2*FirSize, BlockSize is never smaller than FirSize for the
			// copying constructors.
			BlockSize = Size - FirSize;
			
			Source = new double[fir.Count];
			SpectralData = new double[Size];
			
			for(int c = 0;c < FirSize;c++)
			{
				Source[c] = fir[c];
				// Both arrays are new, and SpectralData is zero beyond FirSize, so the transform
				// sees the zero-padded FIR.
				SpectralData[c] =  fir[c];
			}
			
			Hartley ht = new Hartley(Size);
			ht.Transform(SpectralData,true);
		}
		
		public SpectralKernel(double[] fir,Format innerformat = Format.HARTLEY)
		{
			if(innerformat != Format.HARTLEY)
				throw new Exception("'"+innerformat.ToString()+"' format not supported");
				
			KernelFormat = innerformat;
			FirSize = fir.Length;
			Size = (int)Math.Pow(2,Math.Ceiling(Math.Log(Math.Max(min_size,2*FirSize),2)));
			BlockSize = Size - FirSize;
			
			Source = new double[FirSize];
			SpectralData = new double[Size];
			
			Array.Copy(fir,0,Source,0,FirSize);
			Array.Copy(fir,0,SpectralData,0,FirSize);
			
			Hartley ht = new Hartley(Size);
			ht.Transform(SpectralData,true);
		}		

		public SpectralKernel(ref double[] kernel,int fir_size,Format innerformat = Format.HARTLEY)
		{
			if(innerformat != Format.HARTLEY)
				throw new Exception("'"+innerformat.ToString()+"' format not supported");
				
			KernelFormat = innerformat;
			// Stores the caller's array itself, not a copy, and never assigns Source, which stays
			// null. BlockSize is taken as Size minus fir_size without checking it.
			SpectralData = kernel;
			Size = kernel.Length;
			
			FirSize = fir_size;
			BlockSize = Size - fir_size;
		}
	}

}
