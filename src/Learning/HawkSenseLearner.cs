using CyteBex.Core.Learning.Anomaly;
using CyteBex.Core.Learning.Drift;

namespace CyteBex.Core.Learning;

/// <summary>
/// Everything HawkSense learns about one entity's moment — the few numbers the
/// agent needs to weigh it, and explain it.
/// </summary>
/// <param name="Novelty">The ensemble's combined anomaly score for these
/// features.</param>
/// <param name="EntityZScoreMax">The largest deviation from this entity's own
/// learned rate, across the scored metrics, in standard deviations. 0 for an
/// entity not seen before.</param>
/// <param name="TimingSurprise">The largest deviation from this entity's own
/// learned daily timing.</param>
/// <param name="Adapting">A drift detector on this entity's activity has not
/// settled.</param>
/// <param name="DriftJustConfirmed">A drift detector has confirmed a fresh
/// change on this observation.</param>
/// <param name="EntityObservations">Sightings of this entity behind this
/// judgement.</param>
/// <param name="KindObservations">Observations the ensemble for this entity's
/// kind has taken in.</param>
/// <param name="Breakdown">The ensemble's per-head breakdown of this
/// score.</param>
public sealed record LearningReadout(
    double Novelty,
    double EntityZScoreMax,
    double TimingSurprise,
    bool Adapting,
    bool DriftJustConfirmed,
    long EntityObservations,
    long KindObservations,
    AnomalyBreakdown Breakdown);

/// <summary>
/// The seam between the agent and the learning algorithms.
///
/// This owns everything it says about one observation: the bounded
/// pattern-of-life store, one `AnomalyEnsemble` per entity kind, and the
/// per-(entity, metric) `DriftGovernor`.
/// </summary>
public sealed class HawkSenseLearner : IDisposable
{
    private readonly PatternOfLifeStore _patternOfLife;
    private readonly DriftGovernor _drift;
    private readonly AnomalyEnsembleOptions _ensembleOptions;
    // The per-kind ensembles live here, not in options.
    private readonly Dictionary<LearnedEntityKind, AnomalyEnsemble> _ensembles = new();
    private readonly Lock _gate = new();

    public HawkSenseLearner(
        PatternOfLifeStore patternOfLife,
        DriftGovernor? drift = null,
        AnomalyEnsembleOptions? ensembleOptions = null)
    {
        _patternOfLife = patternOfLife ?? throw new ArgumentNullException(nameof(patternOfLife));
        _drift = drift ?? new DriftGovernor();
        _ensembleOptions = ensembleOptions ?? new AnomalyEnsembleOptions();
    }

    /// <summary>True once a baseline has been established.</summary>
    public bool HasBaseline => _patternOfLife.HasBaseline;

    /// <summary>When the vigil closed, or null while it is still open.</summary>
    public DateTimeOffset? BaselineAt => _patternOfLife.BaselineAt;

    /// <summary>Entities currently tracked.</summary>
    public int EntityCount => _patternOfLife.Count;

    /// <summary>Close the vigil. Re-calling it is a no-op.</summary>
    public void EstablishBaseline(DateTimeOffset at)
    {
        _patternOfLife.EstablishBaseline(at);
    }

    /// <summary>Write everything learned to disk now, so the last window
    /// isn't lost to a clean stop.</summary>
    public void Persist() => _patternOfLife.Persist();

    /// <summary>Disposing persists, the same as a clean stop.</summary>
    public void Dispose() => Persist();

    /// <summary>Score one entity's current features and say what they mean.
    /// With `learn: false` the features are scored without updating the
    /// ensemble or the entity's stored profile.</summary>
    public LearningReadout Observe(LearnedEntityKind kind, string entityId, IReadOnlyDictionary<string, double> features, IReadOnlyList<string>? sequence, DateTimeOffset timestamp, bool learn = true)
    {
        ArgumentException.ThrowIfNullOrEmpty(entityId);
        ArgumentNullException.ThrowIfNull(features);

        var key = new EntityKey(kind, entityId);

        // One lock spans the profile read, the drift updates, the ensemble and the learn step. Two
        // calls for the same entity therefore cannot interleave between reading the baseline and
        // folding this sighting into it.
        using (_gate.EnterScope())
        {
            // This read comes before the learn step below, so the z-score, timing surprise and
            // count all measure this sighting against the profile without it. An unknown entity
            // reads as (0, 0, 0).
            var (zMax, surprise, observations) = _patternOfLife.Read(
                key,
                profile =>
                {
                    // Starting at 0 means empty features give 0. Math.Abs lets a drop below the
                    // learned rate count the same as a rise.
                    var z = 0d;
                    foreach (var (name, value) in features)
                        z = Math.Max(z, Math.Abs(profile.ZScore(name, value)));
                    return (z, profile.TimingSurprise(timestamp), profile.ObservationCount);
                },
                (0d, 0d, 0L));

            var adapting = false;
            var justConfirmed = false;
            // Drift detectors are fed on every call, including learn: false.
            foreach (var (name, value) in features)
            {
                // One detector per entity and metric, keyed by the entity key's text plus ":" and
                // the metric name.
                var driftKey = $"{key}:{name}";
                // The loop does not stop at the first confirmation, so every metric's detector
                // still sees its value.
                if (_drift.Observe(driftKey, value, timestamp) is not null)
                    justConfirmed = true;
                adapting |= _drift.IsAdapting(driftKey, timestamp);
            }

            // The ensemble is created on first use. That happens under _gate, which is what guards
            // the plain dictionary.
            var ensemble = GetEnsemble(kind);
            var novelty = ensemble.Observe(features, sequence, learn);

            if (learn)
                _patternOfLife.Observe(key, features, null, timestamp);

            return new LearningReadout(
                Novelty: novelty,
                EntityZScoreMax: zMax,
                TimingSurprise: surprise,
                Adapting: adapting,
                DriftJustConfirmed: justConfirmed,
                EntityObservations: observations,
                KindObservations: ensemble.Observations,
                Breakdown: ensemble.LastBreakdown);
        }
    }

    private AnomalyEnsemble GetEnsemble(LearnedEntityKind kind)
    {
        if (!_ensembles.TryGetValue(kind, out var ensemble))
        {
            // A different seed per kind, so the kinds' ensembles don't
            // develop in lock-step with each other.
            ensemble = new AnomalyEnsemble(_ensembleOptions with
            {
                HalfSpaceSeed = _ensembleOptions.HalfSpaceSeed + (int)kind,
            });
            _ensembles[kind] = ensemble;
        }

        return ensemble;
    }
}
