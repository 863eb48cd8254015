/*
 * Reads a line-based configuration file into two in-memory views: a flat map from lowercased
 * "section/key" paths to values, used by the path lookups, and a container of Section objects,
 * each with its own parameter map, used by Save and by section-level access. Values travel as
 * KeyValue objects whose implicit conversions turn stored text into numbers, booleans and dates,
 * while Section's implicit conversions carry typed values into the path-based indexer setter.
 * Lookups can be steered by two prefixes that name fallback folders. Once EnableRaisingEvents is
 * switched on after a file has been loaded or saved, a FileSystemWatcher and a 100 ms one-shot
 * timer reload the file into a fresh IniFile and compare it with the current contents. They then
 * raise added, removed and changed events for sections and values, posting them to the
 * synchronization context captured at construction when called from another context, and finally
 * adopt the fresh maps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.ComponentModel.Design;
using System.Reflection;
using System.Text;
using System.Threading;
using Environment=System.Environment;

namespace BELVOVEX.Ini
{
	/// <summary>
	/// Класс для работы с файлами конфигурации .ini
	/// </summary>
	public class IniFile:IDisposable, System.Collections.Generic.IEnumerable<IniFile.KeyValue>
	{
		#region Members

		/// <summary>
		/// Holds every Section of this file, keyed by lowercased title. A reload replaces it
		/// wholesale, so a reference held across a reload points at the old container.
		/// </summary>
		SectionContainer sectionContainer;
		
    /// <summary>
    /// Коллекция секций
    /// </summary>
    public SectionEnumerator Sections;
    /// <summary>
    /// Only a line whose trimmed text begins with this marker is skipped as a comment; a marker
    /// later in a line stays part of the key or value.
    /// </summary>
    private static readonly string CommentSymbol = ";";

    /// <summary>
    /// Кодировка используемая для чтения/записи файла
    /// </summary>
    public static Encoding encoding = Encoding.Default;
    #endregion
   
    #region FileSystemWatcher
    
    /// <summary>
    /// One-shot debounce timer. It is created dormant on the first watcher start and re-armed for
    /// 100 ms by each change notification, so a burst of writes leads to a single reload 100 ms
    /// after the last one.
    /// </summary>
    System.Threading.Timer timer_appini_delayed_update;
		/// <summary>
		/// Watches only the file named by Filename, for renames and last-write changes; only its
		/// Changed event is handled.
		/// </summary>
		System.IO.FileSystemWatcher IniFileWatcher;
    #endregion
		#region Event

		#region EventArgs
		#region SectionChangedEventArgs

		/// <summary>
		/// SectionChangedEventArgs
		/// </summary>
		public class SectionChangedEventArgs:EventArgs
		{
			public Section Section;

			/// <summary>
			/// For an added or changed section this is the object from the freshly loaded copy; for
			/// a removed one it is the object that was live before the reload.
			/// </summary>
			public SectionChangedEventArgs(Section section)
			{
				Section = section;
			}
		}
		#endregion
		#region ValueChangedEventArgs

		/// <summary>
		/// ValueChangedEventArgs
		/// </summary>
		public class ValueChangedEventArgs : EventArgs
		{
			/// <summary>
			/// Every property below reads through to this one KeyValue.
			/// </summary>
			protected KeyValue keyvalue;
			

			/// <summary>
			/// For added and changed values the wrapped KeyValue comes from the fresh copy; for
			/// removed values it is the old entry.
			/// </summary>
			public ValueChangedEventArgs(KeyValue keyvalue)
			{
				this.keyvalue = keyvalue;
			}

			public string Title
			{
				get
				{
					return keyvalue.Title;
				}
			}
			public string FullKey
			{
				get
				{
					return keyvalue.FullKey;
				}
			}
			public string Key
			{
				get
				{
					return keyvalue.Key;
				}
			}
			/// <summary>
			/// Returns the whole KeyValue, so handlers can apply its implicit conversions to get
			/// typed values.
			/// </summary>
			public KeyValue Value
			{
				get
				{
					return keyvalue;
				}
			}
		}
		#endregion
		#endregion
		
		#region delegate
		/// <summary>
		/// Both delegates are invoked either directly or through SynchronizationContext.Post, with
		/// this IniFile as sender.
		/// </summary>
		public delegate void SectionChangedEventHandler(object sender, SectionChangedEventArgs e);
		public delegate void ValueChangedEventHandler(object sender, ValueChangedEventArgs e);
		#endregion
    #region Events
		/// <summary>
		/// Raised during a reload, once for each section present only in the new file.
		/// </summary>
		public event SectionChangedEventHandler SectionAdded;

		/// <summary>
		/// Raised once for each section present only in the contents held before the reload.
		/// </summary>
		public event SectionChangedEventHandler SectionRemoved;

		/// <summary>
		/// Raised once for each section that exists in both versions and gained, lost or changed at
		/// least one key. Sections already reported as added or removed are not repeated here.
		/// </summary>
		public event SectionChangedEventHandler SectionChanged;

    /// <summary>
    /// Value events follow all section events, in the order added, removed, changed; ValueChanged
    /// carries the new KeyValue.
    /// </summary>
    public event ValueChangedEventHandler ValueAdded;
		public event ValueChangedEventHandler ValueRemoved;
		public event ValueChangedEventHandler ValueChanged;

    #endregion
		#endregion

		#region Properties
		#region ro
		/// <summary>
		/// Последнее имя файла конфигурации с которым выполнялась какая-либо работа
		/// </summary>
		public string Filename { get; private set; } = "";

    /// <summary>
    /// Flat index of values, keyed by lowercased section title, '/', lowercased key; keys outside
    /// any section are stored as "/key". Load, SetKeyValue and the Section indexer setter write it,
    /// while the path lookups, enumeration and the reload diff read it.
    /// </summary>
    Dictionary<string, KeyValue> Keys = new Dictionary<string, KeyValue>();
    #endregion

    #region public
    /// <summary>
    /// Stored lowercased by the setter because every key in Keys is lowercased. GetKeyValue and
    /// Contains place it in front of the minor prefix when building candidate paths.
    /// </summary>
    string majorprefix = "";

		/// <example>
		/// iniFile.MajorPrefix = ""; iniFile.MinorPrefix = "windows"; // задание префиксов поиска
		/// string prefix = iniFile["prefixuser", ""];  
		/// //  ищет параметр "windows/prefixuser", а если его нет, то параметр "prefixuser"
		/// </example>
		public string MajorPrefix
		{
			get
			{
				return majorprefix;
			}
			set
			{
				majorprefix = value.ToLower();
			}
		}
		string minorprefix = "";

		/// <summary>
		/// Папка в файле конфигурации в которую будет выполняться поиск параметра, если этого параметра нет в основной папке
		/// </summary>
		/// <example>
		/// iniFile.MajorPrefix = ""; iniFile.MinorPrefix = "windows"; // задание префиксов поиска
		/// string prefix = iniFile["prefixuser", ""];  
		/// //  ищет параметр "windows/prefixuser", а если его нет, то параметр "prefixuser"
		/// </example>
		public string MinorPrefix
		{
			get
			{
				return minorprefix;
			}
			set
			{
				minorprefix = value.ToLower();
			}
		}

    /// <summary>
    /// Mirrors whether a watcher is running. The setter acts only on a real change, so setting true
    /// twice starts one watcher.
    /// </summary>
    bool enableRaisingEvents;
    /// <summary>
    /// Изменяет значение, указывающее, включает ли компонент <see cref="System.IO.FileSystemWatcher"/> 
    /// свойства события; в противном случае — <strong>false</strong>.
    /// </summary>
    /// <value>
    /// <strong>true</strong>, если включен <see cref="System.IO.FileSystemWatcher"/>; 
    /// в противном случае — <strong>false</strong>. Значением по умолчанию является <strong>false</strong>.
    /// </value>
    /// <seealso cref="System.IO.FileSystemWatcher.EnableRaisingEvents"/>
    public bool EnableRaisingEvents
    {
      get
      {
        return enableRaisingEvents;
      }

      set
      {
        if (value && !enableRaisingEvents)
        {
          // StartIniFileWatcher reads Filename, so a file must have been loaded or saved first.
          StartIniFileWatcher();
        }
        else if (!value && enableRaisingEvents)
        {
          StopIniFileWatcher();
        }
        enableRaisingEvents = value;
      }

    }
    #endregion
    #endregion

    #region Methods

    #region Ctor
    /// <summary>
    /// конструктор
    /// </summary>
    public IniFile()
		{
			// Captures the context of the constructing thread, for example a UI thread, so that
			// reload events can later be posted back to it; it is null when none was set.
			gui_context=SynchronizationContext.Current;
			{
				// The enumerator wraps this exact container, so the two have to be replaced
				// together, as the reload does.
				sectionContainer = new SectionContainer(this);
				Sections = new SectionEnumerator(sectionContainer);
			}
		}

    /// <summary>
    /// Конструктор, загружает файл конфигурации в новый объект
    /// </summary>
    /// <param name="filename">
    /// Имя файла для загрузки
    /// </param>
    public IniFile(string filename)
    {
      gui_context = SynchronizationContext.Current;
      {
        sectionContainer = new SectionContainer(this);
        Sections = new SectionEnumerator(sectionContainer);
      }
        // Load resolves a relative name against the assembly directory and creates an empty file
        // when none exists, so this constructor leaves a file on disk in either case.
        this.Load(filename);
    }
    #endregion
    #region Sync events
    void StartIniFileWatcher()
		{
      // The timer is created once with an infinite due time, so it stays idle until the first
      // change, and it is reused across watcher restarts.
      if(timer_appini_delayed_update == null)
      {
        timer_appini_delayed_update = new Timer(DelayedUpdate_App, null, Timeout.Infinite, Timeout.Infinite);
      }
      // Replacing an existing watcher first detaches and disposes it, so at most one watcher feeds
      // the timer.
      if (IniFileWatcher != null)
			{
				StopIniFileWatcher();
			}
			IniFileWatcher = new FileSystemWatcher();
			IniFileWatcher.Path = Path.GetDirectoryName(Filename);
			IniFileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
			IniFileWatcher.Filter = Path.GetFileName(Filename);
			IniFileWatcher.Changed += new FileSystemEventHandler(Watcher_Changed);
			IniFileWatcher.EnableRaisingEvents = true;
		}

		void StopIniFileWatcher()
		{
			// Raising is disabled before the handler is unhooked. The timer is left untouched, so
			// a reload already scheduled can still run.
			IniFileWatcher.EnableRaisingEvents = false;
			IniFileWatcher.Changed -= Watcher_Changed;
			IniFileWatcher.Dispose();
			IniFileWatcher = null;
		}


		void Watcher_Changed(object sender, System.IO.FileSystemEventArgs e)
		{
			// Due time 100 ms, period infinite: each notification restarts the countdown instead
			// of queuing another reload.
			timer_appini_delayed_update.Change(100, Timeout.Infinite);
		}
  
		/// <summary>
		/// Context captured at construction. The reload compares it with the current context to
		/// choose between Post and a direct call.
		/// </summary>
		SynchronizationContext gui_context;

    #region Синхронные делегаты

    /// <summary>
    /// These wrappers match the SendOrPostCallback shape that Post needs and cast the state back to
    /// the event args; with no subscribers nothing is called.
    /// </summary>
    void dSectionAdded(object state)
    {
      SectionAdded?.Invoke(this, state as SectionChangedEventArgs);
    }



    void dSectionRemoved(object state)
    {
      SectionRemoved?.Invoke(this, state as SectionChangedEventArgs);
    }


    void dSectionUpdated(object state)
    {
      SectionChanged?.Invoke(this, state as SectionChangedEventArgs);
    }


    void dValueAdded(object state)
    {
      ValueAdded?.Invoke(this, state as ValueChangedEventArgs);
    }

    void dValueRemoved(object state)
    {
      ValueRemoved?.Invoke(this, state as ValueChangedEventArgs);
    }

    void dValueChanged(object state)
    {
      ValueChanged?.Invoke(this, state as ValueChangedEventArgs);
    }

    #endregion

    /// <summary>
    /// Runs on a thread-pool thread when the debounce timer fires. It loads the file afresh, then
    /// compares sections by title and values by full key. Both sides are merged with an order mark
    /// (0 current, 1 new), sorted and walked in pairs, so an item seen once is added or removed and
    /// one seen twice is kept, or reported as changed if a value's text differs. Events are raised
    /// for all differences, and then the fresh maps replace the live ones.
    /// </summary>
    void DelayedUpdate_App(object state)
    {
      IniFile newini;
      // An exception here would end the process, since no one catches it on the timer thread. A
      // file still held by its writer is read again 100 ms later; a file that does not load (a
      // repeated key) leaves the current contents as they are.
      try
      {
        newini = new IniFile(Filename);
      }
      catch (IOException)
      {
        timer_appini_delayed_update.Change(100, Timeout.Infinite);
        return;
      }
      catch (ArgumentException)
      {
        return;
      }
      // Keyed by lowercased title. DictionaryUpdated maps to the Section object of the fresh copy.
      Dictionary<string, Section> DictionaryAdded = new Dictionary<string, Section>();
      Dictionary<string, Section> DictionaryRemoved = new Dictionary<string, Section>();
      Dictionary<string, Section> DictionaryUpdated = new Dictionary<string, Section>();

      #region section

      List<OrderedSection> SectionsList = new List<OrderedSection>();

      foreach (Section section in Sections)
      {
        SectionsList.Add(new OrderedSection(0, section.Title, section));
      }

      foreach (Section section in newini.Sections)
      {
        SectionsList.Add(new OrderedSection(1, section.Title, section));
      }

      // Titles are compared with their case, so "[Net]" becoming "[net]" is seen as one removed
      // and one added section.
      SectionsList.Sort(delegate (OrderedSection x, OrderedSection y)
      {
        return string.Compare(x.Title, y.Title);
      });

      // List.Sort is not stable, so a pair with the same title may come out new-before-old; this
      // pass swaps such pairs so that the entry with order 0 comes first. Checking adjacent pairs
      // suffices because each title occurs at most once per side, since the container keys are
      // unique lowercased titles.
      for (int i = 0; i < SectionsList.Count - 1; i++)
      {
        OrderedSection x = SectionsList[i];
        OrderedSection y = SectionsList[i + 1];
        if (x.Title == y.Title)
        {
          if (x.Order > y.Order)
          {
            SectionsList[i] = y;
            SectionsList[i + 1] = x;
          }
        }
      }

      // Example: current [a],[b] and new [b],[c] sort to a0, b0, b1, c1. a0 stands alone and is
      // recorded as removed, b0 and b1 are skipped together, and c1 alone is recorded as added.
      for (int i = 0; i < SectionsList.Count;)
      {
        OrderedSection x = SectionsList[i];
        if (i < SectionsList.Count - 1)
        {
          OrderedSection y = SectionsList[i + 1];
          if (x.Title == y.Title)
          {
            i += 2;
            continue;
          }
        }
        if (x.Order == 1) DictionaryAdded.Add(x.section.Title.ToLower(), x.section); else DictionaryRemoved.Add(x.section.Title.ToLower(), x.section);
        i++;
      }



      #region событие добавления секции
      foreach (KeyValuePair<string, Section> section in DictionaryAdded)
      {
        SectionChangedEventArgs arg = new SectionChangedEventArgs(section.Value);
        // Post queues the handler on the captured context and returns at once. When the timer
        // thread's context equals the captured one, both null included, the handler runs here
        // synchronously.
        if (gui_context != SynchronizationContext.Current)
        {
          gui_context.Post(dSectionAdded, arg);
        }
        else
        {
          dSectionAdded(arg);
        }

        // Each added section object is put into the live container too; the fresh copy keeps it,
        // so it survives the swap below. The container's Add sets its Owner to this container.
        sectionContainer.Add(section.Value);
      }
      #endregion

      #region событие удаления секции
      foreach (KeyValuePair<string, Section> section in DictionaryRemoved)
      {
        SectionChangedEventArgs arg = new SectionChangedEventArgs(section.Value);
        if (gui_context != SynchronizationContext.Current)
        {
          gui_context.Post(dSectionRemoved, arg);
        }
        else
        {
          dSectionRemoved(arg);
        }
        // Removal from the live container also sets the section's Owner to null.
        sectionContainer.Remove(section.Value);
      }
      #endregion

      #endregion

      #region event keyvalue
      // For a changed value, only the entry from the fresh copy is kept.
      List<OrderedKeyValue> DictionaryUpdatedValue = new List<OrderedKeyValue>();

      List<OrderedKeyValue> DictionaryAddedValue = new List<OrderedKeyValue>();

      List<OrderedKeyValue> DictionaryRemovedValue = new List<OrderedKeyValue>();

      List<OrderedKeyValue> KeyValuesList = new List<OrderedKeyValue>();

      foreach (KeyValuePair<string, KeyValue> keyvalue in Keys)
      {
        OrderedKeyValue ordkeyvalue = new OrderedKeyValue(0, keyvalue.Value);
        KeyValuesList.Add(ordkeyvalue);
      }

      foreach (KeyValuePair<string, KeyValue> keyvalue in newini.Keys)
      {
        OrderedKeyValue ordkeyvalue = new OrderedKeyValue(1, keyvalue.Value);
        KeyValuesList.Add(ordkeyvalue);
      }

      // Keys are compared by FullKey, which for a key outside any section is just the key name,
      // while the Keys map stores that key as "/key".
      KeyValuesList.Sort(delegate (OrderedKeyValue x, OrderedKeyValue y)
      {
        return string.Compare(x.keyvalue.FullKey, y.keyvalue.FullKey);
      });

      // Same ordering pass as for sections. It matters here because the second entry of a pair is
      // the one reported as changed.
      for (int i = 0; i < KeyValuesList.Count - 1; i++)
      {
        OrderedKeyValue x = KeyValuesList[i];
        OrderedKeyValue y = KeyValuesList[i + 1];
        if (x.keyvalue.FullKey == y.keyvalue.FullKey)
        {
          if (x.Order > y.Order)
          {
            KeyValuesList[i] = y;
            KeyValuesList[i + 1] = x;
          }
        }
      }

      for (int i = 0; i < KeyValuesList.Count;)
      {
        OrderedKeyValue x = KeyValuesList[i];
        if (i < KeyValuesList.Count - 1)
        {
          OrderedKeyValue y = KeyValuesList[i + 1];
          if (x.keyvalue.FullKey == y.keyvalue.FullKey)
          {
            // Example: old net/port = 80 and new net/port = 8080 sort to the pair (0, "80"), (1,
            // "8080"); the texts differ, so the new entry is recorded as changed. Equal texts
            // produce no event.
            if (x.keyvalue.Value != y.keyvalue.Value)
            {
              DictionaryUpdatedValue.Add(y);
            }
            i += 2;
            continue;
          }
        }
        if (x.Order == 1) DictionaryAddedValue.Add(x); else DictionaryRemovedValue.Add(x);
        i++;
      }



      #region добавлены ключи
      // Each added, removed or changed value marks its section as changed unless that section was
      // itself added or removed, is already marked, or is absent from the fresh copy. The Section
      // recorded is the fresh one.
      foreach (OrderedKeyValue ordkeyvalue in DictionaryAddedValue)
      {
        string sectionTitle = (ordkeyvalue.keyvalue.Title).ToLower();
        if (!DictionaryAdded.ContainsKey(sectionTitle) &&
            !DictionaryRemoved.ContainsKey(sectionTitle) &&
              !DictionaryUpdated.ContainsKey(sectionTitle) &&
          newini.sectionContainer.ContainsKey(sectionTitle))
        {
          DictionaryUpdated.Add(sectionTitle, newini.sectionContainer[sectionTitle]);
        }
      }
      #endregion

      #region удалены ключи
      foreach (OrderedKeyValue ordkeyvalue in DictionaryRemovedValue)
      {
        string sectionTitle = (ordkeyvalue.keyvalue.Title).ToLower();
        if (!DictionaryAdded.ContainsKey(sectionTitle) &&
            !DictionaryRemoved.ContainsKey(sectionTitle) &&
              !DictionaryUpdated.ContainsKey(sectionTitle) &&
          newini.sectionContainer.ContainsKey(sectionTitle))
        {
          DictionaryUpdated.Add(sectionTitle, newini.sectionContainer[sectionTitle]);
        }
      }
      #endregion

      #region Обновлены ключи
      foreach (OrderedKeyValue ordkeyvalue in DictionaryUpdatedValue)
      {
        string sectionTitle = (ordkeyvalue.keyvalue.Title).ToLower();
        if (!DictionaryAdded.ContainsKey(sectionTitle) &&
            !DictionaryRemoved.ContainsKey(sectionTitle) &&
              !DictionaryUpdated.ContainsKey(sectionTitle) &&
          newini.sectionContainer.ContainsKey(sectionTitle))
        {
          DictionaryUpdated.Add(sectionTitle, newini.sectionContainer[sectionTitle]);
        }
      }
      #endregion

      #region событие Updated
      // One SectionChanged per section, however many of its values differ.
      foreach (KeyValuePair<string, Section> section in DictionaryUpdated)
      {
        SectionChangedEventArgs arg = new SectionChangedEventArgs(section.Value);
        if (gui_context != SynchronizationContext.Current)
        {
          gui_context.Post(dSectionUpdated, arg);
        }
        else
        {
          dSectionUpdated(arg);
        }
      }
      #endregion

      #region событие ValueAdded
      foreach (OrderedKeyValue ordkeyvalue in DictionaryAddedValue)
      {
        ValueChangedEventArgs arg = new ValueChangedEventArgs(ordkeyvalue.keyvalue);
        if (gui_context != SynchronizationContext.Current)
        {
          gui_context.Post(dValueAdded, arg);
        }
        else
        {
          dValueAdded(arg);
        }
      }
      #endregion

      #region событие ValueRemoved
      foreach (OrderedKeyValue ordkeyvalue in DictionaryRemovedValue)
      {
        ValueChangedEventArgs arg = new ValueChangedEventArgs(ordkeyvalue.keyvalue);
        if (gui_context != SynchronizationContext.Current)
        {
          gui_context.Post(dValueRemoved, arg);
        }
        else
        {
          dValueRemoved(arg);
        }
      }
      #endregion

      #region событие ValueChanged
      foreach (OrderedKeyValue ordkeyvalue in DictionaryUpdatedValue)
      {
        ValueChangedEventArgs arg = new ValueChangedEventArgs(ordkeyvalue.keyvalue);
        if (gui_context != SynchronizationContext.Current)
        {
          gui_context.Post(dValueChanged, arg);
        }
        else
        {
          dValueChanged(arg);
        }
      }
      #endregion



      #endregion

      // The fresh copy's dictionaries replace the live ones.
      Keys = newini.Keys;
      sectionContainer = newini.sectionContainer;
      // Sections is rebuilt over the adopted container; anyone still holding the previous Sections
      // object keeps seeing the old contents.
      Sections = new SectionEnumerator(sectionContainer);
    }
    #endregion

    #region Clear
    /// <summary>
    /// Очищает всю хранимую информацию
    /// </summary>
		public void Clear()
		{
			// Filename, the prefixes and the watcher are left as they are; only the two maps are
			// emptied.
			Keys.Clear();
			sectionContainer.Clear();
		}
    #endregion

    #region Load
    /// <summary>
    /// Загружает INI-файл и делает доступным работу с ним
    /// </summary>
    /// <param name="filename">
    /// Имя файла для загрузки
    /// </param>
		private void Load(string filename)
		{
			// Clear runs first, so an exception part-way through leaves this object with only the
			// lines read so far.
			Clear();
			// currenttitle is the lowercased title used in Keys, while currentsection keeps the
			// title in the file's case. The starting section with an empty title collects lines
			// that come before the first header.
			string currenttitle = "";
			string currentkey = "";
			Section currentsection = new Section(null,"");
			// A relative name is taken relative to the directory of the executing assembly. For
			// example, "app.ini" becomes "<assembly dir>/app.ini".
			if (!Path.IsPathRooted(filename))
			{
				filename = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), filename);
				Filename = filename;
			}
			// A missing file is created empty with the configured encoding, leaving both maps
			// empty.
			if (!File.Exists(filename))
			{
				using (StreamWriter sw = new StreamWriter(filename, false, encoding))
				{
					sw.Close();
				}
			}
			else
			{
				using (StreamReader sr = new StreamReader(filename, encoding))
				{
					string s, s1;
					string currentstring = "";
					StringBuilder buffer= new StringBuilder();
					bool reading;
					reading = false;
					// Each line is trimmed to classify it, but inside a multi-line block the
					// untrimmed line is kept.
					while ((s = sr.ReadLine()) != null)
					{
						s1 = s.Trim();
						if (reading)
						{
							// A multi-line block ends at the first line that contains ']'
							// anywhere, and that line's own text is dropped. Each kept line is
							// followed by Environment.NewLine, so a block of lines "a" and "b"
							// yields "a" + NewLine + "b" + NewLine.
							if (s1.IndexOf("]") > -1)
							{
								string val = buffer.ToString();
								KeyValue kv = new KeyValue(currenttitle, currentkey, val);
								// Dictionary.Add throws ArgumentException for a path already
								// present, which ends the load.
								Keys.Add(currenttitle + "/" + currentkey, kv);
								// Section.Add takes a string, so kv passes through its implicit
								// string operator and the section builds its own KeyValue from the
								// value.
								currentsection.Add(currentkey, kv);
								currentkey = "";
								buffer.Clear();
								reading = false;
							}
							else
							{
								buffer.Append(s);
								buffer.Append(Environment.NewLine);
							}
						}
						else
						{
							if ((s1 != "") && (!s1.StartsWith(CommentSymbol)))
							{
								// A header counts only when the whole trimmed line is bracketed.
								if (s1.StartsWith("[") && s1.EndsWith("]"))
								{
									// The section collected so far is stored only if it has
									// parameters, so an empty starting section, or an empty
									// section ended by another header, is not kept. Add ignores a
									// title already present, so for a repeated header the first
									// Section object stays in the container while the later lines
									// still enter Keys.
									if (currentsection.Count > 0)
										sectionContainer.Add(currentsection);
									int i1, i2;

									i1 = s1.IndexOf("[");
									i2 = s1.LastIndexOf("]");
									if ((i1 > -1) && (i2 > 0))
									{
										// Example: "[ Paths\User ]" gives currentstring
										// "Paths/User" and currenttitle "paths/user"; backslashes
										// become slashes to match the '/' path syntax of the
										// lookups.
										currentstring = s1.Substring(i1 + 1, i2 - i1 - 1);
										currentstring = currentstring.Replace("\\","/").Trim();
										currenttitle = currentstring.ToLower();
									  currentsection = new Section(null, currentstring);
									}
								}
								else                                // если строка не содержит названия секции, то это пара ключ/значение
								{
									// "key=[" with a non-empty key opens a multi-line value; any
									// text after "=[" on this line is not read.
									int  i3 = s1.IndexOf("=[");
									if (i3 > 0)   // данные с переносом строки
									{
										currentkey = s1.Substring(0, i3).Trim().ToLower();
										reading = true;
									}
									else
									{
										string key;
										string value;
										// Example: "Port = 8080 ; x" gives key "port" and value
										// "8080 ; x". A line without '=', or one starting with
										// '=', becomes a key with an empty value.
										i3 = s1.IndexOf('=');
										if (i3 > 0)
										{
											key = s1.Substring(0, i3).Trim().ToLower();
											value = s1.Substring(i3 + 1, s1.Length - i3 - 1).Trim();

										}
										else
										{
											key = s1.Trim().ToLower();
											value = "";
										}
										KeyValue kv = new KeyValue(currenttitle, key, value);
										Keys.Add(currenttitle + "/" + key, kv);
										currentsection.Add(key, kv);
									}
								}
							}
						}

					}
					// The last section is stored even when it is empty; for a file without headers
					// this is the starting section with the empty title.
					sectionContainer.Add(currentsection);
					sr.Close();
				}
			}
			// Filename is updated only after the file has been read or created.
			Filename = filename;
		}
		#endregion

		#region Save
		public void Save()
		{
			// Writes back to the file last loaded or saved.
			Save(Filename);
		}

		/// <summary>
		/// Записывает на диск текущую конфигурацию ini-файла
		/// </summary>
		/// <param name="filename">Имя записываемого файла, может быть пустой строкой - в этом случае сохранение выполняется в тот 
		/// же файл, что был загружен</param>
		public void Save(string filename)
		{
			// Save always updates Filename, so a later Save() or a watcher restart targets the
			// file just written.
			if (string.IsNullOrEmpty(filename))
			{
				filename = Filename;
			}
			if (!Path.IsPathRooted(filename))
			{
				filename = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), filename);
				Filename = filename;
			}
			else
			{
				Filename = filename;
			}
			// The file is rewritten from scratch: comments and blank lines from the read are not
			// kept, sections are written in sorted title order and their keys in sorted key order.
			using (StreamWriter sw = new StreamWriter(filename, false, encoding))
			{
				bool wrote =false;
				// Keys without a section come from the flat map. A path such as "/port" has its
				// leading '/' cut off and is written as "port = value" before any header, followed
				// by a blank line if any such key was written.
				foreach (string key in Keys.Keys)
				{
					if (key.IndexOf('/')<1)
					{
						string val = Keys[key].Value;
						if (val !="") val = " = "+ val; 
						sw.WriteLine(key.Substring(1, key.Length - 1) + val);
						wrote = true;
					}
				}
				if (wrote) sw.WriteLine();
				// Sections come from the container. The one with the empty title is skipped
				// because its keys were written above, while a section without parameters still
				// gets its header line.
				foreach (string sectionname in sectionContainer.GetKeys())
				{
					if (sectionname != "")
					{
						Section section = this[sectionname];
						sw.WriteLine("[" + section.Title + "]");
						Section sectioncontainer = sectionContainer[section];
						foreach (string key in sectioncontainer.GetKeys())
						{
							// The KeyValue converts to its Value text. A value with a line break
							// is written as a key=[ ... ] block that Load reads back.
							string val = sectioncontainer[key];
							if (val != null && val.IndexOf(Environment.NewLine) > -1)
							{
								sw.WriteLine(key + "=[");
								// the value's own last line break ends the block's text
								if (val.EndsWith(Environment.NewLine))
									sw.Write(val);
								else
									sw.WriteLine(val);
								sw.WriteLine("]");

							}
							else
							{
								// A key with empty text is written as the bare key, which Load
								// reads back as an empty value.
								if (val == null) val = "";
								if (val != "") val = " = " + val;
								sw.WriteLine(key + val);

							}
						}
						sw.WriteLine();
					}
				}
				sw.Flush();
			}
		}
		#endregion

		#region SetKeyValue
		/// <summary>
		/// Splits a path at its last '/': "net/proxy/port" goes to section "net/proxy", key "port",
		/// and a path without '/' goes to the section with the empty title.
		/// </summary>
		void SetKeyValue(string key, string Value)
		{
			string sectiontitle = "";
			int ind = key.LastIndexOf("/");
			if (ind > -1)
			{
				sectiontitle = key.Substring(0, ind);
				key = key.Substring(ind + 1, key.Length - ind - 1);
			}
			SetKeyValue(sectiontitle, key, Value);
		}

		
		/// <summary>
		/// Задаёт значение параметра, если он существует, то выполняет замену на предыдущие значения
		/// </summary>
		/// <example>
		/// iniFile.SetKeyValue("", "param1", "value1");
		/// iniFile.SetKeyValue("section1", "param2", "value2");
		/// 
		/// iniFile.SetKeyValue("", "param1", "newvalue1");
		/// iniFile.SetKeyValue("section1/param2", "newvalue2");
		/// </example>
		void SetKeyValue(string sectiontitle, string key, string value)
		{
      // Updates both the section's own parameter map and the flat Keys map, creating the section
      // if needed. The new Section stores the title as given, while Keys uses the lowercased one.
      string sectionvalue = sectiontitle.ToLower();
      key = key.ToLower();
      Section currentsection;

      if (sectionContainer.ContainsKey(sectionvalue))
			{
        currentsection = sectionContainer[sectionvalue];
      }
      else
      {
        // The text constructor leaves Owner empty; the container's Add sets it, which the indexer
        // setter below needs.
        currentsection = new Section(sectiontitle);
        sectionContainer.Add(currentsection);
			}

			if (currentsection.ContainsKey(key))
			{
        // The Section indexer setter rebuilds the entry with the section's lowercased title and
        // also writes Keys; the write below then sets the same path again.
        currentsection[key] = new KeyValue(sectiontitle, key, value);
			}
			else
			{
				currentsection.Add(key, new KeyValue(sectiontitle, key, value));
			}

			string fullkey = sectionvalue + "/" + key;
			if (Keys.ContainsKey(fullkey))
			{
				Keys[fullkey] = new KeyValue(sectionvalue, key, value);
			}
			else
			{
				Keys.Add(fullkey, new KeyValue(sectionvalue, key, value));
			}
    }
		#endregion
    #region Contains
		/// <summary>
		/// Проверяет, содержится ли ключ соответствующего параметра в списке параметров
		/// </summary>
		/// <param name="key">Искомый параметр</param>
		/// <returns>true, если ключ содержится в списке, иначе false</returns>
		public bool Contains(string key)
		{
			// Returns true if any candidate path exists, built the same way as in GetKeyValue;
			// since the answer is only true or false, the order of the checks does not change it.
			key = key.ToLower();
			string major = majorprefix;
			string minor = minorprefix;

			if (string.IsNullOrEmpty(major) && string.IsNullOrEmpty(minor))
			{
				string[] keys = key.Split("/".ToCharArray());
				switch (keys.Length)
				{
					case 1:
						// Found as it is or, like the lookup, as a top-level "/key".
						if (Keys.ContainsKey(key))
							return true;
						break;
					case 2:
						major = "";
						minor = keys[0];
						break;
					case 3:
						major = keys[0];
						minor = keys[1];
						break;
				}
			}

			// Replace("//", "/") closes the gap left by an empty prefix. Example with MinorPrefix
			// "windows" and key "prefixuser": testkey "/windows/prefixuser", testkey2
			// "/prefixuser", testkey3 "windows/prefixuser", testkey4 "/windows/prefixuser",
			// testkey5 "/prefixuser".
			string testkey = ((major + "/" + minor + "/" + key).Replace("//", "/"));
			string testkey2 = ((major + "/" + key).Replace("//", "/"));
			string testkey3 = ((minor + "/" + key).Replace("//", "/"));
			string testkey4 = (("/" + minor + "/" + key).Replace("//", "/"));
			string testkey5 = (("/" + key).Replace("//", "/"));
			if (Keys.ContainsKey(testkey))
			{
				return true;
			}
			else if (Keys.ContainsKey(testkey3))
			{
				return true;
			}
			else if (Keys.ContainsKey(testkey2))
			{
				return true;
			}
			else if (Keys.ContainsKey(key))
			{
				return true;
			}
			else if (Keys.ContainsKey(testkey5))
			{
				return true;
			}
			else if (Keys.ContainsKey(testkey4))
			{
				return true;
			}
			return false;
		}
    #endregion
    #region GetKeyValue
    /// <summary>
    /// Resolves a path to a stored value. With no prefixes set, a two- or three-part path supplies
    /// the prefixes itself. Candidates are tried in the order major/minor/key, major/key,
    /// minor/key, /minor/key, the key as given, /key. When nothing matches, the result is a
    /// KeyValue with a null Value, which the typed indexers treat as missing.
    /// </summary>
    KeyValue GetKeyValue(string key)
    {
      key = key.ToLower();
      string major = majorprefix;
      string minor = minorprefix;

      if (string.IsNullOrEmpty(major) && string.IsNullOrEmpty(minor))
      {
        string[] keys = key.Split("/".ToCharArray());
        switch (keys.Length)
        {
          case 1:
            // A one-part key is tried as given before any prefixed form.
            if (Keys.ContainsKey(key))
            {
              return Keys[key];
            }
            break;
          case 2:
            major = "";
            minor = keys[0];
            break;
          case 3:
            major = keys[0];
            minor = keys[1];
            break;
        }
      }
      string testkey = (major + "/" + minor + "/" + key).Replace("//", "/");
      string testkey2 = (major + "/" + key).Replace("//", "/");
      string testkey3 = (minor + "/" + key).Replace("//", "/");
      string testkey4 = ("/" + minor + "/" + key).Replace("//", "/");
      string testkey5 = ("/" + key).Replace("//", "/");
      // With MinorPrefix "windows", an entry "prefixuser" under "[windows]" is found as testkey3
      // "windows/prefixuser"; without it, a top-level "prefixuser", stored as "/prefixuser",
      // matches testkey2.
      if (Keys.ContainsKey(testkey))
      {
        return Keys[testkey];
      }
      else if (Keys.ContainsKey(testkey2))
      {
        return Keys[testkey2];
      }
      else if (Keys.ContainsKey(testkey3))
      {
        return Keys[testkey3];
      }
      else if (Keys.ContainsKey(testkey4))
      {
        return Keys[testkey4];
      }
      else if (Keys.ContainsKey(key))
      {
        return Keys[key];
      }
      else if (Keys.ContainsKey(testkey5))
      {
        return Keys[testkey5];
      }
      return new KeyValue("", "", null);
    }
    #endregion

   

    #region Indexers

    #region Section

    /// <summary>
    /// Возвращает экземпляр секции с заданным именем. Если секция существует, то будет возвращён её экземпляр,
    /// если секции нет, будет возвращён пустой экземпляр класса <see cref="ES.Ini.IniFile.Section"/>
    /// </summary>
    /// <returns>Экземпляр секции</returns>
    /// <remarks>Если экземпляр класса <see cref="ES.Ini.IniFile.Section"/> не <see langword="null"/>, то задание значений параметров
    /// добавит имя секции в список секций</remarks>
    /// <example>
    /// For example:
    /// <code>
    /// IniFile ini = new IniFile();
    /// Section section = ini["section"];
    /// // добавление значений в секцию
    /// section[""] = "value"; // this part of section
    /// section["startpata"] = @"c:\programm files\";
    /// section["persents"] = 45; 
    /// section["startfast"] = true;
    /// section["koeff"] = 0.456;
    /// section["countrecodrs"] = 100500;
    /// // равносильно
    /// section.Add("param", "value");
    /// 
    /// // @"section = value" типа строка
    /// string val1 = Convert.ToString(section[""]);
    /// // @"section/startpata = c:\programm files\" типа string
    /// string val2 = Convert.ToString(section["startpata"]);
    /// // @"section/persents = 45" типа uint
    /// uint val3 = Convert.ToUInt32(section["persents"]);
    /// // @"section/startfast = true" типа bool
    /// bool val4 = Convert.ToBoolean(section["startfast"]);
    /// // @"section/koeff = 0.456" типа double
    /// double val5 = Convert.ToDouble(section["koeff"]);
    /// // @"section/countrecodrs = 100500" типа long
    /// long val6 = Convert.ToInt64(section["countrecodrs"]);
    /// </code>
    /// </example> 
    public Section this[string key]
		{
			get
			{
				// A name that is not a section is first tried as a value path. If it resolves to
				// non-empty text, a detached Section whose Title is that text is returned, so
				// string s = ini["net/port"] yields the value through the Section-to-string
				// conversion. Otherwise an empty section with that title is created and stored,
				// and Save then writes its header.
				if (!sectionContainer.ContainsKey(key))
				{
					KeyValue defaultvalue = GetKeyValue(key);

					if (!string.IsNullOrEmpty(defaultvalue))
					{
						return new Section(defaultvalue.Value);
					}
					else
					{
					  Section sect = new Section();
					  sect.Title = key;
						sectionContainer.Add(sect);
						return sect;
					}
				}
				return sectionContainer[key];
			}
			set
			{
				// The setter stores a value, not a section: the assigned Section only carries text
				// in its Title. Example: ini["net/port"] = 8080 converts 8080 to a Section titled
				// "8080" and calls SetKeyValue("net/port", "8080"); assigning null stores an empty
				// value.
				if (value == null)
				{
					SetKeyValue(key, "");
				}
				else
				{
					SetKeyValue(key, value.Title);
				}
			}
		}
		#endregion

		#region string
		/// <summary>
		/// Получает значение параметра по его ключу, если параметр отсутствует, то используется значение по умолчанию.
		/// </summary>
		/// <param name="key">Ключ параметра</param>
		/// <param name="defaultvalue">Возвращаемое значение по умолчанию.</param>
		/// <returns>Если параметр есть, то возвращается его значение, иначе - параметр DefaultValue .</returns>
		public string this[string key, string defaultvalue]
		{
			get
			{
				// A key that is missing or holds empty text yields defaultvalue; otherwise the
				// KeyValue's implicit conversion to the indexer's type gives the result.
				KeyValue value = GetKeyValue(key);
				if (string.IsNullOrEmpty(value.Value))
				{
					return defaultvalue;
				}
				return value;
			}
		}
		#endregion

		#region int
		/// <summary>
		/// Получает значение параметра по его ключу, если параметр отсутствует, то используется значение по умолчанию.
		/// </summary>
		/// <param name="key">Ключ параметра</param>
		/// <param name="defaultvalue">Возвращаемое значение по умолчанию.</param>
		/// <returns>Если параметр есть, то возвращается его значение, иначе - параметр DefaultValue .</returns>
		public int this[string key, int defaultvalue]
		{
			get
			{
				// The conversion uses int.Parse, so non-numeric text throws FormatException
				// instead of falling back to the default.
				KeyValue value = GetKeyValue(key);
				if (string.IsNullOrEmpty(value.Value))
				{
					return defaultvalue;
				}
				return value;
			}
		}
		#endregion
		#region decimal
		/// <summary>
		/// Получает значение параметра по его ключу, если параметр отсутствует, то используется значение по умолчанию.
		/// </summary>
		/// <param name="key">Ключ параметра</param>
		/// <param name="defaultvalue">Возвращаемое значение по умолчанию.</param>
		/// <returns>Если параметр есть, то возвращается его значение, иначе - параметр DefaultValue .</returns>
		public decimal this[string key, decimal defaultvalue]
		{
			get
			{
				// The conversion tries the current culture, then the text with '.' swapped to ',',
				// then ',' to '.', and throws FormatException when all three fail.
				KeyValue value = GetKeyValue(key);
				if (string.IsNullOrEmpty(value.Value))
				{
					return defaultvalue;
				}
				return value;
			}
		}
		#endregion

		#region bool
		/// <summary>
		/// Получает значение параметра по его ключу, если параметр отсутствует, то используется значение по умолчанию.
		/// </summary>
		/// <param name="key">Ключ параметра</param>
		/// <param name="defaultvalue">Возвращаемое значение по умолчанию.</param>
		/// <returns>Если параметр есть, то возвращается его значение, иначе - параметр DefaultValue .</returns>
		public bool this[string key, bool defaultvalue]
		{
			get
			{
				// Non-empty text outside the words the KeyValue conversion accepts gives false,
				// not defaultvalue.
				KeyValue value = GetKeyValue(key);
				if (string.IsNullOrEmpty(value.Value))
				{
					return defaultvalue;
				}
				return value;
			}
		}
		#endregion
		#region double
		/// <summary>
		/// Получает значение параметра по его ключу, если параметр отсутствует, то используется значение по умолчанию.
		/// </summary>
		/// <param name="key">Ключ параметра</param>
		/// <param name="defaultvalue">Возвращаемое значение по умолчанию.</param>
		/// <returns>Если параметр есть, то возвращается его значение, иначе - параметр DefaultValue .</returns>
		public double this[string key, double defaultvalue]
		{
			get
			{
				// Same three-attempt parse as the decimal reader; text none of them accepts throws
				// FormatException.
				KeyValue value = GetKeyValue(key);
				if (string.IsNullOrEmpty(value.Value))
				{
					return defaultvalue;
				}
				
        
				return value;
			}
		}
    #endregion
    #region DateTime
    /// <summary>
    /// Получает значение параметра по его ключу, если параметр отсутствует, то используется значение по умолчанию.
    /// </summary>
    /// <param name="defaultvalue">Возвращаемое значение по умолчанию.</param>
    /// <returns>Если параметр есть, то возвращается его значение, иначе - параметр DefaultValue .</returns>
    public DateTime this[string key, DateTime defaultvalue]
    {
      get
      {
        // DateTime.Parse uses the current culture; text it cannot read throws FormatException.
        KeyValue value = GetKeyValue(key);
        if (string.IsNullOrEmpty(value.Value))
        {
          return defaultvalue;
        }
        return value;
      }
    }
    #endregion
    #endregion

    #region IEnumerable
    /// <summary>
    /// Yields every value in the flat map, in the map's order, including keys outside any section.
    /// </summary>
    public IEnumerator<KeyValue> GetEnumerator()
    {
      foreach (KeyValuePair<string, KeyValue> val in Keys)
      {
        yield return val.Value;
      }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      foreach (KeyValuePair<string, KeyValue> val in Keys)
      {
        yield return val.Value;
      }
    }
    #endregion
    #region Dispose
    /// <summary>
    /// Stops and releases the watcher if one is running.
    /// </summary>
    public void Dispose()
    {
      if (IniFileWatcher != null)
      {
        StopIniFileWatcher();
      }
    }
    #endregion
    #region OrderedSection
    /// <summary>
    /// Pairs a section with a mark for the diff in DelayedUpdate_App: 0 for the live contents, 1
    /// for the freshly loaded copy.
    /// </summary>
    class OrderedSection //для сортировки изменений секций ini файла
		{
			public int Order;
			public string Title;
			public Section section;

			public OrderedSection(int order, string title, Section section)
			{
				this.Order = order;
				this.Title = title;
				this.section = section;
			}

			/// <summary>
			/// Debugging text such as "1|net".
			/// </summary>
			public override string ToString()
			{
				return Order.ToString() + "|" + Title;
			}
		}
    #endregion
    #region OrderedKeyValue
    /// <summary>
    /// Same marking as OrderedSection, for single values compared by FullKey.
    /// </summary>
    class OrderedKeyValue //для сортировки изменений в секциях ini файла
		{
			public int Order; 
			public KeyValue keyvalue;

			public OrderedKeyValue(int order, KeyValue keyvalue)
			{
				this.Order = order;
				this.keyvalue = keyvalue;
			}
			public override string ToString()
			{
				return Order.ToString() + "|" + keyvalue.FullKey+"="+keyvalue.Value;
			}
		}
    #endregion

    #endregion

    #region Classes

   

    #region Section

    /// <summary>
    /// Представляет отдельную секцию файла конфигурации
    /// </summary>
    public class Section : IEnumerable<KeyValue>
    {
      #region Members
      /// <summary>
      /// Set by SectionContainer.Add or its indexer and cleared by Remove. The indexer setter
      /// reaches the file's flat map through Owner.Owner, so it needs this set.
      /// </summary>
      internal SectionContainer Owner;

      /// <summary>
      /// Заголовок секции. Не может содержать в себе квадратные скобки
      /// </summary>
      public string Title { get;internal set; }

      /// <summary>
      /// Parameters keyed by lowercased key; each KeyValue carries the lowercased section title.
      /// </summary>
      Dictionary<string, KeyValue> Parameters = new Dictionary<string, KeyValue>();
      #endregion

      #region Ctor

        public Section(SectionContainer owner = null, string title = "")
        {
          Owner = owner;
          Title = title;
        }
      /// <summary>
      /// Used by the implicit conversions: such a Section has no Owner and only carries text in
      /// Title.
      /// </summary>
      public Section(string castvalue)
      {
        Title = castvalue;
      }

    
    
      #endregion

      #region operator
      /// <summary>
      /// Lets a Section be read as text; together with the IniFile section indexer, this returns a
      /// stored value.
      /// </summary>
      public static implicit operator string(Section section)
      {
        return section.Title;
      }

      public static implicit operator Section(string s)
      {
        return new Section(s);
      }

      public static implicit operator Section(int n)
      {
        return new Section(n.ToString());
      }

      public static implicit operator Section(long n)
      {
        return new Section(n.ToString());
      }

      public static implicit operator Section(decimal n)
      {
        return new Section(n.ToString());
      }

      public static implicit operator Section(bool b)
      {
        return new Section(b.ToString());
      }

      /// <summary>
      /// Commas become dots, so the written text uses '.' whatever the culture's decimal separator;
      /// the double readers retry with the separator swapped.
      /// </summary>
      public static implicit operator Section(double d)
      {
        return new Section(d.ToString().Replace(",", "." ));
      }

      /// <summary>
      /// Dates are written in this fixed form and read back with DateTime.Parse.
      /// </summary>
      public static implicit operator Section(DateTime dt)
      {
        return new Section(dt.ToString("yyyy.MM.dd HH:mm:ss.fffffff"));
      }

      #endregion

      #region Add
      public int Count { get { return Parameters.Count; } }

      /// <summary>
      /// Adds to this section's map only. The file's flat Keys map is not updated, so path lookups
      /// through IniFile do not see the entry, while Save, which writes section keys from the
      /// sections, does. A key that already exists throws Exception.
      /// </summary>
      public void Add(string key, string value)
      {
        key = key.ToLower();
        bool ok = false;
        if (Parameters.ContainsKey(key))
        {
          ok = true;
        }
        if (Parameters.ContainsKey(key.ToLower()))
        {
          ok = true;
        }
        if (!ok)
        {
          Parameters.Add(key, new KeyValue(Title.ToLower(),key, value));
        }
        else
        {
          throw new Exception("Параметр '" + key + "' уже существует в секции [" + Title + "]");
        }
      }

    
      #endregion

      #region keys
      /// <summary>
      /// Returns a sorted copy of the lowercased keys; Save writes them in this order.
      /// </summary>
      public string[] GetKeys()
      {
        string[] keys = new string[Parameters.Keys.Count];
        Parameters.Keys.CopyTo(keys, 0);
        Array.Sort(keys);
        return keys;
      }

      /// <summary>
      /// Matches the key as given or lowercased.
      /// </summary>
      public bool ContainsKey(string key)
      {
        bool ret = false;
        if (Parameters.ContainsKey(key) || Parameters.ContainsKey(key.ToLower()))
        {
          ret = true;
        }
        return ret;
      }
      #endregion

      #region item
      public KeyValue this[string key]
      {
        get
        {
          // A missing key yields a new KeyValue with empty text that is not stored.
          key = key.ToLower();
          if (Parameters.ContainsKey(key))
          {
            return Parameters[key];
          }
          return new KeyValue(Title.ToLower(),key, "");

        }
        set
        {
          // Stores the entry in this section and mirrors it into the owning IniFile's Keys under
          // "title/key", both lowercased; for the section with the empty title that path is
          // "/key", the same form Load uses.
          key = key.ToLower();
          if (Parameters.ContainsKey(key))
          {
            Parameters[key] = new KeyValue(Title.ToLower(), key, value);
          }
          else
          {
            Parameters.Add(key, new KeyValue(Title.ToLower(),key, value));
          }
          string fullkey = Title.ToLower() + "/" + key;
          if (!Owner.Owner.Keys.ContainsKey(fullkey))
          {
            Owner.Owner.Keys.Add(fullkey, new KeyValue(Title.ToLower(),key,value));
          }
          else
          {
            Owner.Owner.Keys[fullkey] = new KeyValue(Title.ToLower(),key,value);
          }
        }
      }

      /// <summary>
      /// These section-level readers fall back to defaultvalue only when the key is absent; a key
      /// present with empty text goes to the conversion, so for example the int reader throws
      /// FormatException on "".
      /// </summary>
      public string this[string key,string defaultvalue]
      {
        get
        {
          key = key.ToLower();
          if(!Parameters.ContainsKey(key))
          {
            return defaultvalue;
          }

          return Parameters[key].Value;
        }
      }


      public int this[string key, int defaultvalue]
      {
        get
        {
          key = key.ToLower();
          if (!Parameters.ContainsKey(key))
          {
            return defaultvalue;
          }

          return Parameters[key];
        }
      }

      public long this[string key, long defaultvalue]
    {
        get
        {
          key = key.ToLower();
          if (!Parameters.ContainsKey(key))
          {
            return defaultvalue;
          }

          return long.Parse(Parameters[key]);
        }
      }
      public decimal this[string key, decimal defaultvalue]
      {
        get
        {
          key = key.ToLower();
          if (!Parameters.ContainsKey(key))
          {
            return defaultvalue;
          }

          return decimal.Parse(Parameters[key]);
        }
      }

      public DateTime this[string key, DateTime defaultvalue]
      {
        get
        {
          key = key.ToLower();
          if (!Parameters.ContainsKey(key))
          {
            return defaultvalue;
          }

          return DateTime.Parse(Parameters[key]);
        }
      }

      /// <summary>
      /// Only "true", "1" and "y", case ignored, count as true here, a shorter list than the
      /// KeyValue conversion accepts.
      /// </summary>
      public bool this[string key, bool defaultvalue]
      {
        get
        {
          key = key.ToLower();
          if (!Parameters.ContainsKey(key))
          {
            return defaultvalue;
          }
          string val = Parameters[key].Value.ToLower();

          return (val == "true" || val == "1" || val == "y");
        }
      }

      /// <summary>
      /// Unlike the KeyValue conversion, text that none of the three parses accepts gives
      /// defaultvalue rather than an exception.
      /// </summary>
      public double this[string key, double defaultvalue]
      {
        get
        {
          key = key.ToLower();
          if (!Parameters.ContainsKey(key))
          {
            return defaultvalue;
          }
          string val = Parameters[key];
          double value;
          if(!double.TryParse(val,out value))
          {
            if (!double.TryParse(val.Replace('.', ','), out value))
            {
              if (!double.TryParse(val.Replace(',', '.'), out value))
              {
              value = defaultvalue;
            }
            }
          }
          return value;
        }
      }
      #endregion

      #region IEnumerator
      /// <summary>
      /// Debugging text such as "net:3": the title and the number of parameters.
      /// </summary>
      public override string ToString()
      {
        return Title + ":" + Parameters.Count.ToString();
      }
      public IEnumerator<KeyValue> GetEnumerator()
      {
        foreach (KeyValuePair<string, KeyValue> kv in Parameters)
        {
          yield return kv.Value;
        }
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
        foreach (KeyValuePair<string, KeyValue> kv in Parameters)
        {
          yield return kv.Value;
        }
      }
      #endregion
    }
    #endregion
    #region SectionContainer
    /// <summary>
    /// Maps lowercased titles to the Section objects of one IniFile and sets each section's Owner
    /// on the way in; the sections reach the file through Owner.
    /// </summary>
    public class SectionContainer : IEnumerable<Section>
    {
      internal IniFile Owner;

      public SectionContainer(IniFile owner)
      {
        Owner = owner;
      }

      Dictionary<string, Section> sections = new Dictionary<string, Section>();
      
      public void Clear()
      {
        sections.Clear();
      }

      public int Count
      {
        get { return sections.Count; }
      }

      /// <summary>
      /// A title already present is ignored, so the first Section stays; the passed section's Owner
      /// is set to this container either way.
      /// </summary>
      public void Add(Section section)
      {
        section.Owner = this;
        string key = section.Title.ToLower();
        if (!sections.ContainsKey(key))
        {
          sections.Add(key, section);
        }
      }

      public void Remove(Section section)
      {
        section.Owner = null;
        sections.Remove(section.Title.ToLower());
      }

      /// <summary>
      /// A title that is not present is ignored.
      /// </summary>
      public void Remove(string key)
      {
        key = key.ToLower();
        Section section;
        if (sections.ContainsKey(key))
        {
          section = sections[key];
        }
        else
        {
          return;
        }
        section.Owner = null;
        sections.Remove(key);
      }

      public string[] GetKeys()
      {
        string[] keys = new string[sections.Keys.Count];
        sections.Keys.CopyTo(keys, 0);
        Array.Sort(keys);
        return keys;
      }

      /// <summary>
      /// Treats a leading '/' as optional: "net" also finds a stored "/net", and "/net" or "//net"
      /// also finds "net".
      /// </summary>
      public bool ContainsKey(string key)
      {
        key = key.ToLower();
        string testkey2 = ("/" + key).Replace("//", "/");
        string testkey3 = key.TrimStart("/".ToCharArray());
        if (sections.ContainsKey(key))
        {
          return true;
        }
        if (sections.ContainsKey(testkey2))
        {
          return true;
        }
        if (sections.ContainsKey(testkey3))
        {
          return true;
        }
        return false;
      }

      public Section this[string key]
      {
        // Never returns null: when no form of the key exists, an empty section is created and
        // stored under the lowercased key, so reading an unknown title adds it. The lookup order
        // is the key, "/key", then the key without leading slashes.
        get
        {
          key = key.ToLower();
          if (!ContainsKey(key))
          {
            sections.Add(key, new Section(this,key));
          }
          string testkey2 = ("/" + key).Replace("//", "/");
          string testkey3 = key.TrimStart("/".ToCharArray());
          if (sections.ContainsKey(key))
          {
            return sections[key];
          }
          if (sections.ContainsKey(testkey2))
          {
            return sections[testkey2];
          }
          return sections[testkey3];
        }
      }

      public override string ToString()
      {
        string[] keys = GetKeys();
        StringBuilder sb = new StringBuilder();
        sb.Append("{");
        foreach (string key in keys)
        {
          sb.Append(key);
          sb.Append(", ");
        }
        // Example: keys a and b give "{a, b, " before the trailing separator is cut, then "{a,
        // b}"; with no keys the length stays 1 and the result is "{}".
        if (sb.Length > 1)
        {
          sb.Remove(sb.Length - 2, 2);
        }
        sb.Append("}");
        return sb.ToString();
      }

      public IEnumerator<Section> GetEnumerator()
      {
        foreach (KeyValuePair<string, Section> kv in sections)
        {
          yield return kv.Value;
        }
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
        foreach (KeyValuePair<string, Section> kv in sections)
        {
          yield return kv.Value;
        }
      }
    }
    #endregion
    #region SectionEnumerator
    /// <summary>
    /// Read-only view of one SectionContainer, exposed as IniFile.Sections; the reload replaces it
    /// along with the container.
    /// </summary>
    public class SectionEnumerator : IEnumerable<Section>
    {
      SectionContainer sections;
      public SectionEnumerator(SectionContainer sections)
      {
        this.sections = sections;
      }

      public int Count
      {
        get { return sections.Count; }
      }

      public string[] GetKeys()
      {
        return sections.GetKeys();
      }

      public bool ContainsKey(string key)
      {
        return sections.ContainsKey(key);
      }


      /// <summary>
      /// Yields every section, including empty ones; a foreach over Sections with a Section loop
      /// variable uses this method.
      /// </summary>
      public IEnumerator<Section> GetEnumerator()
      {
        foreach (Section kv in sections)
        {
          yield return kv;
        }
      }


      /// <summary>
      /// The non-generic enumerator skips sections without parameters, so code enumerating through
      /// IEnumerable sees fewer sections than the generic one.
      /// </summary>
      IEnumerator IEnumerable.GetEnumerator()
      {
        foreach (Section kv in sections)
        {
          if (kv.Count>0)
          yield return kv;
        }
      }
    }
    #endregion

    #region KeyValue

    /// <summary>
    /// Это продвинутый вариант хранения параметров, 
    /// каждый параметр запоминает символьный ключ и значение этого параметра конвертируется в любой из типов
    /// автоматически за счёт механизма неявного приведения типов
    /// </summary>
    /// <example>
    /// <strong>IniFile.Section section</strong>
    /// <code>
    /// IniFile ini = new IniFile();
    /// // this part of section
    /// ini[section] = "value";
    /// section["startpata"] = @"c:\programm files\";
    /// section["persents"] = 45; 
    /// section["startfast"] = true;
    /// section["koeff"] = 0.456;
    /// section["countrecodrs"] = 100500;
    /// // равносильно
    /// section.Add("param", "value");
    /// 
    /// // @"section = value" типа строка
    /// string val1 = Convert.ToString(section[""]);
    /// // @"section/startpata = c:\programm files\" типа string
    /// string val2 = Convert.ToString(section["startpata"]);
    /// // @"section/persents = 45" типа uint
    /// uint val3 = Convert.ToUInt32(section["persents"]);
    /// // @"section/startfast = true" типа bool
    /// bool val4 = Convert.ToBoolean(section["startfast"]);
    /// // @"section/koeff = 0.456" типа double
    /// double val5 = Convert.ToDouble(section["koeff"]);
    /// // @"section/countrecodrs = 100500" типа long
    /// long val6 = Convert.ToInt64(section["countrecodrs"]);
    /// </code>
    /// </example>
    public class KeyValue
    {
      /// <summary>
      /// Характеристики объекта
      /// </summary>
      public string FullKey { get; protected set; }
      /// <summary>
      /// Характеристики объекта
      /// </summary>
      public string Key { get; protected set; }
      /// <summary>
      /// Характеристики объекта
      /// </summary>
      public string Value { get; protected set; }
      /// <summary>
      /// Характеристики объекта
      /// </summary>
      public string Title { get; protected set; }

      protected static char[] delimiters = ";#/".ToCharArray();

      #region Ctor
      /// <summary>
      /// FullKey is "title/key", or just the key when the title is null or empty. For values built
      /// by the implicit conversions both are null, so FullKey is null and only Value matters.
      /// </summary>
      public KeyValue(string title, string key, string value)
      {
        this.Key = key;
        this.Value = value;
        Title = title;
        if (string.IsNullOrEmpty(Title))
        {
          FullKey = key;
        }
        else
        {
          FullKey = Title + "/" + key;
        }
      }
      #endregion

      #region operator
      /// <summary>
      /// Compares case-insensitively against a fixed list of affirmative words; any other text, and
      /// null, gives false.
      /// </summary>
      public static implicit operator bool(KeyValue kv)
      {
        if (0 == string.Compare(kv.Value, "true", true)) return true;
        if (0 == string.Compare(kv.Value, "y", true)) return true;
        if (0 == string.Compare(kv.Value, "yes", true)) return true;
        if (0 == string.Compare(kv.Value, "ok", true)) return true;
        if (0 == string.Compare(kv.Value, "1", true)) return true;
        if (0 == string.Compare(kv.Value, "да", true)) return true;
        return false;
      }

      public static implicit operator string(KeyValue kv)
      {
        return kv.Value;
      }

      /// <summary>
      /// These Parse-based conversions throw on bad input: byte from "300" throws
      /// OverflowException, from "abc" FormatException, and a null Value ArgumentNullException.
      /// </summary>
      public static implicit operator byte(KeyValue kv)
      {
        return byte.Parse(kv.Value);
      }
      public static implicit operator short(KeyValue kv)
      {
        return short.Parse(kv.Value);
      }
      public static implicit operator ushort(KeyValue kv)
      {
        return ushort.Parse(kv.Value);
      }
      public static implicit operator int(KeyValue kv)
      {
        return int.Parse(kv.Value);
      }
      public static implicit operator uint(KeyValue kv)
      {
        return uint.Parse(kv.Value);
      }
      public static implicit operator long(KeyValue kv)
      {
        return long.Parse(kv.Value);
      }
      public static implicit operator ulong(KeyValue kv)
      {
        return ulong.Parse(kv.Value);
      }
      public static implicit operator DateTime(KeyValue kv)
      {
        return DateTime.Parse(kv.Value);
      }
      /// <summary>
      /// Tries the current culture first, then the text with '.' turned into ',', then with ','
      /// turned into '.'; the first attempt that parses wins, and FormatException follows if none
      /// does.
      /// </summary>
      public static implicit operator decimal(KeyValue kv)
      {
        decimal val;
        string valtext = kv.Value;
        if (!decimal.TryParse(valtext, out val))
        {
          if (!decimal.TryParse(valtext.Replace('.',','), out val))
          {
            if (!decimal.TryParse(valtext.Replace(',', '.'), out val))
            {
          throw new FormatException(); 
        }
          }
        }
        return val;
      }

      public static implicit operator float(KeyValue kv)
      {
        float val;
        string valtext = kv.Value;
        if (!float.TryParse(valtext, out val))
        {
          if (!float.TryParse(valtext.Replace('.', ','), out val))
          {
            if (!float.TryParse(valtext.Replace(',', '.'), out val))
            {
              throw new FormatException();
            }
          }
        }
        return val;
      }
      public static implicit operator double(KeyValue kv)
      {
        double val;
        string valtext = kv.Value;
        if (!double.TryParse(valtext, out val))
        {
          if (!double.TryParse(valtext.Replace('.', ','), out val))
          {
            if (!double.TryParse(valtext.Replace(',', '.'), out val))
            {
              throw new FormatException();
            }
          }
        }
        return val;
      }

      /// <summary>
      /// Conversions into KeyValue produce a carrier without title or key; the Section indexer
      /// setter copies only its Value into a new entry. Example: section["port"] = 8080 stores the
      /// text "8080".
      /// </summary>
      public static implicit operator KeyValue(string s)
      {
        return new KeyValue(null,null, s);
      }

      public static implicit operator KeyValue(int n)
      {
        return new KeyValue(null,null, n.ToString());
      }

      public static implicit operator KeyValue(uint n)
      {
        return new KeyValue(null,null, n.ToString());
      }

      public static implicit operator KeyValue(long n)
      {
        return new KeyValue(null,null, n.ToString());
      }

      public static implicit operator KeyValue(ulong n)
      {
        return new KeyValue(null, null, n.ToString());
      }

      public static implicit operator KeyValue(bool b)
      {
        return new KeyValue(null, null, b.ToString());
      }

      /// <summary>
      /// Commas are replaced by dots, so the written text uses '.' whatever the culture; the
      /// reading conversions retry with the separator swapped.
      /// </summary>
      public static implicit operator KeyValue(decimal d)
      {
        return new KeyValue(null, null, d.ToString().Replace(",",".") );
      }

      public static implicit operator KeyValue(float d)
      {
        return new KeyValue(null, null, d.ToString().Replace(",", "."));
      }

      public static implicit operator KeyValue(double d)
      {
        return new KeyValue(null,null, d.ToString().Replace(",", ".")); 
      }

      /// <summary>
      /// Same fixed date form as the Section conversion.
      /// </summary>
      public static implicit operator KeyValue(DateTime dt)
      {
        return new KeyValue(null,null, dt.ToString("yyyy.MM.dd HH:mm:ss.fffffff"));
      }
      #endregion

      #region ToString
      /// <summary>
      /// Returns the raw text, which is null for the not-found result of GetKeyValue.
      /// </summary>
      public override string ToString()
      {
        return Value;
      }
      #endregion
    }
    #endregion
    #endregion
  }
}
