using CyteBex.Core.Abstractions;

namespace CyteBex.Core.Tests;

public sealed class AbstractionsTests
{
    [Fact]
    public void HostsFileParsesEveryLineKind()
    {
        string[] lines = ["# hosts", "", "127.0.0.1\tlocalhost", "203.0.113.5 ads.example.com tracker # blocked", "10.0.0.1"];

        var snapshot = HostsFileParser.Parse("/etc/hosts", lines);

        Assert.Equal(
            [(1, true, false, true), (2, false, true, true), (3, false, false, true), (4, false, false, false), (5, false, false, false)],
            snapshot.Entries.Select(e => (e.LineNumber, e.IsComment, e.IsBlank, e.IsDefault)));
        Assert.Equal(("203.0.113.5", "ads.example.com"), (snapshot.Entries[3].IpAddress, snapshot.Entries[3].Hostname));
        Assert.Null(snapshot.Entries[4].IpAddress);
        Assert.Equal((2, false, null), (snapshot.CustomMappingCount, snapshot.IsEssentiallyDefault, snapshot.ReadError));

        var stock = HostsFileParser.Parse("/etc/hosts", ["::1 LOCALHOST # loopback", "# nothing else"]);
        Assert.Equal((0, true), (stock.CustomMappingCount, stock.IsEssentiallyDefault));
    }

    [Fact]
    public void FtpProfileTextNeverShowsThePassword()
    {
        var profile = new FtpProfile(Guid.Empty, "Backups", "192.0.2.10", 21, "ops", "hunter2-secret", true);

        var text = profile.ToString();

        Assert.DoesNotContain("hunter2-secret", text);
        Assert.Contains("Username = ops, Password = ***, UsePassiveMode = True", text);
    }
}
