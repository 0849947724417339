using System.Collections.Concurrent;
using CyteBex.Core.Events;

namespace CyteBex.Core.Decisioning;

/// <summary>
/// Default decision engine: one adaptive linear scorer per
/// <see cref="ThreatIndicator"/> (ONNX-free), seeded by
/// <see cref="DecisionBootstrap"/>, learning from operator verdicts,
/// persisted via <see cref="DecisionWeightsStore"/>.
/// Thread-safe: state access is lock-guarded, and persistence happens
/// outside the lock from a value snapshot.
/// </summary>
public sealed class DecisionEngine : IDecisionEngine
{
    private readonly DecisionWeightsStore _store;
    private readonly IReadOnlyDictionary<string, PersistedModel> _persisted;
    private readonly Lock _modelsGate = new();
    private readonly Lock _saveGate = new();
    private readonly Dictionary<ThreatIndicator, OnlineLinearModel> _models = new();
    private readonly ConcurrentDictionary<Guid, PendingDecision> _pending = new();

    public DecisionEngine(DecisionWeightsStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
        // Read once; later saves never refresh it, and an entry only seeds a model the first time
        // its indicator is used.
        _persisted = _store.Load();
    }

    public DecisionVerdict Evaluate(ThreatIndicator indicator,
        IReadOnlyDictionary<string, double> features, LearningContext? learning = null)
    {
        ArgumentNullException.ThrowIfNull(features);

        OnlineLinearModel model = GetOrCreateModel(indicator);
        double score;
        // Same lock as Update, so a score never reads weights mid-update.
        lock (_modelsGate) score = model.Score(features);

        Guid decisionId = Guid.NewGuid();
        // Snapshot the features so a caller reusing/mutating its dictionary
        // after the call can't corrupt a pending decision.
        var snapshot = new Dictionary<string, double>(features, StringComparer.Ordinal);
        _pending[decisionId] = new PendingDecision(indicator, snapshot, DateTimeOffset.UtcNow);

        PruneStalePendingDecisionsIfNeeded();

        // Zero signals are dropped; values print with up to two decimals, e.g. 0.456 → 0.46, 3 →
        // 3.
        return new DecisionVerdict(decisionId, score, DescribeReasons(snapshot));
    }

    public void ReportOutcome(Guid decisionId, DecisionOutcome outcome)
    {
        // Each id counts once; unknown, pruned or repeated ids are ignored.
        if (!_pending.TryRemove(decisionId, out PendingDecision? pending)) return;

        double? target = outcome switch
        {
            DecisionOutcome.Whitelisted or DecisionOutcome.Trusted => 0.0, // false positive → push toward benign
            DecisionOutcome.Blocked => 1.0, // real → toward threat
            _ => null
        };
        // Other outcomes still consume the id but teach nothing.
        if (target is not { } t) return;

        // GetOrCreateModel re-enters this lock on the same thread, which Lock allows.
        lock (_modelsGate)
            GetOrCreateModel(pending.Indicator).Update(pending.Features, t);

        Persist();
    }

    private OnlineLinearModel GetOrCreateModel(ThreatIndicator indicator)
    {
        lock (_modelsGate)
        {
            if (_models.TryGetValue(indicator, out OnlineLinearModel? existing)) return existing;

            OnlineLinearModel model;
            // Keyed by the indicator's name: renaming a member orphans its saved state and the
            // model restarts from bootstrap.
            if (_persisted.TryGetValue(indicator.ToString(), out PersistedModel? saved))
            {
                model = new OnlineLinearModel(
                    saved.Weights, saved.Bias,
                    DecisionBootstrap.WeightsFor(indicator),
                    DecisionBootstrap.BiasFor(indicator),
                    saved.UpdateCount);
            }
            else
            {
                model = new OnlineLinearModel(
                    DecisionBootstrap.WeightsFor(indicator),
                    DecisionBootstrap.BiasFor(indicator));
            }

            _models[indicator] = model;
            return model;
        }
    }

    private void Persist()
    {
        // Held from snapshot to save, so saves land in snapshot order and an older snapshot never
        // overwrites a newer file.
        using var saving = _saveGate.EnterScope();
        Dictionary<string, PersistedModel> snapshot;
        lock (_modelsGate)
        {
            // Copied while locked so serialising outside the lock never sees a concurrent Update.
            snapshot = _models.ToDictionary(
                kv => kv.Key.ToString(),
                kv => new PersistedModel
                {
                    Weights = new Dictionary<string, double>(kv.Value.Weights, StringComparer.Ordinal),
                    Bias = kv.Value.Bias,
                    UpdateCount = kv.Value.UpdateCount
                },
                StringComparer.Ordinal);
        }
        _store.Save(snapshot);
    }

    // Bounded memory: a caller that evaluates but never reports an outcome
    // must not leak pending decisions forever.
    private static readonly TimeSpan PendingLifetime = TimeSpan.FromHours(24);

    /// <summary>
    /// How many unconsumed decision ids may pile up before stale ones
    /// are pruned.
    /// </summary>
    private const int PendingPruneThreshold = 1000;

    private void PruneStalePendingDecisionsIfNeeded()
    {
        // At or below 1000 pending ids nothing is scanned; above, each Evaluate scans all but
        // removes only entries older than 24 hours.
        if (_pending.Count <= PendingPruneThreshold) return;
        DateTimeOffset cutoff = DateTimeOffset.UtcNow - PendingLifetime;
        foreach ((Guid id, PendingDecision pending) in _pending)
        {
            if (pending.CreatedAt < cutoff)
                _pending.TryRemove(id, out _);
        }
    }

    private sealed record PendingDecision(
        ThreatIndicator Indicator,
        IReadOnlyDictionary<string, double> Features,
        DateTimeOffset CreatedAt);

    /// <summary>
    /// Non-zero signal names, for operator-visible "why".
    /// </summary>
    private static IReadOnlyList<string> DescribeReasons(
        IReadOnlyDictionary<string, double> features) =>
        [.. features.Where(f => f.Value != 0).Select(f => $"{f.Key}={f.Value:0.##}")];
}
