/*
 * Type converter that gives the property grid a module's properties sorted by
 * PropertyOrderAttribute, then by name.
 */
using System;
using System.Collections;
using System.ComponentModel;

namespace BELVOVEX.Dsp.Modules.Core
{
	public class PropertySorter : ExpandableObjectConverter {
		public override bool GetPropertiesSupported(ITypeDescriptorContext context) {
			return true;
		}
		public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context, Object value, Attribute[] attributes) {
			PropertyDescriptorCollection pdc = TypeDescriptor.GetProperties(value, attributes);
			ArrayList orderedProperties = new ArrayList();
			foreach (PropertyDescriptor pd in pdc) {
				Attribute attribute = pd.Attributes[typeof(PropertyOrderAttribute)];
				if (attribute != null) {
					PropertyOrderAttribute poa = (PropertyOrderAttribute)attribute;
					orderedProperties.Add(new PropertyOrderPair(pd.Name, poa.Order));
				} else {
					// Properties without the attribute count as order 0, so they appear before
					// Priority (1), Order (2) and IndefiniteOrder (3), alphabetically among
					// themselves.
					orderedProperties.Add(new PropertyOrderPair(pd.Name, 0));
				}
			}
			orderedProperties.Sort();
			ArrayList propertyNames = new ArrayList();
			foreach (PropertyOrderPair pop in orderedProperties) {
				propertyNames.Add(pop.Name);
			}
			// Sorting by the name array rearranges the descriptors into the computed sequence.
			return pdc.Sort((string[]) propertyNames.ToArray(typeof(string)));
		}
	}
}
