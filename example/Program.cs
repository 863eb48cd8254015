using System;
using System.IO;
using System.Threading;
using BELVOVEX.Dsp.IIR;
using BELVOVEX.Dsp.Modules;
using BELVOVEX.Dsp.Modules.Core;

/// <summary>
/// Does the host editor's part: builds a graph in a RuntimeContainer, plays it for about a second
/// through WasapiOut on the speakers, prints what came out, then saves and loads the graph.
/// </summary>
static class Program
{
    static void Main()
    {
        var runtime = new RuntimeContainer();
        runtime.SampleRate = 48000;
        var speakers = new WasapiOut { Device = "Speakers" };
        var sine = new SineWave();
        var filter = new BiQuadFilter(FilterType.LP);
        var view = new DebugView();
        runtime.Add(speakers / sine / filter / view);
        sine[0, "in", filter]--[0, 0, view]--;
        filter[0, 0, speakers]--;
        filter[0, 1, speakers]--;

        runtime.Start();
        Thread.Sleep(1000);
        runtime.Stop();
        Console.WriteLine("samples processed: {0}", runtime.Position);
        Console.WriteLine("last value: {0}", view.Value);
        // the stand-in speakers write into STANDIN_AUDIO_DIR, or the current folder
        string dir = Environment.GetEnvironmentVariable("STANDIN_AUDIO_DIR");
        Console.WriteLine("played into {0}", Path.Combine(string.IsNullOrEmpty(dir) ? Directory.GetCurrentDirectory() : dir, "speakers.wav"));

        string file = Path.Combine(Path.GetTempPath(), "example-graph.bin");
        runtime.Export(file);
        var loaded = (ModuleContainer)Module.Import(file);
        Console.WriteLine("loaded {0} modules from {1}", System.Linq.Enumerable.Count(loaded), file);
        runtime.Dispose();
        ((RuntimeContainer)loaded).Dispose();
    }
}
