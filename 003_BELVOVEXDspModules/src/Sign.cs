/*
 * Outputs -1, 0 or 1 by the sign of its input; a NaN input makes Math.Sign throw
 * ArithmeticException.
 */
namespace BELVOVEX.Dsp.Modules
{
	using System;
	using BELVOVEX.Dsp.Modules.Core;

	[Serializable]
	public class Sign : Module
	{
		public Sign()
			: base(1, 1)
		{
			Scheme.Compact = true;
		}

		public override void Process()
		{
			Output[0].Value = Math.Sign(Input[0].Value);
		}
	}
}
