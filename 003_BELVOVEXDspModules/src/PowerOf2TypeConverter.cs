namespace BELVOVEX.Dsp.Modules
{
    using System.Collections.Generic;
    using System.ComponentModel;

    /// <summary>
    /// Offers the powers of two from 16 to 4194304; no other value can be chosen.
    /// </summary>
    internal class PowerOf2TypeConverter : Int32Converter
    {
        /// <summary>
        /// Subclasses may raise Min. It must be positive, because a value of zero or less never
        /// doubles past the upper bound.
        /// </summary>
        protected virtual int Min { get { return 16; } }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return true;
        }

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            var l = new List<int>();
            // With Min 16 this lists 2^4 up to 2^22, which is 19 values. The loop stops before n
            // doubles past 4194304.
            for (int n = Min; n <= 4194304; n *= 2)
                l.Add(n);
            return new StandardValuesCollection(l);
        }
    }
}
