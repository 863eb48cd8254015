/*
 * Supplies the list of sample rates offered for an integer property in a property grid, and still
 * accepts typed values because the list is not exclusive.
 */
namespace BELVOVEX.Dsp.Modules
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using Core;

    internal class StandardSamplerateTypeConverter : Int32Converter
    {
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return false;
        }

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            var l1 = new List<int>
                        {
                            8000, 11025, 22050, 32000,
                            44100, 48000, 96000, 192000
                        };
            var l2 = new List<int>(16);
            // A configured "sampleratelist" replaces the built-in rates entirely; entries are
            // split on commas and any that fail to parse are skipped, so "44100, x, 48000" yields
            // 44100 and 48000.
            if (Module.DefaultParameters.ContainsKey("sampleratelist"))
            {
                foreach (string str in Module.DefaultParameters["sampleratelist"].Split(",".ToCharArray()))
                {
                    int rate;
                    if (int.TryParse(str.Trim(), out rate))
                    {
                        l2.Add(rate);
                    }
                }
            }
            else
            {
                l2 = l1;
            }
            return new StandardValuesCollection(l2);
        }
    }
}
