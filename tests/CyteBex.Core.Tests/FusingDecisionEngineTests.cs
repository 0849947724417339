using CyteBex.Core.Decisioning;
using CyteBex.Core.Events;
using CyteBex.Core.Learning;

namespace CyteBex.Core.Tests;

public sealed class FusingDecisionEngineTests : IDisposable
{
    // A known process weighs -0.5 each, so this scan scores low (bias 2.5 - 5.0).
    private static readonly Dictionary<string, double> QuietScan = new() { ["HasKnownProcessName"] = 10 };

    private readonly TempFolder _folder = new();
    private readonly DecisionEngine _inner;
    private readonly HawkSenseLearner _learner;

    public FusingDecisionEngineTests()
    {
        _inner = new DecisionEngine(new DecisionWeightsStore(_folder.File("weights.json")));
        _learner = new HawkSenseLearner(new PatternOfLifeStore(
            new FixedMachine("m1"), new FolderProfile(_folder.Root)));
    }

    public void Dispose() => _folder.Dispose();

    /// <summary>60 benign outcomes at 20 and 20 threats at 90: enough for both classes.</summary>
    private static AutonomousPolicy CalibratedPolicy(AutonomyMode mode)
    {
        var policy = new AutonomousPolicy(mode);
        for (var i = 0; i < 60; i++) policy.Calibrate(20, wasThreat: false);
        for (var i = 0; i < 20; i++) policy.Calibrate(90, wasThreat: true);
        return policy;
    }

    [Fact]
    public void FusesTheLearnerIntoTheVerdictAndAnswersTheTier()
    {
        var engine = new FusingDecisionEngine(_inner, _learner, CalibratedPolicy(AutonomyMode.Autonomous),
            timeProvider: new ManualClock());

        var verdict = engine.Evaluate(ThreatIndicator.PortScan, QuietScan,
            new LearningContext(LearnedEntityKind.RemoteHost, "203.0.113.7"));

        // The indicator model speaks at 0.7 of its log-odds; the cold learner adds almost nothing.
        Assert.Equal(100 / (1 + Math.Exp(0.7 * 2.5)), verdict.Score, 1);
        Assert.Equal("HasKnownProcessName=10", verdict.Reasons[0]);
        Assert.StartsWith("indicator-model -1.", verdict.Reasons[1]);
        Assert.Equal(PolicyAction.Watch, engine.ActionFor(verdict.DecisionId));
        var logged = Assert.Single(engine.RecentActivity());
        Assert.Equal((PolicyAction.Watch, "PortScan - RemoteHost/203.0.113.7"), (logged.Action, logged.Summary));
        Assert.Equal(1, _learner.EntityCount);
    }

    [Fact]
    public void WithoutLearningContextTheInnerVerdictIsReturned()
    {
        var engine = new FusingDecisionEngine(_inner, _learner);

        var verdict = engine.Evaluate(ThreatIndicator.PortScan, QuietScan);

        Assert.Equal(100 / (1 + Math.Exp(2.5)), verdict.Score, 9);
        Assert.Equal(["HasKnownProcessName=10"], verdict.Reasons);
        Assert.Equal(PolicyAction.Ask, engine.ActionFor(verdict.DecisionId));
        Assert.Equal(0, _learner.EntityCount);
    }

    [Fact]
    public void OutcomesCalibrateThePolicyOncePerDecision()
    {
        var policy = new AutonomousPolicy();
        var engine = new FusingDecisionEngine(_inner, _learner, policy);
        var context = new LearningContext(LearnedEntityKind.RemoteHost, "203.0.113.7");

        for (var i = 0; i < 60; i++)
        {
            var benign = engine.Evaluate(ThreatIndicator.PortScan, QuietScan, context);
            engine.ReportOutcome(benign.DecisionId, i % 2 == 0 ? DecisionOutcome.Whitelisted : DecisionOutcome.Dismissed);
            engine.ReportOutcome(benign.DecisionId, DecisionOutcome.Blocked);
        }
        var allowed = engine.Evaluate(ThreatIndicator.PortScan, QuietScan, context);
        engine.ReportOutcome(allowed.DecisionId, DecisionOutcome.AllowedOnce);
        Assert.Equal(PolicyAction.Ask, policy.Decide(95, moduleWouldActAnyway: true, null).Action);

        for (var i = 0; i < 20; i++)
        {
            var threat = engine.Evaluate(ThreatIndicator.AbuseIpHit, new Dictionary<string, double>(), context);
            engine.ReportOutcome(threat.DecisionId, DecisionOutcome.Blocked);
        }

        Assert.Equal(PolicyAction.Act, policy.Decide(95, moduleWouldActAnyway: true, null).Action);
        Assert.Equal(PolicyAction.Watch, engine.ActionFor(allowed.DecisionId));
    }

    [Fact]
    public void PolicyTiersFollowModeConfidenceAndTheRules()
    {
        var off = CalibratedPolicy(AutonomyMode.Off).Decide(10, false, null);
        Assert.Equal((PolicyAction.Ask, PolicyAction.Ask), (off.Action, off.Suggested));

        var advisory = CalibratedPolicy(AutonomyMode.Advisory).Decide(10, false, null);
        Assert.Equal((PolicyAction.Ask, PolicyAction.Watch), (advisory.Action, advisory.Suggested));

        var autonomous = CalibratedPolicy(AutonomyMode.Autonomous);
        Assert.Equal(PolicyAction.Act, autonomous.Decide(95, moduleWouldActAnyway: true, null).Action);
        Assert.Equal(PolicyAction.Ask, autonomous.Decide(95, moduleWouldActAnyway: false, null).Action);
        Assert.Equal(PolicyAction.Ask, autonomous.Decide(40, false, null).Action);
    }

    [Fact]
    public void ConformalGateNeedsTwentyPointsPerClass()
    {
        var gate = new ConformalGate();
        for (var i = 0; i < 19; i++) gate.Calibrate(0.2, wasThreat: false);
        Assert.False(gate.PredictionSet(0.1).Benign);

        gate.Calibrate(0.2, wasThreat: false);
        Assert.Equal(new PredictionSet(true, false), gate.PredictionSet(0.1));
    }

    [Fact]
    public void FusionKeepsThePriorWithoutEvidenceAndIgnoresZeroReliability()
    {
        var fusion = new EvidenceFusion(prior: 0.3);

        Assert.Equal(0.3, fusion.Fuse([]).Probability, 12);
        var result = fusion.Fuse([new Evidence("mute", 0.99, 0), new Evidence("loud", 0.9, 1)]);
        Assert.Equal([0d, Math.Log(9) - Math.Log(0.3 / 0.7)], result.Contributions.Select(c => c.LogOddsShift));
        Assert.Equal(0.9, result.Probability, 12);
    }
}
