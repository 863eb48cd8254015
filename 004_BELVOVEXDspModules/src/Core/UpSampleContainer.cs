using System;
using System.Collections.Generic;
using System.Linq;

// ReSharper disable once CheckNamespace
namespace BELVOVEX.Dsp.Modules.Core
{
    /// <summary>
    /// Контейнер, поддерживающий кратное повышение частоты дискретизации (интерполяцию)
    /// </summary>
	[Serializable]
	public class UpSampleContainer : ResampleContainer
	{
		/// <summary>
		/// Always at least 1 after setting Factor; the constructor passes its value through the
		/// property.
		/// </summary>
		public int factor = 2;

        /// <summary>
        /// Создает модуль повышения частоты дискретизации без входов и выходов, с именем "upsample"
        /// </summary>
        public UpSampleContainer() : this(0, 0, 0, "upsample"){}

        /// <summary>
        /// Задает/возвращает коэффициент интерполяции. Задается скачкообразное значение делением/умножением исходной частоты
        /// </summary>
		public int Factor
		{
			get { return factor; }
			set
			{
				factor = Math.Max(1, value);
				// The inner rate is the parent's rate times the factor, e.g. 48000 × 2 = 96000.
				UpdateSampleRate(Container.SampleRate * factor, true);
				RefreshProperties(this);
			}
		}

        /// <summary>
        /// Создает модуль интерполяции с заданным коэффициентом
        /// </summary>
        /// <param name="input_count">Количество входов</param>
        /// <param name="output_count">Количество выходов</param>
        /// <param name="factor">Коэффициент интерполяции</param>
		public UpSampleContainer(int input_count, int output_count, int factor = 2, string name = "")
			: base(input_count, output_count, name)
		{
			Description = "выполняет вычисления с кратно повышенной частотой дискретизации";
			Factor = factor;
		}

        /// <summary>
        /// Дубля для родительского свойства SampleRate. Возвращает и/или устанавливает частоту дискретизации контейнера
        /// </summary>
		public double SampleRate
		{
			get { return InnerSampleRate; }
			set
			{
				UpdateSampleRate(value, true);
				RefreshProperties(this);
			}
		}

		/// <summary>
		/// The reverse of the down-sample case: outer = inner / factor going up, and inner = outer
		/// × factor going down.
		/// </summary>
		internal override void UpdateSampleRate(double samplerate, bool outside = false)
		{
			if (outside)
			{
				InnerSampleRate = samplerate;
				OuterSampleRate = samplerate / factor;
				if (Container == null || Container == ModuleContainer.Default)
					UpdateSampleRate(OuterSampleRate);
				else
					Container.UpdateSampleRate(OuterSampleRate, true);
			}
			else
			{
				InnerSampleRate = samplerate * factor;
				OuterSampleRate = samplerate;
				foreach (var module in Modules)
				{
					var cont = module as ModuleContainer;
					if (cont != null)
						cont.UpdateSampleRate(InnerSampleRate);
				}
			}
		}

		/// <summary>
		/// Выполняет моделирование
		/// </summary>
		public override void Process()
		{
			// Runs the children factor times for each outer sample; the container inputs stay the
			// same during those passes.
			for (int i=0; i < factor; i++)
			{
				foreach (var m in Modules)
				{
					m.Process();
				}
				Position++;
			}
		}

        /// <summary>
        /// Добавляет модуль в контейнер. Использование: dsc + Square()
        /// </summary>
        /// <param name="module">Добавляемый модуль</param>
		public static UpSampleContainer operator +(UpSampleContainer container, Module module)
		{
			container.Add(module);
			return container;
		}
        /// <summary>
        /// Удаляет модуль из контейнера. Использование: dsc - os
        /// </summary>
        /// <param name="module">Удаляемый модуль</param>
		public static UpSampleContainer operator -(UpSampleContainer container, Module module)
		{
			container.Remove(module);
			return container;
		}

        /// <summary>
        /// Добавляет модули, скрытые внутри ModuleCollector'a, в контейнер. Использование: dsc + os1
        /// </summary>
        /// <param name="mc">Добавляемый ModuleCollector</param>
		public static UpSampleContainer operator +(UpSampleContainer container, ModuleCollector mc)
		{
			container.Add(mc);
			return container;
		}
        /// <summary>
        /// Удаляет модули, соединенные в ModuleCollector-е из контейнера. Использование: dsc - os1
        /// </summary>
        /// <param name="mc">Модули, соединенные в ModuleCollector-е, подлежащие к удалению из контейнера</param>
		public static UpSampleContainer operator -(UpSampleContainer container, ModuleCollector mc)
		{
			container.Remove(mc);
			return container;
		}
	}
}
