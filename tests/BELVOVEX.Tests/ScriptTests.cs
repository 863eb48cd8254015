/*
 * Runs CSCode script modules, whose text is split into GLOBAL, INIT, RESET and PROCESS sections,
 * by calling Process with input values after hosting. The tests cover the default two-input adder,
 * state kept across samples and cleared by Reset, compile errors, and recompilation after a graph
 * export and import.
 */
using System;
using System.IO;
using System.Linq;
using BELVOVEX.Dsp.Modules;
using BELVOVEX.Dsp.Modules.Core;
using Xunit;

public class ScriptTests
{
    [Fact]
    public void DefaultScriptAddsItsTwoInputs()
    {
        var code = new CSCode();
        GraphTests.Host(code);
        Assert.Equal(7, code.Process(3, 4));
    }

    [Fact]
    public void GlobalStateCountsAcrossSamplesUntilReset()
    {
        var code = new CSCode(1)
        {
            Text = "[GLOBAL]\ndouble sum;\n[INIT]\nsum = 100;\n[RESET]\nsum = 0;\n[PROCESS]\nsum += Input[0];\nOutput[0] = MathPlus.PowerOf2Floor((int)sum) + Complex.One.Real;\n"
        };
        var c = GraphTests.Host(code);
        // The sums 1, 3, 6 floor to powers of two 1, 2, 4, and adding 1 gives 2, 3, 5. The first
        // result shows sum started at 0, not at INIT's 100.
        Assert.Equal(new double[] { 2, 3, 5 }, new[] { 1.0, 2, 3 }.Select(x => code.Process(x)));
        c.Reset();
        // Reset sets sum back to 0, so input 4 gives 4 + 1 = 5.
        Assert.Equal(5, code.Process(4));
    }

    [Fact]
    public void ScriptThatDoesNotCompileThrowsTheCompilersMessageAndKeepsTheOldScript()
    {
        var code = new CSCode();
        GraphTests.Host(code);
        var e = Assert.Throws<Exception>(() => code.Text = "[PROCESS]\nOutput[0] = undefinedName;\n");
        Assert.Contains("undefinedName", e.Message);
        // The failed assignment leaves the default adder working.
        Assert.Equal(7, code.Process(3, 4));
    }

    [Fact]
    public void SavedScriptIsCompiledAgainOnImport()
    {
        var code = new CSCode(2) { Text = "[PROCESS]\nOutput[0] = Input[0] * Input[1];\n" };
        var c = GraphTests.Host(code);
        string file = Path.GetTempFileName();
        try
        {
            c.Export(file);
            var loaded = ((ModuleContainer)Module.Import(file)).OfType<CSCode>().Single();
            Assert.Equal(code.Text, loaded.Text);
            Assert.Equal(12, loaded.Process(3, 4));
        }
        finally { File.Delete(file); }
    }
}
