namespace BELVOVEX.Dsp.Modules
{
    using System.ComponentModel;

    /// <summary>
    /// Suggests the powers of two from 64 to 4194304; other values can still be typed.
    /// </summary>
    internal class SoftPowerOf2TypeConverter : PowerOf2TypeConverter
    {
        protected override int Min { get { return 64; } }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return false;
        }
    }
}
