/*
 * Generates a pseudo-random sequence from a feedback shift register kept as a ring of 2048
 * ComplexBit cells. Each Process call runs Tick, which moves the write position back one cell,
 * multiplies the cells at several offsets ahead of it, stores the product at that position and
 * returns it. The offsets come from the tapsdata4 row chosen by Bits or, when Manual holds text,
 * from the integers parsed out of it. Init must fill the register before Tick runs, and Reset
 * refills it and rewinds the position.
 */
namespace BELVOVEX.Dsp.Modules
{
    using System;
    using Core;
    using BELVOVEX.MathExtensions;

    [Serializable]
    public class QLFSR : Module
    {
        private int bits = 5;

        public int Bits
        {
            get
            {
                return this.bits;
            }
            set
            {
                // The clamp to 5..64 keeps every row index into tapsdata4 in range.
                this.bits = (int)Math.Max(5, Math.Min(64, value));
            }
        }

        [System.NonSerialized]
        private ComplexBit[] data;

        /// <summary>
        /// Reports 2^bits − 1 as text, for example "31" for 5 bits.
        /// </summary>
        public string Length
        {
            get
            {
                return (Math.Pow(2.0, this.bits) - 1.0).ToString();
            }
        }

        /// <summary>
        /// Tap offsets written as integers separated by commas, semicolons, spaces or tabs; an
        /// empty value selects the built-in table.
        /// </summary>
        public string Manual { get; set; } = "";

        [System.NonSerialized]
        private int pos;
        /// <summary>
        /// Row k holds four offsets used when Bits is k, and the last column of each row equals k.
        /// </summary>
        private static int[,] tapsdata4 = new int[,]
        {
            { 0, 0, 0, 0 },
            { 0, 0, 0, 1 },
            { 0, 0, 1, 2 },
            { 0, 0, 2, 3 },
            { 0, 0, 3, 4 },
            { 1, 2, 3, 5 },
            { 1, 3, 4, 6 },
            { 1, 2, 3, 7 },
            { 2, 3, 4, 8 },
            { 1, 3, 4, 9 },
            { 1, 3, 4, 10 },
            { 1, 2, 4, 11 },
            { 3, 5, 6, 12 },
            { 1, 3, 4, 13 },
            { 3, 4, 5, 14 },
            { 1, 2, 4, 15 },
            { 3, 4, 5, 16 },
            { 1, 2, 3, 17 },
            { 1, 2, 5, 18 },
            { 1, 2, 5, 19 },
            { 3, 5, 6, 20 },
            { 1, 2, 5, 21 },
            { 3, 4, 5, 22 },
            { 2, 3, 5, 23 },
            { 1, 3, 4, 24 },
            { 1, 2, 3, 25 },
            { 2, 3, 6, 26 },
            { 1, 2, 5, 27 },
            { 1, 4, 6, 28 },
            { 2, 3, 4, 29 },
            { 1, 4, 6, 30 },
            { 1, 2, 3, 31 },
            { 2, 6, 7, 32 },
            { 3, 5, 6, 33 },
            { 3, 4, 8, 34 },
            { 1, 7, 8, 35 },
            { 1, 7, 8, 36 },
            { 4, 5, 6, 37 },
            { 1, 5, 6, 38 },
            { 1, 4, 7, 39 },
            { 3, 4, 5, 40 },
            { 1, 2, 3, 41 },
            { 3, 6, 7, 42 },
            { 4, 5, 6, 43 },
            { 3, 5, 6, 44 },
            { 1, 3, 4, 45 },
            { 6, 7, 8, 46 },
            { 1, 4, 5, 47 },
            { 6, 8, 9, 48 },
            { 4, 5, 6, 49 },
            { 2, 3, 4, 50 },
            { 3, 5, 6, 51 },
            { 1, 3, 6, 52 },
            { 4, 5, 6, 53 },
            { 3, 6, 8, 54 },
            { 1, 2, 6, 55 },
            { 2, 4, 7, 56 },
            { 2, 3, 5, 57 },
            { 1, 5, 6, 58 },
            { 2, 6, 7, 59 },
            { 2, 4, 5, 60 },
            { 1, 2, 5, 61 },
            { 3, 5, 6, 62 },
            { 1, 4, 5, 63 },
            { 2, 3, 4, 64 }
        };

        public QLFSR()
            : base(0, 2, null)
        {
            this.Init();
        }

        public override void Init()
        {
            this.data = new ComplexBit[2048];
            for (int i = 0; i < this.data.Length; i++)
            {
                this.data[i] = ComplexBit.ImaginaryOne;
            }
            // Replaces an out-of-range bits with 64 so Tick never indexes tapsdata4 outside its 65
            // rows.
            if ((this.bits < 5) || (this.bits > 64))
            {
                this.bits = 64;
            }
            this.pos = 0;
        }

        public override void Process()
        {
            ComplexBit bit = this.Tick();
            // Output 0 carries both parts of the bit, and output 1 repeats the imaginary part as a
            // plain value.
            this.Output[0].Value = bit.Re;
            this.Output[0].Imaginary = bit.Im;
            this.Output[1].Value = bit.Im;
        }

        public override void Reset()
        {
            for (int i = 0; i < this.data.Length; i++)
            {
                this.data[i] = ComplexBit.ImaginaryOne;
            }
            this.pos = 0;
            base.Reset();
        }

        private ComplexBit Tick()
        {
            int length = this.data.Length;
            // The position moves backwards, so offsets ahead of it read cells written on earlier
            // ticks: with pos 10 and Bits 5, cells 11, 12, 13 and 15 feed the new value.
            this.pos--;
            if (this.pos < 0)
            {
                this.pos += length;
            }
            ComplexBit one = ComplexBit.One;
            if (string.IsNullOrEmpty(this.Manual))
            {
                int tap1 = tapsdata4[this.bits, 0] + this.pos;
                int tap2 = tapsdata4[this.bits, 1] + this.pos;
                int tap3 = tapsdata4[this.bits, 2] + this.pos;
                int tap4 = tapsdata4[this.bits, 3] + this.pos;
                // One subtraction is enough because pos is below 2048 and table offsets are at
                // most 64.
                if (tap1 >= length)
                {
                    tap1 -= length;
                }
                if (tap2 >= length)
                {
                    tap2 -= length;
                }
                if (tap3 >= length)
                {
                    tap3 -= length;
                }
                if (tap4 >= length)
                {
                    tap4 -= length;
                }
                one *= this.data[tap1];
                one *= this.data[tap2];
                one *= this.data[tap3];
                one *= this.data[tap4];
            }
            else
            {
                // If a token fails to parse, parsing stops: offsets read before it are kept and
                // the rest are dropped.
                string[] tokens = this.Manual.Split(",; \t".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                System.Collections.Generic.List<int> list = new System.Collections.Generic.List<int>(8);
                try
                {
                    foreach (string str in tokens)
                    {
                        list.Add(int.Parse(str.Trim()));
                    }
                }
                catch
                {
                }
                foreach (int offset in list)
                {
                    // Offsets of any size or sign are wrapped into the buffer.
                    int index = ((this.pos + offset) % length + length) % length;
                    one *= this.data[index];
                }
            }
            // Storing the product at pos makes it an input to later ticks once the position has
            // moved past it.
            this.data[this.pos] = one;
            return one;
        }
    }
}
