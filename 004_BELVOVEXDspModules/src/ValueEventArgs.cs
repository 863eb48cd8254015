using System;

namespace BELVOVEX.Dsp.Modules
{
	/// <summary>
	/// Аргумент, посылаемый через событие IModule классом ValueEventArgs
	/// </summary>
	public class ValueEventArgs : EventArgs
	{
		/// <summary>
		/// Устанавливает аргумент события
		/// </summary>
		/// <param name="Value">Добавляемое значение</param>
		public ValueEventArgs(double Value)
		{
			// The value is stored as given.
			this.Value = Value;
		}
		/// <summary>
		/// Добавляемое значение
		/// </summary>
		public double Value;
	}
}
