/*
 * Copies the container's BPM value to the single output on each processing step.
 */
namespace BELVOVEX.Dsp.Modules
{
	using System;
	using BELVOVEX.Dsp.Modules.Core;

	[Serializable]
	public class BPM : Module
	{
		public BPM()
			: base(0, 1, "BPM")
		{
		}

		public override void Process()
		{
			Output[0].Value = Container.BPM;
		}
	}
}
