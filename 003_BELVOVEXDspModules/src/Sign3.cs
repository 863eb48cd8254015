/*
 * Quantizes the input to -1, 0 or 1, with a dead zone for magnitudes below one third; 0.3 gives 0,
 * 0.34 gives 1 and -1/3 gives -1.
 */
namespace BELVOVEX.Dsp.Modules
{
	using System;
	using BELVOVEX.Dsp.Modules.Core;

	[Serializable]
	public class Sign3 : Module
	{
		public Sign3()
			: base(1, 1)
		{
			Scheme.Compact = true;
		}

		public override void Process()
		{
			Double thr = 1.0 / 3.0;

			Double i = Input[0].Value;
			if (i >= 0)
			{
				if (i >= thr)
					Output[0].Value = 1;
				else
					Output[0].Value = 0;
			}
			else
			{
				if (i <= -thr)
					Output[0].Value = -1.0;
				else
					Output[0].Value = 0;
			}
		}
	}
}
