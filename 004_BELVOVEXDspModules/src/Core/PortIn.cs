using System;

namespace BELVOVEX.Dsp.Modules.Core
{
    /// <summary>
    /// Входной модуль контейнера
    /// </summary>
	[Serializable]
	public class PortIn : Module
	{
		/// <summary>
		/// Создает входной блок для контейнера
		/// </summary>
		public PortIn()
			: this(-1)
		{ }

		public int Index { get { return index; } }
		internal int index = -1;
        /// <summary>
        /// Создает входной блок для контейнера с указанным номером
        /// </summary>
        /// <param name="index">Номер входа контейнера</param>
		public PortIn(int index)
			: base(0, 1, "in")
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
				// Needs the port to be inside a container with a valid Index; the name is also
				// used as the container's input label.
				Container.CommentIn[Index] = value;
				base.Name = value;
				RefreshScheme(Container);
			}
		}
		/// <summary>
		/// Выполняет моделирование
		/// </summary>
		public override void Process()
		{
			// A port created without a number (-1) reads nothing, as PortOut writes nothing.
			if (index > -1)
				Output[0].Value = Container.Input[index].Value;
		}
	}
}
