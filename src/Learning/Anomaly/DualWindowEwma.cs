namespace CyteBex.Core.Learning.Anomaly;

/// <summary>
/// Short-half-life and long-half-life exponentially weighted averages, scored as the divergence between
/// them in units of the baseline's own spread: the short average tracking well outside what that spread
/// supports.
/// </summary>
public sealed class DualWindowEwma
{
    private const long MinObservations = 30;
    private const double SpreadFloor = 1e-9;
    private const double LowerSigma = 2;
    private const double UpperSigma = 6;

    private readonly ExponentialMovingStats _short;
    private readonly ExponentialMovingStats _long;
    private readonly ExponentialMovingStats _spread;

    public DualWindowEwma(double shortHalfLife = 20, double longHalfLife = 400)
    {
        if (shortHalfLife <= 0 || longHalfLife <= shortHalfLife)
            throw new ArgumentException("Need 0 < shortHalfLife < longHalfLife.");

        _short = new ExponentialMovingStats(shortHalfLife);
        _long = new ExponentialMovingStats(longHalfLife);
        // the baseline's variation is judged on a window four times longer than the mean itself
        _spread = new ExponentialMovingStats(longHalfLife * 4);
    }

    public long Count => _long.Count;
    public double ShortMean => _short.Mean;
    public double LongMean => _long.Mean;

    /// <summary>
    /// Fold a value into both averages. The spread accumulates only during warm-up or while the two
    /// averages agree, so a sustained shift is measured against the baseline's own variation rather than
    /// against itself.
    /// </summary>
    public void Observe(double value)
    {
        // This is decided from the divergence before this value is folded in. The first 60 spread
        // samples are always taken, and after that, once the averages drift past 2 sigma, the
        // spread freezes and a shift cannot widen its own yardstick.
        var beforeUpdate = _spread.Count < 60 || Math.Abs(Divergence()) <= LowerSigma;
        _short.Observe(value);
        _long.Observe(value);
        if (beforeUpdate) _spread.Observe(value);
    }

    public double Divergence()
    {
        // Both the long average and the spread need 30 observations before divergence is reported.
        if (_long.Count < MinObservations || _spread.Count < MinObservations) return 0;
        // On a constant stream the floor stands in for a zero spread, so any later gap between the
        // averages reads as very large.
        var scale = Math.Max(_spread.StandardDeviation, SpreadFloor);
        return (_short.Mean - _long.Mean) / scale;
    }

    /// <summary>Divergence outwards of 2 sigmas, rising to 1 at 6: 0 inside the noise.</summary>
    public double Anomaly()
    {
        var divergence = Math.Abs(Divergence());
        // A divergence of 4 maps to (4 - 2) / 4 = 0.5.
        return divergence <= LowerSigma
            ? 0
            : Math.Clamp((divergence - LowerSigma) / (UpperSigma - LowerSigma), 0, 1);
    }

    public double AnomalyThenObserve(double value)
    {
        var anomaly = Anomaly();
        Observe(value);
        return anomaly;
    }
}
