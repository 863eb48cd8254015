/*
 * Emits a running total that starts at zero and grows by the step input after each output; Reset
 * returns it to zero.
 */
namespace BELVOVEX.Dsp.Modules
{
	using System;
	using BELVOVEX.Dsp.Modules.Core;

	[Serializable]
	public class Counter : Module
	{
		private double index = 0.0;

		public Counter()
			: base(1, 1)
		{
			CommentIn[0] = "step";
			CommentOut[0] = "";
			Input[0].Value = 1.0;
		}

		public override void Reset()
		{
			index = 0.0;
			base.Reset();
		}

		public override void Process()
		{
			Output[0].Value = index;
			// The output is taken before adding, so a step of 1 yields 0, 1, 2 and so on.
			index += Input[0].Value;
		}
	}
}
