namespace CyteBex.Core.Learning.Anomaly;

/// <summary>
/// Min-max scaler for streams with no bounds. Bounds are P² quantile estimates (the 2nd and 98th
/// percentile by default) rather than the observed extremes, so a single outlier does not stretch the
/// range. Scaled values are clamped to [0, 1].
/// </summary>
public sealed class OnlineMinMaxScaler
{
    private const long MinObservationsPerFeature = 20;

    private sealed record Bounds(PSquareQuantile Low, PSquareQuantile High);

    private readonly double _lowQuantile;
    private readonly double _highQuantile;
    private readonly Dictionary<string, Bounds> _bounds = new(StringComparer.Ordinal);

    public OnlineMinMaxScaler(double lowQuantile = 0.02, double highQuantile = 0.98)
    {
        // Both quantiles must lie strictly inside (0, 1), with low below high.
        if (lowQuantile <= 0 || highQuantile >= 1 || lowQuantile >= highQuantile)
            throw new ArgumentException("Quantiles must satisfy 0 < low < high < 1.");
        _lowQuantile = lowQuantile;
        _highQuantile = highQuantile;
    }

    /// <summary>Fold an observation's features into the running bounds.</summary>
    public void Learn(IReadOnlyDictionary<string, double> features)
    {
        ArgumentNullException.ThrowIfNull(features);
        foreach (var (name, value) in features)
        {
            if (!_bounds.TryGetValue(name, out var bounds))
            {
                // Estimators are created on a feature's first Learn; Transform never creates them.
                bounds = new Bounds(new PSquareQuantile(_lowQuantile), new PSquareQuantile(_highQuantile));
                _bounds[name] = bounds;
            }
            // Both estimators see every value, so Low.Count also stands for High.Count.
            bounds.Low.Observe(value);
            bounds.High.Observe(value);
        }
    }

    /// <summary>
    /// Scale a copy of the vector by the bounds accumulated so far. A feature with too few observations to
    /// trust, or no range at all, is mapped to the midpoint rather than passed through.
    /// </summary>
    public Dictionary<string, double> Transform(IReadOnlyDictionary<string, double> features)
    {
        ArgumentNullException.ThrowIfNull(features);
        // The caller's dictionary is left unchanged; a new one is returned.
        var scaled = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var (name, value) in features)
        {
            // A feature needs 20 learned values before it is scaled; until then it reads 0.5.
            if (!_bounds.TryGetValue(name, out var bounds) || bounds.Low.Count < MinObservationsPerFeature)
            {
                scaled[name] = 0.5;
                continue;
            }
            var low = bounds.Low.Value;
            var range = bounds.High.Value - low;
            // With low 10 and high 30, a value of 25 scales to 0.75 and anything below 10 to 0.
            // The range is zero or less when the two estimates coincide.
            scaled[name] = range <= 0 ? 0.5 : Math.Clamp((value - low) / range, 0, 1);
        }
        return scaled;
    }
}
