/*
 * Generates a pseudo-random bit sequence, one bit per Process call, from a 1024-entry circular
 * bool history. Init, called by the constructor, clears the history, sets a single true at index 0
 * and sets the write position to 0; Reset clears and reseeds the history the same way. Each step
 * moves the position back one, XORs true with the four bits at the tap offsets for the current
 * Bits, stores the result at the new position and writes it to the output as scaled by Scaling.
 * The history is not serialized, so Init must run before Process.
 */
namespace BELVOVEX.Dsp.Modules
{
    using BELVOVEX.Dsp.Modules.Core;
    using System;


    /// <summary>
    /// Linear Feedback Shift Register
    /// </summary>
    [Serializable]
    public class LFSR2 : Module
    {
        /// <summary>
        /// Row Bits holds four distances added to the write position, each naming how many steps
        /// back a tapped bit was written. Only rows 5 through 64 are reachable, because Bits is
        /// clamped.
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
	        {  2,   3,   5,   6   },
	        {  1,   3,   5,   7   },
	        {  3,   5,   7,   8   },
	        {  2,   5,   7,   9   },
	        {  3,   7,   9,   10   },
	        {  3,   6,   9,   11   },
	        {  1,   5,   8,   12   },
	        {  3,   7,   9,   13   },
	        {  5,   7,   12,   14   },
	        {  3,   7,   12,   15   },
	        {  3,   7,   10,   16   },
	        {  5,   9,   13,   17   },
	        {  5,   9,   15,   18   },
	        {  4,   9,   13,   19   },
	        {  7,   11,   15,   20   },
	        {  5,   11,   17,   21   },
	        {  5,   12,   16,   22   },
	        {  5,   11,   17,   23   },
	        {  7,   10,   18,   24   },
	        {  7,   13,   19,   25   },
	        {  6,   13,   17,   26   },
	        {  7,   13,   20,   27   },
	        {  7,   13,   21,   28   },
	        {  9,   16,   23,   29   },
	        {  10,   17,   22,   30   },
	        {  7,   15,   23,   31   },
	        {  7,   17,   25,   32   },
	        {  8,   17,   25,   33   },
	        {  3,   4,   8,   34   },
	        {  1,   7,   8,   35   },
	        {  1,   7,   8,   36   },
	        {  4,   5,   6,   37   },
	        {  1,   5,   6,   38   },
	        {  1,   4,   7,   39   },
	        {  3,   4,   5,   40   },
	        {  1,   2,   3,   41   },
	        {  3,   6,   7,   42   },
	        {  4,   5,   6,   43   },
	        {  3,   5,   6,   44   },
	        {  1,   3,   4,   45   },
	        {  6,   7,   8,   46   },
	        {  1,   4,   5,   47   },
	        {  6,   8,   9,   48   },
	        {  4,   5,   6,   49   },
	        {  2,   3,   4,   50   },
	        {  3,   5,   6,   51   },
	        {  1,   3,   6,   52   },
	        {  4,   5,   6,   53   },
	        {  3,   6,   8,   54   },
	        {  1,   2,   6,   55   },
	        {  2,   4,   7,   56   },
	        {  2,   3,   5,   57   },
	        {  1,   5,   6,   58   },
	        {  2,   6,   7,   59   },
	        {  2,   4,   5,   60   },
	        {  1,   2,   5,   61   },
	        {  3,   5,   6,   62   },
	        {  1,   4,   5,   63   },
	        {  19,  33,  50,   64   }
        };

	
        /// <summary>
        /// Selects the output levels: _01 maps a bit to 0 or 1, and _11 maps it to +1 or −1.
        /// </summary>
        private ScaleEnum scaling = ScaleEnum._11;
        private int bits = 10;


        /// <summary>
        /// The newest bit sits at pos, and data[pos + k] is the bit written k steps earlier,
        /// because pos decreases each step.
        /// </summary>
        [NonSerialized]
        private bool[] data;
        [NonSerialized]
        private int pos;


        public LFSR2()
            :
            base(0, 1)
        {
            Init();
        }


        #region Parameters
        public ScaleEnum Scaling
        {
            get
            {
                return this.scaling;
            }
            set
            {
                this.scaling = value;
            }
        }


        public int Bits
        {
            get
            {
                return this.bits;
            }
            set
            {
                // Clamping keeps tapsdata4[bits, …] in bounds; e.g. 70 becomes 64.
                this.bits = Math.Max(5, Math.Min(64, value));
            }
        }

        public string Length
        {
            get
            {
                // Gives 2^Bits − 1 as text, e.g. "1023" for the default 10 bits.
                return ((Math.Pow(2, bits)-1)).ToString("");
            }
        }
        #endregion


        #region Core methods

        public override void Init()
        {
            this.data = new bool[1024];
            // Forces an out-of-range Bits to 64 before the first tap lookup.
            if (this.bits < 5 || this.bits > 64)
            {
                this.bits = 64;
            }
            Array.Clear(this.data, 0, this.data.Length);
            this.data[0] = true;
            this.pos = 0;
        }


        public override void Reset()
        {
            Array.Clear(this.data, 0, this.data.Length);
            this.data[0] = true;
            base.Reset();
        }


        public override void Process()
        {
            int s = this.data.Length;
            // pos may be −1 while the taps are computed, but the smallest offset in rows 5..64 is
            // 1, so each index is at least 0. Offsets are at most 64, so the single subtraction of
            // s that follows is enough to wrap.
            this.pos--;
            int t1 = tapsdata4[this.bits, 0] + this.pos;
            int t2 = tapsdata4[this.bits, 1] + this.pos;
            int t3 = tapsdata4[this.bits, 2] + this.pos;
            int t4 = tapsdata4[this.bits, 3] + this.pos;
            if (this.pos < 0) this.pos += s;
            if (t1 >= s) t1 -= s;
            if (t2 >= s) t2 -= s;
            if (t3 >= s) t3 -= s;
            if (t4 >= s) t4 -= s;
            // Starting from true makes the result the complement of the XOR of the taps. Example
            // with the default 10 bits (taps 3,7,9,10) from the seeded state: pos becomes 1023 and
            // indices 2,6,8,9 are all false, so bit is true, is stored at 1023 and is output as 1
            // under _11.
            bool bit = true;
            bit ^= data[t1];
            bit ^= data[t2];
            bit ^= data[t3];
            bit ^= data[t4];
            this.data[this.pos] = bit;
            switch (this.scaling)
            {
                case ScaleEnum._01:
                    Output[0].Value = bit ? 1 : 0;
                    break;
                case ScaleEnum._11:
                    Output[0].Value = bit ? 1 : -1;
                    break;
            }
        }
        #endregion
    }
}
