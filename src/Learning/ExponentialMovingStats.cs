namespace CyteBex.Core.Learning;

/// <summary>
/// Streaming mean and variance that weight recent observations more heavily than old
/// ones, so an entity's baseline tracks its current behaviour rather than its average
/// since the engine was first turned on.
///
/// <para>Half-life is expressed in <b>observations</b>, not wall time. That is the point:
/// a device that talks once a day and one that talks a thousand times a second should
/// drift at rates comparable to how much evidence has actually been gathered about each
/// of them, not how much time has passed.</para>
///
/// <para>Memory does not grow with observation count.</para>
/// </summary>
public sealed class ExponentialMovingStats
{
    private const double StdDevFloor = 1e-9;

    private readonly double _alpha;
    private double _mean;
    private double _variance;
    private long _count;

    public ExponentialMovingStats(double halfLifeObservations = 200)
    {
        if (halfLifeObservations <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(halfLifeObservations));
        }

        // Example: a half-life of 200 gives alpha ≈ 0.00346, so an observation's weight halves
        // after 200 newer ones.
        _alpha = 1.0 - Math.Pow(2.0, -1.0 / halfLifeObservations);
    }

    /// <summary>Rehydrates a persisted estimate exactly, including its decay factor.</summary>
    public ExponentialMovingStats(double alpha, double mean, double variance, long count)
    {
        _alpha = alpha;
        _mean = mean;
        _variance = variance;
        _count = count;
    }

    public double Mean => _mean;
    public double Variance => _variance;
    public double StandardDeviation => _count < 2 ? 0.0 : Math.Sqrt(Math.Max(0.0, _variance));
    public long Count => _count;
    public double Alpha => _alpha;

    public void Observe(double value)
    {
        // NaN and infinities are dropped without counting, so one bad reading cannot poison the
        // mean permanently.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return;
        }

        if (_count == 0)
        {
            // The first value sets the mean outright rather than being blended with the initial
            // zero.
            _mean = value;
            _variance = 0.0;
            _count = 1;
            return;
        }

        // Incremental update, weighted by the decay factor.
        var delta = value - _mean;
        var increment = _alpha * delta;

        _mean += increment;
        // Example: alpha 0.5, mean 10, variance 0, value 14 gives delta 4, increment 2, mean 12
        // and variance 0.5 × (0 + 8) = 4.
        _variance = (1.0 - _alpha) * (_variance + delta * increment);
        _count++;
    }

    /// <summary>
    /// Standardised distance from the mean. Returns zero while there are too few
    /// observations to say anything.
    /// </summary>
    public double ZScore(double value)
    {
        if (_count < 2)
        {
            return 0.0;
        }

        // The floor prevents division by zero when every value so far was identical. Any change
        // from such a baseline then scores as a very large z.
        var sd = Math.Max(Math.Sqrt(Math.Max(0.0, _variance)), StdDevFloor);
        return (value - _mean) / sd;
    }
}
