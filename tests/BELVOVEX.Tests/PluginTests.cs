/*
 * Tests the VST host module and the DrumBoard and KeyBoard modules that send it MIDI. The
 * plug-in's command stub records received events and parameter values. Each test writes a .dll
 * file named after the plug-in into a per-instance temporary directory, which is created in the
 * constructor and deleted with its contents in Dispose. The test then sets it as a VST's Filename
 * and reads the stub through Plugin. MIDI queued by Trigger, NoteOn and the drum pattern reaches
 * the stub only during Process. The window tests check that GUI.Control holds the open form and
 * becomes null once the form closes.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BELVOVEX.Dsp.Modules;
using BELVOVEX.Dsp.Modules.Core;
using BELVOVEX.Dsp.Modules.Plugins;
using Jacobi.Vst.Interop.Host;
using Xunit;
using Timer = System.Windows.Forms.Timer;

/// <summary>The plug-in modules on the VST.NET stand-in; their windows need a display (xvfb-run).</summary>
public class PluginTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own directory. The N
    /// format gives 32 hex digits with no hyphens.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "vst-" + Guid.NewGuid().ToString("N"));

    public PluginTests() { Directory.CreateDirectory(dir); }

    /// <summary>
    /// The recursive delete also removes the parameter and graph files that the tests export there.
    /// </summary>
    public void Dispose() { Directory.Delete(dir, true); }

    VST LoadVst(string name = "Reverb")
    {
        // The file name without its extension becomes the module's Name, as the first test checks
        // with Reverb.
        string file = Path.Combine(dir, name + ".dll");
        File.WriteAllText(file, "stand-in");
        return new VST { Filename = file };
    }

    static StandInPlugin Plugin(VST vst) => (StandInPlugin)vst.PluginContext.PluginCommandStub;

    static byte[][] Midi(VST vst) => Plugin(vst).Events.Select(e => e.Data).ToArray();

    [Fact]
    public void VstHostsThePlugIn()
    {
        var vst = LoadVst();
        Assert.Equal("Reverb", vst.Name);
        Assert.Equal(2, vst.Input.Length);
        Assert.Equal(2, vst.Output.Length);
        Assert.Equal("Gain", vst.Parameters.Single().Name);
        var c = GraphTests.Host(vst);
        // Gain is set to 0.5 on the plug-in directly, so Process halves each input: 0.8 becomes
        // 0.4 and -0.4 becomes -0.2.
        Plugin(vst).SetParameter(0, 0.5f);
        vst[0] = 0.8;
        vst[1] = -0.4;
        vst.Trigger(new byte[] { 0x90, 60, 100, 0 });
        // Trigger only queues the bytes; they reach the plug-in during the next Process.
        Assert.Empty(Plugin(vst).Events);
        c.Process();
        Assert.Equal(0.4, vst[0], 6);
        Assert.Equal(-0.2, vst[1], 6);
        Assert.Equal(new byte[] { 0x90, 60, 100, 0 }, Midi(vst).Single());

        string txt = Path.Combine(dir, "params.txt");
        // The value is exported, overwritten with 1 and then imported, so it returns to 0.5 only
        // if the file carries it.
        vst.ExportParameters(txt);
        Plugin(vst).SetParameter(0, 1);
        vst.ImportParameters(txt);
        Assert.Equal(0.5f, Plugin(vst).GetParameter(0));

        // The 0.25 set through Parameters must survive a graph export and import onto a newly
        // built VST.
        vst.Parameters[0].Value = 0.25f;
        string graph = Path.Combine(dir, "graph.bin");
        c.Export(graph);
        var loaded = ((ModuleContainer)Module.Import(graph)).OfType<VST>().Single();
        Assert.Equal(0.25f, Plugin(loaded).GetParameter(0));
        loaded.Dispose();
        vst.Dispose();
    }

    [Fact]
    public void VstEditorOpensInItsFrameAndClosesAgain()
    {
        var vst = LoadVst();
        Form seen = null;
        bool opened = false;
        // ShowDialog blocks in a modal loop, so a WinForms timer ticking on that loop inspects the
        // open window after 200 ms and then closes it.
        var timer = new Timer { Interval = 200 };
        timer.Tick += (s, e) =>
        {
            timer.Stop();
            seen = vst.GUI.Control as Form;
            opened = Plugin(vst).EditorOpened;
            seen.Close();
        };
        timer.Start();
        Assert.True(vst.ShowDialog(null));
        Assert.IsType<EditorFrame>(seen);
        Assert.True(opened);
        // The frame's client area is sized to the plug-in editor, 320 by 200.
        Assert.Equal(new System.Drawing.Size(320, 200), seen.ClientSize);
        // Closing the frame must close the plug-in editor and clear GUI.Control.
        Assert.False(Plugin(vst).EditorOpened);
        Assert.Null(vst.GUI.Control);
        vst.Dispose();
    }

    [Fact]
    public void DrumBoardPlaysItsPatternOnChannelTen()
    {
        var vst = LoadVst("Drums");
        var drums = new DrumBoard { textpattern = "x- x- : 36\n--x- : 38" };
        // a module that is no VST sorts last
        var c = GraphTests.Host(vst, drums, new Counter { Name = "Zzz" });
        Assert.IsType<Counter>(c.Last());
        c.SampleRate = 8000;
        c.BPM = 120;
        c.Reset();
        drums.Source = "no such plug-in";
        // An unknown Source leaves var null; naming an existing VST then links it.
        Assert.Null(drums.var);
        drums.Source = "Drums";
        // At 8000 Hz and 120 BPM a beat is 4000 samples, so a step is half a beat: 2000 samples.
        // The loop runs 8 steps plus 10 samples.
        int step = 8000 * 60 / 120 / 2;
        var onsets = new System.Collections.Generic.List<(int sample, byte note)>();
        for (int i = 0; i < 8 * step + 10; i++)
        {
            int before = Plugin(vst).Events.Count;
            c.Process();
            // Only events added during this Process with status 0x99, a note-on on MIDI channel
            // 10, count as onsets.
            foreach (var e in Plugin(vst).Events.Skip(before).Select(e => e.Data).Where(d => d[0] == 0x99))
                onsets.Add((i, e[1]));
        }
        // Every message sent has channel nibble 9, which is MIDI channel 10.
        Assert.All(Midi(vst), d => Assert.Equal(9, d[0] & 0x0F));
        // A sample is mapped to step (sample + 1) / step, so an onset at sample 1999 counts as
        // step 1.
        var steps = onsets.Select(o => ((o.sample + 1) / step, o.note)).ToArray();
        Assert.Equal(new[] { (1, (byte)36), (3, (byte)36), (3, (byte)38), (5, (byte)36), (7, (byte)36), (7, (byte)38) }, steps.OrderBy(s => s.Item1).ThenBy(s => s.note));
        c.BPM = 120;
    }

    [Fact]
    public void DrumBoardWindowListsTheXgDrumsAndPlaysTheSelectedOne()
    {
        var vst = LoadVst("Drums");
        var drums = new DrumBoard();
        var c = GraphTests.Host(vst, drums);
        drums.Source = "Drums";
        Assert.True(drums.ShowDialog(null));
        var form = (FormDrumBoard)drums.GUI.Control;
        var list = form.Controls.OfType<ListView>().Single();
        // The list holds 72 drum notes starting at note 13, so the item index is the note minus
        // 13. Item 20 is note 33, and item 23 is note 36.
        Assert.Equal(72, list.Items.Count);
        Assert.Equal("13", list.Items[0].Text);
        Assert.Equal("Bass Drum L", list.Items[33 - 13].SubItems[1].Text);
        list.Items[23].Selected = true;
        c.Process();
        // Selecting item 23 makes the next Process send note 36 on channel 10 at velocity 100.
        Assert.Equal(new byte[] { 0x99, 36, 100, 0 }, Midi(vst).Last());
        form.Close();
        Assert.Null(drums.GUI.Control);
        vst.Dispose();
    }

    [Fact]
    public void KeyBoardSendsNotesAndOwnsOneWindow()
    {
        var vst = LoadVst("Piano");
        var keys = new KeyBoard();
        // KeyBoard.Process polls the keys through WPF, which Mono lacks: only the plug-in runs here
        GraphTests.Host(vst, keys);
        keys.Source = "no such plug-in";
        Assert.Null(keys.var);
        keys.Source = "Piano";
        keys.NoteOn(60);
        keys.NoteOff(60);
        keys.SetProgram(5);
        keys.DrumsMode = true;
        keys.NoteOn(38);
        keys.NoteOff(38);
        // Calling the VST's Process directly delivers the messages that KeyBoard queued.
        vst.Process();
        // The expected messages are note-on 60 at velocity 100, note-off at velocity 127 and
        // program change 5. They are followed by the drums-mode pair for note 38 (0x26) on channel
        // 10, with status 0x99 and 0x89.
        Assert.Equal(new[] { "90 3C 64", "80 3C 7F", "C0 05 00", "99 26 64", "89 26 7F" },
            Midi(vst).Select(d => string.Join(" ", d.Take(3).Select(b => b.ToString("X2")))));

        Assert.True(keys.ShowDialog(null));
        var form = keys.GUI.Control;
        Assert.IsType<FormKeyBoard>(form);
        // A second ShowDialog must reuse the open form rather than create another.
        Assert.True(keys.ShowDialog(null));
        Assert.Same(form, keys.GUI.Control);
        ((Form)form).Close();
        Assert.Null(keys.GUI.Control);
        vst.Dispose();
    }

    [Fact]
    public void PropertyGridHelpersOfferVstNamesAndPlugInFiles()
    {
        var a = LoadVst("Alpha");
        var b = LoadVst("Beta");
        var drums = new DrumBoard();
        GraphTests.Host(a, b, drums, new Counter());
        var conv = TypeDescriptor.GetProperties(drums)["Source"].Converter;
        var ctx = new InfoModuleTests.Context(drums);
        Assert.True(conv.GetStandardValuesExclusive(ctx));
        // Only the names of the VST modules in the container are offered, not the DrumBoard or the
        // Counter.
        Assert.Equal(new[] { "Alpha", "Beta" }, conv.GetStandardValues(ctx).Cast<string>().OrderBy(s => s));

        // Mono's FileNameEditor.InitializeDialog is not implemented, so the dialog itself is not opened here
        var editor = TypeDescriptor.GetProperties(a)["Filename"].GetEditor(typeof(UITypeEditor));
        Assert.Equal("VstFileEditor", editor.GetType().Name);
        Assert.Equal(UITypeEditorEditStyle.Modal, ((UITypeEditor)editor).GetEditStyle());
        // After the two Filename assignments, LastDirectory is the test directory.
        Assert.Equal(dir, VST.LastDirectory);
        a.Dispose();
        b.Dispose();
    }
}
