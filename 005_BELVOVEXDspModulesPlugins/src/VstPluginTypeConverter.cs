/*
 * Gives KeyBoard.Source a drop-down of the Name of every VST module in the same container as the
 * module being edited; because the list is exclusive, no other text can be entered.
 */
using System.Collections.Generic;
using System.ComponentModel;
using BELVOVEX.Dsp.Modules.Core;

namespace BELVOVEX.Dsp.Modules.Plugins
{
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
            // context.Instance must be a Module that has a Container.
            var module = context.Instance as Module;
            var container = module.Container;
            var names = new List<string>();
            foreach (var m in container)
            {
                if (m is VST)
                {
                    names.Add(m.Name);
                }
            }
            return new StandardValuesCollection(names);
        }
    }
}
