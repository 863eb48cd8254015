/*
 * Fills or shapes a buffer with a window curve over its first size samples. Apart from Scale and
 * Rect, each method maps sample n to a position from -1 up to 1 - 2/size, and most of them take
 * the cosine of that position times π. Each window method then overwrites data[n] with the curve
 * value or, when multiply is set, scales the existing sample by it. A negative size, which is the
 * default, means the whole array, and a size of 0 leaves data untouched. The methods share no
 * state and can be called in any order.
 */
using System;

namespace BELVOVEX.Dsp.FFT
{
    public static class Windows
	{
        /// <summary>
        /// Multiplies every element of the whole array in place and has no size limit.
        /// </summary>
        public static void Scale(double[] data, double factor)
		{
			for (int i = 0; i < data.Length; ++i)
				data[i] *= factor;
		}

        /// <summary>
        /// The factor is always 1, so with multiply set the data is left unchanged; otherwise the
        /// first size samples become 1.
        /// </summary>
        public static void Rect(double[] data, int size = -1, bool multiply = false)
		{
			if (size < 0)
				size = data.Length;

			for (int n = 0; n < size; ++n)
			{
				double factor = 1;
				if (multiply)
					data[n] *= factor;
				else
					data[n] = factor;
			}
		}

        public static void Zero(double[] data, int size = -1, bool multiply = false)
        {
            if (size < 0)
                size = data.Length;

            for (int n = 0; n < size; ++n)
            {
                // The position runs from -1 at n = 0 up to 1 - 2/size, so n = size/2 maps to 0;
                // size 8 gives -1, -0.75, ..., 0.75.
                double w = (double)(2 * n) / size - 1;
                w = Math.Cos(w * Math.PI);

                // k = w² + w/2 - 1/2 is 0 at the edge (w = -1) and 1 at the centre (w = 1), but it
                // is -0.5 where w = 0, so this curve goes negative.
                var k = w * (0.5 + w) - 0.5;
                if (multiply)
                    data[n] *= k;
                else
                    data[n] = k;
            }
        }

        public static void Narrow(double[] data, int size = -1, bool multiply = false)
        {
            if (size < 0)
                size = data.Length;

            for (int n = 0; n < size; ++n)
            {
                double w = (double)(2 * n) / size - 1;
                w = Math.Cos(w * Math.PI);

                // w(1 + w)/2 is 0 at both w = -1 and w = 0 and 1 at the centre, and it dips to
                // -0.125 at w = -0.5.
                var k = (w * (1 + w)) * 0.5;
                if (multiply)
                    data[n] *= k;
                else
                    data[n] = k;
            }
        }

		public static void CosPower(int n, double[] data, int size = -1, bool multiply = false)
		{
			if (size < 0)
				size = data.Length;

			for (int i = 0; i < size; ++i)
			{
				double k = (i * 2.0) / size - 1;
				// Raises the Hann curve to the power n: n = 1 matches Hann, and n = 0 gives all
				// ones.
				double factor = Math.Pow(0.5 * (Math.Cos(k * Math.PI) + 1), n);
				if (multiply)
					data[i] *= factor;
				else
					data[i] = factor;
			}
		}

        public static void Peak(int n, double[] data, int size = -1, bool multiply = false)
        {
            if (size < 0)
                size = data.Length;

            for (int i = 0; i < size; ++i)
            {
                double k = (i * 2.0) / size - 1;
                double factor = 1;
                // At k = 0 the formula would be 0/0, and its limit there is nπk / (2n·πk/2) = 1.
                // For n = 1 the expression reduces to cos²(πk/2), which is the same curve as Hann.
                if (k != 0)
                    factor = Math.Sin(n * Math.PI * k) / (Math.Tan((Math.PI * k) / 2) * 2 * n);

                if (multiply)
                    data[i] *= factor;
                else
                    data[i] = factor;
            }
        }

		public static void Sine(double[] data, int size = -1, bool multiply = false)
		{
			if (size < 0)
				size = data.Length;

			for (int n = 0; n < size; ++n)
			{
				// Half a cosine period: the first sample is cos(-π/2) = 0, and n = size/2 gives 1.
				double k = Math.Cos(((double)(2 * n) / size - 1) * Math.PI * 0.5);
				if (multiply)
					data[n] *= k;
				else
					data[n] = k;
			}
		}

		public static void Hann(double[] data, int size = -1, bool multiply = false)
		{
			if (size < 0)
				size = data.Length;

			for (int i = 0; i < size; ++i)
			{
				// For size 4 the values are 0, 0.5, 1 and 0.5.
				double k = (2 * i) / (double)size - 1;
				double factor = 0.5 * (1 + Math.Cos(k * Math.PI));
				if (multiply)
					data[i] *= factor;
				else
					data[i] = factor;
			}
		}

        public static void CosTri(double[] data, int size = -1, bool multiply = false)
        {
            if (size < 0)
                size = data.Length;

            for (int i = 0; i < size; ++i)
            {
                double k = Math.Cos(((double)(2 * i) / size - 1) * Math.PI);
                // With c as the cosine, this is 14/14 = 1 at the centre and (7 - 6 - 1)/14 = 0 at
                // n = 0.
                k = (7 + 6 * k + k * k * k) / 14;
                if (multiply)
                    data[i] *= k;
                else
                    data[i] = k;
            }
        }

		public static void ES20(double[] data, int size = -1, bool multiply = false)
		{
			if (size < 0)
				size = data.Length;

			for (int i = 0; i < size; ++i)
			{
				double k = (i * 2.0) / size - 1;
				// At n = 0 the cosine is -1, so the factor below is 0 · 4 = 0.
				k = Math.Cos(k * Math.PI);
				// Unlike the other BELVOVEX windows this is not divided by anything, so the peak
				// is (1+1)*(3-1) = 4, not 1.
				double factor = (1 + k) * (3 - k);
				if (multiply)
					data[i] *= factor;
				else
					data[i] = factor;
			}
		}

        public static void ES60(double[] data, int size = -1, bool multiply = false)
        {
            if (size < 0)
                size = data.Length;

            for (int i = 0; i < size; ++i)
            {
                double k = (i * 2.0) / size - 1;
                k = Math.Cos(k * Math.PI);
                // The divisor 34 equals (1+1)(11+6), so the centre sample is exactly 1, and the (1
                // + k) factor makes the first sample 0.
                double factor = (1 + k) * (11 + 6 * k) / (34);
                if (multiply)
                    data[i] *= factor;
                else
                    data[i] = factor;
            }
        }

        public static void ES80(double[] data, int size = -1, bool multiply = false)
        {
            if (size < 0)
                size = data.Length;

            for (int i = 0; i < size; ++i)
            {
                double k = (i * 2.0) / size - 1;
                k = Math.Cos(k * Math.PI);
                // At the centre the product is 2 · 2 · 116 = 464, so the peak is 1. The squared (1
                // + k) term also makes the slope 0 at the edge.
                double factor = (1 + k) * (1 + k) * (83 + 33 * k) / (464);
                if (multiply)
                    data[i] *= factor;
                else
                    data[i] = factor;
            }
        }

        public static void ES90(double[] data, int size = -1, bool multiply = false)
        {
            if (size < 0)
                size = data.Length;

            for (int i = 0; i < size; ++i)
            {
                double k = (i * 2.0) / size - 1;
                k = Math.Cos(k * Math.PI);
                // The centre product is 2 · 9 · 35 = 630, which scales the peak to 1. For k in
                // [-1, 1] the last two factors stay positive, so the curve never goes negative.
                double factor = (1 + k) * (7 + 2 * k) * (19 + 16 * k) / (630);
                if (multiply)
                    data[i] *= factor;
                else
                    data[i] = factor;
            }
        }

        public static void Blackman(double[] data, int size = -1, bool multiply = false)
        {
            if (size < 0)
                size = data.Length;

            for (int i = 0; i < size; ++i)
            {
                double k = (i * 2.0) / size - 1;
                k = Math.Cos(k * Math.PI);
                // Using k² = (1 + cos 2θ)/2, this equals 5/12 + k/2 + cos(2θ)/12. It is 1 at the
                // centre and (4 - 6 + 2)/12 = 0 at n = 0.
                double factor = (4 + 6 * k + 2 * k * k) / 12;
                if (multiply)
                    data[i] *= factor;
                else
                    data[i] = factor;
            }
        }

        public static void Nuttal(double[] data, int size = -1, bool multiply = false)
        {
            if (size < 0)
                size = data.Length;

            for (int i = 0; i < size; ++i)
            {
                double k = (i * 2.0) / size - 1;
                k = Math.Cos(k * Math.PI);
                double k2 = k * k;
                // The coefficients sum to 62500, so the centre is 1. The alternating sum 13221 -
                // 28099 + 18029 - 3151 is 0, so the first sample is 0.
                double factor = (13221 + 28099 * k + 18029 * k2 + 3151 * k2 * k) / 62500;
                if (multiply)
                    data[i] *= factor;
                else
                    data[i] = factor;
            }
        }

        public static void InverseKaiser(double k, double[] data, int size = -1, bool multiply = false)
        {
            if (size < 0)
                size = data.Length;

            // A non-positive k gives the all-ones window with the same size and multiply.
            if (k <= 0.0f)
            {
                Rect(data, size, multiply);
                return;
            }

            for (int n = 0; n < size; ++n)
            {
                double x = (double)n / size;
                x = 2.0f * x - 1.0f;
                // s is 0 at x = -1 and 1 at the centre, where the factor becomes sinh(k)/sinh(k) =
                // 1.
                double sqrt = Math.Sqrt(1.0f - Math.Pow(x, 2));
                double factor = 1;
                // The first and last samples use k/sinh(k), the limit of sinh(k·s)/(sinh(k)·s) as
                // s goes to 0. This avoids 0/0 at n = 0; for example, k = 1 gives about 0.851.
                if (n == 0 || n == size - 1)
                {
                    factor = k / Math.Sinh(k);
                }
                else
                    factor = Math.Sinh(k * sqrt) / (Math.Sinh(k) * sqrt);

                // For very large k both sinh terms overflow to infinity and their ratio is NaN, so
                // such samples become 1.
                if (Double.IsNaN(factor))
                {
                    factor = 1;
                }
                
                if (multiply)
                    data[n] *= factor;
                else
                    data[n] = factor;
            }
        }

        public static void Skirt14(double[] data, int size = -1, bool multiply = false)
        {
            if (size < 0)
                size = data.Length;

            for (int i = 0; i < size; ++i)
            {
                double k = (i*2.0) / size - 1;
                k = Math.Cos(k * Math.PI);
                // Horner form of a degree-14 polynomial in the cosine, with one multiply per
                // coefficient. The coefficients sum to about 1, so the centre sample is about 1.
                double factor = 0.165303433852589587291 + k * (0.266278859197138464495 +
                    k * (0.167961634759605832042 +
                    k * (0.08501090721100504 +
                    k * (0.005891310418437339 +
                    k * (0.263659746491310965419 +
                    k * (0.510267357956436513426 +
                    k * (-0.843529686872274294174 +
                    k * (-1.570085252590911034506 +
                    k * (1.749764566507550754484 +
                    k * (2.756999822405526535442 +
                    k * (-1.658801214009361351095 +
                    k * (-2.353933274504382060194 +
                    (0.637616821474630352327 + 0.817594967702696043704 * k) * k))))))))))));

                if (multiply)
                    data[i] *= factor;
                else
                    data[i] = factor;
            }
        }
	}
}
