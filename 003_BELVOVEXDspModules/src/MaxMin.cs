/*
 * Puts the larger of its two inputs on the first output and the smaller on the second, on every
 * processing step.
 */
namespace BELVOVEX.Dsp.Modules
{
	using System;
	using BELVOVEX.Dsp.Modules.Core;

	[Serializable]
	public class MaxMin : Module
	{
		public MaxMin()
			: base(2, 2)
		{
			CommentOut[0] = "max";
			CommentOut[1] = "min";
		}

		public override void Process()
		{
			Output[0].Value = Math.Max(Input[0].Value, Input[1].Value);
			Output[1].Value = Math.Min(Input[0].Value, Input[1].Value);
		}
	}
}
