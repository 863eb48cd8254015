/*
 * A Pin is one connection point whose object is shared between an output and every input wired to
 * it; its fields hold the signal in real, imaginary, integer and bit forms.
 */
using System;

namespace BELVOVEX.Dsp.Modules.Core {
	[Serializable]
	public class Pin {
		public enum Type {
			None,
			Analog,
			Digital,
			Bit,
			Complex,
			Dual,
			ExtendedDual,
			Extended,
			Any
		}
		public Double Value;
		public Double Imaginary;
		public Double Imaginary2;
		public Double Imaginary3;
		public Int32 Digital;
		public Boolean Bit;
		public Module Module { get; private set; }
		public String Name = "";
		public String Description = "";
		public Type PinType = Type.Any;
		public Pin(Double value = 0, Module module = null, String name = "") {
			this.Module = module ?? Core.Module.Default;
			Value = value;
			Name = name;
		}
		/// <summary>
		/// Position in the owner's Output array; this is -1 for input pins a module made for
		/// itself.
		/// </summary>
		public Int32 Index { get { return Array.IndexOf(Module.Output, this); } }
		public override string ToString()
		{
			return String.Format("{0}: {1}", Name, Value);
		}
	}

}
