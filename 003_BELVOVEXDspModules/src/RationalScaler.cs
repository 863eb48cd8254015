/*
 * Multiplies each of count inputs by numerator/denominator onto the matching output. Setting
 * either term renames the module to "*n/d" and refreshes its property and scheme views. __Count
 * resizes the pins under the global lock.
 */
namespace BELVOVEX.Dsp.Modules
{
	using System;
	using BELVOVEX.Dsp.Modules.Core;

	[Serializable]
	public class RationalScaler : Module
	{
		public int numerator = 1;
		public int denominator = 1;

		/// <summary>
		/// Gets scheme node count.
		/// </summary>
		public int __Count
		{
			get { return count; }
			set
			{
				lock (Module.GlobalLocker)
				{
					// Clamped to 1..256, so 0 becomes 1 and 1000 becomes 256.
					count = Math.Max(1, Math.Min(256, value));
					Init();
				}
			}
		}

		public int _Numerator
		{
			get { return numerator; }
			set
			{
				numerator = value;
				Name = "*" + numerator.ToString() + "/" + denominator.ToString();
				Module.RefreshProperties(this);
				Module.RefreshScheme(this);
			}
		}

		public int Denominator
		{
			get { return denominator; }
			set
			{
				denominator = value;
				Name = "*" + numerator.ToString() + "/" + denominator.ToString();
				Module.RefreshProperties(this);
				Module.RefreshScheme(this);
			}
		}

		/// <summary>
		/// Default count is 1.
		/// </summary>
		public RationalScaler()
			: this(1)
		{
		}

		private int count = 1;

		public RationalScaler(int count = 1)
			: base(count, count, "*1/1")
		{
			this.count = Math.Max(1, Math.Min(256, count));
			Scheme.Compact = true;
			Init();
		}

		public override void Init()
		{
			if (Input.Length != count)
			{
				RecreateInputs(count);
				RecreateOutputs(count);
			}
			for (int i = 0; i < Input.Length; i++)
			{
				// Only inputs whose Module is this one are reset to 0; the others keep their
				// values.
				if (Input[i].Module == this)
					Input[i].Value = 0.0;
			}
			Reset();
		}

		public override void Process()
		{
			for (int i = 0; i < count; i++)
			{
				// The product is a double before the division, so 3/2 scales an input of 1.0 to
				// 1.5 rather than using integer division; a denominator of 0 gives an infinite or
				// NaN output.
				Output[i].Value = Input[i].Value * numerator / denominator;
			}
		}
	}
}
