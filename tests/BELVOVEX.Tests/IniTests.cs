/*
 * Tests the INI reader and writer in both editions, Ini and IniFile, plus the CSV, file log, event
 * log and registry helpers from the same library. Each test instance works in its own temporary
 * directory, made in the constructor and deleted with its contents in Dispose. The theories take
 * the edition name from Editions. Open returns dynamic, so one test body drives both classes
 * through the indexers, properties and events they share. Values are read as ini[key, default],
 * and keys take the form section/name; top-level keys have no section.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BELVOVEX.Ini;
using Xunit;

/// <summary>Ini and IniFile are two editions of one class: where the path is the same, one test runs both.</summary>
public class IniTests : IDisposable
{
    /// <summary>
    /// A new GUID per test instance keeps repeated or parallel runs from sharing files.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "ini-" + Guid.NewGuid().ToString("N"));

    public IniTests() { Directory.CreateDirectory(dir); }

    public void Dispose() { Directory.Delete(dir, true); }

    /// <summary>
    /// Sample content: a comment, top-level keys, a section with typed values, a value spanning
    /// several lines between [ and ], and a second section. Its \n line ends become the platform
    /// newline in Write.
    /// </summary>
    const string Text = "; settings\nversion = 3\nuser = root\n\n[Main]\nport = 8080\nratio = 0.5\nprice = 12.25\nenabled = yes\nstart = 2024-05-06 07:08:09\nnotes=[\nfirst line\nsecond line\n]\n\n[windows]\nadmin = someone\n";

    string Write(string name, string text = Text)
    {
        string path = Path.Combine(dir, name);
        // The platform newline matters here, because the multi-line value is expected to read back
        // with Environment.NewLine after each line.
        File.WriteAllText(path, text.Replace("\n", Environment.NewLine));
        return path;
    }

    public static IEnumerable<object[]> Editions()
    {
        yield return new object[] { "Ini" };
        yield return new object[] { "IniFile" };
    }

    /// <summary>
    /// Returning dynamic lets the tests call the members both editions share without a common base
    /// type.
    /// </summary>
    static dynamic Open(string edition, string path) =>
        edition == "Ini" ? (dynamic)new Ini(path) : new IniFile(path);

    static void Save(dynamic ini)
    {
        if (ini is Ini) ((Ini)ini).Save(); else ((IniFile)ini).Save();
    }

    [Theory, MemberData(nameof(Editions))]
    public void LoadsTypedValuesFromAnAbsolutePath(string edition)
    {
        var ini = Open(edition, Write("app.ini"));
        // The type of the default picks the conversion: 0 reads an int, 0.0 a double, 0m a decimal
        // and false a bool. A missing key returns the default, as main/missing shows.
        Assert.Equal(3, (int)ini["version", 0]);
        // The section is written as [Main] in the file but read as main, so section titles match
        // without regard to case.
        Assert.Equal(8080, (int)ini["main/port", 0]);
        Assert.Equal(0.5, (double)ini["main/ratio", 0.0]);
        Assert.Equal(12.25m, (decimal)ini["main/price", 0m]);
        Assert.True((bool)ini["main/enabled", false]);
        Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), (DateTime)ini["main/start", DateTime.MinValue]);
        Assert.Equal("fallback", (string)ini["main/missing", "fallback"]);
        // A value opened with [ on the key line runs until a line holding only ], and each of its
        // lines ends in a newline.
        Assert.Equal("first line" + Environment.NewLine + "second line" + Environment.NewLine, (string)ini["main/notes", ""]);
        Assert.True((bool)ini.Contains("version"));
        Assert.True((bool)ini.Contains("main/port"));
        Assert.False((bool)ini.Contains("main/nothing"));
        ini.Dispose();
    }

    [Theory, MemberData(nameof(Editions))]
    public void WritesSaveAndLoadBack(string edition)
    {
        string path = Write("app.ini");
        var ini = Open(edition, path);
        // Writing to extra/flag creates a section that did not exist; the Sections check after the
        // reload shows it.
        ini["main/port"] = 9090;
        ini["extra/flag"] = true;
        // The one-argument indexer given a section title returns the section, and the section's
        // own indexer writes keys into it. A null string is accepted as a value.
        var section = ini["Main"];
        section["added"] = "new";
        section["blank"] = (string)null;
        // FullKey is section/key with the section in lower case, and Key is the name alone.
        Assert.Equal("main/port", ((IEnumerable<dynamic>)ini).Select(kv => (string)kv.FullKey).Single(k => k.EndsWith("port")));
        Assert.Equal("port", ((IEnumerable<dynamic>)ini).Single(kv => kv.FullKey == "main/port").Key);
        Assert.Equal("main/added", ((IEnumerable<dynamic>)ini).Single(kv => kv.Key == "added").FullKey);
        Save(ini);
        // Two Saves in a row are part of the check: the reload below must still find every value
        // written.
        Save(ini);
        ini.Dispose();
        var again = Open(edition, path);
        Assert.Equal(9090, (int)again["main/port", 0]);
        Assert.True((bool)again["extra/flag", false]);
        Assert.Equal("new", (string)again["main/added", ""]);
        // Keys not touched in code, such as user and the multi-line notes, must survive the
        // rewrite.
        Assert.Equal("root", (string)again["user", ""]);
        Assert.Equal("first line" + Environment.NewLine + "second line" + Environment.NewLine, (string)again["main/notes", ""]);
        var titles = ((IEnumerable<dynamic>)again.Sections).Select(s => ((string)s.Title).ToLower()).ToList();
        Assert.Contains("main", titles);
        Assert.Contains("extra", titles);
        again.Dispose();
    }

    [Theory, MemberData(nameof(Editions))]
    public void SaveWithAPrefixKeepsTopLevelKeys(string edition)
    {
        string path = Write("app.ini", "admin = root\n\n[windows]\nadmin = someone\n");
        var ini = Open(edition, path);
        // MajorPrefix makes keys without a section resolve inside the named section, so admin
        // reads the windows value.
        ini.MajorPrefix = "windows";
        Assert.Equal("someone", (string)ini["admin", ""]);
        // Saving with a prefix set must not fold that section into the top level: both admin
        // values read back separately.
        Save(ini);
        ini.Dispose();
        var again = Open(edition, path);
        Assert.Equal("root", (string)again["admin", ""]);
        Assert.Equal("someone", (string)again["windows/admin", ""]);
        again.Dispose();
    }

    [Theory, MemberData(nameof(Editions))]
    public void RelativeNamesLiveBesideTheAssembly(string edition)
    {
        string name = "relative-" + Guid.NewGuid().ToString("N") + ".ini";
        // A relative name is resolved against the folder of the library's assembly, not the
        // working directory, which is why the finally block deletes the file there.
        string expected = Path.Combine(Path.GetDirectoryName(typeof(Ini).Assembly.Location), name);
        try
        {
            var ini = Open(edition, name);
            ini["main/port"] = 1;
            Save(ini);
            Assert.Equal(expected, (string)ini.Filename);
            // A second instance opened by the same relative name must read what the first one
            // saved.
            Assert.Equal(1, (int)Open(edition, name)["main/port", 0]);
            ini.Dispose();
        }
        finally { File.Delete(expected); }
    }

    /// <summary>
    /// Checks every 50 ms for up to 10 seconds, then checks once more, so a condition met at the
    /// deadline still counts. Returns false on timeout.
    /// </summary>
    static bool WaitFor(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition() && watch.ElapsedMilliseconds < 10000) Thread.Sleep(50);
        return condition();
    }

    [Theory, MemberData(nameof(Editions))]
    public void ReloadsAChangedFileAndKeepsItsNewSections(string edition)
    {
        string path = Write("watched.ini", "[main]\nport = 1\n");
        var ini = Open(edition, path);
        // These lists are filled by event handlers that can run on another thread, so each access
        // takes a lock on the list.
        var changed = new List<string>();
        var added = new List<string>();
        var values = new List<string>();
        // Handlers are attached through casts, because C# does not allow a lambda as an argument
        // to an operation dispatched on a dynamic receiver.
        if (ini is Ini)
        {
            ((Ini)ini).ValueChanged += (s, e) => { lock (changed) changed.Add(e.FullKey); };
            ((Ini)ini).SectionAdded += (s, e) => { lock (added) added.Add(e.Section.Title); };
            ((Ini)ini).ValueAdded += (s, e) => { lock (values) values.Add("+" + e.FullKey); };
            ((Ini)ini).ValueRemoved += (s, e) => { lock (values) values.Add("-" + e.FullKey); };
        }
        else
        {
            ((IniFile)ini).ValueChanged += (s, e) => { lock (changed) changed.Add(e.FullKey); };
            ((IniFile)ini).SectionAdded += (s, e) => { lock (added) added.Add(e.Section.Title); };
            ((IniFile)ini).ValueAdded += (s, e) => { lock (values) values.Add("+" + e.FullKey); };
            ((IniFile)ini).ValueRemoved += (s, e) => { lock (values) values.Add("-" + e.FullKey); };
        }
        // Enabling events starts watching the file. The pause gives the watcher time to start
        // before the file is rewritten.
        ini.EnableRaisingEvents = true;
        Thread.Sleep(200);
        Write("watched.ini", "[main]\nport = 2\n\n[more]\nkey = v\n");
        Assert.True(WaitFor(() => { lock (changed) return changed.Contains("main/port"); }));
        Assert.True(WaitFor(() => { lock (added) return added.Contains("more"); }));
        // The value itself is polled as well, instead of assuming it is readable once the events
        // have arrived.
        Assert.True(WaitFor(() => (int)ini["main/port", 0] == 2));
        // Sections follows the reload
        var sections = ((IEnumerable<dynamic>)ini.Sections).ToList();
        Assert.Contains(sections, s => (string)s.Title == "more");
        Assert.Equal("2", (string)sections.Single(s => (string)s.Title == "main")["port"].Value);
        // a mixed-case section written in code keeps its value across Save and reload, with no event
        values.Clear();
        // Late is written with a capital letter but read back as late/k after the reload.
        ini["Late/k"] = 1;
        Save(ini);
        // The file is changed from outside. values was cleared beforehand and must stay empty: the
        // reload must raise no ValueAdded or ValueRemoved for late/k.
        File.WriteAllText(path, File.ReadAllText(path).Replace("port = 2", "port = 3"));
        Assert.True(WaitFor(() => (int)ini["main/port", 0] == 3));
        Assert.Equal(1, (int)ini["late/k", 0]);
        lock (values) Assert.Empty(values);
        // a file still held by its writer is read once it is let go; a repeated key changes nothing
        string text = File.ReadAllText(path).Replace("port = 3", "port = 4");
        // The stream holds the file with FileShare.None for 500 ms after writing, so any read
        // tried in that time fails; WaitFor then allows up to 10 seconds.
        using (var held = new FileStream(path, FileMode.Truncate, FileAccess.Write, FileShare.None))
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(text);
            held.Write(bytes, 0, bytes.Length);
            held.Flush();
            Thread.Sleep(500);
        }
        Assert.True(WaitFor(() => (int)ini["main/port", 0] == 4));
        // A fixed 500 ms wait is used instead of WaitFor, because the expected result is that
        // nothing changes, and that cannot be polled for.
        File.WriteAllText(path, text.Replace("port = 4", "port = 5\nport = 6"));
        Thread.Sleep(500);
        Assert.Equal(4, (int)ini["main/port", 0]);
        // With watching off, Save writes the state held in memory. That state still holds the more
        // section picked up by the reload, as the fresh instance confirms.
        ini.EnableRaisingEvents = false;
        ini["other/x"] = 5;
        Save(ini);
        ini.Dispose();
        var again = Open(edition, path);
        Assert.Equal("v", (string)again["more/key", ""]);
        Assert.Equal(5, (int)again["other/x", 0]);
        again.Dispose();
    }

    [Fact]
    public void WatchersLeftRunningDoNotBreakFinalization()
    {
        // Instances are dropped with their watchers still enabled, so cleanup falls to the garbage
        // collector. Collecting, waiting for finalizers and collecting again must not throw.
        for (int i = 0; i < 10; i++)
        {
            new Ini(Write("a" + i + ".ini")).EnableRaisingEvents = true;
            new IniFile(Write("b" + i + ".ini")).EnableRaisingEvents = true;
        }
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        // A C# destructor shows up through reflection as a non-public Finalize method, so null
        // here means neither class declares one.
        Assert.Null(typeof(Ini).GetMethod("Finalize", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
        Assert.Null(typeof(IniFile).GetMethod("Finalize", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
    }

    [Fact]
    public void CsvKeepsEmptyFieldsAndQuotedDelimiters()
    {
        // Fields are split on ';'. A quoted field keeps its delimiter, and a trailing ';' yields
        // an empty last field.
        string path = Write("data.csv", "a;\"b;c\";d\nlast;empty;\n");
        var csv = new CsvFile(path);
        Assert.Equal(new[] { "a", "b;c", "d" }, csv.Rows[0]);
        Assert.Equal(new[] { "last", "empty", "" }, csv.Rows[1]);
        csv.Rows.Add(new List<string> { "", "" });
        string copy = Path.Combine(dir, "copy.csv");
        // The added row of two empty fields must survive the round trip. MinRowCount and
        // MaxRowCount then give the fewest and most fields in a row: 2 and 3.
        csv.Save(copy);
        var again = new CsvFile(copy);
        Assert.Equal(csv.Rows, again.Rows);
        Assert.Equal(2, again.MinRowCount);
        Assert.Equal(3, again.MaxRowCount);
    }

    [Fact]
    public void FileLogAppendsStampedLines()
    {
        string name = "log-" + Guid.NewGuid().ToString("N") + ".txt";
        // FileLog resolves a bare name beside its own assembly, so the expected path is built the
        // same way.
        string path = Path.Combine(Path.GetDirectoryName(typeof(FileLog).Assembly.Location), name);
        try
        {
            var log = new FileLog(name);
            // A message with a newline becomes two lines. The first starts with the date stamp;
            // the next is padded with blanks in place of the stamp, then a tab.
            log.Write("first\nsecond");
            log.Write("third");
            var lines = File.ReadAllLines(path, System.Text.Encoding.Default);
            Assert.Equal(3, lines.Length);
            Assert.EndsWith("\tfirst", lines[0]);
            Assert.Equal(DateTime.Now.ToString("yyyy.MM.dd"), lines[0].Substring(0, 10));
            Assert.Equal("                   \tsecond", lines[1]);
            Assert.EndsWith("\tthird", lines[2]);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void WinLogWritesEntriesOfTheirLevel()
    {
        // On Mono, MONO_EVENTLOG_TYPE set to local: and a directory keeps the event log as files
        // under the test directory. The variable is cleared in finally.
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + dir);
        try
        {
            using (var log = new WinLog("BelvovexTest", "BelvovexSource"))
            {
                // Level 1 is expected to produce a Warning entry.
                log.Add("hello", 1);
                // With repeats suppressed, the second identical message is dropped, so the log
                // holds a single entry.
                log.SupressRepeatingMessages = true;
                log.Add("hello", 1);
            }
            var entries = new EventLog("BelvovexTest").Entries.Cast<EventLogEntry>().ToList();
            var entry = entries.Single();
            Assert.Equal("hello", entry.Message);
            Assert.Equal(EventLogEntryType.Warning, entry.EntryType);
        }
        finally { Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null); }
    }

    [Fact]
    public void RegEditWritesAndReadsUserValues()
    {
        // A GUID in the key name under the current user keeps runs apart, and the whole tree is
        // deleted at the end.
        string path = @"Software\BelvovexTest" + Guid.NewGuid().ToString("N");
        var reg = new RegEdit(path, false);
        reg["answer"] = "42";
        reg.Write("name", "x");
        reg.Close();
        var again = new RegEdit(path, false);
        Assert.Equal("42", again["answer"]);
        Assert.Equal("x", again.Read("name"));
        // The two-argument indexer returns the given default for a missing value.
        Assert.Equal("none", again["missing", "none"]);
        again.Close();
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(path);
    }
}
