/*
 * Draws a new number from a Xoroshiro128Plus generator on each step and outputs it either
 * unchanged or mapped through 2·o − 1, depending on Scaling.
 */
namespace BELVOVEX.Dsp.Modules
{
	using System;
	using BELVOVEX.Dsp.Modules.Core;

	[Serializable]
	public class Rnd : Module
	{
		private ScaleEnum scaling = ScaleEnum._11;

		public ScaleEnum Scaling
		{
			get { return scaling; }
			set { scaling = value; }
		}

		/// <summary>
		/// The generator is not serialized, so it is null after deserialization; Reset and Process
		/// recreate it.
		/// </summary>
		[NonSerialized]
		private global::Rnd.Xoroshiro128PlusRNG rnd = new global::Rnd.Xoroshiro128PlusRNG();

		public Rnd()
			: base(0, 1)
		{
			Scheme.Compact = true;
		}

		public override void Reset()
		{
			if (rnd == null)
				rnd = new global::Rnd.Xoroshiro128PlusRNG();
			base.Reset();
		}

		public override void Process()
		{
			if (rnd == null)
				Reset();
			double o = rnd.NextDouble();
			switch (scaling)
			{
				case ScaleEnum._01:
					Output[0].Value = o;
					break;
				case ScaleEnum._11:
					// Maps a 0..1 draw onto -1..1, so 0.25 becomes -0.5.
					Output[0].Value = (double)2 * o - 1;
					break;
			}
		}
	}
}
