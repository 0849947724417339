using CyteBex.Core.Learning;

namespace CyteBex.Core.Decisioning;

public sealed record DecisionVerdict(
    Guid DecisionId,
    double Score,
    IReadOnlyList<string> Reasons);

public sealed record LearningContext(
    LearnedEntityKind EntityKind,
    string EntityId,
    IReadOnlyList<string>? Sequence = null,
    bool KnownBad = false);

/// <summary>
/// Logistic scorer updated online from labelled feedback; each update also pulls touched weights
/// back toward their anchor values.
/// </summary>
public sealed class OnlineLinearModel
{
    private const double L2 = 0.5;

    // Linear ramp-in: the first N updates contribute a fraction of the measured
    // logistic gradient (update 1 -> LearningRate / N, update 2 -> 2 * LearningRate / N, ...;
    // update N and later contribute the full LearningRate) so no single early
    // observation dominates.
    private const int EvidenceRampUpdates = 5;

    // Updates that push the score down (negative error) use this fraction of the rate.
    private const double DesensitizeRateMultiplier = 0.5;

    private readonly Dictionary<string, double> _weights;
    private readonly Dictionary<string, double> _priorWeights;
    private readonly double _learningRate;

    private readonly double _priorBias;

    private double _bias;
    private int _updateCount;

    public OnlineLinearModel(
        IReadOnlyDictionary<string, double>? initialWeights = null,
        double initialBias = 0.0,
        IReadOnlyDictionary<string, double>? priorWeights = null,
        double priorBias = 0.0,
        int initialUpdateCount = 0,
        double learningRate = 0.05)
    {
        // Weights are copied with ordinal keys, so updates never change the caller's dictionary.
        _weights = initialWeights is null
            ? new Dictionary<string, double>(StringComparer.Ordinal)
            : new Dictionary<string, double>(initialWeights, StringComparer.Ordinal);

        // An unset anchor defaults to the current weights, so anchoring/shipped
        // bias is an exact identity when no shipped prior is wired in.
        _priorWeights = priorWeights is null
            ? new Dictionary<string, double>(_weights, StringComparer.Ordinal)
            : new Dictionary<string, double>(priorWeights, StringComparer.Ordinal);

        _bias = initialBias;

        // An unset anchor bias defaults to the current bias, matching the weight rule.
        _priorBias = priorWeights is null ? initialBias : priorBias;

        _updateCount = initialUpdateCount;
        _learningRate = learningRate;
    }

    public IReadOnlyDictionary<string, double> Weights => _weights;

    public double Bias => _bias;

    /// <summary>
    /// Number of completed online updates, seeded from the persisted sample count.
    /// </summary>
    public int UpdateCount => _updateCount;

    /// <summary>
    /// Result lies in 0..100; with no known features it is sigmoid(bias) * 100, e.g. 50 when the
    /// bias is 0.
    /// </summary>
    public double Score(IReadOnlyDictionary<string, double> features)
    {
        return Sigmoid(RawScore(features)) * 100.0;
    }

    public void Update(IReadOnlyDictionary<string, double> features, double label)
    {
        // The label is compared against a probability, so it is expected in 0..1.
        var predicted = Sigmoid(RawScore(features));
        var error = label - predicted;
        // Incremented before the ramp so the very first update uses 1/5 of the rate.
        _updateCount++;

        // Linear ramp-in: update k of the first N uses k / N of the rate; updates
        // that lower the score use the desensitized rate.
        var ramp = Math.Min(1.0, _updateCount / (double)EvidenceRampUpdates);
        // Zero error takes the full rate but changes nothing.
        var rate = error < 0 ? _learningRate * DesensitizeRateMultiplier : _learningRate;
        var effectiveRate = rate * ramp;

        foreach (var (feature, value) in features)
        {
            // A feature missing from either dictionary reads as 0 and is added to the weights
            // here.
            _weights.TryGetValue(feature, out var currentWeight);
            _priorWeights.TryGetValue(feature, out var priorWeight);
            // Uses the base rate, not the ramped one, so the pull is full strength from the first
            // update. Example: weight 1.0, anchor 0.6, rate 0.05 gives 0.05 * 0.5 * 0.4 = 0.01.
            var anchor = _learningRate * L2 * (currentWeight - priorWeight);
            _weights[feature] = currentWeight + (effectiveRate * error * value) - anchor;
        }

        _bias += effectiveRate * error;
    }

    private double RawScore(IReadOnlyDictionary<string, double> features)
    {
        var raw = _bias;
        foreach (var (feature, value) in features)
        {
            // Features with no learned weight add nothing to the score.
            if (_weights.TryGetValue(feature, out var weight))
            {
                raw += weight * value;
            }
        }

        return raw;
    }

    private static double Sigmoid(double z) => 1.0 / (1.0 + Math.Exp(-z));
}
