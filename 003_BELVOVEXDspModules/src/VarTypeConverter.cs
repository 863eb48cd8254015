/*
 * Offers the names of every Var module in the container of the ReadWriteVar being edited, and
 * allows only those names as choices.
 */
namespace BELVOVEX.Dsp.Modules
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using Core;

    internal class VarTypeConverter : StringConverter
    {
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
            // Expects context.Instance to be a ReadWriteVar. Modules are matched by type without
            // removing duplicates, so two Vars with the same name appear twice.
            ModuleContainer container = (context.Instance as ReadWriteVar).Container;
            List<string> list = new List<string>();
            foreach (Module module in container)
            {
                if (module is Var)
                {
                    list.Add(module.Name);
                }
            }
            return new StandardValuesCollection(list);
        }
    }
}
