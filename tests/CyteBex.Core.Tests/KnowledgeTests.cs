/*
 * Checks three read-only catalogues: threat knowledge per indicator with a shared fallback entry,
 * process fact sheets found by name whatever the casing or .exe suffix, and threat feeds found by
 * exact, case-sensitive id. Every test only reads static lookups, so the tests share no state and
 * need no setup.
 */
using CyteBex.Core.Detection;
using CyteBex.Core.Events;
using CyteBex.Core.Model;

namespace CyteBex.Core.Tests;

public sealed class KnowledgeTests
{
    [Fact]
    public void IndicatorsExplainThemselvesOrFallBackToDefault()
    {
        var scan = ThreatKnowledgeBase.For(ThreatIndicator.PortScan);
        Assert.Equal((RecommendedResponse.Block, "https://attack.mitre.org/techniques/T1046/"),
            (scan.Recommendation, scan.LearnMoreUrl));
        Assert.True(scan.HasLearnMore);

        // An indicator with no entry of its own gets the very same Default instance, which is why
        // Assert.Same is used rather than Equal.
        Assert.Same(ThreatKnowledgeBase.Default, ThreatKnowledgeBase.For(ThreatIndicator.HostsFileChanged));
        Assert.False(ThreatKnowledgeBase.Default.HasLearnMore);
    }

    [Fact]
    public void LolbinFactSheetIsFoundByAnyCasing()
    {
        var wmic = ProcessKnowledgeBase.For("wmic");

        Assert.NotNull(wmic);
        Assert.Same(wmic, ProcessKnowledgeBase.For("WMIC.exe"));
        Assert.NotNull(ProcessKnowledgeBase.For("PowerShell.exe"));
        Assert.Null(ProcessKnowledgeBase.For("notepad.exe"));
        Assert.Null(ProcessKnowledgeBase.For(" "));
    }

    [Fact]
    public void FeedsAreFoundById()
    {
        var urlhaus = ThreatFeeds.ById("urlhaus");

        Assert.NotNull(urlhaus);
        Assert.Equal((IndicatorType.Domain, TimeSpan.FromHours(4)), (urlhaus.IndicatorType, urlhaus.RefreshInterval));
        Assert.Equal(IndicatorType.TlsFingerprint, ThreatFeeds.ById("sslbl_ja3")!.IndicatorType);
        Assert.Null(ThreatFeeds.ById("URLHAUS"));
        Assert.Null(ThreatFeeds.ById("nope"));
    }
}
