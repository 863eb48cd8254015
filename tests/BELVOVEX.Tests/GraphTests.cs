/*
 * Builds, orders and runs module graphs. The graphs are wired both with Module.Wire and with the
 * indexer-and-decrement syntax, then sorted topologically with cycle detection. Nested and
 * resampling containers are run, a runtime container is driven by a timer, and a graph is exported
 * to a file and imported back. Host is the shared setup used here and by the generator tests. It
 * sets 48 kHz, adds the modules, then sorts and resets them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BELVOVEX.Dsp.IIR;
using BELVOVEX.Dsp.Modules;
using BELVOVEX.Dsp.Modules.Core;
using Xunit;
using Timer = BELVOVEX.Dsp.Modules.Timer;

public class GraphTests
{
    /// <summary>A container at 48 kHz holding the modules, sorted and reset.</summary>
    public static ModuleContainer Host(params Module[] modules)
    {
        var c = new ModuleContainer();
        c.SampleRate = 48000;
        foreach (var m in modules) c.Add(m);
        // Sort's result is ignored here; the cycle test calls Sort again to read its bool.
        c.Sort();
        c.Reset();
        return c;
    }

    [Fact]
    public void WiringFormsAndSortPutSourcesFirst()
    {
        var a = new Const { Value = 2 };
        var b = new Const { Value = 3 };
        var add = new CAdd();
        var sub = new Sub();
        var view = new DebugView();
        Module.Wire(a, 0, 0, add);
        // Wires b's output 0 to add's input 1, so add gives 2 + 3 = 5 and sub gives 5 − 3 = 2, the
        // value checked below.
        b[0, 1, add]--;
        Module.Wire(add, 0, 0, sub);
        Module.Wire(b, 0, 1, sub);
        sub[0, 0, view]--;
        var c = new ModuleContainer();
        // Adds view, sub, add and a, listed against the direction of data flow; the index checks
        // after Sort show they were reordered.
        c += view / sub / add + a;
        c.Add(b);
        Assert.True(c.Sort());
        var order = c.ToList();
        Assert.True(order.IndexOf(a) < order.IndexOf(add));
        Assert.True(order.IndexOf(add) < order.IndexOf(sub));
        Assert.True(order.IndexOf(sub) < order.IndexOf(view));
        c.Reset();
        c.Process();
        Assert.Equal(2, view.Value);
        // Position counts processed samples: 1 after one Process call.
        Assert.Equal(1UL, c.Position);

        var loop1 = new CAdd();
        var loop2 = new CAdd();
        Module.Wire(loop1, 0, 0, loop2);
        Module.Wire(loop2, 0, 0, loop1);
        // The two CAdd modules feed each other, a cycle, so Sort returns false.
        Assert.False(Host(loop1, loop2).Sort());
    }

    [Fact]
    public void NestedContainerPassesValuesThroughItsPorts()
    {
        var inner = new ModuleContainer(1, 1, "inner");
        var ports = inner.ToList();
        // The constructor creates one PortIn and one PortOut as the container's children, which
        // Single() requires.
        var pin = ports.OfType<PortIn>().Single();
        var pout = ports.OfType<PortOut>().Single();
        var neg = new Sub();
        // The port drives Sub's second input with the first left unwired, so an input of 5 comes
        // out as −5.
        Module.Wire(pin, 0, 1, neg);
        Module.Wire(neg, 0, 0, pout);
        inner.Add(neg);
        var src = new Const { Value = 5 };
        var view = new DebugView();
        Module.Wire(src, 0, 0, inner);
        Module.Wire(inner, 0, 0, view);
        var host = Host(src, inner, view);
        host.Process();
        host.Process();
        // The value is read after the second Process call.
        Assert.Equal(-5, view.Value);
        // a port made without a number reads nothing
        new PortIn().Process();
        var loose = new Scaler { Container = null };
        loose.RecreateOutputs(2);
        // A module with no container can still rebuild its outputs to the requested count.
        Assert.Equal(2, loose.Output.Length);
    }

    [Fact]
    public void RuntimeContainerDrivenByTimerProcessesBetweenStartAndStop()
    {
        var rt = new RuntimeContainer("rt");
        try
        {
            rt.SampleRate = 8000;
            var timer = new Timer();
            var counter = new Counter();
            rt.Add(timer);
            rt.Add(counter);
            rt.Start();
            Thread.Sleep(500);
            rt.Stop();
            ulong pos = rt.Position;
            // 500 ms at 8000 Hz is about 4000 samples; the range 1000 to 8000 allows for timing
            // jitter, and the timer's output must match the position.
            Assert.InRange((double)pos, 1000, 8000);
            Assert.Equal(pos, (ulong)timer[0]);
            Thread.Sleep(100);
            // After Stop the position does not move during a further 100 ms.
            Assert.Equal(pos, rt.Position);
            // a device stopped and started again owes only the time since the start
            timer.InitDevice();
            timer.StartDevice();
            Thread.Sleep(100);
            timer.StopDevice();
            timer.StartDevice();
            // 100 ms at the container's 8 kHz would be 800 samples; the bound of 400 shows the
            // time before the restart is not counted.
            Assert.InRange(timer.GetAvailableSamples(), 0, 400);
        }
        finally { rt.Dispose(); }
    }

    [Fact]
    public void ResampleContainersRunTheirChildrenAtTheirRate()
    {
        var up = new UpSampleContainer(0, 1, 4);
        var down = new DownSampleContainer(0, 1, 2);
        var c1 = new Counter();
        var c2 = new Counter();
        var o1 = up.OfType<PortOut>().Single();
        var o2 = down.OfType<PortOut>().Single();
        up.Add(c1); Module.Wire(c1, 0, 0, o1);
        down.Add(c2); Module.Wire(c2, 0, 0, o2);
        var nested = new ModuleContainer();
        down.Add(nested);
        var host = Host(up, down);
        // Changing the host rate after setup reaches the children: up runs at 4·44100, down and
        // its nested container at 44100 / 2.
        host.SampleRate = 44100;
        Assert.Equal(4 * 44100.0, up.SampleRate);
        Assert.Equal(44100.0 / 2, down.SampleRate);
        Assert.Equal(44100.0 / 2, nested.SampleRate);
        host.Reset();
        for (int i = 0; i < 10; i++) host.Process();
        Assert.Equal(39, up[0]);
        // Ten host samples run up's counter 40 times, ending at 39, and down's counter 5 times,
        // ending at 4.
        Assert.Equal(4, down[0]);
    }

    [Fact]
    public void SpeedSlower2xStretchesTimeAndKeepsThePitch()
    {
        var slow = new SpeedSlower2xContainer(0, 1) { Size = 512 };
        var sine = new SineWave();
        sine[0] = 1500;
        var counter = new Counter();
        slow.Add(sine);
        slow.Add(counter);
        Module.Wire(sine, 0, 0, slow.OfType<PortOut>().Single());
        var host = Host(slow);
        var y = new double[16384];
        // 1500 Hz at 48 kHz has a period of 32 samples.
        for (int i = 0; i < y.Length; i++) { host.Process(); y[i] = slow[0]; }
        // The children run once every two host samples, so 16384 host samples leave the counter at
        // 8191.
        Assert.Equal(y.Length / 2 - 1, counter[0]);
        // Past the first 8192 samples the output period stays 32, so slowing down does not change
        // the pitch.
        Assert.Equal(32, FFTTests.Period(y, 8192), 0);
    }

    [Fact]
    public void ExportImportKeepsTheGraph()
    {
        var sine = new SineWave();
        sine[0] = 1000;
        var filter = new BiQuadFilter(FilterType.HP);
        var view = new DebugView();
        sine[0, "in", filter]--[0, 0, view]--;
        var c = Host(sine, filter, view);
        string file = Path.GetTempFileName();
        try
        {
            c.Export(file);
            // Import returns the graph as a ModuleContainer with the same three modules, the
            // filter type and the sine-to-filter wiring.
            var loaded = (ModuleContainer)Module.Import(file);
            var list = loaded.ToList();
            Assert.Equal(3, list.Count);
            var f2 = list.OfType<BiQuadFilter>().Single();
            Assert.Equal(FilterType.HP, f2.Filter);
            Assert.Same(list.OfType<SineWave>().Single(), f2.Input[0].Module);
            loaded.Reset();
            c.Reset();
            for (int i = 0; i < 100; i++) { loaded.Process(); c.Process(); }
            // After 100 samples from reset, the loaded graph's view must match the original's to
            // 12 decimals.
            Assert.Equal(view.Value, list.OfType<DebugView>().Single().Value, 12);
            // a type that no module is made of is refused
            using (var stream = File.Create(file))
                new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(stream, new Uri("file:///tmp/graph"));
            // Import refuses a file holding a serialized Uri with a SerializationException.
            Assert.Throws<System.Runtime.Serialization.SerializationException>(() => Module.Import(file));
        }
        finally { File.Delete(file); }
    }
}
