using System;
using System.IO;
using System.Linq;
using System.Threading;
using BELVOVEX.Dsp.Modules;
using BELVOVEX.Dsp.Modules.Core;
using Xunit;
using static GraphTests;
using Timer = BELVOVEX.Dsp.Modules.Timer;

public class EngineTests
{
    /// <summary>
    /// Exports to a temp file and imports it back. The file is deleted even when Import throws, and
    /// the cast fails if Import returns another type.
    /// </summary>
    static T RoundTrip<T>(T module) where T : Module
    {
        string file = Path.GetTempFileName();
        try
        {
            module.Export(file);
            return (T)Module.Import(file);
        }
        finally { File.Delete(file); }
    }

    /// <summary>
    /// The Counter is wired to the container's only PortOut; Single() throws if there is not
    /// exactly one.
    /// </summary>
    static BufferedContainer CountingBuffer(int size = 64)
    {
        var bc = new BufferedContainer(size, 1);
        var counter = new Counter();
        bc.Add(counter);
        Module.Wire(counter, 0, 0, bc.OfType<PortOut>().Single());
        return bc;
    }

    [Fact]
    public void DefaultRuntimeContainerRunsOneThreadAndStopWaitsForTheDevices()
    {
        var rt = new RuntimeContainer();
        try
        {
            var timer = new Timer();
            rt.Add(timer);
            rt.Add(new Counter());
            // Three start/stop cycles check that Stop leaves the devices stopped and that a
            // stopped runtime can start again.
            for (int run = 0; run < 3; run++)
            {
                rt.Start();
                Thread.Sleep(200);
                rt.Stop();
                Assert.False(timer.Started);
                Assert.True(rt.Position > 0);
            }
            rt.Start();
            // ReInitialize while running must not stall the worker: Position still grows
            // afterwards.
            rt.ReInitialize();
            Thread.Sleep(300);
            ulong before = rt.Position;
            Thread.Sleep(200);
            Assert.True(rt.Position > before);
            rt.Stop();
        }
        finally { rt.Dispose(); }
    }

    [Fact]
    public void BufferedContainerInsideARuntimeContainerDoesNotDeadlock()
    {
        var rt = new RuntimeContainer("rt");
        var bc = CountingBuffer();
        var view = new DebugView();
        Module.Wire(bc, 0, 0, view);
        try
        {
            rt.SampleRate = 8000;
            rt.Add(new Timer());
            rt.Add(bc);
            rt.Add(view);
            // a child whose Reset takes a while: the worker must not count on meanwhile
            bc.Add(new BELVOVEX.Dsp.Modules.Delay { MaxDelaySamples = 4000000 });
            for (int run = 0; run < 6; run++)
            {
                rt.Start();
                Thread.Sleep(300);
                rt.Stop();
                Assert.True(rt.Position > 100);
                // The counter starts at 0, so after Position samples the view must hold Position -
                // 1. A lost or repeated sample breaks this equality.
                Assert.Equal(rt.Position - 1, (ulong)view.Value);
            }
        }
        finally { bc.Stop(); rt.Dispose(); }
    }

    [Fact]
    public void BufferedContainerDeliversEverySampleInOrderAndResetsItsChildren()
    {
        var bc = CountingBuffer(256);
        var host = Host(bc);
        try
        {
            // Each host step must yield exactly i, across every refill of the 256-sample buffer.
            for (int i = 0; i < 200000; i++)
            {
                host.Process();
                Assert.Equal(i, bc[0]);
            }
            bc.Stop();
            // The buffer may run ahead of the host, so Position only has a lower bound.
            Assert.True(bc.Position >= 200000);
            // After Reset the children restart, so the counter delivers 0 again.
            host.Reset();
            host.Process();
            Assert.Equal(0, bc[0]);
        }
        finally { bc.Stop(); }
    }

    [Fact]
    public void ImportedBufferedContainerInitsItsChildren()
    {
        var bc = new BufferedContainer(64, 1);
        var dly = new BELVOVEX.Dsp.Modules.Delay();
        dly["dly"] = 2;
        var counter = new Counter();
        bc.Add(counter);
        bc.Add(dly);
        Module.Wire(counter, 0, 0, dly);
        Module.Wire(dly, 0, 0, bc.OfType<PortOut>().Single());
        var loaded = RoundTrip(bc);
        var host = Host(loaded);
        try
        {
            var y = Enumerable.Range(0, 6).Select(i => { host.Process(); return loaded[0]; }).ToArray();
            // The delay of 2 shifts the counter 0, 1, 2, ... so its first value 0 appears at index
            // 2 and 1 appears at index 3. This only holds if the imported children were
            // initialised.
            Assert.Equal(new double[] { 0, 0, 0, 1, 2, 3 }, y);
        }
        finally { loaded.Stop(); }
    }

    [Fact]
    public void ImportedContainerStillPassesItsSampleRateDown()
    {
        var top = new ModuleContainer();
        var down = new DownSampleContainer(0, 0, 2);
        top.Add(down);
        var loaded = RoundTrip(top);
        // An imported top-level container is attached to ModuleContainer.Default.
        Assert.Same(ModuleContainer.Default, loaded.Container);
        loaded.SampleRate = 32000;
        // The factor of 2 halves the rate: 32000 / 2 = 16000.
        Assert.Equal(16000, loaded.OfType<DownSampleContainer>().Single().SampleRate);
    }

    [Fact]
    public void PositionAdvancesInsideEveryInnerContainer()
    {
        var containers = new ModuleContainer[]
        {
            new DownSampleContainer(0, 1, 2), new UpSampleContainer(0, 1, 2),
            new SpeedSlower2xContainer(0, 1), new SpeedSlower3xContainer(0, 1), new BufferedContainer(16, 1)
        };
        foreach (var inner in containers)
        {
            var pos = new PositionInfo();
            inner.Add(pos);
            Module.Wire(pos, 0, 0, inner.OfType<PortOut>().Single());
            var host = Host(inner);
            // 60 outer samples give at least 60 / 3 = 20 inner steps, even at the slowest factor,
            // so the bound of 10 leaves room.
            for (int i = 0; i < 60; i++) host.Process();
            (inner as BufferedContainer)?.Stop();
            Assert.True(pos[0] >= 10, inner.GetType().Name);
        }
    }

    /// <summary>
    /// Returns the first call index whose output magnitude exceeds 0.1, or -1 if none does within
    /// 30000 calls.
    /// </summary>
    static int Onset(Func<int, double> output)
    {
        for (int i = 0; i < 30000; i++)
            if (Math.Abs(output(i)) > 0.1) return i;
        return -1;
    }

    [Fact]
    public void SpeedSlower3xDelaysItsEvenOutputsAndSurvivesNewPorts()
    {
        var slow = new SpeedSlower3xContainer(0, 2) { Size = 512 };
        var sine = new SineWave();
        sine[0] = 1500;
        slow.Add(sine);
        foreach (var p in slow.OfType<PortOut>()) Module.Wire(sine, 0, 0, p);
        var host = Host(slow);
        int onset = Onset(i => { host.Process(); return slow[0]; });

        // the same sine through a plain sequence of the same size, on the container's schedule
        var ov = new BELVOVEX.Dsp.FFT.Overlap3xSlowerSequence(512, 1);
        int plain = Onset(i =>
        {
            // Every third outer sample feeds and processes one input; the two samples in between
            // read OutputValues2 and OutputValues3. i / 3 + 1 numbers the inner samples from 1.
            if (i % 3 == 1) return ov.OutputValues2[0];
            if (i % 3 == 2) return ov.OutputValues3[0];
            ov.InputValues[0] = 0.5 * Math.Sin(2 * Math.PI * 1500 * (i / 3 + 1) / 48000);
            ov.Process();
            return ov.OutputValues[0];
        });
        // (512 * 3 / 2 - 512) / 3 * 5 = 256 / 3 * 5 = 85 * 5 = 425 in integer arithmetic, so 3 *
        // delay = 1275 outer samples.
        int delay = (512 * 3 / 2 - 512) / 3 * 5;
        // the onset may move by up to one block of the overlap sequence (512 / 16 inner samples)
        Assert.InRange(onset - plain - 3 * delay, -96, 96);

        // after a Reset with a silent input, no output carries the last run's signal
        sine["A"] = 0;
        host.Reset();
        // Exact zeros: any state left over from the previous run would show up here.
        for (int i = 0; i < 15000; i++) { host.Process(); Assert.Equal(0, slow[0]); }

        // A port added while running must appear in Output after a few steps: 2 ports become 3.
        slow.Add(new PortOut());
        for (int i = 0; i < 3; i++) host.Process();
        Assert.Equal(3, slow.Output.Length);
    }

    [Fact]
    public void EveryModuleWithAParameterlessConstructorRoundTrips()
    {
        DeviceTests.WriteIntervalMidi();
        var types = typeof(Module).Assembly.GetTypes()
            .Where(t => typeof(Module).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null);
        foreach (var t in types)
        {
            var m = (Module)Activator.CreateInstance(t);
            try
            {
                var loaded = RoundTrip(m);
                Assert.IsType(t, loaded);
                loaded.Dispose();
            }
            catch (Exception e) when (!(e is Xunit.Sdk.XunitException))
            {
                throw new Xunit.Sdk.XunitException(t.Name + ": " + e.Message);
            }
            finally { m.Dispose(); }
        }
    }
}
