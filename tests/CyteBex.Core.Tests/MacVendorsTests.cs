using CyteBex.Core.Detection;

namespace CyteBex.Core.Tests;

public sealed class MacVendorsTests
{
    [Fact]
    public void LookupNamesTheMakerFromTheBundledRegistryAndFriendlyNames()
    {
        Assert.Equal("American Micro-Fuel Device Corp.", MacVendors.Lookup("00:22:72:1a:2b:3c"));
        Assert.Equal("Samsung", MacVendors.Lookup("3c-5a-37-00-11-22"));
        Assert.Equal("Randomised MAC", MacVendors.Lookup("02:11:22:33:44:55"));
        Assert.Equal(string.Empty, MacVendors.Lookup("00:22"));
    }

    [Fact]
    public void KindHintTurnsAMakerIntoAGuess()
    {
        Assert.Equal("a smart TV or home appliance", MacVendors.KindHint(MacVendors.Lookup("3C:5A:37:00:11:22")));
        Assert.StartsWith("a phone, tablet or laptop", MacVendors.KindHint("Randomised MAC"));
        Assert.Equal(string.Empty, MacVendors.KindHint("American Micro-Fuel Device Corp."));
        Assert.Equal(string.Empty, MacVendors.KindHint(null));
    }
}
