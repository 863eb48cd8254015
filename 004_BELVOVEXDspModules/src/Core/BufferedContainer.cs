namespace BELVOVEX.Dsp.Modules.Core
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// Контейнер, который вычисляет в параллельном потоке
    /// и сохраняет потоки сигнала в буферы, что позволяет
    /// выполнять обработку существенно быстрее.
    /// </summary>
    [Serializable]
    public class BufferedContainer: ModuleContainer, IStartStop, IBuffer
    {
        /// <summary>
        /// поток
        /// </summary>
        [NonSerialized]
        Thread thread;

        /// <summary>
        /// Объект пробуждения потока
        /// </summary>
        [NonSerialized]
        AutoResetEvent event_wait;

        /// <summary>
        /// Буфер
        /// </summary>
        [NonSerialized]
        double[][] buffers;

        /// <summary>
        /// Поток запущен
        /// </summary>
        [NonSerialized]
        volatile bool thread_started;

        /// <summary>
        /// Сигнал на завершение потока
        /// </summary>
        [NonSerialized]
        volatile bool thread_must_exit;

        /// <summary>
        /// Размер буфера в сэмплах
        /// </summary>
        int buffer_size;

        /// <summary>
        /// Позиция чтения
        /// </summary>
        [NonSerialized]
        volatile int readpos;

        /// <summary>
        /// Позиция записи
        /// </summary>
        [NonSerialized]
        volatile int writepos;

        /// <summary>
        /// Число записаннх и незабранных сэмплов
        /// </summary>
        [NonSerialized]
        volatile int written_samples;

        public BufferedContainer()
            : this(16384, 2, "")
        {
        }

        /// <summary>
        /// Конструктор.
        /// </summary>
        public BufferedContainer(int buffer_size, int out_count, string name = "")
            : base(0, out_count, name)
        {
            Description = "выполняет вычисления в параллельном потоке";
            this.buffer_size = buffer_size;

			Init();
        }

        /// <summary>
        /// Инициализация, выделение памяти...
        /// </summary>
        public override void Init()
        {
            // One ring per output, each holding buffer_size samples; called again after the output
            // count changes.
            buffers = new double[Output.Length][];
            for (int i = 0; i < Output.Length; i++)
            {
                buffers[i] = new double[buffer_size];
            }

            // объект синхронизации
            if (event_wait == null)
            {
                event_wait = new AutoResetEvent(false);
            }
            base.Init();
        }
        
        public bool Master
        {
            get;
            set;
        }

        #region IStartStop Members

        /// <summary>
        /// Признак того, что поток запущен
        /// </summary>
        public bool Started
        {
            get { return thread_started; }
        }

        /// <summary>
        /// Событие на остановку потока
        /// </summary>
        [field:NonSerialized]
        public event StopEventHandler Stopped;

        /// <summary>
        /// Событие на переполнение буфера
        /// </summary>
        [field: NonSerialized]
        public event EventHandler BufferOverrun;
    

        /// <summary>
        /// Запуск потока для расчетов
        /// </summary>
        public bool Start()
        {
            thread = new Thread(ThreadFunc);
            thread.IsBackground = true;
            thread_must_exit = false;
            
            thread.Start();
            // Set after the thread starts, so Process calls made before this line can start a
            // second thread.
            thread_started = true;
            return thread_started;
        }

        /// <summary>
        /// Остановка потока, вызывается извне
        /// </summary>
        public void Stop(bool wait = true)
        {
            thread_must_exit = true;
            event_wait.Set();

            // ждать, пока поток не завершится
            if(wait)
            {
                // Waits up to 5000 ms for the loop to notice thread_must_exit, then aborts the
                // thread.
                if(!thread.Join(5000))
                {
					thread.Abort();
                }

                // Cleared only when waiting; with wait set to false, Started stays true after a
                // stop request.
                thread_started = false;
            }
        }
        #endregion

		/// <summary>
		/// сброс
		/// </summary>
		public override void Reset()
		{
			// The worker computes its batches under GlobalLocker, so taking it here keeps Reset
			// from running between the worker's steps while the thread goes on.
			lock (GlobalLocker)
			{
				readpos = 0;
				writepos = 0;
				written_samples = 0;

				for (int i = 0; i < buffers.Length; i++)
				{
					for (int j = 0; j < buffer_size; j++)
					{
						buffers[i][j] = 0;
					}
				}
				base.Reset();
			}
		}
    
        /// <summary>
        /// Основная функция потока
        /// </summary>
        void ThreadFunc()
        {
            while (!thread_must_exit)
            {
                // выясняем, сколько семплов читать перед тем, 
                // как заблокироваться
                int ss = buffer_size - written_samples;

                // The shared lock is held for the whole batch, so other holders of GlobalLocker
                // wait until the batch is done.
                lock (GlobalLocker)
                {
                    // считаем сэмплы
                    for (int i = 0; i < ss; i++)
                    {
                        // all but the PortOut modules: only Process writes the container's outputs
                        foreach (Module m in Modules)
                        {
                            if (!(m is PortOut))
                                m.Process();
                        }
                        Position++;

                        // запишем их в буфер
                        for (int j = 0; j < Output.Length; j++)
                        {
                            // The value is stored at writepos before the position advances, so the
                            // reader never sees a slot counted in written_samples before it is
                            // filled.
                            buffers[j][writepos] = PortOut[j].Input[0].Value;
                        }
                        
                        // и сдвинемся
                        int new_pos = (writepos + 1) % buffer_size;
                        Interlocked.Exchange(ref writepos, new_pos);

                        // увеличим число записаннх и незабранных сэмплов
                        Interlocked.Increment(ref written_samples);
                    }
                }

                // если слишком много, подождем, пока заберут
                while (written_samples >= buffer_size && !thread_must_exit)
                {
                    Thread.Sleep(1);
                }
            }
        }

        /// <summary>
        /// Обработка.
        /// </summary>
        public override void Process()
        {
            // если поток не запущен, запустим его
            if (!thread_started)
            {
                Start();
            }

            // выходные данные берем из буфера, а не из моделей
            while (written_samples < 1 && !thread_must_exit)
            {
                // A caller holding GlobalLocker (the runtime thread) gives it up while waiting,
                // so the worker can compute under it.
                if (Monitor.IsEntered(GlobalLocker))
                    Monitor.Wait(GlobalLocker, 1);
                else
                    Thread.Sleep(1);
            }

            // output
            for (int j = 0; j < Output.Length; j++)
            {
                // Outputs come from the ring, not from the child modules, so they lag the
                // computation by the number of buffered samples.
                Output[j].Value = buffers[j][readpos];
            }

            // сдвиг
            int new_pos = (readpos + 1) % buffer_size;
            // The slot is read before readpos and the count change, so the producer cannot refill
            // it while it is being copied.
            Interlocked.Exchange(ref readpos, new_pos);
            Interlocked.Decrement(ref written_samples);
        }
        

        #region
        /// <summary>
        /// The operators change the container in place and return that same instance.
        /// </summary>
        public static BufferedContainer operator +(BufferedContainer container, Module module)
        {
            container.Add(module);
            return container;
        }
        public static BufferedContainer operator -(BufferedContainer container, Module module)
        {
            container.Remove(module);
            return container;
        }
        public static BufferedContainer operator +(BufferedContainer container, ModuleCollector mc)
        {
            foreach (Module m in mc.Modules)
            {
                container.Add(m);
            }
            return container;
        }
        public static BufferedContainer operator -(BufferedContainer container, ModuleCollector mc)
        {
            foreach (Module m in mc.Modules)
            {
                container.Remove(m);
            }
            return container;
        }
        #endregion
    }
}
