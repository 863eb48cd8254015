using System.Collections.Generic;
using System.ComponentModel;
using BELVOVEX.Dsp.Modules.Core;

namespace BELVOVEX.Dsp.Modules.Plugins
{
    /// <summary>
    /// Property-grid dropdown listing the names of all VST modules in the edited module's
    /// container. It is exclusive, so no free text can be entered, and context.Instance must be a
    /// Module.
    /// </summary>
    class VstPluginTypeConverter : StringConverter
    {
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return true;
        }
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            var b = context.Instance as Module;
            var c = b.Container;
            var l = new List<string>();
            foreach (var r in c)
            {
                if (r is VST)
                {
                    l.Add(r.Name);
                }
            }
            return new StandardValuesCollection(l);
        }
    }
}
