using System;
using System.Collections.Generic;
using System.Linq;

// ReSharper disable once CheckNamespace
namespace BELVOVEX.Dsp.Modules.Core
{
    /// <summary>
    /// Контейнер, поддерживающий кратное понижение частоты дискретизации (прореживание)
    /// </summary>
	[Serializable]
	public class DownSampleContainer : ResampleContainer
	{
        /// <summary>
        /// Создает модуль понижения частоты дискретизации без входов и выходов, с именем "downsample"
        /// </summary>
        public DownSampleContainer() : this(0, 0, 0, "downsample"){}

		/// <summary>
		/// Always at least 1; changed through Factor so that the rates are recalculated.
		/// </summary>
		public int factor = 2;

	    /// <summary>
	    /// При пропускаемых сэмплах присваивает выходам нулевые значения
	    /// </summary>
        public bool ZeroingOutputs { get; set; }

        /// <summary>
        /// Задает/возвращает коэффициент прореживания. Задается скачкообразное значение делением/умножением исходной частоты
        /// </summary>
		public int Factor
		{
			get { return factor; }
			set
			{
				factor = Math.Max(1, value);
				// The inner rate is the parent's rate divided by the factor, e.g. 48000 / 4 =
				// 12000.
				UpdateSampleRate(Container.SampleRate / factor, true);
				RefreshProperties(this);
			}
		}

        /// <summary>
        /// Создает модуль прореживания с заданным коэффициентом
        /// </summary>
        /// <param name="input_count">Количество входов</param>
        /// <param name="output_count">Количество выходов</param>
        /// <param name="factor">Коэффициент прореживания</param>
		public DownSampleContainer(int input_count, int output_count, int factor, string name = "")
			: base(input_count, output_count, name)
		{
			Description = "выполняет вычисления с кратно пониженной частотой дискретизации";
			// Goes through the property, so 0 from the default constructor becomes 1.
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
		/// outside: the value given is the inner rate, so outer = inner × factor is sent up.
		/// Inside: the value given is the outer rate, so inner = outer / factor is sent down.
		/// </summary>
		internal override void UpdateSampleRate(double samplerate, bool outside = false)
		{
			if (outside)
			{
				InnerSampleRate = samplerate;
				OuterSampleRate = samplerate * factor;
				if (Container == null || Container == ModuleContainer.Default)
					UpdateSampleRate(OuterSampleRate);
				else
					Container.UpdateSampleRate(OuterSampleRate, true);
			}
			else
			{
				InnerSampleRate = samplerate / factor;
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
		/// Инициализация модуля
		/// </summary>
		public override void Reset()
		{
			// Set so that the first Process call after a reset runs the modules.
			counter = factor - 1;
			base.Reset();
		}

		private int counter;
		/// <summary>
		/// Выполняет моделирование
		/// </summary>
		public override void Process()
		{
			// The children run on one tick out of factor; on the others the outputs keep their
			// last values, or are set to zero when ZeroingOutputs is true.
			counter++;
			if (counter < factor)
			{
                if(ZeroingOutputs)
                    for (int i = 0; i < Output.Length; i++)
				        Output[i].Value = 0.0;
			}
			else
			{
				counter = 0;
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
        public static DownSampleContainer operator +(DownSampleContainer container, Module module)
		{
			container.Add(module);
			return container;
		}
        /// <summary>
        /// Удаляет модуль из контейнера. Использование: dsc - os
        /// </summary>
        /// <param name="module">Удаляемый модуль</param>
		public static DownSampleContainer operator -(DownSampleContainer container, Module module)
		{
			container.Remove(module);
			return container;
		}

        /// <summary>
        /// Добавляет модули, скрытые внутри ModuleCollector'a, в контейнер. Использование: dsc + os1
        /// </summary>
        /// <param name="mc">Добавляемый ModuleCollector</param>
		public static DownSampleContainer operator +(DownSampleContainer container, ModuleCollector mc)
		{
			container.Add(mc);
			return container;
		}
        /// <summary>
        /// Удаляет модули, соединенные в ModuleCollector-е из контейнера. Использование: dsc - os1
        /// </summary>
        /// <param name="mc">Модули, соединенные в ModuleCollector-е, подлежащие к удалению из контейнера</param>
		public static DownSampleContainer operator -(DownSampleContainer container, ModuleCollector mc)
		{
			container.Remove(mc);
			return container;
		}
	}
}
