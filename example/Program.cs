using System;
using System.IO;
using System.Threading;
using BELVOVEX.Dsp.IIR;
using BELVOVEX.Dsp.Modules;
using BELVOVEX.Dsp.Modules.Core;

/// <summary>
/// Does the host editor's part: builds a graph in a RuntimeContainer, runs it for about a second
/// with the Timer module as the clock, prints what came out, then saves and loads the graph.
/// </summary>
static class Program
{
    static void Main()
    {
        var runtime = new RuntimeContainer();
        runtime.SampleRate = 48000;
        var timer = new BELVOVEX.Dsp.Modules.Timer();
        var sine = new SineWave();
        var filter = new BiQuadFilter(FilterType.LP);
        var view = new DebugView();
        runtime.Add(timer / sine / filter / view);
        sine[0, "in", filter]--[0, 0, view]--;

        runtime.Start();
        Thread.Sleep(1000);
        runtime.Stop();
        Console.WriteLine("samples processed: {0}", runtime.Position);
        Console.WriteLine("last value: {0}", view.Value);

        string file = Path.Combine(Path.GetTempPath(), "example-graph.bin");
        runtime.Export(file);
        var loaded = (ModuleContainer)Module.Import(file);
        Console.WriteLine("loaded {0} modules from {1}", System.Linq.Enumerable.Count(loaded), file);
        runtime.Dispose();
        ((RuntimeContainer)loaded).Dispose();
    }
}
