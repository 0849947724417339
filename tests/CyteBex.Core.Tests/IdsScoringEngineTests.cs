using CyteBex.Core.Abstractions;
using CyteBex.Core.Detection.Ids;
using CyteBex.Core.Events;
using CyteBex.Core.Networking;
using Microsoft.Extensions.Logging.Abstractions;

namespace CyteBex.Core.Tests;

public sealed class IdsScoringEngineTests
{
    private readonly RecordingBus _bus = new();
    private readonly RecordingFirewall _firewall = new();
    private readonly SetWhitelist _whitelist = new();
    private readonly DictionaryReputationCache _reputation = new();
    private readonly KnownFiles _files = new();
    private readonly ManualClock _clock = new();
    private readonly IdsScoringEngine _engine;

    public IdsScoringEngineTests()
    {
        _engine = new IdsScoringEngine(_bus, _firewall, _whitelist, _reputation,
            NullLogger<IdsScoringEngine>.Instance, _clock, _files, _files);
    }

    private static SecurityEvent Threat(ThreatIndicator indicator, string? address = null) => new()
    {
        Kind = EventKind.Threat,
        Source = "test",
        Message = indicator.ToString(),
        Indicator = indicator,
        RemoteAddress = address,
    };

    [Fact]
    public void ThreatsClimbToCriticalAlertOncePerLevelAndBlockOnce()
    {
        for (var i = 0; i < 4; i++)
        {
            _engine.Process(Threat(ThreatIndicator.SuspiciousPort, "203.0.113.7"));
        }
        _engine.Process(Threat(ThreatIndicator.SuspiciousPort, "198.51.100.9"));

        var alerts = _bus.Published.Where(e => e.Kind == EventKind.IdsAlert && e.RemoteAddress == "203.0.113.7").ToList();
        Assert.Equal(["IDS [SUSPICIOUS]: 203.0.113.7", "IDS [THREAT]: 203.0.113.7", "IDS [CRITICAL]: 203.0.113.7"],
            alerts.Select(a => a.Message));
        Assert.Equal([Severity.Warn, Severity.Alert, Severity.Alert], alerts.Select(a => a.Severity));
        Assert.Equal(["203.0.113.7"], _firewall.Blocked);
        var action = Assert.Single(_bus.Published, e => e.Kind == EventKind.Action);
        Assert.Equal("IDS auto-block: 203.0.113.7", action.Message);
        Assert.Equal(IdsScoringEngine.SourceName, action.Source);

        var table = _engine.GetTable();
        Assert.Equal(["203.0.113.7", "198.51.100.9"], table.Select(r => r.EntityId));
        Assert.Equal(ThreatSeverity.Critical, table[0].Severity);
        Assert.True(table[0].IsBlocked);
        Assert.Equal(160, table[0].Score);
    }

    [Fact]
    public void OwnSourcePrivatePeersAndOwnProcessAreNotScored()
    {
        _engine.Process(Threat(ThreatIndicator.AbuseIpHit, "203.0.113.7") with { Source = IdsScoringEngine.SourceName });
        var connection = new SecurityEvent { Kind = EventKind.Connection, Source = "net", Message = "flow" };
        _engine.Process(connection with { RemoteAddress = "192.168.1.20" });
        _engine.Process(connection with { RemoteAddress = "::ffff:10.0.0.5" });
        _engine.Process(connection with { RemoteAddress = "203.0.113.8", ProcessName = "CyteBex.exe" });
        Assert.Equal(0, _engine.TrackedEntityCount);

        _engine.Process(connection with { RemoteAddress = "203.0.113.9", ProcessName = "curl" });
        var row = Assert.Single(_engine.GetTable(0));
        Assert.Equal(("203.0.113.9", 5d), (row.EntityId, row.Score));
    }

    [Fact]
    public void SuspectEventsBuildAddressScoresWithoutAlerting()
    {
        for (var i = 0; i < 7; i++)
        {
            _engine.Process(Threat(ThreatIndicator.None, "203.0.113.7") with { Kind = EventKind.Suspect });
        }

        var row = Assert.Single(_engine.GetTable());
        Assert.Equal((35d, ThreatSeverity.Suspicious), (row.Score, row.Severity));
        Assert.Empty(_bus.Published);
    }

    [Fact]
    public void TrustedAddressProcessAndEntityStayUnscored()
    {
        _whitelist.Trusted.UnionWith(["203.0.113.7", "backup.exe", "wifi-aa"]);
        _reputation.Verdicts["198.51.100.3"] = new ReputationVerdict { Address = "198.51.100.3", Band = ReputationBand.Trusted };

        _engine.Process(Threat(ThreatIndicator.PortScan, "203.0.113.7") with { ProcessName = "backup.exe" });
        _engine.Process(Threat(ThreatIndicator.PortScan, "198.51.100.3"));
        _engine.Process(Threat(ThreatIndicator.EvilTwin) with { EntityId = "wifi-aa", EntityKindOverride = EntityKind.WifiDevice });

        Assert.Equal(0, _engine.TrackedEntityCount);
    }

    [Fact]
    public void FailedBlockClearsIsBlocked()
    {
        _firewall.Accepts = false;

        _engine.Process(Threat(ThreatIndicator.AbuseIpHit, "203.0.113.7"));

        Assert.Equal(["203.0.113.7"], _firewall.Blocked);
        Assert.False(Assert.Single(_engine.GetTable()).IsBlocked);
        Assert.Contains(_bus.Published, e => e.Message == "IDS auto-block failed: 203.0.113.7");
    }

    [Fact]
    public void CriticalRemovableDriveGetsAutoResponseNotFirewall()
    {
        var drive = Threat(ThreatIndicator.CanaryHit) with { EntityId = "E:\\", EntityKindOverride = EntityKind.RemovableMedia };

        _engine.Process(drive);
        _engine.Process(drive);

        Assert.Empty(_firewall.Blocked);
        var action = Assert.Single(_bus.Published, e => e.Kind == EventKind.Action);
        Assert.Equal("E:\\", action.EntityId);
        Assert.True(Assert.Single(_engine.GetTable()).IsBlocked);
    }

    [Fact]
    public void ScoresHalveEveryFiveMinutesAndColdEntitiesArePurged()
    {
        _engine.Process(Threat(ThreatIndicator.SuspiciousPort, "203.0.113.7"));

        _clock.Advance(TimeSpan.FromMinutes(5));
        Assert.Equal(20, Assert.Single(_engine.GetTable(0)).Score, 6);

        _engine.PurgeDecayed();
        Assert.Equal(1, _engine.TrackedEntityCount);
        _clock.Advance(TimeSpan.FromMinutes(30));
        _engine.PurgeDecayed();
        Assert.Equal(0, _engine.TrackedEntityCount);
    }

    [Fact]
    public void FileReputationRaisesKnownBadAndDropsSoftKnownGood()
    {
        _files.Bands["/opt/bad"] = FileReputationBand.KnownBad;
        _files.Bands["/opt/good"] = FileReputationBand.KnownGood;

        _engine.Process(Threat(ThreatIndicator.SuspiciousPort) with { ProcessName = "bad", FilePath = "/opt/bad" });
        _engine.Process(Threat(ThreatIndicator.SuspiciousPort) with { ProcessName = "good", FilePath = "/opt/good" });
        _engine.Process(Threat(ThreatIndicator.PortScan) with { ProcessName = "loud", FilePath = "/opt/good" });

        var table = _engine.GetTable(0);
        Assert.Equal([("bad", ThreatSeverity.Critical), ("loud", ThreatSeverity.Threat)],
            table.Select(r => (r.EntityId, r.Severity)));
    }

    [Fact]
    public void AddressClassifierKnowsPrivateAndLocalRanges()
    {
        string[] local = ["10.1.2.3", "172.31.255.1", "192.168.0.1", "127.0.0.1", "169.254.9.9",
            "::1", "fe80::1", "fd00::5", "::ffff:192.168.1.1"];
        string[] routed = ["172.32.0.1", "203.0.113.7", "2001:db8::1", "::ffff:198.51.100.1", "not an address"];

        Assert.All(local, a => Assert.True(AddressClassifier.IsPrivate(a), a));
        Assert.All(routed, a => Assert.False(AddressClassifier.IsPrivate(a), a));
    }
}
