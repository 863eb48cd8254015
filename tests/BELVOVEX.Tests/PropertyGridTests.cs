/*
 * Checks how modules appear in a property grid: the order of properties from a module's type
 * converter, the standard values that Size properties offer, and the sample-rate list. Values is
 * the shared helper. It builds a Context for the instance, reports whether the list is exclusive,
 * requires standard values to be supported and returns them as ints.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using BELVOVEX.Dsp.Modules;
using BELVOVEX.Dsp.Modules.Core;
using Xunit;
using Context = InfoModuleTests.Context;

public class PropertyGridTests
{
    [Fact]
    public void PropertySorterOrdersByPropertyOrderThenName()
    {
        var r = new ConstRational();
        var props = TypeDescriptor.GetConverter(r).GetProperties(new Context(r), r, null).Cast<PropertyDescriptor>().ToList();
        // A property without a PropertyOrderAttribute counts as order 0.
        var keys = props.Select(p => (((PropertyOrderAttribute)p.Attributes[typeof(PropertyOrderAttribute)])?.Order ?? 0, p.Name)).ToList();
        // The list must already be sorted by order, then by name in current-culture order.
        Assert.Equal(keys.OrderBy(k => k.Item1).ThenBy(k => k.Item2, System.StringComparer.CurrentCulture), keys);
        var names = keys.Select(k => k.Item2).ToList();
        Assert.True(names.IndexOf("Numerator") < names.IndexOf("Denominator"));
        Assert.True(names.IndexOf("Denominator") < names.IndexOf("Value"));
        Assert.True(names.IndexOf("Name") < names.IndexOf("Numerator"));
    }

    static List<int> Values(TypeConverter c, object instance, out bool exclusive)
    {
        var ctx = new Context(instance);
        exclusive = c.GetStandardValuesExclusive(ctx);
        Assert.True(c.GetStandardValuesSupported(ctx));
        return c.GetStandardValues(ctx).Cast<int>().ToList();
    }

    [Fact]
    public void SizeConvertersOfferPowersOfTwo()
    {
        var tone = new SweepTone();
        var hard = Values(TypeDescriptor.GetProperties(tone)["Size"].Converter, tone, out bool ex1);
        Assert.True(ex1);
        Assert.Equal(16, hard.First());
        Assert.Equal(4194304, hard.Last());
        // Each entry is twice the one before, from 16 up to 4194304, which is 2^22.
        Assert.All(hard.Skip(1).Zip(hard, (a, b) => a / b), q => Assert.Equal(2, q));
        var center = new ExtractCenter();
        var soft = Values(TypeDescriptor.GetProperties(center)["Size"].Converter, center, out bool ex2);
        Assert.False(ex2);
        Assert.Equal(64, soft.First());
        // The non-exclusive list is the exclusive one without its first two entries, so it starts
        // at 64. Since it is not exclusive, other values may be typed in.
        Assert.Equal(hard.Skip(2), soft);
    }

    [Fact]
    public void StandardSamplerateConverterOffersTheListParameterOrItsDefaults()
    {
        var type = typeof(Module).Assembly.GetType("BELVOVEX.Dsp.Modules.StandardSamplerateTypeConverter");
        // The true argument lets Activator use a non-public constructor.
        var conv = (TypeConverter)System.Activator.CreateInstance(type, true);
        var rates = Values(conv, null, out bool exclusive);
        Assert.False(exclusive);
        Assert.Contains(44100, rates);
        Assert.Contains(48000, rates);
        // This entry replaces the defaults. The entry that is not a number is skipped, leaving
        // 22050 and 96000.
        Module.DefaultParameters["sampleratelist"] = "22050, x, 96000";
        try
        {
            Assert.Equal(new[] { 22050, 96000 }, Values(conv, null, out exclusive));
        }
        finally { Module.DefaultParameters.Remove("sampleratelist"); }
    }
}
