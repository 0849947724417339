using System;
using System.Collections.Generic;
using System.Linq;

namespace CyteBex.Core.Learning.Anomaly;

/// <summary>
/// Half-Space Trees + sequence surprisal + univariate detectors, blended, then passed through the anomaly
/// likelihood transform.
/// </summary>
public sealed class AnomalyEnsemble
{
    private readonly AnomalyEnsembleOptions _options;
    private readonly HalfSpaceTrees _trees;
    private readonly SequenceSurprisal _sequence;
    /// <summary>
    /// This one gate serialises every call, so the scaler, the trees and the per-feature detectors
    /// are always read and updated together.
    /// </summary>
    private readonly Lock _gate = new();
    private long _observations;

    /// <summary>
    /// The scaler quantiles and likelihood windows are fixed here and are not taken from the
    /// options.
    /// </summary>
    private readonly OnlineMinMaxScaler _scaler = new(0.02, 0.98);
    private readonly Dictionary<string, RobustZScore> _robust = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DualWindowEwma> _ewma = new(StringComparer.Ordinal);
    private readonly AnomalyLikelihood _likelihood = new(2000, 10);
    private AnomalyBreakdown _lastBreakdown = new(0, 0, null, 0, 0, 0);

    public AnomalyEnsemble(AnomalyEnsembleOptions? options = null)
    {
        _options = options ?? new AnomalyEnsembleOptions();
        _trees = new HalfSpaceTrees(
            _options.HalfSpaceTreeCount, _options.HalfSpaceTreeDepth,
            _options.HalfSpaceWindowSize, _options.HalfSpaceSeed);
        _sequence = new SequenceSurprisal(_options.SequenceNgramSize);
    }

    public AnomalyBreakdown LastBreakdown { get { lock (_gate) return _lastBreakdown; } }
    public long Observations { get { lock (_gate) return _observations; } }

    /// <summary>
    /// Score the observation and (by default) fold it into the model. Returns the final score on a 0-100 scale.
    /// </summary>
    public double Observe(
        IReadOnlyDictionary<string, double> features,
        IReadOnlyList<string>? sequence = null,
        bool learn = true)
    {
        ArgumentNullException.ThrowIfNull(features);

        lock (_gate)
        {
            // This counts every call, including those made with learn set to false.
            _observations++;
            // Scaling and tree scoring use bounds and mass from before this observation, so a
            // spike is judged against the past and not against itself.
            var scaled = _scaler.Transform(features);
            var treeScore = _trees.Score(scaled);

            double scalar = 0;
            foreach (var (name, value) in features)
            {
                // Both detectors are created together on a name's first appearance, so the _ewma
                // lookup below and the indexers in the learn block always find an entry.
                if (!_robust.TryGetValue(name, out var robust))
                {
                    robust = new RobustZScore();
                    _robust[name] = robust;
                    _ewma[name] = new DualWindowEwma();
                }
                var ewma = _ewma[name];
                // score before learning, so an anomaly is not already absorbed into its own baseline
                var univariate = Math.Max(robust.Anomaly(value), ewma.Anomaly());
                scalar = Math.Max(scalar, univariate);
            }

            // A missing order leaves the member out entirely instead of adding a 0 that would pull
            // the average down.
            double? seqScore = sequence is null ? null : _sequence.ScoreSequence(sequence);

            var members = new List<double> { treeScore, scalar };
            if (seqScore.HasValue) members.Add(seqScore.Value);
            var acute = Blend(members);

            // The likelihood history advances on every call, even when learn is false.
            _likelihood.Observe(acute);
            var temporal = _likelihood.Novelty();
            // With acute 0.5 and temporal 0.4 this gives 1 - 0.5 × 0.6 = 0.7.
            var final = 1 - (1 - acute) * (1 - temporal); // either stage can flag it

            _lastBreakdown = new AnomalyBreakdown(treeScore, scalar, seqScore, acute, temporal, final);

            if (learn)
            {
                _scaler.Learn(features);
                // The trees learn the vector as it was scaled before _scaler.Learn ran, which is
                // the same vector they scored.
                _trees.Learn(scaled);
                foreach (var (name, value) in features)
                {
                    _robust[name].Observe(value);
                    _ewma[name].Observe(value);
                }
                if (sequence is not null) _sequence.Observe(sequence);
            }

            return final * 100;
        }
    }

    /// <summary>
    /// Blend toward the loudest member rather than averaging everything away. Averaging is what makes a
    /// quiet blend sit safely under a fixed threshold.
    /// </summary>
    private double Blend(IReadOnlyList<double> members)
    {
        if (members.Count == 0) return 0;
        double sum = 0, max = 0;
        foreach (var m in members) { sum += m; if (m > max) max = m; }
        var average = sum / members.Count;
        // With members 0.9, 0.1 and 0.2 and a weight of 0.5, the average is 0.4 and the result is
        // 0.65.
        return (1 - _options.LoudestMemberWeight) * average + _options.LoudestMemberWeight * max;
    }
}
