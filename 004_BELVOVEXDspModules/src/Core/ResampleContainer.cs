using System;
using System.Collections.Generic;

namespace BELVOVEX.Dsp.Modules.Core
{
    /// <summary>
    /// Базовый контейнер для контейнеров с прореживанием и интерполяцией
    /// </summary>
	[Serializable]
	public class ResampleContainer : ModuleContainer
	{
		/// <summary>
		/// Rate on the parent's side; it stays 0 until a derived container sets it.
		/// </summary>
		internal double OuterSampleRate = 0;
		
        /// <summary>
        /// Создает модуль без входов и выходов (значения по умолчанию)
        /// </summary>
		public ResampleContainer() : this(0, 0) { }
        /// <summary>
        /// Создает модуль с указанным количеством входов и выходов, с указанным именем
        /// </summary>
        /// <param name="input_count">Количество входов</param>
        /// <param name="output_count">Количество выходов</param>
		public ResampleContainer(int input_count, int output_count, string name = "")
			: base(input_count, output_count, name)
		{
		}

        /// <summary>
        /// Добавляет модуль в контейнер
        /// </summary>
        /// <param name="module">Добавляемый модуль</param>
		public static ResampleContainer operator +(ResampleContainer container, Module module)
		{
			container.Add(module);
			return container;
		}
        /// <summary>
        /// Удаляет модуль из контейнера
        /// </summary>
        /// <param name="module">Удаляемый модуль</param>
		public static ResampleContainer operator -(ResampleContainer container, Module module)
		{
			container.Remove(module);
			return container;
		}

        /// <summary>
        /// Добавляет модули, скрытые внутри ModuleCollector'a, в контейнер
        /// </summary>
        /// <param name="mc">Добавляемый ModuleCollector</param>
		public static ResampleContainer operator +(ResampleContainer container, ModuleCollector mc)
		{
			container.Add(mc);
			return container;
		}
        /// <summary>
        /// Удаляет модули, соединенные в ModuleCollector-е из контейнера
        /// </summary>
        /// <param name="mc">Модули, соединенные в ModuleCollector-е, подлежащие к удалению из контейнера</param>
		public static ResampleContainer operator -(ResampleContainer container, ModuleCollector mc)
		{
			container.Remove(mc);
			return container;
		}
	}
}
