/*
 * Fixed-point complex value whose two 64-bit integer parts are scaled by 2^32, so sums and
 * differences of many values are exact and carry no float rounding.
 */
using System;
using System.Numerics;

namespace BELVOVEX.Dsp.Modules
{           
    [Serializable]
    public struct LongComplex
    {        
        public long Re;

        public long Im;
        
        public LongComplex(long re = 0, long im = 0)
        {
            Re = re; Im = im;
        }

        public LongComplex(Complex a)
        {
            // Multiplies by 2^32 and truncates toward zero, so 0.5 becomes 2147483648; parts must
            // stay below 2^31 in magnitude to fit a long.
            Re = (long)((1.0 + UInt32.MaxValue) * a.Real);
            Im = (long)((1.0 + UInt32.MaxValue) * a.Imaginary);          
        }           

        public override string ToString()
        {
            return Re.ToString() + "," + Im.ToString();
        }    
 
        /// <summary>
        /// An int becomes the raw real part without the 2^32 scale, so 0 gives the zero value and 1
        /// is only 2^−32 once scaled back.
        /// </summary>
        public static implicit operator LongComplex(int a)
        {
            return new LongComplex(a);
        }

        public static LongComplex operator +(LongComplex a, LongComplex b)
        {
            return new LongComplex(a.Re + b.Re, a.Im + b.Im);
        }

        public static LongComplex operator -(LongComplex a, LongComplex b)
        {
            return new LongComplex(a.Re - b.Re, a.Im - b.Im);
        }
    }
}
