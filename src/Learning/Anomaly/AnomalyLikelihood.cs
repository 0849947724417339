namespace CyteBex.Core.Learning.Anomaly;

/// <summary>
/// Anomaly likelihood in the style of Numenta's streaming anomaly detection. The long and short windows
/// are two *mean estimators* of one raw score, not two separate risk levels.
///
///   1. distribution: a Gaussian over the last W (2000 by default) raw scores;
///   2. short window: the running mean of the last w (10 by default) raw scores;
///   3. tail: likelihood = 1 - Q((s_hat - mean)/sigma), where Q is the Gaussian upper tail;
///   4. novelty: the likelihood rescaled so that only values above 0.9 count.
/// </summary>
public sealed class AnomalyLikelihood
{
    private readonly int _longWindow;
    private readonly int _shortWindow;
    private readonly Queue<double> _long = new();
    private readonly Queue<double> _short = new();
    private double _sum, _sumOfSquares;

    public AnomalyLikelihood(int longWindow = 2000, int shortWindow = 10)
    {
        // The short window must be strictly shorter than the long one, because both are filled
        // from the same stream.
        if (shortWindow < 1 || longWindow <= shortWindow)
            throw new ArgumentException("Need 1 <= shortWindow < longWindow.");
        _longWindow = longWindow;
        _shortWindow = shortWindow;
    }

    public int Count => _long.Count;

    public void Observe(double rawScore)
    {
        // Non-finite scores are dropped so the running sums stay finite.
        if (double.IsNaN(rawScore) || double.IsInfinity(rawScore)) return;

        _long.Enqueue(rawScore);
        _sum += rawScore;
        _sumOfSquares += rawScore * rawScore;
        // The running sums are kept in step with the queue. Each eviction subtracts exactly what
        // it added, so the mean and variance stay O(1).
        if (_long.Count > _longWindow)
        {
            var removed = _long.Dequeue();
            _sum -= removed;
            _sumOfSquares -= removed * removed;
        }

        _short.Enqueue(rawScore);
        while (_short.Count > _shortWindow) _short.Dequeue();
    }

    /// <summary>Anomaly likelihood in [0, 1]; values near 1.0 are anomalous. 0 until warmed up.</summary>
    public double Likelihood()
    {
        // Warm-up needs five short windows of history, which is 50 scores by default.
        if (_long.Count < _shortWindow * 5) return 0;

        var n = _long.Count;
        var mean = _sum / n;
        // E[x²] - mean² can come out slightly negative through rounding, so it is clamped at zero
        // before the square root.
        var variance = Math.Max(0, _sumOfSquares / n - mean * mean);
        var sd = Math.Sqrt(variance);
        // On a flat history any rise of the short mean counts as certain and anything else as
        // nothing.
        if (sd < 1e-12) return AverageOf(_short) > mean ? 1 : 0;

        var shortMean = AverageOf(_short);
        // If the short mean sits one sd above the mean, the tail is about 0.159 and the likelihood
        // about 0.841.
        var tail = GaussianTail((shortMean - mean) / sd); // Q, the upper-tail probability
        return Math.Clamp(1 - tail, 0, 1);
    }

    /// <summary>
    /// Rescale the likelihood into the 0-1 range: zero at or below 0.9, rising linearly to one at 1.0.
    /// </summary>
    public double Novelty() => Math.Clamp((Likelihood() - 0.9) / 0.1, 0, 1);

    public double Process(double rawScore)
    {
        Observe(rawScore);
        return Likelihood();
    }

    private static double AverageOf(Queue<double> values)
    {
        double s = 0;
        foreach (var v in values) s += v;
        return values.Count == 0 ? 0 : s / values.Count;
    }

    /// <summary>Upper-tail probability of the standard normal, via the complementary error function.</summary>
    private static double GaussianTail(double z) => 0.5 * Erfc(z / Math.Sqrt(2));

    private static double Erfc(double x)
    {
        var sign = x < 0 ? -1.0 : 1.0;
        var a = Math.Abs(x);
        // This is a polynomial approximation of erf that is valid for a ≥ 0; y approximates
        // erf(a).
        var t = 1 / (1 + 0.3275911 * a);
        var y = 1 - ((((1.061405429 * t - 1.453152027) * t + 1.421413741) * t - 0.284496736) * t + 0.254829592)
                    * t * Math.Exp(-a * a);
        // erf is odd, so erfc(x) = 1 - sign × erf(|x|), which covers negative x.
        return 1 - sign * y;
    }
}
