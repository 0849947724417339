/*
 * Checks the lookup from MAC address to maker, accepting colon or dash separators in any case, and
 * the device-kind guess built on it. The last test writes a registry file in the public OUI text
 * layout. It then loads the assembly again in a collectible load context and calls
 * UseUpdatedRegistryAt and Lookup there through reflection.
 */
using System.Runtime.Loader;
using CyteBex.Core.Detection;

namespace CyteBex.Core.Tests;

public sealed class MacVendorsTests
{
    [Fact]
    public void LookupNamesTheMakerFromTheBundledRegistryAndFriendlyNames()
    {
        Assert.Equal("American Micro-Fuel Device Corp.", MacVendors.Lookup("00:22:72:1a:2b:3c"));
        Assert.Equal("Samsung", MacVendors.Lookup("3c-5a-37-00-11-22"));
        // A first octet of 02 sets the locally administered bit, so this address counts as
        // randomised.
        Assert.Equal("Randomised MAC", MacVendors.Lookup("02:11:22:33:44:55"));
        // Too few octets to form a prefix give an empty string rather than an exception.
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

    [Fact]
    public void ARefreshedIeeeOuiTxtReplacesTheBundledRegistry()
    {
        using var folder = new TempFolder();
        // oui.txt's shape: a "(hex)" line, a "(base 16)" line, then the address, CRLF-ended.
        File.WriteAllLines(folder.File("oui.txt"), Enumerable.Range(0, 1001).SelectMany(i => new[]
        {
            $"{i >> 16:X2}-{(i >> 8) & 0xFF:X2}-{i & 0xFF:X2}   (hex)\t\tMaker {i}\r",
            $"{i:X6}     (base 16)\t\tMaker {i}\r",
            "\t\t\t1 Example Road\r",
        }));

        // The table is built once per load of the assembly, so the refresh is tried in a fresh one.
        var vendors = new AssemblyLoadContext(null, isCollectible: true)
            .LoadFromAssemblyPath(typeof(MacVendors).Assembly.Location).GetType(typeof(MacVendors).FullName!)!;
        vendors.GetMethod(nameof(MacVendors.UseUpdatedRegistryAt))!.Invoke(null, [folder.File("oui.txt")]);

        Assert.Equal("Maker 1000", vendors.GetMethod(nameof(MacVendors.Lookup))!.Invoke(null, ["00:03:E8:00:00:01"]));
    }
}
