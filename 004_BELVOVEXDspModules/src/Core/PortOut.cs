using System;

namespace BELVOVEX.Dsp.Modules.Core
{
    /// <summary>
    /// Выходной модуль контейнера
    /// </summary>
	[Serializable]
	public class PortOut : Module
	{
		/// <summary>
		/// Создает выходной блок для контейнера
		/// </summary>
		public PortOut()
			: this(-1)
		{ }

		public int Index { get { return index; } }
		internal int index = -1;
        /// <summary>
        /// Создает выходной блок для контейнера с указанным номером
        /// </summary>
        /// <param name="index">Номер выхода контейнера</param>
		public PortOut(int index)
			: base(1, 0, "out")
		{
			this.index = index;
			Scheme.Compact = true;
		}

        /// <summary>
        /// Возвращает и/или возможность переименования блока свойства Name
        /// </summary>
		public new string Name
		{
			get { return base.Name; }
			set
			{
				Container.CommentOut[Index] = value;
				base.Name = value;
				RefreshScheme(Container);
			}
		}
		/// <summary>
		/// Выполняет моделирование
		/// </summary>
		public override void Process()
		{
			// A port created without a number (-1) writes nothing.
			if (Index > -1)
				Container.Output[Index].Value = Input[0].Value;
		}
	}
}
