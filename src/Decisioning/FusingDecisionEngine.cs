using CyteBex.Core.Events;
using CyteBex.Core.Learning;

namespace CyteBex.Core.Decisioning;

/// <summary>
/// Decorates the deterministic engine (or any <see cref="IDecisionEngine"/>) with
/// learning and autonomy.
///
/// <para>On every indicator that carries a learning context the anomaly learner
/// produces a readout of how far from habit this entity — and its kind — is right
/// now. That readout becomes further pieces of evidence, fused with the indicator
/// model's own score by a discounted Bayesian update. The deterministic model stays
/// the primary signal and the learner speaks at the weight its observations have
/// earned. As outcomes accumulate, the policy calibrates its own aggressiveness
/// against them.</para>
/// </summary>
public sealed class FusingDecisionEngine : IDecisionEngine, IAutonomousAdvisor
{
    private const int MaxPendingPolicies = 4000;
    private const int PendingPruneThreshold = 5000;
    private const int MaxActivityEntries = 200;
    private static readonly TimeSpan PendingLifetime = TimeSpan.FromHours(24);

    /// <summary>
    /// How many records a subject needs before its own history is trusted enough to
    /// speak at full evidence weight.
    /// </summary>
    private const double EntityWarmupObservations = 400;

    /// <summary>
    /// How many observations of a whole kind of subject it takes before the kind's
    /// history speaks at full evidence weight.
    /// </summary>
    private const double KindWarmupObservations = 3000;

    /// <summary>
    /// The indicator model's weight — deliberately above any single learned source's,
    /// so the dominant voice is the engine that has always been in charge.
    /// </summary>
    private const double IndicatorModelReliability = 0.7;

    /// <summary>
    /// The most the novelty evidence can ever speak for — strictly below the
    /// indicator model's voice.
    /// </summary>
    private const double NoveltyMaxReliability = 0.6;

    /// <summary>
    /// Mirrors <see cref="NoveltyMaxReliability"/> at a lower ceiling — habitual
    /// jitter stretching an entity baseline cannot speak as loudly as structural
    /// novelty, only nudge a borderline verdict.
    /// </summary>
    private const double BaselineMaxReliability = 0.5;
    /// <summary>
    /// Lowest ceiling of the learned sources, so timing surprise can only nudge a verdict.
    /// </summary>
    private const double TimingMaxReliability = 0.2;

    /// <summary>
    /// The fraction of its earned weight the learned evidence speaks with while the
    /// learner reports that it is still adapting to a change
    /// (see <see cref="BuildEvidence"/>).
    /// </summary>
    private const double AdaptingReliabilityFactor = 0.2;

    private sealed record PendingPolicy(PolicyAction Action, double Score, DateTimeOffset CreatedAt);

    private readonly IDecisionEngine _inner;
    private readonly HawkSenseLearner _learner;
    private readonly EvidenceFusion _fusion;
    private readonly AutonomousPolicy _policy;
    private readonly TimeProvider _time;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, PendingPolicy> _pending = new();

    private readonly Lock _activityGate = new();
    private readonly LinkedList<AutonomousActivity> _activity = new();

    public FusingDecisionEngine(
        IDecisionEngine inner,
        HawkSenseLearner learner,
        AutonomousPolicy? policy = null,
        EvidenceFusion? fusion = null,
        TimeProvider? timeProvider = null)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _learner = learner ?? throw new ArgumentNullException(nameof(learner));
        _fusion = fusion ?? new EvidenceFusion();
        _policy = policy ?? new AutonomousPolicy(AutonomyMode.Autonomous);
        _time = timeProvider ?? TimeProvider.System;
    }

    public AutonomyMode Mode { get => _policy.Mode; set => _policy.Mode = value; }

    public DecisionVerdict Evaluate(
        ThreatIndicator indicator,
        IReadOnlyDictionary<string, double> features,
        LearningContext? learning = null)
    {
        var baseVerdict = _inner.Evaluate(indicator, features, learning);

        // Without a learning context the inner verdict is returned unchanged and nothing is
        // tracked, so ActionFor answers Ask for it.
        if (learning is null)
            return baseVerdict;

        // Known-bad activity is observed with learning turned off.
        var readout = _learner.Observe(
            learning.EntityKind, learning.EntityId, features, learning.Sequence,
            _time.GetLocalNow(), learn: !learning.KnownBad);

        // Probabilities at the ends of the scale are clamped by the fusion, so a base score of 100
        // reads as 0.9999 rather than certainty.
        var evidence = BuildEvidence(baseVerdict.Score, readout);
        var fusion = _fusion.Fuse(evidence);
        var adjusted = fusion.Probability * 100;

        var reasons = baseVerdict.Reasons
            .Concat(DescribeContributions(fusion.Contributions))
            .ToArray();

        var decision = _policy.Decide(adjusted, moduleWouldActAnyway: false, readout);
        var now = _time.GetLocalNow();
        // Keyed by the inner decision id, which the returned verdict keeps, so a later outcome
        // calibrates against the fused score rather than the inner one.
        _pending[baseVerdict.DecisionId] = new PendingPolicy(decision.Action, adjusted, now);
        PruneStalePendingIfNeeded(now);

        if (decision.Action is PolicyAction.Act or PolicyAction.Watch)
        {
            RecordActivity(new AutonomousActivity(
                now,
                decision.Action,
                indicator,
                $"{indicator} - {learning.EntityKind}/{learning.EntityId}",
                adjusted,
                decision.Rationale));
        }

        return new DecisionVerdict(baseVerdict.DecisionId, adjusted, reasons);
    }

    public void ReportOutcome(Guid decisionId, DecisionOutcome outcome)
    {
        _inner.ReportOutcome(decisionId, outcome);

        // Any other outcome leaves the pending entry in place for a later report or pruning.
        var malicious = outcome switch
        {
            DecisionOutcome.Blocked => (bool?)true,
            DecisionOutcome.Whitelisted or DecisionOutcome.Trusted or DecisionOutcome.Dismissed => (bool?)false,
            _ => null
        };

        // TryRemove makes calibration happen at most once per decision; a repeated report finds
        // nothing.
        if (malicious is { } isMalicious && _pending.TryRemove(decisionId, out var pending))
            _policy.Calibrate(pending.Score, isMalicious);
    }

    /// <summary>
    /// Unknown, resolved or pruned decisions fall back to Ask.
    /// </summary>
    public PolicyAction ActionFor(Guid? decisionId) =>
        decisionId is { } id && _pending.TryGetValue(id, out var pending)
            ? pending.Action
            : PolicyAction.Ask;

    public IReadOnlyList<AutonomousActivity> RecentActivity()
    {
        lock (_activityGate)
            return _activity.ToArray();
    }

    private void RecordActivity(AutonomousActivity activity)
    {
        lock (_activityGate)
        {
            _activity.AddFirst(activity);
            // Newest first; the oldest entries drop off past 200.
            while (_activity.Count > MaxActivityEntries)
                _activity.RemoveLast();
        }
    }

    /// <summary>
    /// Cheap amortised guard against unbounded growth when nobody confirms or dismisses a
    /// decision. Only prunes once the dictionary is well past the point where the stale-window
    /// sweep would matter, so steady-state traffic (which is resolved almost immediately) pays
    /// nothing.
    /// </summary>
    private void PruneStalePendingIfNeeded(DateTimeOffset now)
    {
        // Below 5000 entries this is a single count check. Above it, entries older than 24 hours
        // go first, then the oldest until 4000 remain, so the sweep is not repeated on every
        // insert until the count climbs back.
        if (_pending.Count <= PendingPruneThreshold) return;

        var cutoff = now - PendingLifetime;
        // Enumerating a ConcurrentDictionary while removing from it is permitted and does not
        // throw.
        foreach (var (decisionId, pending) in _pending)
        {
            if (pending.CreatedAt < cutoff)
                _pending.TryRemove(decisionId, out _);
        }

        if (_pending.Count > MaxPendingPolicies)
        {
            foreach (var decisionId in _pending
                .OrderBy(kv => kv.Value.CreatedAt)
                .Take(_pending.Count - MaxPendingPolicies)
                .Select(kv => kv.Key)
                .ToArray())
            {
                _pending.TryRemove(decisionId, out _);
            }
        }
    }

    /// <summary>
    /// The engine's own model and the learner are two independent readings of the
    /// same observable activity. The indicator model — the deterministic score just
    /// computed — always speaks at the highest reliability. The learned sources speak
    /// at their evidence's earned weight — the entity estimator at full strength once
    /// an entity has enough records of its own, the kind estimator once its kind has
    /// been watched long enough — and at a fraction of it while the learner is still
    /// adapting (see <see cref="AdaptingReliabilityFactor"/>).
    /// </summary>
    private static IReadOnlyList<Evidence> BuildEvidence(double baseScore, LearningReadout readout)
    {
        // Warm-up fractions: 100 entity records give 0.25 and 1500 kind observations give 0.5.
        var entityWarm = Math.Clamp(readout.EntityObservations / EntityWarmupObservations, 0, 1);
        var kindWarm = Math.Clamp(readout.KindObservations / KindWarmupObservations, 0, 1);
        var adaptingFactor = readout.Adapting ? AdaptingReliabilityFactor : 1;

        return
        [
            new Evidence("indicator-model", baseScore / 100, IndicatorModelReliability),
            new Evidence(
                "novelty",
                0.5 + 0.47 * Math.Clamp(readout.Novelty / 100, 0, 1),
                NoveltyMaxReliability * Math.Max(entityWarm, kindWarm) * adaptingFactor),
            new Evidence(
                "entity-baseline",
                ZScoreToProbability(readout.EntityZScoreMax),
                BaselineMaxReliability * entityWarm * adaptingFactor),
            new Evidence(
                "timing",
                0.5 + 0.4 * Math.Clamp(readout.TimingSurprise, 0, 1),
                TimingMaxReliability * entityWarm * adaptingFactor)
        ];
    }

    /// <summary>
    /// Translates the learner's largest standardised deviation into a probability
    /// along a logistic curve centred on four standard deviations, rising from 0.5
    /// toward 0.99, so ordinary habitual jitter stays close to "no information".
    /// </summary>
    private static double ZScoreToProbability(double zScoreMax) =>
        0.5 + 0.49 / (1 + Math.Exp(-(Math.Abs(zScoreMax) - 4) / 1.5));

    private static IEnumerable<string> DescribeContributions(IReadOnlyList<EvidenceContribution> contributions)
    {
        // Shifts under 0.15 log-odds are left out; the rest read like "novelty +1.1", largest
        // upward pull first.
        return contributions
            .Where(c => Math.Abs(c.LogOddsShift) >= 0.15)
            .OrderByDescending(c => c.LogOddsShift)
            .Select(c => $"{c.Source} {(c.LogOddsShift >= 0 ? "+" : "")}{c.LogOddsShift:0.0}");
    }
}
