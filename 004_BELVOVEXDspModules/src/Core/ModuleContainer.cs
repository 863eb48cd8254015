using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

// ReSharper disable once CheckNamespace
namespace BELVOVEX.Dsp.Modules.Core
{
	/// <summary>
	/// Класс-контейнер для формирования пользовательской логики различных уровней сложности. Содержит в себе кол-во блоков входа и выхода. Пользователь формирует структуру модели, добавляя новые модули и соединяя их
	/// </summary>
	[Serializable]
	[TypeConverter(typeof(PropertySorter))]
	public class ModuleContainer : Module, IEnumerable<Module>
	{
		static ModuleContainer()
		{
			// Root and Default are created in the static constructor; each constructor sets
			// Container to Default, so Default's own Container is null while it is being built.
			Root = new ModuleContainer();
			Default = new DefaultContainer();
		}
		public ModuleContainer()
			: this(0, 0, "Container")
		{
		}

		/// <summary>
		/// Holds the processing order; Sort rearranges it in place and Process walks it front to
		/// back.
		/// </summary>
		protected internal List<Module> Modules = new List<Module>();

		protected List<PortIn> PortIn = new List<PortIn>();
		protected List<PortOut> PortOut = new List<PortOut>();

		/// <summary>
		/// Номер текущего обработанного сэмпла
		/// </summary>
		public ulong Position;

		/// <summary>
		/// Частота дискретизации внутри контейнера
		/// </summary>
		internal double InnerSampleRate = 48000.0;
		/// <summary>
		/// Создает новый контейнер с указанным количеством входов и выходов.
		/// </summary>
		/// <param name="input_count">Количество блоков входа контейнера</param>
		/// <param name="output_count">Количество блоков выхода контейнера</param>
		public ModuleContainer(int input_count, int output_count, string name = "") : base(input_count, output_count, name)
		{
			// Ports are created with indexes 0..n-1 and are also kept in Modules so that they are
			// sorted and processed with the rest.
			foreach (var mi in Enumerable.Range(0, input_count).Select(i => new PortIn(i)))
			{
				PortIn.Add(mi);
				Modules.Add(mi);

				mi.Container = this;
			}
			foreach (var mo in Enumerable.Range(0, output_count).Select(i => new PortOut(i)))
			{
				PortOut.Add(mo);
				Modules.Add(mo);

				mo.Container = this;
			}
			// A new container belongs to Default until it is added to another container.
			Container = Default;
		}

		/// <summary>
		/// Инициализирует все модули в контейнере
		/// </summary>
		public override void Init()
		{
			foreach (var m in Modules)
			{
				m.Init();
			}
		}

		/// <summary>
		/// Переинициализирует все модули в контейнере
		/// </summary>
		public override void Reset()
		{
			Position = 0;
			foreach (var m in Modules)
			{
				m.Reset();
			}
		}

		/// <summary>
		/// Выполняет моделирование
		/// </summary>
		public override void Process()
		{
			foreach (var m in Modules)
			{
				m.Process();
			}
			// Position counts calls to Process, not real samples; in a down-sample container it
			// advances only on processed ticks.
			Position++;
		}

		/// <summary>
		/// Выполняет освобождение ресурсов каждого контейнера с помощью Dispose
		/// </summary>
		public override void Dispose()
		{
			foreach (var m in Modules)
				m.Dispose();
			base.Dispose();
		}

		/// <summary>
		/// Сортирует модули в порядке обработки
		/// </summary>
		public bool Sort(bool fulldepth = true)
		{
			// Holds the same global lock as the runtime batch so sorting cannot happen while
			// samples are being processed.
			lock (GlobalLocker)
			{
				CountWires();

				bool res = true;

				// Modules with no outgoing wires are the sinks; those with inputs start the
				// marking, and modules with no wires at all are placed at the very front later.
				List<Module> fedmodules = new List<Module>();
				List<Module> indmodules = new List<Module>();
				var maxpriority = 0;
				foreach (var m in Modules)
				{
					if (fulldepth)
					{
						var cont = m as ModuleContainer;
						if (cont != null)
							cont.Sort(fulldepth);
					}
					m.InternalData.Order = 0;
					m.InternalData.Index = 0;
					m.InternalData.InputOrderIndex = 0;
					m.InternalData.MarkCount = 0;
					m.InternalData.Marked = false;
					m.InternalData.IndefiniteOrder = false;
					maxpriority = Math.Max(maxpriority, m.InternalData.Priority);
					if (m.InternalData.OutputCount == 0)
					{
						if (m.InternalData.InputCount > 0)
							fedmodules.Add(m);
						else
							indmodules.Add(m);
					}
				}
				//Marking
				foreach (var mi in fedmodules)
				{
					mi.InternalData.Order = -1;
					// A prioritized sink starts lower: with 5 modules and a maximum priority of 3,
					// priority 3 gives -1-5 = -6 and priority 1 gives -1-15 = -16.
					if (mi.InternalData.Priority > 0)
						mi.InternalData.Order -= (maxpriority - mi.InternalData.Priority + 1) * Modules.Count;
					MarkModule(mi);
				}
				// Handles modules that marking never reached, such as feedback loops; res becomes
				// false, and the loop ends when one pass leaves the count of unordered modules
				// unchanged.
				int modulecount = -1;
				while (true)
				{
					fedmodules.Clear();
					foreach (var m in Modules)
					{
						if (m.InternalData.Order == 0)
							if (m.InternalData.InputCount > 0 || m.InternalData.OutputCount > 0)
							{
								fedmodules.Add(m);
								m.InternalData.IndefiniteOrder = true;
							}
					}
					if (fedmodules.Count == 0)
						break;
					fedmodules.Sort(CompareModulesByPriority);
					res = false;
					if (fedmodules.Count == modulecount) break;
					modulecount = fedmodules.Count;
					if (fedmodules[0].InternalData.Order == 0)
						fedmodules[0].InternalData.Order = -1;
					MarkModule(fedmodules[0]);
				}
				//Indefinity
				var mmm1 = 0;
				foreach (var m in Modules)
				{
					mmm1 = Math.Min(m.InternalData.Order, mmm1);
				}
				foreach (var m in indmodules)
				{
					m.InternalData.Order = mmm1 - 1 - m.InternalData.Priority;
				}
				//Sorting modules
				Modules.Sort(CompareModulesByOrder);
				//Correct orders
				int cnt1 = 0;
				int cnt2 = -1;
				foreach (var m in Modules)
				{
					if (m.InternalData.Order != cnt2)
						cnt1++;
					cnt2 = m.InternalData.Order;
					m.InternalData.Order = cnt1;
				}
				//Correct again
				var mmm2 = 0;
				foreach (var m in indmodules)
				{
					mmm2 = Math.Max(mmm2, m.InternalData.Order);
				}
				foreach (var m in Modules)
				{
					if (m.InternalData.OutputCount == 0 && m.InternalData.InputCount == 0)
						m.InternalData.Order -= mmm2 + 1;
					else
						m.InternalData.Order -= mmm2;
				}
				//Sorting inputs
				foreach (var module in Modules)
				{
					for (int i = 0; i < module.Input.Length; i++)
					{
						Module m = module.Input[i].Module;
						if (m != module && m.InternalData.InputOrderIndex == 0)
							m.InternalData.InputOrderIndex = i;
					}
				}
				//Final sorting
				Modules.Sort(CompareModulesByOrderFull);
				// Index keeps the final position in Modules after sorting.
				for (int i = 0; i < Modules.Count; i++)
					Modules[i].InternalData.Index = i;
				return res;
			}
		}

		/// <summary>
		/// Подсчитывает количество входящих соединений к каждому модулю
		/// </summary>
		private void CountWires()
		{
			foreach (var m in Modules)
			{
				m.InternalData.InputCount = 0;
				m.InternalData.OutputCount = 0;
			}
			foreach (var m in Modules)
			{
				// Self-wires are not counted, so a module fed by itself is not counted as having
				// inputs.
				for (int i = 0; i < m.Input.Length; i++)
					if (m.Input[i].Module != m) m.InternalData.InputCount++;
				foreach (var m2 in Modules)
					if (m2 != m)
						for (int i = 0; i < m2.Input.Length; i++)
							if (m2.Input[i].Module == m) m.InternalData.OutputCount++;
			}
		}

		/// <summary>
		/// Выставляет порядок обработки для модулей
		/// </summary>
		/// <param name="m">Модуль, для которого будет рекурсивно выставлять порядок обработки</param>
		private static void MarkModule(Module m)
		{
			// Each input source is placed at least one step before its consumer and is recursed
			// into only after all of its consumers have marked it, as in a topological ordering.
			for (int i = 0; i < m.Input.Length; i++)
				if (m.Input[i].Module != m)
				{
					Module m2 = m.Input[i].Module;
					if (!m.InternalData.IndefiniteOrder)
					{
						if (m2.InternalData.Order >= m.InternalData.Order) m2.InternalData.Order = m.InternalData.Order - 1;
					}
					else if (m2.InternalData.Order >= m.InternalData.Order && m2.InternalData.IndefiniteOrder && m2.InternalData.Priority <= m.InternalData.Priority)
						m2.InternalData.Order = m.InternalData.Order - 1;
					m2.InternalData.MarkCount++;
					if (m2.InternalData.MarkCount == m2.InternalData.OutputCount)
						MarkModule(m2);
				}
		}
		/// <summary>
		/// Вызывается при сортировке по порядку обработки
		/// </summary>
		/// <param name="x">Первый объект сравнения</param>
		/// <param name="y">Второй объект сравнения</param>
		/// <returns>0 - равны, 1 - первый объект больше второго, -1 - первый объект меньше второго</returns>
		private static int CompareModulesByOrder(Module x, Module y)
		{
			return x.InternalData.Order.CompareTo(y.InternalData.Order);
		}
		/// <summary>
		/// Вызывается при детальной сортировке
		/// </summary>
		/// <param name="x">Первый объект сравнения</param>
		/// <param name="y">Второй объект сравнения</param>
		/// <returns>0 - равны, 1 - первый объект больше второго, -1 - первый объект меньше второго</returns>
		private static int CompareModulesByOrderFull(Module x, Module y)
		{
			if (x.InternalData.Order != y.InternalData.Order)
				return x.InternalData.Order.CompareTo(y.InternalData.Order);
			if (x.InternalData.Priority != y.InternalData.Priority)
				return x.InternalData.Priority.CompareTo(y.InternalData.Priority);
			if (x.InternalData.InputOrderIndex != y.InternalData.InputOrderIndex)
				return x.InternalData.InputOrderIndex.CompareTo(y.InternalData.InputOrderIndex);
			return x.Name.CompareTo(y.Name);
		}
		/// <summary>
		/// Вызывается при сортировке по приоритету
		/// </summary>
		/// <param name="x">Первый объект сравнения</param>
		/// <param name="y">Второй объект сравнения</param>
		/// <returns>0 - равны, 1 - первый объект больше второго, -1 - первый объект меньше второго</returns>
		private static int CompareModulesByPriority(Module x, Module y)
		{
			// Negated so that higher priority comes first.
			return -x.InternalData.Priority.CompareTo(y.InternalData.Priority);
		}

		/// <summary>
		/// Возвращает и/или устанавливает темп, общий для всех контейнеров
		/// </summary>
		[Category("Device")]
		[PropertyOrder(2)]
		public double BPM
		{
	        get { return Bpm; }
			set { Bpm = value; }
		}
		
        /// <summary>
        /// Static, so BPM is shared by all containers.
        /// </summary>
        private static double Bpm = 120.0;

		/// <summary>
		/// Возвращает и/или устанавливает частоту дискретизации контейнера
		/// </summary>
		[Category("Device")]
		[PropertyOrder(1)]
		public double SampleRate
		{
			get { return InnerSampleRate; }
			set { UpdateSampleRate(value, true); }
		}
		/// <summary>
		/// Устанавливает новую частоту дискретизации
		/// <param name="samplerate">Новая частота дискретизации</param>
		/// <param name="outside">Является ли установка частоты дискретизации внешней, выполняемой пользователем или внутренней</param>
		/// </summary>
		
		internal virtual void UpdateSampleRate(double samplerate, bool outside = false)
		{
			InnerSampleRate = samplerate;
			if (outside)
			{
				if (Container == null || Container == Default)
					UpdateSampleRate(samplerate);
				else
					Container.UpdateSampleRate(samplerate, true);
			}
			else
			{
				foreach (var module in Modules)
				{
					var cont = module as ModuleContainer;
					if(cont != null)
						cont.UpdateSampleRate(samplerate);
				}
			}
		}

		public override void AfterAdd()
		{
			// Takes the rate of the new parent when the module is added.
			UpdateSampleRate(Container.SampleRate);
		}

		/// <summary>
		/// Выполняет поиск модуля по строковому идентификатору, включая вложенные контейнеры. Будет найден один модуль - первый из найденных
		/// </summary>
		/// <param name="stringID">Строковый идентификатор модуля</param>
		public Module Find(string stringID)
		{
			// Searches the direct children first, then nested containers, so a closer match wins.
			foreach (var m in Modules)
				if (m.StringID == stringID)
					return m;

			foreach (var m in Modules)
			{
				var container = m as ModuleContainer;
				if (container != null)
				{
					var sub = container.Find(stringID);
					if (sub != null)
						return sub;
				}
			}
			return null;
		}

		/// <summary>
		/// Проверяет, содержится ли модуль в контейнере
		/// </summary>
		/// <param name="module">Модуль для поиска в контейнере</param>
		public bool Contains(Module module)
		{
			return Modules.Contains(module);
		}
		/// <summary>
		/// Добавляет модуль в контейнер
		/// </summary>
		/// <param name="module">Добавляемый модуль</param>
		public void Add(Module module)
		{
			// The module is first removed from its previous container, so a module is never in two
			// containers at once.
			module.Container?.Remove(module);

			var mi = module as PortIn;
			if (mi != null)
			{
				PortIn.Add(mi);
				// A new port takes the next free slot, equal to the current input or output count.
				mi.index = Input.Length;
				AddInput();
				RefreshScheme(this);
			}
			var mo = module as PortOut;
			if (mo != null)
			{
				PortOut.Add(mo);
				mo.index = Output.Length;
				AddOutput();
				RefreshScheme(this);
			}

			Modules.Add(module);
			module.Container = this;
			module.AfterAdd();
		}
		/// <summary>
		/// Добавляет массив модулей в контейнер
		/// </summary>
		/// <param name="mc">Добавляемый массив модулей</param>
		public void Add(Module[] mc)
		{
			foreach (var m in mc)
			{
				Add(m);
			}
		}
		/// <summary>
		/// Добавляет модули, скрытые внутри ModuleCollector'a, в контейнер 
		/// </summary>
		/// <param name="mc">Добавляемый ModuleCollector</param>
		public void Add(ModuleCollector mc)
		{
			foreach (var module in mc.Modules)
			{
				Add(module);
			}
		}
		/// <summary>
		/// Удаляет модуль из контейнера
		/// </summary>
		/// <param name="module">Удаляемый модуль</param>
		public void Remove(Module module)
		{
			if (Modules.Contains(module))
			{
				var mi = module as PortIn;
				if (mi != null)
				{
					module.UnWireOutput(0);
					PortIn.Remove(mi);
					RemoveInput(mi.Index);
					// Remaining ports are renumbered so that indexes stay dense after a removal.
					for (int i = 0; i < PortIn.Count; i++) PortIn[i].index = i;
				}
				var mo = module as PortOut;
				if (mo != null)
				{
					module.UnWireInput(0);
					PortOut.Remove(mo);
					RemoveOutput(mo.Index);
					for (int i = 0; i < PortOut.Count; i++) PortOut[i].index = i;
				}
				module.BeforeRemove();
				Modules.Remove(module);
				// A removed module goes back to Default, never to null.
				module.Container = Default;
			}
		}
		/// <summary>
		/// Удаляет модули, соединенные в ModuleCollector-е из контейнера
		/// </summary>
		/// <param name="mc">Модули, соединенные в ModuleCollector-е, подлежащие к удалению из контейнера</param>
		public void Remove(ModuleCollector mc)
		{
			foreach (var m in mc.Modules)
				Remove(m);
		}

		public static ModuleContainer operator +(ModuleContainer container, Module module)
		{
			container.Add(module);
			return container;
		}
		public static ModuleContainer operator -(ModuleContainer container, Module module)
		{
			container.Remove(module);
			return container;
		}

		public static ModuleContainer operator +(ModuleContainer container, ModuleCollector mc)
		{
			container.Add(mc);
			return container;
		}
		public static ModuleContainer operator -(ModuleContainer container, ModuleCollector mc)
		{
			container.Remove(mc);
			return container;
		}

		public IEnumerator<Module> GetEnumerator()
		{
			foreach (var module in Modules)
			{
				yield return module;
			}
		}
		IEnumerator IEnumerable.GetEnumerator()
		{
			foreach (var module in Modules)
			{
				yield return module;
			}
		}

		public override string ToString()
		{
			return "[" + Name + "]";
		}

		#region Containers

		public static ModuleContainer Root;

		public static DefaultContainer Default;

		#endregion
	}

	[Serializable]
	public class DefaultContainer : ModuleContainer
	{
		public DefaultContainer() { }
	}
}
