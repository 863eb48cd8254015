using System;
using System.Threading;

namespace Rnd
{
    /// <summary>
    /// The xoroshiro128+ generator: two 64-bit state words, never both zero.
    /// </summary>
    [Serializable]
    public class Xoroshiro128Plus
    {
        /// <summary>
        /// The generator only turns an all-zero state into zeros, so every constructor except the
        /// copy goes through SplitMix64 or SetState.
        /// </summary>
        private ulong s0, s1;
        private static long instances;

        public Xoroshiro128Plus(ulong seed)
        {
            // The seed advances on each SplitMix64 call, so the two words differ even for seed 0.
            s0 = SplitMix64(ref seed);
            s1 = SplitMix64(ref seed);
        }

        public Xoroshiro128Plus(Random r)
        {
            var bytes = new byte[16];
            r.NextBytes(bytes);
            SetState(BitConverter.ToUInt64(bytes, 0), BitConverter.ToUInt64(bytes, 8));
        }

        /// <summary>
        /// Seeds from the clock and a per-instance counter, so generators made in the same tick
        /// differ.
        /// </summary>
        public Xoroshiro128Plus()
            : this((ulong)DateTime.UtcNow.Ticks ^ ((ulong)Interlocked.Increment(ref instances) * 0x9E3779B97F4A7C15UL))
        {
        }

        public Xoroshiro128Plus(ulong state0, ulong state1)
        {
            SetState(state0, state1);
        }

        public Xoroshiro128Plus(decimal bits)
        {
            // GetBits gives lo, mid, hi and a flags word holding the sign and scale. The top half
            // of s1 therefore comes from the flags.
            int[] b = decimal.GetBits(bits);
            SetState((ulong)(uint)b[0] | (ulong)(uint)b[1] << 32, (ulong)(uint)b[2] | (ulong)(uint)b[3] << 32);
        }

        public Xoroshiro128Plus(Xoroshiro128Plus other)
        {
            s0 = other.s0;
            s1 = other.s1;
        }

        private void SetState(ulong state0, ulong state1)
        {
            // An all-zero state is replaced by the SplitMix64 output for seed 0.
            if (state0 == 0 && state1 == 0)
            {
                ulong seed = 0;
                state0 = SplitMix64(ref seed);
                state1 = SplitMix64(ref seed);
            }
            s0 = state0;
            s1 = state1;
        }

        private static ulong SplitMix64(ref ulong x)
        {
            ulong z = (x += 0x9E3779B97F4A7C15UL);
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        private static ulong RotateLeft(ulong x, int k)
        {
            return (x << k) | (x >> (64 - k));
        }

        private ulong NextUInt64()
        {
            ulong a = s0, b = s1;
            // The output is taken from the state before the step.
            ulong result = a + b;
            b ^= a;
            s0 = RotateLeft(a, 24) ^ b ^ (b << 16);
            s1 = RotateLeft(b, 37);
            return result;
        }

        public void NextBytes(byte[] buffer)
        {
            for (int i = 0; i < buffer.Length; i += 8)
            {
                byte[] b = BitConverter.GetBytes(NextUInt64());
                // A last chunk shorter than 8 bytes drops the rest of that draw.
                Array.Copy(b, 0, buffer, i, Math.Min(8, buffer.Length - i));
            }
        }

        /// <summary>
        /// The top 53 bits as a double in [0, 1).
        /// </summary>
        public double NextDouble()
        {
            // 53 bits times 2^-53. The largest result is (2^53-1)/2^53, which is below 1.
            return (NextUInt64() >> 11) * (1.0 / (1UL << 53));
        }
    }
}
