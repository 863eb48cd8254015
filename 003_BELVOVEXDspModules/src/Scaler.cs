/*
 * Multiplies count inputs by one shared scale factor onto matching outputs. Count is clamped to
 * 1..256, and changing it rebuilds the pins under the global lock.
 */
namespace BELVOVEX.Dsp.Modules
{
	using System;
	using BELVOVEX.Dsp.Modules.Core;

	[Serializable]
	public class Scaler : Module
	{
		public double scale = 1.0;

		/// <summary>
		/// Gets scheme node count.
		/// </summary>
		public int Count
		{
			get { return count; }
			set
			{
				lock (Module.GlobalLocker)
				{
					count = Math.Max(1, Math.Min(256, value));
					Init();
				}
			}
		}

		public double Scale
		{
			get { return scale; }
			set
			{
				scale = value;
				// The name shows the factor, so 0.5 gives "×0.5".
				Name = "×" + scale.ToString();
			}
		}

		/// <summary>
		/// Default count is 1.
		/// </summary>
		public Scaler()
			: this(1)
		{
		}

		private int count = 1;

		public Scaler(int count = 1)
			: base(count, count, "×1")
		{
			this.count = Math.Max(1, Math.Min(256, count));
			Scheme.Compact = true;
			Init();
		}

		public override void Init()
		{
			// Pins are rebuilt only when count differs from the current input count.
			if (Input.Length != count)
			{
				RecreateInputs(count);
				RecreateOutputs(count);
			}
			for (int i = 0; i < Input.Length; i++)
			{
				if (Input[i].Module == this)
					Input[i].Value = 0.0;
			}
			Reset();
		}

		public override void Process()
		{
			for (int i = 0; i < count; i++)
			{
				// Loops over count, which Init has matched to the pin arrays.
				Output[i].Value = Input[i].Value * scale;
			}
		}
	}
}
