/*
 * Carries a numeric order on properties and pairs names with orders so that sorting yields a
 * display sequence.
 */
using System;

namespace BELVOVEX.Dsp.Modules.Core {
	[AttributeUsage(AttributeTargets.Property)]
	public class PropertyOrderAttribute : Attribute {
		private int _order;

		public PropertyOrderAttribute(int order) {
			_order = order;
		}

		public int Order { get { return _order; } }
	}

	public class PropertyOrderPair : IComparable {
		private int _order;
		private string _name;

		public string Name { get { return _name; } }

		public PropertyOrderPair(string name, int order) {
			_order = order;
			_name = name;
		}

		/// <summary>
		/// Lower order sorts first, and equal orders fall back to String.Compare on names, so
		/// (Priority,1) comes before (Order,2).
		/// </summary>
		public int CompareTo(object obj) {
			var order = ((PropertyOrderPair)obj)._order;
			if (order == _order) {
				var name = ((PropertyOrderPair)obj)._name;
				return String.Compare(_name, name);
			} else if (order > _order)
				return -1;
			return 1;
		}
	}
}
