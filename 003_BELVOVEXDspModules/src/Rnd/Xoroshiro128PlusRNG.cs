using System;

namespace Rnd
{
    /// <summary>
    /// Возвращает случайные числа с равномерным распределением
    /// </summary>
    public class Xoroshiro128PlusRNG : Random
    {
        /// <summary>
        /// All overridden draws except Next() come from this generator; Sample is routed to it as
        /// well.
        /// </summary>
        private readonly Xoroshiro128Plus xoroshiro;

        public Xoroshiro128Plus Internal { get { return xoroshiro; } }

        public override int Next()
        {
            return base.Next();
        }

        public Xoroshiro128PlusRNG(ulong seed)
        {
            this.xoroshiro = new Xoroshiro128Plus(seed);
        }

        public Xoroshiro128PlusRNG(Random r)
        {
            this.xoroshiro = new Xoroshiro128Plus(r);
        }

        public Xoroshiro128PlusRNG()
        {
            this.xoroshiro = new Xoroshiro128Plus();
        }

        public Xoroshiro128PlusRNG(ulong state0, ulong state1)
        {
            this.xoroshiro = new Xoroshiro128Plus(state0, state1);
        }

        public Xoroshiro128PlusRNG(decimal bits)
        {
           this.xoroshiro = new Xoroshiro128Plus(bits);
        }

        /// <summary>
        /// Seeds from the bytes at startindex onward. startindex must be below bits.Length,
        /// otherwise the constructor throws before copying anything.
        /// </summary>
        public Xoroshiro128PlusRNG(byte[] bits, int startindex)
        {
            if (startindex >= bits.Length)
            {
                throw new ArgumentOutOfRangeException("bits");
            }

			// twice 64 bits is 128 bits
            var bits2 = new byte[bits.Length - startindex];
            Array.Copy(bits, startindex, bits2, 0, bits2.Length); 
           
            // Fewer than 16 remaining bytes are padded with zeros up to 16, and bytes after the
            // first 16 are ignored. For example, 10 remaining bytes give a state1 built from 2
            // data bytes and 6 zeros.
            if (bits2.Length < 16)
            {
                var bits3 = bits2;
                bits = new byte[16];
                Array.Copy(bits3, bits, bits3.Length);
            }
            else
            {
                bits = bits2;
            }
            // The first eight bytes form state0 and the next eight form state1, read by
            // BitConverter in the machine's byte order.
            var state0 = BitConverter.ToUInt64(bits, 0);
            var state1 = BitConverter.ToUInt64(bits, 8);

            this.xoroshiro = new Xoroshiro128Plus(state0, state1);
        }

        /// <summary>
        /// Seeds the same way as the offset constructor, starting at index 0: short arrays are
        /// zero-padded to 16 bytes and extra bytes are ignored.
        /// </summary>
        public Xoroshiro128PlusRNG(byte[] bits)
        {
            if (bits.Length < 16)
            {
                var bits3 = bits;
                 bits = new byte[16];
                                Array.Copy(bits3, bits, bits3.Length);
            }
 
            var state0 = BitConverter.ToUInt64(bits, 0);
            var state1 = BitConverter.ToUInt64(bits, 8);

            this.xoroshiro = new Xoroshiro128Plus(state0, state1);
        }

        public Xoroshiro128PlusRNG(Xoroshiro128Plus other)
        {
            this.xoroshiro = new Xoroshiro128Plus(other);
        }

        public Xoroshiro128PlusRNG(Xoroshiro128PlusRNG other)
        {
            this.xoroshiro = new Xoroshiro128Plus(other.xoroshiro);
        }

        /// <summary>
        /// Converts value in the range [0, 1) into a range [0, f), where f is arbitrary.
        /// </summary>
        private double fracture(double f)
        {
            return this.Sample() * f;
        }

        /// <summary>
        /// Возвращает целочисленное случайное число, которое больше или равно 0 и меньше, чем заданное максимальное значение
        /// <remarks>Случайные числа вычисляются таким образом, что последовательные значения не являются независимыми и 
        /// распределены произвольным образом.При использовании сведений в разделе Классы дополнительного пространства имен 
        /// мы рекомендуем использовать RNGCryptoServiceProvider, если требуются по-настоящему случайные числа.</remarks> 
        /// </summary>
        /// <param name="maxValue">Верхняя граница (исключительно) создаваемого случайного числа.maxValue должно быть больше или равно 0.</param>
        /// <returns>Целочисленное случайное число, которое больше или равно 0 и меньше, чем maxValue.</returns>
        public override int Next(int maxValue)
        {
            // Floors the scaled sample: a sample of 0.75 with maxValue 10 gives 7.
            return (int)Math.Floor(this.fracture(maxValue));
        }

        /// <summary>
        /// Возвращает случайное целочисленное число, которое больше или равно заданному минимальному значению и меньше, чем заданное максимальное значение.
        /// <remarks>Случайные числа вычисляются таким образом, что последовательные значения не являются независимыми и распределены произвольным образом.
        /// При использовании сведений в разделе Классы дополнительного пространства имен 
        /// мы рекомендуем использовать RNGCryptoServiceProvider, если требуются по-настоящему случайные числа.</remarks>
        /// </summary>
        /// <param name="minValue">Нижняя граница (включительно) создаваемого случайного числа.</param>
        /// <param name="maxValue">Верхняя граница (исключая) создаваемого случайного числа.minValue должно быть меньше, или равно maxValue.</param>
        /// <returns>Целочисленное случайное число, которое больше или равно minValue и меньше, чем maxValue.</returns>
        public override int Next(int minValue, int maxValue)
        {
            // Scales the span maxValue - minValue and then shifts it by minValue. For example,
            // minValue 5, maxValue 15 and a sample of 0.3 give 3 + 5 = 8.
            return (int)Math.Floor(this.fracture(maxValue - minValue) + minValue);
        }

        /// <summary>
        /// Заполняет элементы заданного массива случайными числами. 
        /// <remarks>Случайные числа вычисляются таким образом, что последовательные значения не являются независимыми и распределены произвольным образом.
        /// При использовании сведений в разделе Классы дополнительного пространства имен 
        /// мы рекомендуем использовать RNGCryptoServiceProvider, если требуются по-настоящему случайные числа.</remarks>
        /// </summary>
        /// <param name="buffer">Массив байтов с заполненными случайными числами.</param>
        public override void NextBytes(byte[] buffer)
        {
            this.xoroshiro.NextBytes(buffer);
        }

        /// <summary>
        /// умолчанию генерирует положительное случайное число типа double из возможных возвращаемых Nextint.
        /// Возвращает случайное число с плавающей запятой, число которое больше или равно 0,0 и меньше 1,0.
        /// </summary>
        public override double NextDouble()
        {
            return xoroshiro.NextDouble();
        }

        /// <summary>
        /// Sample reads the same xoroshiro generator, so Next(int) and Next(int, int), which go
        /// through fracture, also draw from it.
        /// </summary>
        protected override double Sample()
        {
            return this.NextDouble();
        }
    }
}
