/*
 * Constant source whose single output is Numerator/Denominator. Every property setter calls Reset,
 * which turns a zero denominator into 1, renames the module to the fraction, recomputes the value
 * and writes it to the output. Setting Value does not store the number directly: Parse replaces it
 * with a continued-fraction approximation, so the getter then returns the fraction's value.
 */
using BELVOVEX.Dsp.Modules.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace BELVOVEX.Dsp.Modules
{
    [Serializable]
    [TypeConverter(typeof(PropertySorter))]
    public class ConstRational : Module, IValue
    {
        int numerator = 1;
        int denominator = 1;
        double value = 1;

        [PropertyOrder(3)]
        [RefreshProperties(System.ComponentModel.RefreshProperties.All)]
        public double Value
        {
            get
            {
                return this.value;
            }
            set
            {
                this.Parse(value);
                this.Reset();
            }
        }

        [PropertyOrder(1)]
        [RefreshProperties(System.ComponentModel.RefreshProperties.All)]
        public int Numerator
        {
            get { return this.numerator; }
            set
            {
                this.numerator = value;
                this.Reset();
            }
        }
        [PropertyOrder(2)]
        [RefreshProperties(System.ComponentModel.RefreshProperties.All)]
        public int Denominator
        {
            get { return this.denominator; }
            set
            {
                this.denominator = value;
                this.Reset();
            }
        }
 

        public ConstRational()
            : base(0, 1, "1")
        {
            this.Scheme.Compact = true;
        }

        public override void Init()
        {
            this.Reset();
        }

        public override void Reset()
        {
            if (this.denominator == 0)
            {
                this.denominator = 1;
            }
            this.Name = this.numerator + "/" + this.denominator;
            this.value = (double)this.numerator / (double)this.denominator;
            this.Output[0].Value = this.value;
        }

        /// <summary>
        /// Expands |val| into up to 50 continued-fraction terms and walks the convergents x1/y1,
        /// keeping the last one whose numerator stays at most 999 and denominator at most 1000; the
        /// sign comes from val separately. It stops early when the error stops changing or becomes
        /// NaN or infinite, as happens once a term turns infinite after an exact fit.
        /// </summary>
        private void Parse(double val)
        {
            bool m = val >= 0;
            val = Math.Abs(val);
            List<double> N = new List<double>();
            double k = 0;
            double w = val;

            k = Math.Floor(w);
            w -= k;

            N.Add(k);
            int i;
            for (i = 1; i < 50; i++)
            {
                k = Math.Floor(1 / w);
                w = 1 / w - k;
                N.Add(k);
               
            }

            double x2 = 1;
            double y2 = 0;

            double x1 = N[0];
            double y1 = 1;

            // The integer part is stored without the bound check, so a value such as 5000 stays
            // 5000/1.
            this.numerator = m ? (int)x1 : -(int)x1;
            this.denominator = (int)y1;

            double z2 = Math.Abs(x1 / y1 - val);
            double z1 = x1 + 1;
            for (i = 1; i < N.Count; i++)
            {
                // Worked case 0.5: terms 0, 2, ∞; convergents 0/1 then 1/2, and the ∞ term gives
                // ∞/∞, a NaN error, so 1/2 is kept.
                double n = N[i];
                double xt = n * x1 + x2;
                double yt = n * y1 + y2;
                x2 = x1;
                x1 = xt;
                y2 = y1;
                y1 = yt;
                z1 = Math.Abs(x1/y1 - val);
                if (z2 == z1 || double.IsNaN(z1) || double.IsInfinity(z1))
                {
                    break;
                }
                z2 = z1;
                if (x1 > 999 || y1 > 1000 || x1 < 0 || y1 < 0)
                {
                    break;
                }
                this.numerator = m ? (int)x1 : -(int)x1;
                this.denominator = (int)y1;
            }

        }
    }
}
