/*
 * Tests the modules that hold a named variable or a constant, and those that read values from the
 * container hosting them. Each test builds modules, gets a container from GraphTests.Host, drives
 * it with Process and Reset, and reads pins by index or by name. The nested Context lets a test
 * ask the Source property's converter for its standard values the way a property grid would.
 */
using System;
using System.ComponentModel;
using System.Linq;
using BELVOVEX.Dsp.Modules;
using BELVOVEX.Dsp.Modules.Core;
using Xunit;
using static GraphTests;

public class InfoModuleTests
{
    [Fact]
    public void VarIsWrittenAndReadThroughReadWriteVar()
    {
        // InitialValue is what Reset restores: Value goes from 3 to 7 after Process and back to 3
        // after Reset.
        var v = new Var("speed") { InitialValue = 3 };
        var rw = new ReadWriteVar();
        var src = new Const { Value = 7 };
        // Output pin 0 of the constant feeds input pin 0 of rw, so a Process writes 7 through rw
        // into the variable rw names.
        Module.Wire(src, 0, 0, rw);
        var c = Host(v, rw, src);
        // Assigning Source by name binds rw to the Var of that name in the same container, and
        // rw.var is expected to be that very instance.
        rw.Source = "speed";
        Assert.Same(v, rw.var);
        Assert.Equal(3, v.Value);
        c.Process();
        Assert.Equal(7, v.Value);
        c.Reset();
        Assert.Equal(3, v[0]);
        // A rename of the variable must show up both in rw's Name and in the names offered for
        // Source.
        v.Name = "rate";
        Assert.Equal("rate", rw.Name);
        // The converter gets rw only through Context.Instance, and from it lists the variable
        // names it can reach.
        var names = TypeDescriptor.GetProperties(rw)["Source"].Converter.GetStandardValues(new Context(rw)).Cast<string>().ToList();
        Assert.Equal(new[] { "rate" }, names);
    }

    [Fact]
    public void ConstAndConstRationalHoldTheirValues()
    {
        var k = new Const { Value = 1.25 };
        Assert.Equal(1.25, k[0]);
        Assert.Equal("1.25", k.Name);
        var r = new ConstRational { Numerator = 3, Denominator = 4 };
        Assert.Equal(0.75, r[0]);
        Assert.Equal("3/4", r.Name);
        // A double is turned into a fraction: 0.4285714285714 gives 3/7, and -2.5 gives -5/2, with
        // the sign kept on the numerator.
        r.Value = 0.4285714285714;
        Assert.Equal(3, r.Numerator);
        Assert.Equal(7, r.Denominator);
        r.Value = -2.5;
        Assert.Equal(-5, r.Numerator);
        Assert.Equal(2, r.Denominator);
        // A zero denominator is not kept; it becomes 1.
        r.Denominator = 0;
        Assert.Equal(1, r.Denominator);
    }

    [Fact]
    public void InfoModulesReadTheirContainer()
    {
        var bpm = new BPMInfo();
        var sr = new SamplerateInfo();
        var pos = new PositionInfo();
        var sp = new SamplePosition();
        var clock = new CurrentTime();
        var count = new Counter();
        // With 0.5 on pin 0 the test expects 2 after five Process calls, which is four steps of
        // 0.5, just as PositionInfo reads 4.
        count[0] = 0.5;
        var c = Host(bpm, sr, pos, sp, clock, count);
        c.BPM = 90;
        c.SampleRate = 44100;
        // Reset comes after BPM and SampleRate are set, so the position counters start from zero;
        // after five Process calls they read 4.
        c.Reset();
        for (int i = 0; i < 5; i++) c.Process();
        Assert.Equal(90, bpm[0]);
        Assert.Equal(44100, sr[0]);
        Assert.Equal(4, pos[0]);
        Assert.Equal(4, sp[0]);
        // SamplePosition's second output carries the sample rate.
        Assert.Equal(44100, sp[1]);
        Assert.Equal(2, count[0]);
        // The raw output is the current time as an OLE Automation date, where 1.0 is one day,
        // compared after rounding to three decimals.
        Assert.Equal(DateTime.Now.ToOADate(), clock["raw"], 3);
        Assert.InRange(clock["Hour"], 0, 23);
        c.BPM = 120;
    }

    /// <summary>The property grid's context for one instance.</summary>
    public class Context : ITypeDescriptorContext
    {
        /// <summary>
        /// Only Instance carries data; the other members return null or do nothing, so the
        /// converter gets nothing but the instance.
        /// </summary>
        public Context(object instance) { Instance = instance; }
        public object Instance { get; }
        public IContainer Container => null;
        public PropertyDescriptor PropertyDescriptor => null;
        public void OnComponentChanged() { }
        public bool OnComponentChanging() => true;
        public object GetService(Type serviceType) => null;
    }
}
