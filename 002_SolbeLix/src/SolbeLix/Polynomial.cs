using System;
using System.Collections.Generic;
using System.Numerics;

namespace SolbeLix
{
    public static class Polynomial
    {
        /// <summary>
        /// Multiplies a list of complex numbers with a real number.
        /// </summary>
        /// <param name="a">First operand of the multiplication, a complex array.</param>
        /// <param name="d">Second operand of the multiplication, a real number.</param>
        /// <returns>A complex array.</returns>
        public static List<Complex> multiply(List<Complex> a,double d)
        {
            Complex[] e = new Complex[a.Count];
            for(int i=0; i<a.Count; ++i)
            {
                e[i] = a[i]*d;
            }
            return new List<Complex>(e);
        }

        public static List<Complex> extend(List<Complex> a, int n, Complex fill)
        {
            // A list already long enough is returned itself, not a copy; otherwise three roots
            // with n = 5 gain two fill entries.
            List<Complex> b = null;
            if(a.Count >= n)
                b = a;
            else
            {
                Complex[] ar = new Complex[n];
                for(int i=0; i<a.Count; ++i)
                    ar[i] = a[i];
                
                for(int i = a.Count; i<n; ++i)
                    ar[i] = fill;
                b = new List<Complex>(ar);
            }
            return b;
        }

        public static List<Complex> expand(List<Complex> zeros)
        {  
            List<Complex> res = null;
            int n = zeros.Count;
            // No roots gives the constant [1].
            if( n == 0 )
                res = new List<Complex>(){Complex.One};
            else
            {
                // Each root r adds a factor [1, -r]; roots 2 and 3 give [1, -5, 6].
                List<Complex> p = new List<Complex>(){Complex.One,Complex.Negate(zeros[0])};
                for(int i=1; i<n; ++i)
                {
                    List<Complex> zero = new List<Complex>(){Complex.One,Complex.Negate(zeros[i])};     
                    p = Polynomial.multiply(p,zero);
                    
                }
                res = p;
            }
            return res;
        }

        public static List<Complex> BilinearTransform(List<Complex> a)
        {
            Complex[] z = new Complex[a.Count];
            for(int i=0; i<a.Count; ++i)
            {
                Complex c = a[i];
                // s = c maps to (2 + c)/(2 - c), the bilinear map with unit sample spacing; s = 0
                // goes to z = 1.
                z[i] = (2+c)/(2-c);
                
            }
            return new List<Complex>(z);
        }

        public static List<Complex> multiply(List<Complex> a1,List<Complex> a2)
        {
            int p = a1.Count - 1;
            int q = a2.Count - 1;
            int n = p + q;
            Complex[] c = new Complex[n + 1];

            // Plain convolution: substituting m = p - j shows c[k] is the sum of a1[m] * a2[k -
            // m]; [1, -2] times [1, -3] gives [1, -5, 6].
            for (int i = 0; i <= n; i++)
            {
                Complex sum = Complex.Zero;
                int st = Math.Max(0, i - q),
                ed = Math.Min(p, i);
                for (int j = st; j <= ed; j++)
                {
                    Complex prod = (a1[p - j] *a2[q - i + j]);
                    sum += (prod);
                }
                c[n - i] = sum;
            }
            return new List<Complex>(c);
        }

        public static List<double> toDouble(List<Complex> c,double eps)
        {
            double[] d = new double[c.Count];
            for (int i = 0; i < c.Count; ++i)
            {
                // Only real parts are kept; the imaginary parts cancel when every complex root
                // comes with its conjugate.
                d[i] = c[i].Real;
            }
            return new List<double>(d);

        }
        
    }
    
}
