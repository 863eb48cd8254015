/*
 * Generates a complex-valued feedback shift register sequence, one sample per Process call, kept
 * in a circular buffer of 2048 complex values. Init, called by the constructor, fills the buffer
 * with i except for a single 1 at index 0, and sets the write position to 0; Reset restores that
 * same state. Each step moves the position back one, multiplies i by the four values at the tap
 * offsets for the current Bits, and stores the product at the new position. It also writes the
 * product to Output[0] as real and imaginary parts and its imaginary part to Output[1]. The buffer
 * and position are not serialized, so Init must run before Process.
 */
namespace BELVOVEX.Dsp.Modules
{
    using BELVOVEX.Dsp.Modules.Core;
    using System;
    using System.Numerics;


    /// <summary>
    /// Complex Linear Feedback Shift Register
    /// </summary>
    [Serializable]
    public class CLFSR : Module
    {
        /// <summary>
        /// Row Bits holds four distances added to the write position, each naming how many steps
        /// back a multiplied value was stored. Bits is clamped to 5..64, so rows 0 to 4 are never
        /// read.
        /// </summary>
        private static int[,] tapsdata4 =
       {
	        /*patterns with  4 taps*/
	        {  0,   0,   0,   0   },
	        {  0,   0,   0,   1   },
	        {  0,   0,   1,   2   },
	        {  0,   0,   2,   3   },
	        {  0,   0,   3,   4   },
	        {  1,   2,   3,   5   },
	        {  1,   3,   4,   6   },
	        {  1,   2,   3,   7   },
	        {  2,   3,   4,   8   },
	        {  1,   3,   4,   9   },
	        {  1,   3,   4,  10   },
	        {  1,   2,   4,  11   },
	        {  3,   5,   6,  12   },
	        {  1,   3,   4,  13   },
	        {  3,   4,   5,  14   },
	        {  1,   2,   4,  15   },
	        {  3,   4,   5,  16   },
	        {  1,   2,   3,  17   },
	        {  1,   2,   5,  18   },
	        {  1,   2,   5,  19   },
	        {  3,   5,   6,  20   },
	        {  1,   2,   5,  21   },
	        {  3,   4,   5,  22   },
	        {  2,   3,   5,  23   },
	        {  1,   3,   4,  24   },
	        {  1,   2,   3,  25   },
	        {  2,   3,   6,  26   },
	        {  1,   2,   5,  27   },
	        {  1,   4,   6,  28   },
	        {  2,   3,   4,  29   },
	        {  1,   4,   6,  30   },
	        {  1,   2,   3,  31   },
	        {  2,   6,   7,  32   },
	        {  3,   5,   6,  33   },
	        {  3,   4,   8,  34   },
	        {  1,   7,   8,  35   },
	        {  1,   7,   8,  36   },
	        {  4,   5,   6,  37   },
	        {  1,   5,   6,  38   },
	        {  1,   4,   7,  39   },
	        {  3,   4,   5,  40   },
	        {  1,   2,   3,  41   },
	        {  3,   6,   7,  42   },
	        {  4,   5,   6,  43   },
	        {  3,   5,   6,  44   },
	        {  1,   3,   4,  45   },
	        {  6,   7,   8,  46   },
	        {  1,   4,   5,  47   },
	        {  6,   8,   9,  48   },
	        {  4,   5,   6,  49   },
	        {  2,   3,   4,  50   },
	        {  3,   5,   6,  51   },
	        {  1,   3,   6,  52   },
	        {  4,   5,   6,  53   },
	        {  3,   6,   8,  54   },
	        {  1,   2,   6,  55   },
	        {  2,   4,   7,  56   },
	        {  2,   3,   5,  57   },
	        {  1,   5,   6,  58   },
	        {  2,   6,   7,  59   },
	        {  2,   4,   5,  60   },
	        {  1,   2,   5,  61   },
	        {  3,   5,   6,  62   },
	        {  1,   4,   5,  63   },
	        {  2,   3,   4,  64   }
        };

	
        private int bits = 5;


        /// <summary>
        /// Since pos decreases each step, data[pos + k] holds the value written k steps earlier.
        /// </summary>
        [NonSerialized]
        private Complex[] data;
        [NonSerialized]
        private int pos;


        public CLFSR()
            :
            base(0, 2)
        {
            this.Init();
        }

        #region Parameters

        public int Bits
        {
            get
            {
                return this.bits;
            }
            set
            {
                // Clamping keeps the row index inside tapsdata4; e.g. 3 becomes 5 and 100 becomes
                // 64.
                this.bits = Math.Max(5, Math.Min(64, value));
            }
        }


        public string Length
        {
            get
            {
                // Gives 2^Bits − 1 as text, e.g. "31" for 5 bits.
                return ((Math.Pow(2, bits) - 1)).ToString("");
            }
        }

	#endregion

        #region Core methods

        public override void Init()
        {
            this.data = new Complex[2048];
            for (int i = 0; i < this.data.Length; i++)
            {
                this.data[i] = Complex.ImaginaryOne;
            }
            // Forces an out-of-range Bits to 64 before any tap lookup.
            if (this.bits < 5 || this.bits > 64)
            {
                this.bits = 64;
            }
            this.data[0] = 1;
            this.pos = 0;
        }


        public override void Reset()
        {
            for (int i = 0; i < this.data.Length; i++)
            {
                this.data[i] = Complex.ImaginaryOne;
            }
            this.data[0] = 1;
            this.pos = 0;
            base.Reset();
        }


        public override void Process()
        {
            int s = this.data.Length;

            // pos may be −1 while the taps are computed. The smallest offset in rows 5..64 is 1,
            // so each tap index is still at least 0.
            this.pos--;
            int t1 = tapsdata4[this.bits, 0] + this.pos;
            int t2 = tapsdata4[this.bits, 1] + this.pos;
            int t3 = tapsdata4[this.bits, 2] + this.pos;
            int t4 = tapsdata4[this.bits, 3] + this.pos;


            // Offsets are at most 64, so a single subtraction of s brings each tap back into the
            // buffer.
            if (this.pos < 0) this.pos += s;
            if (t1 >= s) t1 -= s;
            if (t2 >= s) t2 -= s;
            if (t3 >= s) t3 -= s;
            if (t4 >= s) t4 -= s;


            // Example with Bits 5 (taps 1,2,3,5) from the initial state: pos becomes 2047 and
            // indices 0,1,2,4 hold 1,i,i,i, so bit = i·1·i·i·i = 1.
            Complex bit = Complex.ImaginaryOne;

            bit *= data[t1];
            bit *= data[t2];
            bit *= data[t3];
            bit *= data[t4];


            this.data[this.pos] = bit;


            Output[0].Value = bit.Real;
            Output[0].Imaginary = bit.Imaginary;

            Output[1].Value = bit.Imaginary;
        }

        #endregion
    }
}
