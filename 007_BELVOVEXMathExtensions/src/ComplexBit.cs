/*
 * Stores a complex number whose parts are meant to be -1, 0 or 1, so 1, i, -1 and -i serve as four
 * quarter-turn phases. The phase constructor and Phase convert between an index from 0 to 3 and
 * these values. Addition and subtraction wrap each part back into range. Multiplication and
 * division use complex formulas that keep unit phases among the four units.
 */
using System;
using System.Runtime.InteropServices;

namespace BELVOVEX.MathExtensions
{
    /// <summary>
    /// Sequential layout with Pack=1 puts Re and then Im in two adjacent bytes with no padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct ComplexBit
    {
        public sbyte Re;
        public sbyte Im;

        public ComplexBit(sbyte re, sbyte im)
        {
            Re = re;
            Im = im;
        }

        /// <summary>
        /// Maps a phase index to a quarter turn, for example 2 gives (-1, 0). Any index outside 0
        /// to 3 gives Zero.
        /// </summary>
        public ComplexBit(sbyte phase)
        {
            switch (phase)
            {
                case 0: Re = 1; Im = 0; break;
                case 1: Re = 0; Im = 1; break;
                case 2: Re = -1; Im = 0; break;
                case 3: Re = 0; Im = -1; break;
                default: Re = 0; Im = 0; break;
            }
        }

        /// <summary>
        /// A sum outside -1..1 wraps to the other end: 1 + 1 = 2 becomes -1, and -1 + -1 = -2
        /// becomes 1.
        /// </summary>
        public static ComplexBit operator +(ComplexBit a, ComplexBit b)
        {
            int c = a.Re + b.Re;
            if (c > 1)
                c = -1;
            if (c < -1)
                c = 1;
            int d = a.Im + b.Im;
            if (d > 1)
                d = -1;
            if (d < -1)
                d = 1;
            return new ComplexBit((sbyte)c, (sbyte)d);
        }

        public static ComplexBit operator -(ComplexBit a, ComplexBit b)
        {
            int c = a.Re - b.Re;
            if (c > 1)
                c = -1;
            if (c < -1)
                c = 1;
            int d = a.Im - b.Im;
            if (d > 1)
                d = -1;
            if (d < -1)
                d = 1;
            return new ComplexBit((sbyte)c, (sbyte)d);
        }

        public static ComplexBit operator *(ComplexBit a, ComplexBit b)
        {
            return new ComplexBit((sbyte)(a.Re * b.Re - a.Im * b.Im), (sbyte)(a.Re * b.Im + a.Im * b.Re));
        }

        /// <summary>
        /// Multiplies a by the conjugate of b without dividing by b's magnitude, so for a unit b
        /// this equals a / b. For example, i / i gives Re 0*0+1*1 = 1 and Im 1*0-0*1 = 0.
        /// </summary>
        public static ComplexBit operator /(ComplexBit a, ComplexBit b)
        {
            return new ComplexBit((sbyte)(a.Re * b.Re + a.Im * b.Im), (sbyte)(a.Im * b.Re - a.Re * b.Im));
        }

        public sbyte Abs()
        {
            return (sbyte)(Re + Im);
        }

        public sbyte Phase()
        {
            if (Re == 1 && Im == 0)
                return 0;
            if (Re == 0 && Im == 1)
                return 1;
            if (Re == -1 && Im == 0)
                return 2;
            if (Re == 0 && Im == -1)
                return 3;
            throw new Exception("Indeterminate");
        }

        public static ComplexBit Zero
        {
            get { return new ComplexBit(0, 0); }
        }

        public static ComplexBit One
        {
            get { return new ComplexBit(1, 0); }
        }

        public static ComplexBit ImaginaryOne
        {
            get { return new ComplexBit(0, 1); }
        }
    }
}
