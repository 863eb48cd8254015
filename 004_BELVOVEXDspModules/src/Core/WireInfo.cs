/*
 * Immutable record of one connection where Left's output OutputIndex feeds Right's input
 * InputIndex; RecreateOutputs uses it to restore wires.
 */
using System;

namespace BELVOVEX.Dsp.Modules.Core {
	public class WireInfo {
		public readonly Module Left;
		public readonly Module Right;
		public readonly Int32 InputIndex;
		public readonly Int32 OutputIndex;

		public WireInfo(Module Left, Int32 OutputIndex, Int32 InputIndex, Module Right) {
			this.Left = Left;
			this.OutputIndex = OutputIndex;
			this.InputIndex = InputIndex;
			this.Right = Right;
		}
	}
}
