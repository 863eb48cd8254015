using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

// ReSharper disable once CheckNamespace
namespace BELVOVEX.Dsp.Modules.Core
{
	/// <summary>
	/// Обертка для объекта интерфейса IRunTime с информацией о количестве доступных сэмплов
	/// </summary>
	[Serializable]
	public class IRuntimeWrapper
	{
		/// <summary>
		/// Starts with zero samples until the first UpdateAvailableSamples call in the runtime
		/// thread.
		/// </summary>
		public IRuntimeWrapper(IRunTime module)
		{
			this.module = module;
			this.samples = 0;
		}
		public IRunTime module;
		public int samples;

		/// <summary>
		/// Caches the device count so the runtime loop can order modules by it without querying the
		/// device again during the sort.
		/// </summary>
		public void UpdateAvailableSamples()
		{
			samples = module.GetAvailableSamples();
		}
		public override string ToString()
		{
			return samples + ", " + module.GetType();
		}
	}

	/// <summary>
	/// Контейнер, поддерживающий формирование аудио (содержит блоки ввода и вывода аудио)
	/// </summary>
	[Serializable]
	public class RuntimeContainer : ModuleContainer
	{
		/// <summary>
		/// States of the runtime thread; each loop pass runs one state, and most states move to the
		/// next one themselves.
		/// </summary>
		private enum ThreadState
		{
			STOPPED,
			ENUMERATE_RUNTIME_MODULES,
			INIT_DEVICES,
			START_DEVICES,
			WAIT_FOR_BUFFERS,
			STOP_DEVICES,
			FREE_DEVICES
		}
		/// <summary>
		/// Коллекция обернутых IRuntime-модулей
		/// </summary>
		private List<IRuntimeWrapper> RunModules;
		/// <summary>
		/// Список модулей, не прошедших инициализацию
		/// </summary>
		private List<IRuntimeWrapper> failedModules;

		/// <summary>
		/// Текущее состояние контейнера
		/// </summary>
		[NonSerialized]
		private volatile ThreadState Status;
		/// <summary>
		/// Ссылка на поток симуляции
		/// </summary>
		[NonSerialized]
		private Thread thread;
		/// <summary>
		/// Признак цикла симуляции
		/// </summary>
		[NonSerialized]
		private bool in_work;
		/// <summary>
		/// Принудительный вызов выхода из потока симуляции
		/// </summary>
		[NonSerialized]
		private bool must_exit;
		/// <summary>
		/// Внешний вызов перезапуска симуляции
		/// </summary>
		[NonSerialized]
		private bool must_started;
		/// <summary>
		/// Внешний вызов остановки симуляции
		/// </summary>
		[NonSerialized]
		private bool must_stopped;
		/// <summary>
		/// Разделяемый объект для сигнализирования потоку симуляции
		/// </summary>
		[NonSerialized]
		private AutoResetEvent evt_sleep;
		/// <summary>
		/// Разделяемый объект для сигнализирования о запуске цикла симуляции
		/// </summary>
		[NonSerialized]
		private AutoResetEvent evt_thread_started;
		/// <summary>
		/// Разделяемый объект для сигнализирования об обработке цикла симуляции
		/// </summary>
		[NonSerialized]
		private AutoResetEvent evt_thread_tick;
		[NonSerialized]
		private AutoResetEvent evt_start_waiter;
		[NonSerialized]
		private AutoResetEvent evt_stop_waiter;
		[NonSerialized]
		private AutoResetEvent evt_audio_initialized;
		[NonSerialized]
		private AutoResetEvent evt_buffer_ready;

		/// <summary>
		/// Последняя ошибка
		/// </summary>
		[NonSerialized]
		private Exception last_exception;

		/// <summary>
		/// Признак работы в режиме симуляции
		/// </summary>
		public bool Started { get; private set; }

		/// <summary>
		/// Создает runtime-контейнер
		/// </summary>
		/// <exception cref="Exception">Исключения при создании объектов симуляции в отдельном потоке</exception>
		public RuntimeContainer()
			: this(0, 0)
		{
		}
		/// <summary>
		/// Создает runtime-контейнер
		/// </summary>
		/// <param name="input_count">Количество входов контейнера</param>
		/// <param name="output_count">Количество выходов контейнера</param>
		/// <exception cref="Exception">Исключения при создании объектов симуляции в отдельном потоке</exception>
		public RuntimeContainer(int input_count, int output_count)
			: base(input_count, output_count)
		{
			Init();
		}
		/// <summary>
		/// Создает runtime-контейнер
		/// </summary>
		/// <param name="input_count">Количество входов контейнера</param>
		/// <param name="output_count">Количество выходов контейнера</param>
		/// <param name="name">Имя контейнера</param>
		/// <exception cref="Exception">Исключения при создании объектов симуляции в отдельном потоке</exception>
		public RuntimeContainer(int input_count, int output_count, string name)
			: base(input_count, output_count, name)
		{
			Init();
		}
		public RuntimeContainer(string name)
			: base(0, 0, name)
		{
			Init();
		}

		/// <summary>
		/// Выполняет подготовку к формированию, создает поток формирования
		/// </summary>
		/// <exception cref="Exception">Исключения при создании объектов симуляции в отдельном потоке</exception>
		public override void Init()
		{
			foreach (var m in Modules)
				m.Init();

			// Lists are rebuilt on every Init, so a restart after a stop timeout begins with no
			// wrapped modules.
			RunModules = new List<IRuntimeWrapper>(8);
			failedModules = new List<IRuntimeWrapper>(8);

			// инициализируем события
			if (evt_sleep == null)
				evt_sleep = new AutoResetEvent(false);
			if (evt_thread_started == null)
				evt_thread_started = new AutoResetEvent(false);
			if (evt_thread_tick == null)
				evt_thread_tick = new AutoResetEvent(false);

			if (evt_start_waiter == null)
				evt_start_waiter = new AutoResetEvent(false);
			if (evt_stop_waiter == null)
				evt_stop_waiter = new AutoResetEvent(false);

			if (evt_audio_initialized == null)
				evt_audio_initialized = new AutoResetEvent(false);


			in_work = false;
			must_exit = false;
			must_started = false;
			must_stopped = false;
			// A new thread is created on each call; Init blocks until that thread has signalled
			// that it started.
			thread = new Thread(thread_func);
			thread.Name = "Runtime";
			thread.Priority = ThreadPriority.Highest;
			thread.SetApartmentState(ApartmentState.STA);
			// The events are cleared before Start so that the wait below returns only on the new
			// thread's signal.
			evt_start_waiter.Reset();
			evt_thread_started.Reset();
			thread.Start();
			evt_thread_started.WaitOne();
		}
		/// <summary>
		/// Запускает симуляцию
		/// </summary>
		public void Start()
		{
			// Clears the stop request first so that a pending stop does not cancel this start in
			// WAIT_FOR_BUFFERS.
			must_stopped = false;
			must_started = true;
			Started = true;
			// Wakes the thread out of its 50 ms wait in STOPPED so the start takes effect at once.
			evt_sleep.Set();
		}

		/// <summary>
		/// Останавливает симуляцию
		/// </summary>
		public void Stop(bool wait = false)
		{
			// Drops the signal the idle STOPPED state left, so the wait below sees only a stop
			// that happens after this request.
			evt_stop_waiter.Reset();
			must_started = false;
			must_stopped = true;
			Started = false;
			// Waits up to 3 s for the thread to reach STOPPED; on timeout the thread is aborted, a
			// new one is made by Init, and the exception is then thrown.
			if (!evt_stop_waiter.WaitOne(3000))
			{
				thread.Abort();
				Init();
				throw new Exception("Stop timeout");
			}
		}

		/// <summary>
		/// Only sets the stop flag; must_started keeps its value, so FREE_DEVICES clears the flag,
		/// goes back to enumeration and the devices are rebuilt.
		/// </summary>
		public void ReInitialize()
		{
			must_stopped = true;
		}

		/// <summary>
		/// Выполняет освобождение ресурсов каждого контейнера с помощью Dispose
		/// </summary>
		public override void Dispose()
		{
			// Setting must_exit with must_stopped lets the thread run through STOP and FREE and
			// leave its loop from STOPPED, but Dispose does not wait for that.
			must_exit = true;
			must_started = false;
			must_stopped = true;
			evt_sleep.Set();
			base.Dispose();
		}

		/// <summary>
		/// Функция, запускаемая в потоке симуляции
		/// </summary>
		private void thread_func()
		{
			// Releases Init, which blocks until this signal arrives.
			evt_thread_started.Set();
			in_work = true;
			while (in_work)
			{
				evt_thread_tick.Set();

				switch (Status)
				{
					case ThreadState.ENUMERATE_RUNTIME_MODULES:
						// Modules are sorted and reset before each run so processing starts from
						// position 0 in wire order.
						Sort(true);
						Reset();
						RunModules.Clear();
						foreach (var m in Modules)
						{
							bool enabled = true;
							var check = m as IEnable;
							if (check != null)
								enabled = check.Enabled;
							var inter = m as IRunTime;
							// Only enabled IRunTime modules take part; a module without IEnable
							// counts as enabled.
							if (inter != null && enabled)
								RunModules.Add(new IRuntimeWrapper(inter));
						}
						Status = ThreadState.INIT_DEVICES;
						break;
					case ThreadState.INIT_DEVICES:
						failedModules.Clear();
						foreach (var wr in RunModules)
						{
							if (!wr.module.InitDevice())
								failedModules.Add(wr);
						}
						// Failed modules are removed after the loop, because removing from
						// RunModules while iterating it would throw.
						foreach (var wr in failedModules)
						{
							RunModules.Remove(wr);
						}
						Status = ThreadState.START_DEVICES;
						break;
					case ThreadState.START_DEVICES:
						foreach (var wr in RunModules)
						{
							wr.module.StartDevice();
						}
						Status = ThreadState.WAIT_FOR_BUFFERS;
						Thread.Yield();
						break;
					case ThreadState.WAIT_FOR_BUFFERS:
						foreach (var m in RunModules)
							m.UpdateAvailableSamples();
						// A stop is checked only after the counts are updated, so no samples are
						// processed once stop has been requested.
						if (must_stopped)
							Status = ThreadState.STOP_DEVICES;
						else
						{
							// Selection sort that moves the largest count to the end, leaving the
							// smallest count at index 0.
							for (int i = RunModules.Count - 1; i > 0; i--)
							{
								var maxmodule = RunModules[0];
								int maxindex = 0;
								for (int j = 1; j <= i; j++)
								{
									if (RunModules[j].samples > maxmodule.samples)
									{
										maxmodule = RunModules[j];
										maxindex = j;
									}
								}
								if (maxindex != i)
								{
									RunModules[maxindex] = RunModules[i];
									RunModules[i] = maxmodule;
								}
							}

							// Processes only as many samples as the slowest device has ready, e.g.
							// counts 256, 480 and 300 give 256 passes; with no devices nothing is
							// processed.
							int mto = 0;
							if (RunModules.Count > 0)
								mto = RunModules[0].samples;
							if (mto == 0)
								Thread.Yield();
							else
							{
								// Holds the global lock for the whole batch so Sort and other
								// users of the lock cannot change modules in the middle of it.
								lock (Module.GlobalLocker)
								{
									for (int i = 0; i < mto; i++)
										Process();
								}
							}
						}
						break;
					case ThreadState.STOP_DEVICES:
						foreach (var wr in RunModules)
						{
							wr.module.StopDevice();
						}
						Status = ThreadState.FREE_DEVICES;
						break;
					case ThreadState.FREE_DEVICES:
						foreach (var wr in RunModules)
						{
							wr.module.ReleaseDevice();
						}
						if (must_started)
						{
							must_stopped = false;
							Status = ThreadState.ENUMERATE_RUNTIME_MODULES;
						}
						else
							Status = ThreadState.STOPPED;
						break;
					case ThreadState.STOPPED:
						// Set on every pass while stopped, so Stop also returns soon when the thread
						// is already idle.
						evt_stop_waiter.Set();
						if (must_exit)
							in_work = false;
						else
						{
							// The 50 ms timeout lets the thread check must_exit and must_started
							// again even without a signal.
							evt_sleep.WaitOne(50);
							if (must_started)
								Status = ThreadState.ENUMERATE_RUNTIME_MODULES;
						}
						break;
				}
			}
		}

		public static RuntimeContainer operator +(RuntimeContainer container, Module module)
		{
			container.Add(module);
			return container;
		}
		public static RuntimeContainer operator -(RuntimeContainer container, Module module)
		{
			container.Remove(module);
			return container;
		}

		public static RuntimeContainer operator +(RuntimeContainer container, ModuleCollector mc)
		{
			container.Add(mc);
			return container;
		}
		public static RuntimeContainer operator -(RuntimeContainer container, ModuleCollector mc)
		{
			container.Remove(mc);
			return container;
		}
	}
}
