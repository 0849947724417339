namespace CyteBex.Core.Learning.Anomaly;

/// <summary>
/// Robust univariate z-score: (value - median) / (1.4826 × running MAD).
///
/// The median and the median absolute deviation are tracked with streaming P² estimates. The denominator,
/// 1.4826 × MAD, estimates the standard deviation under a normality assumption. The score stays 0 until
/// 30 observations have been seen.
/// </summary>
public sealed class RobustZScore
{
    private const long MinObservations = 30;

    /// <summary>MAD over normal data is the population's standard deviation divided by this constant.</summary>
    private const double MadToStdDev = 1.4826;
    private const double ScaleFloor = 1e-9;

    /// <summary>Below this z, the finding is noise; the score is zero at 3 and rises linearly to 1 at 8.</summary>
    private const double LowerSigma = 3;
    private const double UpperSigma = 8;

    private readonly PSquareQuantile _median = new(0.5);
    private readonly PSquareQuantile _deviation = new(0.5);

    public long Count => _median.Count;
    public double Median => _median.Value;
    public double Mad => _deviation.Value;

    public void Observe(double value)
    {
        // Non-finite values are skipped so they never reach the estimators.
        if (double.IsNaN(value) || double.IsInfinity(value)) return;
        _median.Observe(value);
        // Deviation is measured from the median after this value was included, so MAD trails the
        // median by one step.
        _deviation.Observe(Math.Abs(value - _median.Value));
    }

    /// <summary>Signed z-score against the accumulated baseline. 0 until enough has been seen to mean anything.</summary>
    public double RobustZ(double value)
    {
        // At least 30 values are needed before any z is reported.
        if (_median.Count < MinObservations) return 0;
        // A zero MAD, as on a constant stream, falls back to the floor, so any departure from the
        // median scores 1.
        var scale = Math.Max(MadToStdDev * _deviation.Value, ScaleFloor);
        return (value - _median.Value) / scale;
    }

    /// <summary>
    /// Map |z| onto [0, 1]: zero below <see cref="LowerSigma"/>, one at or beyond <see cref="UpperSigma"/>.
    /// </summary>
    public double Anomaly(double value)
    {
        var z = Math.Abs(RobustZ(value));
        // A |z| of 5.5 maps to (5.5 - 3) / 5 = 0.5.
        return z <= LowerSigma
            ? 0
            : Math.Clamp((z - LowerSigma) / (UpperSigma - LowerSigma), 0, 1);
    }

    /// <summary>Score, then learn: prequential, so a value is never judged against itself.</summary>
    public double AnomalyThenObserve(double value)
    {
        var anomaly = Anomaly(value);
        Observe(value);
        return anomaly;
    }
}
