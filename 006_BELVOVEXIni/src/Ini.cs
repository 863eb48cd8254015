/*
 * Loads an INI-style file into memory, answers typed lookups, writes the data back and can reload
 * it when the file changes on disk. Load fills two views of the same data: a flat Keys dictionary
 * keyed by "section/name" and a SectionContainer of Section objects, each with its own KeyValue
 * copies, and setters write to both. Lookups go through GetKeyValue, which also tries the key
 * under MajorPrefix and MinorPrefix. With EnableRaisingEvents on, file changes arm a 100 ms timer,
 * and DelayedUpdate_App loads a fresh instance, diffs it against this one, raises events and swaps
 * in the fresh data.
 */
using System;
using System.Text;
using System.Threading;
using System.IO;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;

namespace BELVOVEX.Ini
{
    /// <summary>
    /// Keys and sectionContainer must stay in step: Load adds each parameter to both, and
    /// SetKeyValue and the Section indexer setter update both. Enumerating an Ini yields the flat
    /// Keys view, while Sections and the this[string] indexer expose the sectioned view.
    /// </summary>
    public class Ini : IDisposable, IEnumerable<Ini.KeyValue>
    {
        /// <summary>
        /// Load skips lines whose trimmed text starts with this symbol. Save writes only data and
        /// no comment lines, so comments in the file are gone after a load followed by a save.
        /// </summary>
        private static readonly string CommentSymbol = ";";

        /// <summary>
        /// The SynchronizationContext of the constructing thread is captured so DelayedUpdate_App
        /// can post events back to it. Sections wraps sectionContainer, so the container has to
        /// exist first.
        /// </summary>
        public Ini()
        {
            gui_context = SynchronizationContext.Current;
            sectionContainer = new SectionContainer(this);
            Sections = new SectionEnumerator(sectionContainer);
        }
        /// <summary>
        /// Same setup as the parameterless constructor, then Load, so anything Load throws comes
        /// out of this constructor, for example an ArgumentException when the file repeats a full
        /// key. A relative name is resolved against the directory of the executing assembly.
        /// </summary>
        public Ini(string filename)
        {
            gui_context = SynchronizationContext.Current;
            sectionContainer = new SectionContainer(this);
            Sections = new SectionEnumerator(sectionContainer);
            Load(filename);
        }

        /// <summary>
        /// Maps a lowercase full key to its KeyValue: "net/port" for a parameter in section [Net],
        /// and "/debug" for a parameter above the first header, because its section key is empty.
        /// Every writer puts a '/' in the key, and Save relies on this to tell top-level entries
        /// from section entries.
        /// </summary>
        Dictionary<string, KeyValue> Keys = new Dictionary<string, KeyValue>();

        /// Представляет перечень секций
        private SectionContainer sectionContainer;
        /// Перечень секций
        public SectionEnumerator Sections;
        /// Имя файла (вместе с полным путём)
        public string Filename { get; private set; } = "";

        /// <summary>
        /// Stored lowercased, because all stored keys are lowercase. GetKeyValue and Contains use
        /// it as the first path segment, so MajorPrefix "App" with MinorPrefix "Db" makes a lookup
        /// of "host" try "app/db/host" first. Assigning null throws, because ToLower is called on
        /// the value.
        /// </summary>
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
        private string majorprefix = "";
        /// <summary>
        /// Second path segment used by GetKeyValue and Contains, also stored lowercased. It can be
        /// set without MajorPrefix: with MinorPrefix "db", a lookup of "host" tries "db/host"
        /// before falling back to "host" and "/host".
        /// </summary>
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
        private string minorprefix = "";

        /// <summary>При изменении файла генерировать события и перезагружать параметры/// </summary>
        public bool EnableRaisingEvents
        {
            get
            {
                return enableRaisingEvents;
            }
            // The watcher is started only on a change from off to on, so assigning true twice does
            // not start it again. It is stopped only if one exists. It watches Filename, so Load
            // or Save must have set a path first.
            set
            {
                if (value && !enableRaisingEvents)
                    StartIniFileWatcher();
                else if (!value && IniFileWatcher != null)
                    StopIniFileWatcher();
                enableRaisingEvents = value;
            }
        }
        /// <summary>
        /// One-shot timer created dormant with an infinite due time. Watcher_Changed arms it, and
        /// when it fires DelayedUpdate_App runs on a thread-pool thread. It is created once and
        /// kept when the watcher is stopped and started again.
        /// </summary>
        Timer timer_appini_delayed_update;
        FileSystemWatcher IniFileWatcher;
        bool enableRaisingEvents;

        /// <summary>
        /// Any existing watcher is torn down first, so only one watcher at a time is subscribed to
        /// Watcher_Changed. The watcher covers the directory of Filename, narrowed by Filter to
        /// that single file name. Only the Changed event is handled.
        /// </summary>
        private void StartIniFileWatcher()
        {
            if (timer_appini_delayed_update == null)
                timer_appini_delayed_update = new Timer(new TimerCallback(DelayedUpdate_App), null, Timeout.Infinite, Timeout.Infinite);
            if (IniFileWatcher != null)
                StopIniFileWatcher();
            IniFileWatcher = new FileSystemWatcher();
            IniFileWatcher.Path = Path.GetDirectoryName(Filename);
            IniFileWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName;
            IniFileWatcher.Filter = Path.GetFileName(Filename);

            IniFileWatcher.Changed += Watcher_Changed;
            IniFileWatcher.EnableRaisingEvents = true;
        }
        /// <summary>
        /// Raising is switched off before the handler is detached and the watcher disposed. The
        /// field is set to null because the EnableRaisingEvents setter and Dispose use that null
        /// check to decide whether a watcher is active. The timer is left alone, so a reload that
        /// is already armed still runs.
        /// </summary>
        private void StopIniFileWatcher()
        {
            IniFileWatcher.EnableRaisingEvents = false;
            IniFileWatcher.Changed -= Watcher_Changed;
            IniFileWatcher.Dispose();
            IniFileWatcher = null;
        }

        # region GUI interaction for IniFileWatcher
        // Используется, чтобы в событиях безопасно работать с контролами gui
        SynchronizationContext gui_context;
        /// <summary>
        /// Each Changed event pushes the one-shot timer back to 100 ms, so a burst of events from a
        /// single save becomes one reload. Events at 0, 30 and 60 ms lead to one reload at about
        /// 160 ms.
        /// </summary>
        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            timer_appini_delayed_update.Change(100, Timeout.Infinite);
        }
        /// <summary>
        /// These methods have the SendOrPostCallback shape, so they can be passed to
        /// SynchronizationContext.Post. Each one casts the posted state back to its event-args type
        /// and invokes the event only if a handler is attached.
        /// </summary>
        private void dSectionAdded(object state) { if (this.SectionAdded != null) this.SectionAdded(this, state as SectionChangedEventArgs); }
        private void dSectionRemoved(object state) { if (this.SectionRemoved != null) this.SectionRemoved(this, state as SectionChangedEventArgs); }
        private void dSectionUpdated(object state) { if (this.SectionChanged != null) this.SectionChanged(this, state as SectionChangedEventArgs); }

        /// <summary>
        /// Same pattern for value events. The KeyValue inside the args comes from the reloaded
        /// instance for added and changed values, and from the current instance for removed ones.
        /// </summary>
        private void dValueAdded(object state) { if (this.ValueAdded != null) this.ValueAdded(this, state as ValueChangedEventArgs); }
        private void dValueRemoved(object state) { if (this.ValueRemoved != null) this.ValueRemoved(this, state as ValueChangedEventArgs); }
        private void dValueChanged(object state) { if (this.ValueChanged != null) this.ValueChanged(this, state as ValueChangedEventArgs); }
        #endregion

        /// <summary>
        /// For added and changed sections this carries the Section from the reloaded instance. For
        /// a removed section it carries the old Section, which the container has already detached
        /// (Owner null) by the time a posted handler runs.
        /// </summary>
        public class SectionChangedEventArgs : EventArgs
        {
            public Section Section;
            public SectionChangedEventArgs(Section section)
            {
                this.Section = section;
            }
        }
        public delegate void SectionChangedEventHandler(object sender, SectionChangedEventArgs e);
        public event SectionChangedEventHandler SectionAdded;
        public event SectionChangedEventHandler SectionRemoved;
        public event SectionChangedEventHandler SectionChanged;

        /// <summary>
        /// Tags a section with its origin for the diff in DelayedUpdate_App: Order 0 is the current
        /// data, Order 1 the reloaded file. ToString renders as "0|Net".
        /// </summary>
        private class OrderedSection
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
            public override string ToString()
            {
                return Order.ToString() + "|" + Title;
            }
        }

        /// <summary>
        /// Title, FullKey and Key read through to the wrapped KeyValue. For values loaded from a
        /// file, Title is the lowercased section name and FullKey is "title/key", or just the key
        /// for a top-level entry.
        /// </summary>
        public class ValueChangedEventArgs : EventArgs
        {
            protected KeyValue keyvalue;
            public ValueChangedEventArgs(KeyValue keyvalue)
            {
                this.keyvalue = keyvalue;
            }
            /// <summary>
            /// Название секции
            /// </summary>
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
            public KeyValue Value
            {
                get
                {
                    return keyvalue;
                }
            }
        }
        public delegate void ValueChangedEventHandler(object sender, ValueChangedEventArgs e);
        public event ValueChangedEventHandler ValueAdded;
        public event ValueChangedEventHandler ValueRemoved;
        public event ValueChangedEventHandler ValueChanged;

        /// <summary>
        /// Reload pipeline run by the timer: load the file into a separate Ini, classify sections
        /// and then values as added, removed or changed by sorting both sides together and pairing
        /// equal names, raise the events, and finally replace this instance's data with the
        /// reloaded data.
        /// </summary>
        private void DelayedUpdate_App(object state)
        {
            Ini appini;
            // An exception here would end the process, since no one catches it on the timer
            // thread. A file still held by its writer is read again 100 ms later; a file that does
            // not load (a repeated key) leaves the current contents as they are.
            try
            {
                appini = new Ini(Filename);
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
#region часть с секциями
            // Keyed by lowercased section title. dictChangedSection stays empty during the section
            // pass and is filled later from the value differences.
            Dictionary<string, Section> dictAddedSection = new Dictionary<string, Section>();
            Dictionary<string, Section> dictRemovedSection = new Dictionary<string, Section>();
            Dictionary<string, Section> dictChangedSection = new Dictionary<string, Section>();

            // foreach over a SectionEnumerator binds to its public generic GetEnumerator, so
            // sections with no parameters take part in the diff too.
            List<OrderedSection> oss = new List<OrderedSection>();
            foreach (BELVOVEX.Ini.Ini.Section Section in this.Sections) {
                oss.Add(new OrderedSection(0, Section.Title, Section));
            }
            foreach (BELVOVEX.Ini.Ini.Section Section in appini.Sections) {
                oss.Add(new OrderedSection(1, Section.Title, Section));
            }
            // string.Compare is case-sensitive, so "Net" and "net" from the two sides do not pair
            // up and are reported as one removed and one added. List.Sort is not stable, so within
            // an equal pair the reloaded entry can come first; the following pass fixes that.
            oss.Sort((x, y) => string.Compare(x.Title, y.Title));
            // если имя одинаковое, то должны быть только два отсортированных файла
            // если это не так. Значит, в одном файле совпадает записи. Тогда нужно их перепорядочить.
            // (обычно, в одном файле секции не повторяются. Но на всякий случай)
            for (int i = 0; i < oss.Count-1; i++)
            {
                OrderedSection os = oss[i];
                OrderedSection os_next = oss[i + 1];
                if(os.Title == os_next.Title)
                {
                    if(os.Order > os_next.Order)
                    {
                        oss[i] = os_next;
                        oss[i + 1] = os;
                    }
                }
            }

            // Sorted titles are walked once, with equal neighbours consumed as a pair. For
            // example, current [Net, Log] and reloaded [Log, Ui] sort to Log0, Log1, Net0, Ui1:
            // the Log pair is skipped, Net is removed and Ui is added.
            int i3 = 0;
            while (i3 < oss.Count)
            {
                OrderedSection os = oss[i3];
                if(i3 < oss.Count - 1)
                {
                    // если есть два одинаковых файла, значит, всё в порядке и оба файла одинаковы.
                    OrderedSection os_next = oss[i3 + 1];
                    if (os.Title == os_next.Title)
                    {
                        i3 += 2;
                        continue;
                    }
                }
                // A title with no partner exists on one side only: Order 1 means it is new in the
                // file, Order 0 means it is gone from it.
                if (os.Order == 1)
                    dictAddedSection.Add(os.section.Title.ToLower(), os.section);
                else
                    dictRemovedSection.Add(os.section.Title.ToLower(), os.section);
                i3++;
            }

            foreach (var x in dictAddedSection)
            {
                var e = new SectionChangedEventArgs(x.Value);
                // When the Ini was created on a thread with a context, such as a UI thread, and
                // the timer thread has a different one, the handler is posted and runs later on
                // the creating thread. When both contexts are null, as in a console program,
                // handlers run here synchronously.
                if(gui_context != SynchronizationContext.Current)
                    gui_context.Post(dSectionAdded, e);
                else
                    dSectionAdded(e);
                // The added section is put into this container too, and Add resets its Owner to
                // it; the reloaded container keeps it, so it survives the swap below.
                this.sectionContainer.Add(x.Value as Section);
            }

            foreach (var x in dictRemovedSection)
            {
                var e = new SectionChangedEventArgs(x.Value);

                if (gui_context != SynchronizationContext.Current)
                    gui_context.Post(dSectionRemoved, e);
                else
                    dSectionRemoved(e);
                // Remove clears the section's Owner and drops it by lowercased title. Only the old
                // container is affected, and that container is replaced at the end of this method.
                this.sectionContainer.Remove(x.Value as Section);
            }

#endregion
#region часть с параметрами
            List<OrderedKeyValue> pk_changed = new List<OrderedKeyValue>();
            List<OrderedKeyValue> pk_added = new List<OrderedKeyValue>();
            List<OrderedKeyValue> pk_removed = new List<OrderedKeyValue>();

            // The same sort-and-pair scheme as for sections, but keyed by KeyValue.FullKey rather
            // than the dictionary key. A top-level value loaded from a file has the bare name as
            // FullKey, while its dictionary key is "/name".
            List<OrderedKeyValue> okvs = new List<OrderedKeyValue>();
            foreach (var kvp in this.Keys)
            {
                okvs.Add(new OrderedKeyValue(0, kvp.Value));
            }
            foreach (var kvp in appini.Keys)
            {
                okvs.Add(new OrderedKeyValue(1, kvp.Value));
            }
            okvs.Sort((x, y) => string.Compare(x.keyvalue.FullKey, y.keyvalue.FullKey));

            for (int i = 0; i < okvs.Count - 1; i++)
            {
                OrderedKeyValue os = okvs[i];
                OrderedKeyValue os_next = okvs[i + 1];
                if (os.keyvalue.FullKey == os_next.keyvalue.FullKey)
                {
                    // Order matters here, unlike in the section pass: the scan below reports the
                    // second entry of a matching pair as changed. After this swap the second entry
                    // is the reloaded one, so handlers receive the new value.
                    if (os.Order > os_next.Order)
                    {
                        okvs[i] = os_next;
                        okvs[i + 1] = os;
                    }
                }
            }

            // Example: current net/port=80, reloaded net/port=8080 and net/host=x. Sorted this
            // gives net/host1, net/port0, net/port1, so host is added and port is changed,
            // reported with 8080. Values are compared with ordinal string equality, so "On"
            // against "on" counts as a change.
            int i4 = 0;
            while (i4 < okvs.Count)
            {
                OrderedKeyValue os = okvs[i4];
                if (i4 < okvs.Count - 1)
                {
                    OrderedKeyValue os_next = okvs[i4 + 1];
                    if (os.keyvalue.FullKey == os_next.keyvalue.FullKey)
                    {
                        if (os.keyvalue.Value != os_next.keyvalue.Value)
                        {
                            // параметр есть в обоих файлах, но значения отличаются.
                            pk_changed.Add(os_next);
                        }
                        i4 += 2;
                        continue;
                    }
                }
                if (os.Order == 1)
                    pk_added.Add(os);
                else
                    pk_removed.Add(os);
                i4++;
            }

            // добавим в измененные секции, которые занесены в измененные значения
            // или удалены/добавлены параметры возможно в ещё неизменённых секциях.
            foreach (var kvp in pk_added)
            {
                // The section of an added, removed or changed value is marked changed once, unless
                // it is already reported as added, removed or changed. It must also exist in the
                // reloaded container, so the stored Section is the new one and handlers see the
                // new contents.
                string lkey = kvp.keyvalue.Title.ToLower();
                if (!dictAddedSection.ContainsKey(lkey) && !dictRemovedSection.ContainsKey(lkey) && !dictChangedSection.ContainsKey(lkey))
                    if (appini.sectionContainer.ContainsKey(lkey))
                        dictChangedSection.Add(lkey, appini.sectionContainer[lkey]);
            }
            foreach (var kvp in pk_removed)
            {
                string lkey = kvp.keyvalue.Title.ToLower();

                if (!dictAddedSection.ContainsKey(lkey) && !dictRemovedSection.ContainsKey(lkey) && !dictChangedSection.ContainsKey(lkey))
                    if (appini.sectionContainer.ContainsKey(lkey))
                        dictChangedSection.Add(lkey, appini.sectionContainer[lkey]);
            }
            
            foreach (var kvp in pk_changed)
            {
                string lkey = kvp.keyvalue.Title.ToLower();
                if (!dictAddedSection.ContainsKey(lkey) && !dictRemovedSection.ContainsKey(lkey) && !dictChangedSection.ContainsKey(lkey))
                    if (appini.sectionContainer.ContainsKey(lkey))
                        dictChangedSection.Add(lkey, appini.sectionContainer[lkey]);
            }
            // Every SectionChanged event fires before any value event, and one section gets a
            // single event however many of its values differ.
            foreach (var x in dictChangedSection)
            {
                var e = new SectionChangedEventArgs(x.Value);
                
                if (gui_context != SynchronizationContext.Current)
                    gui_context.Post(dSectionUpdated, e);
                else
                    dSectionUpdated(e);
            }


            // Value events follow the section events in a fixed order: added, then removed, then
            // changed.
            foreach (var x in pk_added)
            {
                var e = new ValueChangedEventArgs(x.keyvalue);
                
                if (gui_context != SynchronizationContext.Current)
                    gui_context.Post(dValueAdded, e);
                else
                    dValueAdded(e);
            }
            foreach (var x in pk_removed)
            {
                var e = new ValueChangedEventArgs(x.keyvalue);
                 
                if (gui_context != SynchronizationContext.Current)
                    gui_context.Post(dValueRemoved, e);
                else
                    dValueRemoved(e);
            }
            foreach (var x in pk_changed)
            {
                var e = new ValueChangedEventArgs(x.keyvalue);

                if (gui_context != SynchronizationContext.Current)
                    gui_context.Post(dValueChanged, e);
                else
                    dValueChanged(e);
            }
#endregion
            // Only now is the reloaded state swapped in, so handlers run inline above still read
            // the old values through this instance; posted handlers may run after the swap.
            this.Keys = appini.Keys;
            // The swapped-in container's Owner is still the reloaded instance, whose Keys
            // dictionary is the same object now held here. As a result, writes through a Section's
            // indexer setter (Owner.Owner.Keys) still reach this instance's Keys.
            this.sectionContainer = appini.sectionContainer;
            // A new wrapper is needed because the old one points at the old container. A
            // SectionEnumerator fetched from Sections earlier keeps reading the old data.
            this.Sections = new SectionEnumerator(sectionContainer);
        }

        /** Очищает все параметры и секции */
        public void Clear()
        {
            // Empties both stores together so they stay in step. Filename, prefixes and the
            // watcher are left unchanged.
            Keys.Clear();
            sectionContainer.Clear();
        }

        /** Загружает параметры и секции из ini-файла */
        public void Load(string filename)
        {
            // The stores are cleared first and filled line by line. If a line throws, such as a
            // repeated full key, the entries read before it stay in place.
            Clear();

            // The current section starts as the untitled top-level bucket. Parameters above the
            // first header go into it with an empty section key, which gives full keys like
            // "/name".
            Section section = new Section(null, "");
            // Если путь относительный, то полагаем что файл находится в той же папке что и запускаемый файл
            if (!Path.IsPathRooted(filename))
                filename = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), filename);
            // Filename is set before the existence check, so it holds the rooted path even when
            // the file is missing and created below; Save and the watcher then use that path.
            Filename = filename;
            if (!File.Exists(filename))
            {
                // An absent file is created empty and loading stops there, leaving no sections and
                // no keys.
                var f = new StreamWriter(filename, false, Encoding.Default);
                f.Close();
                return;
            }
            using (var fs = new StreamReader(filename, Encoding.Default))
            {
                // key holds the current section's lowercase title and serves as the prefix of
                // every full key. parameter holds the name of a pending multi-line value between
                // its "=[" line and its closing line.
                string line, lline;
                string key = "", parameter = "";
                StringBuilder bigValue = new StringBuilder();
                bool readingBigValue = false;
                while ((line = fs.ReadLine()) != null)
                {
                    lline = line.Trim();
                   
                    // Inside a block, raw untrimmed lines are collected, each followed by
                    // Environment.NewLine. The first line whose trimmed text contains ']' anywhere
                    // closes the block, and its own text is discarded. So "text=[", "a", "  b",
                    // "]" stores "a" + NewLine + "  b" + NewLine. A block still open at end of
                    // file is never stored.
                    if (readingBigValue)
                    {
                        if (lline.IndexOf(']') > -1)
                        {
                            string bigvalue = bigValue.ToString();
                            KeyValue _kv = new KeyValue(key, parameter, bigvalue);
                            // Dictionary.Add throws ArgumentException on a repeated full key.
                            // DelayedUpdate_App catches that exception type and keeps its current
                            // data.
                            Keys.Add(key + "/" + parameter, _kv);
                            section.Add(parameter, _kv);
                            parameter = "";
                            bigValue.Clear();
                            readingBigValue = false;
                        }
                        else
                        {
                            bigValue.Append(line);
                            bigValue.Append(Environment.NewLine);
                        }
                    }
                    else
                    {
                        // пропускаем пустые строки и строки с комментариями
                        if (lline == "" || lline.StartsWith(CommentSymbol))
                            continue;

                        // извлекаем из строк названия секций
                        if (lline.StartsWith("[") && lline.EndsWith("]"))
                        {
                            // The finished section is stored only if it has parameters, so a
                            // header with nothing under it disappears when another header follows.
                            // SectionContainer.Add keeps the first section with a given lowercase
                            // title, so parameters under a repeated header reach Keys but not the
                            // stored Section.
                            if (section.Count > 0)
                                sectionContainer.Add(section);
                            int k1 = lline.IndexOf('[');
                            int k2 = lline.LastIndexOf(']');
                            if ((k1 > -1) && (k2 > 0))
                            {
                                // The title is the text between the first '[' and the last ']',
                                // with backslashes turned into '/' and outer spaces trimmed. For
                                // example "[ Net\Proxy ]" gives Title "Net/Proxy" and full-key
                                // prefix "net/proxy".
                                string s = lline.Substring(k1 + 1, k2 - k1 - 1);
                                s = s.Replace("\\", "/").Trim();
                                key = s.ToLower();
                                section = new Section(null, s);
                                continue;
                            }
                            continue;
                        }

                        // A name followed by "=[" opens a multi-line block, and anything after
                        // "=[" on that line is ignored. A plain value that starts with '[' is
                        // therefore read as a block opener. index > 0 requires a non-empty text
                        // before the marker.
                        int index = lline.IndexOf("=[");
                        if(index > 0)
                        {
                            parameter = lline.Substring(0, index).Trim().ToLower();
                            readingBigValue = true;
                        }
                        else
                        {
                            // A line is split at its first '=', and both sides are trimmed. "Port
                            // = 8080" in [Net] becomes "net/port" with value "8080", and "a=b=c"
                            // gives name "a" and value "b=c".
                            index = lline.IndexOf('=');
                            if (index > 0)
                            {
                                parameter = lline.Substring(0, index).Trim().ToLower();//читаем параметры и значения
                                string value = lline.Substring(index + 1, lline.Length - index - 1).Trim();
                                KeyValue _kv = new KeyValue(key, parameter, value);
                                Keys.Add(key + "/" + parameter, _kv);
                                section.Add(parameter, _kv);
                            }
                            else
                            {
                                // A line with no '=' after its first character, including "=x", is
                                // taken as a bare name with an empty value. The name is not
                                // lowercased here, so the Keys entry keeps its case while
                                // Section.Add stores a lowercase copy.
                                parameter = lline.Trim();
                                KeyValue _kv = new KeyValue(key, parameter, "");
                                Keys.Add(key + "/" + parameter, _kv);
                                section.Add(parameter, _kv);
                            }
                        }
                    }
                    
                }
                // The last section is stored even when it has no parameters. If the file has no
                // headers at all, this is the untitled top-level bucket.
                sectionContainer.Add(section);
                fs.Close();
            }
        }
        /** Сохраняет параметры и секции в ini-файл */
        public void Save(string filename = null)
        {
            // With no argument the file is written back to Filename. A relative name is resolved
            // the same way as in Load.
            if (filename == null)
                filename = Filename;
            // Если путь относительный, то полагаем что файл находится в той же папке что и запускаемый файл
            if (!Path.IsPathRooted(filename))
                filename = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), filename);

            string[] sortedsections;
            // Saving under a different path makes that path the new Filename for later saves and a
            // watcher started afterwards. A watcher that is already running keeps watching the old
            // path.
            if (Filename != filename)
            {
                sortedsections = sectionContainer.GetKeys();
                Filename = filename;
            }
            else
            {
                sortedsections = sectionContainer.GetKeys();
            }
            // The file is overwritten in Encoding.Default. Top-level entries are written first,
            // then each section in sorted order, each section followed by a blank line.
            var f = new StreamWriter(filename, false, Encoding.Default);
            // загоняем параметры из описанного выше
            foreach (string key in Keys.Keys)
            {
                // не вытягиваем отсюда параметры в секциях.
                if (key.IndexOf('/') >= 1)
                    continue;
                // Every key contains a '/', so the only keys reaching this point start with it:
                // the top-level "/name" entries, written without the slash. The untitled section
                // holding the same entries is skipped below, so each one appears once. An empty
                // value is written as the bare name.
                string v = Keys[key].Value;
                if (v != "")
                    v = " = " + v;
                f.WriteLine(key.Substring(1, key.Length - 1) + v);
            }
            f.WriteLine();
            
            // загоняем секции по алфавиту
            foreach (string sectionkey in sortedsections)
            {
                if (sectionkey == "")
                    continue;
                // sortedsections holds the container's lowercase keys, so headers are written in
                // lowercase whatever case the file had.
                f.WriteLine("[" + sectionkey + "]");// добавляем в файл названия категорий
                var section = sectionContainer[sectionkey];
                string v;
                foreach (string key in section.GetKeys())//выбираем из категорий параметры и добавляем их в ini-файл
                {
                    // The Section indexer returns a KeyValue, which converts implicitly to its
                    // Value string. A missing name cannot occur here because the names come from
                    // GetKeys.
                    v = section[key];
                    // A value containing a line break is written as a block: "key=[", the text,
                    // then "]". Load appends NewLine to every line it collects, so the text "a" +
                    // NewLine + "b" + NewLine is written without an extra break and reads back
                    // unchanged.
                    if (v != null && v.IndexOf(System.Environment.NewLine) > -1)
                    {
                        f.WriteLine(key + "=[");
                        // the value's own last line break ends the block's text
                        if (v.EndsWith(System.Environment.NewLine))
                            f.Write(v);
                        else
                            f.WriteLine(v);
                        f.WriteLine("]");
                        continue;
                    }
                    
                    // A null value is written like an empty one, as the bare name. Other values
                    // are written as "key = value"; Load trims both sides, so the spaces do not
                    // become part of the value on the next read.
                    if (v == null)
                        v = "";
                    if(v != "")
                        v = " = " + v;
                    f.WriteLine(key + v);
                }
                f.WriteLine();
            }
            f.Flush();
            f.Close();
        }

        // устанавливает параметр value для параметра key
        // если параметр не найден, то создаёт его
        private void SetKeyValue(string key, string value)
        {
            string sectiontitle = "";
            int separator_char_pos = key.LastIndexOf("/");
            if (separator_char_pos > -1)
            {
                sectiontitle = key.Substring(0, separator_char_pos);
               
                key = key.Substring(separator_char_pos + 1, key.Length - separator_char_pos - 1);
            }

            SetKeyValue(sectiontitle, key, value);
        }
        // устанавливает параметр value для параметра key в секции sectiontitle
        // если параметр не найден, то создаёт его.
        private void SetKeyValue(string sectiontitle, string key, string value)
        {
            // The section is looked up through the container's ContainsKey, which also matches a
            // '/'-prefixed or '/'-stripped form of the title. A missing section is created with
            // the title in its original case and attached by Add.
            string lsectiontitle = sectiontitle.ToLower();
            key = key.ToLower();

            Section addsection;
            if (sectionContainer.ContainsKey(lsectiontitle))
                addsection = sectionContainer[lsectiontitle];
            else
            {
                addsection = new Ini.Section(sectiontitle);
                sectionContainer.Add(addsection);
            }

            // The Section setter already updates Keys under its own lowercased Title, and the
            // lines below write the entry again under lsectiontitle. When the found title differs
            // only by a leading '/', those are two different full keys. Each store gets its own
            // KeyValue object.
            if (addsection.ContainsKey(key))
                addsection[key] = new KeyValue(sectiontitle, key, value);
            else
                addsection.Add(key, new KeyValue(sectiontitle, key, value));

            string fullkey = lsectiontitle + "/" + key;
            if (Keys.ContainsKey(fullkey))
                Keys[fullkey] = new KeyValue(lsectiontitle, key, value);
            else
                Keys.Add(fullkey, new KeyValue(lsectiontitle, key, value));
        }

        /// <summary>
        /// Проверяет, содержит ли ini-данные параметры named key
        /// </summary>
        /// <param name="key">название параметра</param>
        /// <returns>Да/Нет</returns>
        public bool Contains(string key)
        {
            // Reports whether GetKeyValue would find an entry. It tries the same six candidate
            // forms but in a different order, which the comment below already notes.
            key = key.ToLower();

            string _majorprefix = majorprefix;
            string _minorprefix = minorprefix;

            // The key's own path fills in the prefixes only when neither prefix is set. Two
            // segments give a minor prefix, and three give both prefixes. A key with four or more
            // segments leaves both prefixes empty, and the search continues with the key as
            // written.
            if (String.IsNullOrEmpty(_majorprefix) && String.IsNullOrEmpty(_minorprefix))
            {
                var keysplitted = key.Split("/".ToCharArray());

                // A key without '/' is found as it is or, like the lookup, as a top-level "/key".
                if (keysplitted.Length == 1)
                {
                    if (Keys.ContainsKey(key))
                        return true;
                }
                else if (keysplitted.Length == 2)
                {
                    _majorprefix = "";
                    _minorprefix = keysplitted[0];
                }
                else if (keysplitted.Length == 3)
                {
                    _majorprefix = keysplitted[0];
                    _minorprefix = keysplitted[1];
                }
            }
            // Example with MajorPrefix "app", MinorPrefix "db" and key "host": prefixkey
            // "app/db/host", minorkey "app/host", major_directed_key "db/host",
            // non_prefix_directed_key "/db/host", non_prefix_key "/host". With empty prefixes,
            // Replace collapses the doubled slash, so "port" gives prefixkey "/port".
            string prefixkey = (_majorprefix + "/" + _minorprefix + "/" + key).Replace("//", "/");
            string minorkey = (_majorprefix + "/" + key).Replace("//", "/") ;
            string major_directed_key = (_minorprefix + "/" + key).Replace("//", "/");
            string non_prefix_directed_key = ("/" + _minorprefix + "/" + key).Replace("//", "/");
            string non_prefix_key = ("/" + key).Replace("//", "/");

            // The lookup order here differs from GetKeyValue (major_directed before minorkey),
            // which only matters for whether a match is found, not which.
            if (Keys.ContainsKey(prefixkey))
                return true;
            else if (Keys.ContainsKey(major_directed_key))
                return true;
            else if(Keys.ContainsKey(minorkey))
                return true;
            else if (Keys.ContainsKey(key))
                return true;
            else if (Keys.ContainsKey(non_prefix_key))
                return true;
            else if (Keys.ContainsKey(non_prefix_directed_key))
                return true;
            return false;
        }
 
        /// <summary>
        /// Returns the stored KeyValue for the first candidate form that exists. When nothing
        /// matches it returns a new KeyValue with an empty title and a null Value, never null, so
        /// the typed indexers can test Value directly.
        /// </summary>
        private KeyValue GetKeyValue(string key)
        {
            key = key.ToLower();
            string _majorprefix = majorprefix;
            string _minorprefix = minorprefix;

            if (String.IsNullOrEmpty(_majorprefix) && String.IsNullOrEmpty(_minorprefix))
            {
                var keysplitted = key.Split("/".ToCharArray());

                // Trace with no prefixes and key "net/port": the minor prefix becomes "net", so
                // the candidates are "/net/net/port", "/net/port", "net/net/port",
                // "/net/net/port", "net/port", "/net/port". The stored "net/port" is matched at
                // the fifth step. A single-segment miss falls through and is found as "/name".
                if (keysplitted.Length == 1)
                {
                    if (Keys.ContainsKey(key))
                        return Keys[key];
                }
                else if(keysplitted.Length == 2)
                {
                    _majorprefix = "";
                    _minorprefix = keysplitted[0];
                }
                else if (keysplitted.Length == 3)
                {
                    _majorprefix = keysplitted[0];
                    _minorprefix = keysplitted[1];
                }
            }
            
            string prefixkey = (_majorprefix + "/" + _minorprefix + "/" + key).Replace("//","/");
            string minorkey = (_majorprefix + "/" +  key).Replace("//", "/");
            string major_directed_key = (_minorprefix + "/" + key).Replace("//", "/");
            string non_prefix_directed_key = ("/" + _minorprefix + "/" + key).Replace("//", "/");
            string non_prefix_key = ("/" + key).Replace("//", "/");

            if (Keys.ContainsKey(prefixkey))
                return Keys[prefixkey];
            else if(Keys.ContainsKey(minorkey))
                return Keys[minorkey];
            else if (Keys.ContainsKey(major_directed_key))
                return Keys[major_directed_key];
            else if (Keys.ContainsKey(non_prefix_directed_key))
                return Keys[non_prefix_directed_key];
            else if (Keys.ContainsKey(key))
                return Keys[key];
            else if (Keys.ContainsKey(non_prefix_key))
                return Keys[non_prefix_key];
            else
                return new KeyValue("", "", null);
        }

        /// <summary>
        /// Возвращает секцию по ключу
        /// </summary>
        /// <param name="key">Ключ</param>
        public Section this[string key]
        {
            get
            {
                // A name that is not a section resolves in one of two ways. If it names a
                // non-empty value, a detached Section whose Title carries that value is returned,
                // so string s = ini["net/port"] works through the Section-to-string conversion.
                // Otherwise an empty section is created and stored, so reading an unknown name
                // leaves an empty section that Save writes as a bare header.
                if (!sectionContainer.ContainsKey(key))
                {
                    KeyValue keyvalue = GetKeyValue(key);
                    // The detached Section built here has Owner null, so its indexer setter cannot
                    // be used on it; that setter dereferences Owner.
                    if (!String.IsNullOrEmpty((string)keyvalue))
                        return new Section(keyvalue.Value);

                    Section section0 = new Section(null, "")
                    { Title = key };
                    sectionContainer.Add(section0);
                    return section0; // нет ни секции ни параметра.
                }
                else
                {
                    return sectionContainer[key];
                }
            }
            set
            {
                // The implicit conversions to Section turn the assigned value into a Section whose
                // Title is the text. So ini["net/port"] = 8080 stores "8080" as parameter "port"
                // of section "net". Assigning null stores an empty value.
                if (value == null)
                    SetKeyValue(key, "");
                else
                    SetKeyValue(key, value.Title);
            }
        }
        /// <summary>
        /// Возвращает параметр по ключу
        /// </summary>
        /// <param name="key">Ключ</param>
        /// <param name="defaultvalue">Значение по умолчанию</param>
        public string this[string key, string defaultvalue]
        {
            get
            {
                // A missing key and an empty value both give the default.
                var v = GetKeyValue(key);
                if (String.IsNullOrEmpty(v.Value))
                    return defaultvalue;
                else
                    return (string)v;
            }
        }
        /// <summary>
        /// Возвращает параметр по ключу
        /// </summary>
        /// <param name="key">Ключ</param>
        /// <param name="defaultvalue">Значение по умолчанию</param>
        public int this[string key, int defaultvalue]
        {
            get
            {
                // A missing or empty value gives the default. Text that int.Parse rejects in the
                // current culture throws FormatException instead.
                var v = GetKeyValue(key);
                if (String.IsNullOrEmpty(v.Value))
                    return defaultvalue;
                else
                    return (int)v;
            }
        }
        /// <summary>
        /// Возвращает параметр по ключу
        /// </summary>
        /// <param name="key">Ключ</param>
        /// <param name="defaultvalue">Значение по умолчанию</param>
        public decimal this[string key, decimal defaultvalue]
        {
            get
            {
                // The text is tried as written, then with '.' turned into ',', then with ','
                // turned into '.'. The first attempt that parses wins. If none parses,
                // FormatException is thrown rather than the default returned.
                var v = GetKeyValue(key);
                if (String.IsNullOrEmpty(v.Value))
                    return defaultvalue;
                else
                    return (decimal)v;
            }
        }
        /// <summary>
        /// Возвращает параметр по ключу
        /// </summary>
        /// <param name="key">Ключ</param>
        /// <param name="defaultvalue">Значение по умолчанию</param>
        public bool this[string key, bool defaultvalue]
        {
            get
            {
                // Non-empty text is true only for true, y, yes, ok, 1 or да, ignoring case. Any
                // other non-empty text gives false, not the default.
                var v = GetKeyValue(key);
                if (String.IsNullOrEmpty(v.Value))
                    return defaultvalue;
                else
                    return (bool)v;
            }
        }
        /// <summary>
        /// Возвращает значение по ключу
        /// </summary>
        /// <param name="key">Ключ</param>
        /// <param name="defaultvalue">Значение по умолчанию</param>
        public double this[string key, double defaultvalue]
        {
            get
            {
                // Same three parse attempts as the decimal overload, with FormatException when
                // none succeeds.
                var v = GetKeyValue(key);
                if (String.IsNullOrEmpty(v.Value))
                    return defaultvalue;
                else
                    return (double)v;
            }
        }
        /// <summary>
        /// Возвращает значение по ключу
        /// </summary>
        /// <param name="key">Ключ</param>
        /// <param name="defaultvalue">Значение по умолчанию</param>
        public DateTime this[string key, DateTime defaultvalue]
        {
            get
            {
                // Parsed with DateTime.Parse in the current culture. Unparseable text throws
                // rather than returning the default.
                var v = GetKeyValue(key);
                if (String.IsNullOrEmpty(v.Value))
                    return defaultvalue;
                else
                    return (DateTime)v;
            }
        }

        /// <summary>
        /// Yields every parameter, top-level and sectioned alike, as one flat sequence in Keys
        /// dictionary order, not sorted by name.
        /// </summary>
        public IEnumerator<KeyValue> GetEnumerator()
        {
            foreach (var kvp in Keys)
                yield return kvp.Value;
        }
        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            foreach (var kvp in Keys)
                yield return kvp.Value;
        }

        #region Представляет секцию
        /// <summary>
        /// Besides being a section, a Section also works as a value carrier. The implicit
        /// conversions below build a detached Section whose Title holds the text, which the Ini
        /// indexer setter then stores as a value.
        /// </summary>
        public class Section : IEnumerable<KeyValue>
        {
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
            public static implicit operator Section(double d)
            {
                // Commas are replaced by dots, so the stored text uses a dot even under a
                // comma-decimal culture: 2.5 formatted as "2,5" is stored as "2.5". DateTime is
                // written in a fixed format with seven fraction digits.
                return new Section(d.ToString().Replace(",", "."));
            }
            public static implicit operator Section(DateTime dt)
            {
                return new Section(dt.ToString("yyyy.MM.dd HH:mm:ss.fffffff"));
            }
            
            /// <summary>
            /// Set by SectionContainer.Add and cleared by Remove. The indexer setter reaches the
            /// owning Ini's Keys through Owner.Owner, so it works only while the section belongs to
            /// a container.
            /// </summary>
            internal SectionContainer Owner;
            public string Title { get; internal set; }
            /// <summary>
            /// Maps a lowercase parameter name to a KeyValue whose Title is the lowercased section
            /// title. These are copies separate from the Ini's Keys entries.
            /// </summary>
            Dictionary<string, KeyValue> Parameters = new Dictionary<string, KeyValue>();
            #region Конструкторы для задачки секций
            /// <summary>
            /// Load uses this constructor with a null owner and attaches the section later through
            /// SectionContainer.Add. The castvalue constructor serves the conversions and
            /// SetKeyValue.
            /// </summary>
            public Section(SectionContainer owner = null, string title = "")
            {
                Owner = owner;
                Title = title;
            }
            
            public Section(string castvalue)
            {
                Title = castvalue;
            }
            #endregion

            /// <summary>Возвращает количество параметров в секции
            /// </summary>
            public int Count
            {
                get
                {
                    return Parameters.Count;
                }
            }
            /// <summary>
            /// Добавляет новый ключ
            /// </summary>
            /// <param name="key"></param>
            /// <param name="value"></param>
            public void Add(string key, string value)
            {
                // The name is lowercased, and a repeated name throws a plain Exception. Only
                // Parameters changes here; Load adds the matching Keys entry itself, before
                // calling this.
                key = key.ToLower();
                if(!Parameters.ContainsKey(key))
                    Parameters.Add(key, new KeyValue(Title.ToLower(), key, value));
                else
                    throw new Exception("Параметр '" + key + "' уже существует в секции [" + Title + "]");
            }
            /// <summary>
            /// Возвращает все названия параметров в данной секции
            /// </summary>
            public string[] GetKeys()
            {
                // Returns a sorted copy of the lowercase names. Save writes parameters in this
                // order.
                var arr = new string[Parameters.Keys.Count];
                Parameters.Keys.CopyTo(arr, 0);
                Array.Sort(arr);
                return arr;
            }
            /// <summary>
            /// Проверяет, содержит ли ini-данные параметры named key
            /// </summary>
            /// <param name="key">Название параметра</param>
            /// <returns>Да/Нет</returns>
            public bool ContainsKey(string key)
            {
                return Parameters.ContainsKey(key.ToLower());
            }
            /// <summary>
            /// Возвращает параметр по ключу. При установке нового значения меняется значение для всей базы
            /// </summary>
            /// <param name="key">Ключ</param>
            public KeyValue this[string key]
            {
                get
                {
                    // A missing name returns a new KeyValue with an empty value, which is not
                    // stored anywhere.
                    key = key.ToLower();
                    if (!Parameters.ContainsKey(key))
                    {
                        return new KeyValue(Title.ToLower(), key, "");
                    }
                    return Parameters[key];
                }
                set
                {
                    // Writes to Parameters and to the Ini's Keys under "title/key" in lowercase,
                    // so both views stay in step. A section with a null Owner, such as one
                    // produced by a conversion, throws NullReferenceException at this point.
                    key = key.ToLower();
                    if (!Parameters.ContainsKey(key))
                        Parameters.Add(key, new KeyValue(Title.ToLower(), key, value));
                    else
                        Parameters[key] = new KeyValue(Title.ToLower(), key, value);
                    string globalkeyname = Title.ToLower() + "/" + key;
                    if (!Owner.Owner.Keys.ContainsKey(globalkeyname))
                        Owner.Owner.Keys.Add(globalkeyname, new KeyValue(Title.ToLower(), key, value));
                    else
                        Owner.Owner.Keys[globalkeyname] = new KeyValue(Title.ToLower(), key, value);
                }
            }
            #region Возвращает параметр по ключу
            
            /// <summary>
            /// Возвращает параметр по ключу
            /// </summary>
            /// <param name="key">Ключ</param>
            /// <param name="defaultvalue">Значение по умолчанию</param>
            public string this[string key, string defaultvalue]
            {
                get
                {
                    // A missing name gives the default, while a name stored with an empty value
                    // gives "", unlike the Ini-level string indexer, which gives the default in
                    // both cases.
                    key = key.ToLower();
                    if (!Parameters.ContainsKey(key))
                        return defaultvalue;
                    else
                        return Parameters[key].Value;
                }
            }
            /// <summary>
            /// Возвращает параметр по ключу
            /// </summary>
            /// <param name="key">Ключ</param>
            /// <param name="defaultvalue">Значение по умолчанию</param>
            public int this[string key, int defaultvalue]
            {
                get
                {
                    key = key.ToLower();
                    // Goes through KeyValue's int conversion, which uses int.Parse and throws on
                    // non-numeric or empty text.
                    if (!Parameters.ContainsKey(key))
                        return defaultvalue;
                    else
                        return (int)Parameters[key];
                }
            }
            /// <summary>
            /// Возвращает параметр по ключу
            /// </summary>
            /// <param name="key">Ключ</param>
            /// <param name="defaultvalue">Значение по умолчанию</param>
            public long this[string key, long defaultvalue]
            {
                get
                {
                    key = key.ToLower();
                    if (!Parameters.ContainsKey(key))
                        return defaultvalue;
                    else
                        return long.Parse((string)Parameters[key]);
                }
            }
            
            /// <summary>
            /// Возвращает параметр по ключу
            /// </summary>
            /// <param name="key">Ключ</param>
            /// <param name="defaultvalue">Значение по умолчанию</param>

            public decimal this[string key, decimal defaultvalue]
            {
                get
                {
                    key = key.ToLower();
                    // decimal.Parse uses the current culture only, with no separator swapping,
                    // unlike the KeyValue decimal conversion used by the Ini-level indexer.
                    if (!Parameters.ContainsKey(key))
                        return defaultvalue;
                    else
                        return decimal.Parse((string)Parameters[key]);
                }
            }

            /// <summary>
            /// Возвращает параметр по ключу
            /// </summary>
            /// <param name="key">Ключ</param>
            /// <param name="defaultvalue">Значение по умолчанию</param>
            public DateTime this[string key, DateTime defaultvalue]
            {
                get
                {
                    key = key.ToLower();
                    if (!Parameters.ContainsKey(key))
                        return defaultvalue;
                    else
                        return DateTime.Parse((string)Parameters[key]);
                }
            }
            /// <summary>
            /// Возвращает параметр по ключу
            /// </summary>
            /// <param name="key">Ключ</param>
            /// <param name="defaultvalue">Значение по умолчанию</param>
            public bool this[string key, bool defaultvalue]
            {
                get
                {
                    key = key.ToLower();
                    if (!Parameters.ContainsKey(key))
                        return defaultvalue;
                    else
                    {
                        // Only "true", "1" and "y" count as true here, ignoring case. This is
                        // narrower than the KeyValue bool conversion, which also accepts yes, ok
                        // and да.
                        string v = Parameters[key].Value.ToLower();
                        return v == "true" || v == "1" || v == "y";
                    }
                }
            }
            /// <summary>
            /// Возвращает значение по ключу
            /// </summary>
            /// <param name="key">Ключ</param>
            /// <param name="defaultvalue">Значение по умолчанию</param>
            public double this[string key, double defaultvalue]
            {
                get
                {
                    key = key.ToLower();
                    if (!Parameters.ContainsKey(key))
                        return defaultvalue;
                    else
                    {
                        // Three parse attempts as in the KeyValue conversion, but when none
                        // succeeds the default is returned instead of an exception being thrown.
                        string v = (string)Parameters[key];
                        double rval;
                        if (!(double.TryParse(v, out rval) || double.TryParse(v.Replace('.', ','), out rval)
                                    || double.TryParse(v.Replace(',', '.'), out rval)))
                            rval = defaultvalue;
                        return rval;
                    }
                }
            }
            #endregion
            public override string ToString()
            {
                // Renders as title and parameter count, for example "Net:3".
                return Title + ":" + Parameters.Count.ToString();
            }
      
            /// <summary>
            /// Yields the stored KeyValue objects in dictionary order, not sorted.
            /// </summary>
            public IEnumerator<KeyValue> GetEnumerator()
            {
                foreach (var kvp in Parameters)
                    yield return kvp.Value;
            }
            System.Collections.IEnumerator IEnumerable.GetEnumerator()
            {
                foreach (var kvp in Parameters)
                    yield return kvp.Value;
            }
        }
        #endregion

        #region Представляет перечень секций
        /// <summary>
        /// Maps a lowercase section title to its Section. Owner links back to the Ini so a
        /// section's setter can reach the Ini's Keys.
        /// </summary>
        public class SectionContainer : IEnumerable<Section>
        {
            internal Ini Owner;
            Dictionary<string, Section> sections = new Dictionary<string, Section>();

            public SectionContainer(Ini owner) { this.Owner = owner; }
            /// <summary>
            /// Удаляет все секции
            /// </summary>
            public void Clear()
            {
                sections.Clear();
            }
            /// <summary>
            /// Возвращает количество секций
            /// </summary>
            public int Count
            {
                get
                {
                    return sections.Count;
                }
            }
            /// <summary>
            /// Добавляет новую секцию
            /// </summary>
            /// <param name="section">Секция</param>
            public void Add(Section section)
            {
                // Owner is set even when a section with the same lowercase title is already
                // stored. In that case the new section is not stored, so the first one added under
                // a title is the one kept.
                section.Owner = this;
                string lkey = section.Title.ToLower();
                if (!sections.ContainsKey(lkey))
                    sections.Add(lkey, section);
            }
            /// <summary>
            /// Удаляет указанную секцию
            /// </summary>
            /// <param name="section">Секция</param>
            public void Remove(Section section)
            {
                // Removes whatever section is stored under this section's lowercased title, even
                // if it is a different Section object with the same title.
                section.Owner = null;
                sections.Remove(section.Title.ToLower());
            }
            /// <summary>
            /// Удаляет указанную секцию
            /// </summary>
            /// <param name="key">Название секции</param>
            public void Remove(string key)
            {
                // An unknown title is ignored. Only the exact lowercase form is matched, without
                // the slash variants that ContainsKey accepts.
                key = key.ToLower();
                Section s;
                if (sections.ContainsKey(key))
                    s = sections[key];
                else
                    return;
                s.Owner = null;
                sections.Remove(key);
            }
            /// <summary>
            /// Возвращает все названия секций по порядку
            /// </summary>
            /// <returns>Пустой массив если нет ни одной секции</returns>
            public string[] GetKeys()
            {
                var arr = new string[sections.Keys.Count];
                sections.Keys.CopyTo(arr, 0);
                Array.Sort(arr);
                return arr;
            }
            /// <summary>
            /// Проверяет наличие секции
            /// </summary>
            /// <param name="key">Название секции</param>
            public bool ContainsKey(string key)
            {
                key = key.ToLower();
                // Three spellings are accepted: the key as given, with one leading '/', and with
                // all leading '/' removed. So "/net" finds a stored "net", and "net" finds a
                // stored "/net".
                string separatorslashkey = ("/" + key).Replace("//", "/");
                string trimmedkey = key.TrimStart("/".ToCharArray());
                if (sections.ContainsKey(key))
                    return true;
                else if (sections.ContainsKey(separatorslashkey))
                    return true;
                else if (sections.ContainsKey(trimmedkey))
                    return true;
                return false;
            }
            /// <summary>
            /// Возвращает секцию по её названию
            /// </summary>
            /// <param name="key">Название секции</param>
            public Section this[string key]
            {
                get
                {
                    key = key.ToLower();
                    // A title that matches in none of the forms gets a new empty section, stored
                    // under the lowercase key with this container as Owner, so this getter never
                    // throws for a missing title. The lookup below prefers the exact form.
                    if (!ContainsKey(key))
                        sections.Add(key, new Section(this, key));

                    string separatorslashkey = ("/" + key).Replace("//", "/");
                    string trimmedkey = key.TrimStart("/".ToCharArray());
                    if (sections.ContainsKey(key))
                        return sections[key];
                    else if (sections.ContainsKey(separatorslashkey))
                        return sections[separatorslashkey];
                    else
                        return sections[trimmedkey];
                }
            }
            public override string ToString()
            {
                // Renders the sorted titles as "{a, b}". With no sections the builder holds only
                // "{", so nothing is trimmed and the result is "{}".
                var keys = GetKeys();
                StringBuilder sb = new StringBuilder();
                sb.Append("{");
                foreach (string s in keys)
                {
                    sb.Append(s);
                    sb.Append(", ");
                }
                if (sb.Length > 1)
                    sb.Remove(sb.Length - 2, 2);
                sb.Append("}");
                return sb.ToString();
            }
            
            public IEnumerator<Section> GetEnumerator()
            {
                foreach (var kvp in sections)
                    yield return kvp.Value;
            }
            System.Collections.IEnumerator IEnumerable.GetEnumerator()
            {
                foreach (var kvp in sections)
                    yield return kvp.Value;
            }
        }
        /// <summary>
        /// Read-only view over a container, holding a reference to it. Ini creates a new one
        /// whenever it swaps in a reloaded container.
        /// </summary>
        public class SectionEnumerator : IEnumerable<Section>
        {
            private SectionContainer sections;
            public SectionEnumerator(SectionContainer sections)
            {
                this.sections = sections;
            }
            /// <summary>
            /// Возвращает количество секций
            /// </summary>
            public int Count
            {
                get
                {
                    return sections.Count;
                }
            }
            /// <summary>
            /// Возвращает все названия секций по порядку
            /// </summary>
            /// <returns>Пустой массив если нет ни одной секции</returns>
            public string[] GetKeys()
            {
                return sections.GetKeys();
            }
            /// <summary>
            /// Проверяет наличие секции
            /// </summary>
            /// <param name="key">Название секции</param>
            public bool ContainsKey(string key)
            {
                return sections.ContainsKey(key);
            }
            public IEnumerator<Section> GetEnumerator()
            {
                // The generic enumerator yields every section, including sections with no
                // parameters. A foreach over a variable of this type binds to this public method.
                foreach (var section in sections)
                    yield return section;
            }
            System.Collections.IEnumerator IEnumerable.GetEnumerator()
            {
                // The non-generic enumerator skips sections with no parameters, so code that
                // enumerates through the non-generic IEnumerable interface sees fewer sections
                // than the generic one yields.
                foreach (var section in sections)
                    if(section.Count != 0)
                        yield return section;
            }
        }
        #endregion

        #region Представляет ключ-значение / Значение ключа
        /// <summary>
        /// Pairs a KeyValue with its origin for the value diff in DelayedUpdate_App: 0 is current,
        /// 1 is reloaded. ToString renders as "1|net/port=8080".
        /// </summary>
        private class OrderedKeyValue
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
                return Order.ToString() + "|" + keyvalue.FullKey + "=" + keyvalue.Value;
            }
        }

        /// <summary>
        /// Представляет ключ-значение / Значение ключа
        /// </summary>
        public class KeyValue
        {
            /// <summary>
            /// FullKey is "title/key", or just the key when the title is null or empty.
            /// KeyValue("net", "port", "80") gives "net/port", and KeyValue("", "debug", "") gives
            /// "debug".
            /// </summary>
            public string FullKey { get; protected set; }
            public string Key { get; protected set; }
            public string Value { get; protected set; }
            public string Title { get; protected set; }
            /// <summary>
            /// The properties have protected setters, so outside code cannot change a KeyValue
            /// after construction; setters elsewhere replace the object instead.
            /// </summary>
            public KeyValue(string title, string key, string value)
            {
                this.Key = key;
                this.Value = value;
                this.Title = title;
                if (String.IsNullOrEmpty(this.Title))
                    this.FullKey = key;
                else
                    this.FullKey = this.Title + "/" + key;
            }
            #region Конвертирующие операторы для приведения типа KeyValue к определённому представлению значения
            public static implicit operator bool(KeyValue kv)
            {
                // Each comparison ignores case, so "TRUE" or "Yes" give true. A null Value matches
                // none of them and gives false.
                if (String.Compare(kv.Value, "true", true) == 0) return true;
                if (String.Compare(kv.Value, "y", true) == 0) return true;
                if (String.Compare(kv.Value, "yes", true) == 0) return true;
                if (String.Compare(kv.Value, "ok", true) == 0) return true;
                if (String.Compare(kv.Value, "1", true) == 0) return true;
                if (String.Compare(kv.Value, "да", true) == 0) return true;

                return false;
            }
            public static implicit operator string(KeyValue kv)
            {
                return kv.Value;
            }
            public static implicit operator byte(KeyValue kv)
            {
                // The integer conversions parse with the current culture. Empty text throws
                // FormatException, and out-of-range text throws OverflowException; for example
                // "300" as a byte throws.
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
            public static implicit operator decimal(KeyValue kv)
            {
                decimal rval;
                string strval = kv.Value;
                // Tries the text as written, then with '.' turned into ',', then with ',' turned
                // into '.'. The first parse that succeeds under the current culture wins, and
                // FormatException is thrown when none does.
                if (!(decimal.TryParse(strval, out rval) || decimal.TryParse(strval.Replace('.', ','), out rval)
                        || decimal.TryParse(strval.Replace(',', '.'), out rval)))
                    throw new FormatException();
                return rval;
            }
            public static implicit operator float(KeyValue kv)
            {
                float rval;
                string strval = kv.Value;
                if (!(float.TryParse(strval, out rval) || float.TryParse(strval.Replace('.', ','), out rval)
                        || float.TryParse(strval.Replace(',', '.'), out rval)))
                    throw new FormatException();
                return rval;
            }
            public static implicit operator double(KeyValue kv)
            {
                double rval;
                string strval = kv.Value;
                if (!(double.TryParse(strval, out rval) || double.TryParse(strval.Replace('.', ','), out rval)
                        || double.TryParse(strval.Replace(',', '.'), out rval)))
                    throw new FormatException();
                return rval;
            }
            #endregion

            #region Конвертирующие операторы для приведения основных типов к типу KeyValue
            public static implicit operator KeyValue(string s)
            {
                // Values built by these conversions have a null Title and Key, and therefore a
                // null FullKey. They are meant for places where only Value is read.
                return new KeyValue(null, null, s);
            }
            public static implicit operator KeyValue(int n)
            {
                return new KeyValue(null, null, n.ToString());
            }
            public static implicit operator KeyValue(uint n)
            {
                return new KeyValue(null, null, n.ToString());
            }
            public static implicit operator KeyValue(long n)
            {
                return new KeyValue(null, null, n.ToString());
            }
            public static implicit operator KeyValue(ulong n)
            {
                return new KeyValue(null, null, n.ToString());
            }
            public static implicit operator KeyValue(bool b)
            {
                return new KeyValue(null, null, b.ToString());
            }
            public static implicit operator KeyValue(decimal d)
            {
                // Commas become dots so the stored text uses a dot separator whatever the current
                // culture formats.
                return new KeyValue(null, null, d.ToString().Replace(",", "."));
            }
            public static implicit operator KeyValue(float d)
            {
                return new KeyValue(null, null, d.ToString().Replace(",", "."));
            }
            public static implicit operator KeyValue(double d)
            {
                return new KeyValue(null, null, d.ToString().Replace(",", "."));
            }
            public static implicit operator KeyValue(DateTime dt)
            {
                // Fixed year-first format with seven fraction digits.
                return new KeyValue(null, null, dt.ToString("yyyy.MM.dd HH:mm:ss.fffffff"));
            }
            #endregion
            public override string ToString()
            {
                return Value;
            }
            protected static char[] delimiters = ";#/".ToCharArray();
        }
        #endregion
        
        /// <summary>
        /// Stops and disposes the watcher if one is running. The timer and the loaded data are left
        /// as they are.
        /// </summary>
        public void Dispose()
        {
            if (IniFileWatcher != null)
                StopIniFileWatcher();
        }

       
    }

    
}
