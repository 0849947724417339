using CyteBex.Core.Decisioning;
using CyteBex.Core.Events;

namespace CyteBex.Core.Tests;

public sealed class DecisionEngineTests : IDisposable
{
    private static readonly Dictionary<string, double> Unsigned = new() { ["Unsigned"] = 1, ["UsbCorrelated"] = 0 };

    private readonly TempFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    private DecisionEngine NewEngine() => new(new DecisionWeightsStore(_folder.File("weights.json")));

    private static double Score(DecisionEngine engine) =>
        engine.Evaluate(ThreatIndicator.NewApplicationConnection, Unsigned).Score;

    [Fact]
    public void BootstrapScoresAndExplainsAVerdict()
    {
        var verdict = NewEngine().Evaluate(ThreatIndicator.PortScan,
            new Dictionary<string, double> { ["DistinctPortCount"] = 40, ["HasKnownProcessName"] = 0 });

        // bias 2.5 + 0.05 × 40
        Assert.Equal(100 / (1 + Math.Exp(-4.5)), verdict.Score, 9);
        Assert.Equal(["DistinctPortCount=40"], verdict.Reasons);

        // A spoofable evil-twin sighting alone stays under the 2.25 threshold.
        Assert.True(NewEngine().Evaluate(ThreatIndicator.EvilTwin, new Dictionary<string, double>()).Score
            < 100 / (1 + Math.Exp(-2.25)));
    }

    [Fact]
    public void WhitelistedLowersBlockedRaisesAndTheFileCarriesIt()
    {
        var engine = NewEngine();
        var before = engine.Evaluate(ThreatIndicator.NewApplicationConnection, Unsigned);

        engine.ReportOutcome(before.DecisionId, DecisionOutcome.Whitelisted);
        var lowered = engine.Evaluate(ThreatIndicator.NewApplicationConnection, Unsigned);
        Assert.True(lowered.Score < before.Score);

        engine.ReportOutcome(lowered.DecisionId, DecisionOutcome.Blocked);
        var raised = Score(engine);
        Assert.True(raised > lowered.Score);

        Assert.Equal(raised, Score(NewEngine()), 9);
    }

    [Fact]
    public void AnIdCountsOnceAndOtherOutcomesTeachNothing()
    {
        var engine = NewEngine();
        var first = engine.Evaluate(ThreatIndicator.NewApplicationConnection, Unsigned);
        var idle = engine.Evaluate(ThreatIndicator.NewApplicationConnection, Unsigned);
        engine.ReportOutcome(idle.DecisionId, DecisionOutcome.AllowedOnce);
        Assert.Equal(first.Score, Score(engine), 12);

        engine.ReportOutcome(first.DecisionId, DecisionOutcome.Blocked);
        var once = Score(engine);
        engine.ReportOutcome(first.DecisionId, DecisionOutcome.Blocked);

        Assert.Equal(once, Score(engine), 12);
    }

    [Fact]
    public void CorruptWeightsFileLoadsAsBootstrap()
    {
        var bootstrap = Score(NewEngine());
        File.WriteAllText(_folder.File("weights.json"), "{ not json");

        Assert.Equal(bootstrap, Score(NewEngine()), 12);
    }
}
