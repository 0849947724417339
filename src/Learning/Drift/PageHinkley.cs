using System;

namespace CyteBex.Core.Learning.Drift;

/// <summary>
/// The Page-Hinkley test, a cumulative-deviation drift detector that
/// re-anchors on the new regime after a detected shift instead of re-firing
/// for the rest of the stream's lifetime.
/// </summary>
/// <remarks>
/// <para>
/// Maintains a running mean and standard deviation of the values it has seen,
/// and tracks how far the stream's cumulative standardised deviation from that
/// mean has wandered above and below its running minimum. When either
/// deviation exceeds <c>threshold</c>, it declares a drift — once. On
/// detection it re-anchors around the new value, retaining a carried variance
/// estimate so the new regime keeps the previously-earned spread instead of
/// starting cold.</para>
/// <para>
/// Tuning notes for login velocity:
/// <list type="bullet">
///   <item><description>
///   <c>tolerance</c> (<c>k</c> in the literature): standardised noise below
///   this is filtered out. Counts from a busy server are noisy by design and
///   should not move the alarm.
///   </description></item>
///   <item><description>
///   <c>threshold</c> (<c>λ</c>): the intercept of the alarm. Higher values
///   demand more accumulated pressure before declaring drift, which trades
///   detection latency for false-alarm rate.
///   </description></item>
///   <item><description>
///   <c>warningFraction</c>: <see cref="IDriftDetector.InWarning"/> trips when
///   pressure crosses this fraction of the alarm level, giving callers an
///   early "drift is plausible" signal without firing the change response.
///   </description></item>
/// </list>
/// Defaults are calibrated for one stream, so they aim to be sensitive enough
/// to catch a genuine shift in how often a user logs in while staying
/// unmoved by the ordinary variation of one person's working day.
/// </para>
/// <para>
/// <b>Short-history robustness:</b> a brand-new stream has too few values
/// for the standard deviation to mean much. Until 30 points have been
/// observed, the running mean / second moment are computed but the alarm
/// is suppressed entirely — otherwise the detector would alarm on every
/// stream's first handful of samples.
/// </para>
/// <para>
/// <b>Re-anchoring preserves variance:</b> after a confirmed drift the
/// variance learned so far (<c>sumSq / (count - 1)</c>) is carried forward
/// rather than zeroed out, so the new regime does not fall back into the
/// cold-start dead zone. <see cref="Reset"/> clears everything, including
/// the carried variance.
/// </para>
/// <para>
/// Each instance is a single stream's detector; <see cref="Observe"/> from one
/// thread at a time.
/// </para>
/// </remarks>
public sealed class PageHinkley : IDriftDetector
{
    /// <summary>
    /// Below this many observations the detector tracks moments but does
    /// not declare drift.
    /// </summary>
    /// <remarks>
    /// Without this gate, a cold-start stream whose first observations
    /// happen to be homogeneous would carry an essentially-zero standard
    /// deviation into the alarm — and the next legitimate noise sample
    /// would trip the detector instantly.
    /// </remarks>
    private const int MinSamples = 30;

    /// <summary>
    /// Floor on the running standard deviation when computing the
    /// standardised deviation — short streams can legitimately produce
    /// a near-zero deviation, which would otherwise divide into a NaN.
    /// </summary>
    private const double SpreadFloor = 1e-9;

    /// <summary>
    /// Upper cap on a single step's standardised deviation so one outlier
    /// cannot dominate the accumulated pressure.
    /// </summary>
    private const double MaxStandardisedStep = 5.0;

    private readonly double _tolerance;
    private readonly double _threshold;
    private readonly double _warningFraction;
    private double _mean;
    private double _sumSquares;
    private long _count;
    private long _sinceReset;
    private double _carriedVariance;
    private double _sumUp;
    private double _minUp;
    private double _sumDown;
    private double _minDown;

    /// <param name="tolerance">
    /// The standardised noise margin a step must rise above before it
    /// contributes pressure; values within the margin are discarded as routine
    /// variation.
    /// </param>
    /// <param name="threshold">
    /// How much accumulated pressure must build before drift is declared.
    /// </param>
    /// <param name="warningFraction">
    /// The fraction of <paramref name="threshold"/> at which
    /// <see cref="IDriftDetector.InWarning"/> flips on, ahead of confirmation.
    /// </param>
    public PageHinkley(double tolerance = 0.5, double threshold = 15.0, double warningFraction = 0.5)
    {
        // A warningFraction of 1 is allowed, but then the warning never shows, because a pressure
        // above the threshold re-anchors and clears the flag in the same call.
        if (tolerance < 0 || threshold <= 0 || warningFraction is <= 0 or > 1)
        {
            throw new ArgumentException("Need tolerance >= 0, threshold > 0, 0 < warningFraction <= 1.");
        }

        _tolerance = tolerance;
        _threshold = threshold;
        _warningFraction = warningFraction;
    }

    /// <inheritdoc />
    public long Count => _count;

    /// <inheritdoc />
    public bool InWarning { get; private set; }

    /// <inheritdoc />
    public bool Observe(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            // A gap in the series is not evidence; it must not push the mean
            // around or move either accumulator.
            return false;
        }

        // _count is the sample size for the moments and restarts at 1 after a drift. _sinceReset
        // counts samples since re-anchoring and restarts at 0, and only _sinceReset gates the
        // alarm.
        _count++;
        _sinceReset++;

        // Welford tracks both moments in a single pass without the catastrophic
        // cancellation a naive sum-of-squares has on near-identical samples.
        var delta = value - _mean;
        _mean += delta / _count;
        // For example, values 2 then 4 give a mean of 3 and a sum of squares of 0 + 2 × (4 − 3) =
        // 2, which is a sample variance of 2.
        _sumSquares += delta * (value - _mean);

        var spread = CurrentStandardDeviation();
        if (spread is null)
        {
            // Too little history for the variance to mean anything. Learn the
            // moments above, and look at nothing until there is a baseline.
            InWarning = false;
            return false;
        }

        // Cap the standardised step so one extraordinary sample cannot push
        // the accumulators past the alarm on its own.
        var standardised = Math.Clamp(
            (value - _mean) / Math.Max(spread.Value, SpreadFloor),
            -MaxStandardisedStep,
            +MaxStandardisedStep);

        // Positive drift: the stream has been running above its own mean for a
        // sustained stretch. The tolerance discount stops it accumulating inside
        // the noise band.
        _sumUp += standardised - _tolerance;
        // The minimum starts at 0, so pressure measures how far the running sum has risen since
        // its lowest point, not since the start.
        _minUp = Math.Min(_minUp, _sumUp);

        // Negative drift is the mirror image, and reported through the same flag
        // on purpose: the response to "this count dropped" and to "this count
        // rose" is the same question — *has the shift lasted long enough to be
        // a real new pattern rather than a coincidence* — so there is no point
        // running two alarms where one will do.
        _sumDown += -standardised - _tolerance;
        _minDown = Math.Min(_minDown, _sumDown);

        // With a spread of 1 and the default tolerance of 0.5, each clamped step adds at most 5 −
        // 0.5 = 4.5. So at least four consecutive extreme samples are needed to pass the default
        // threshold of 15.
        var pressure = Math.Max(_sumUp - _minUp, _sumDown - _minDown);

        // Until the history is long enough to be meaningful, learn the moments
        // but decline to reason about them. A brand-new stream's first handful
        // of samples are routinely homogeneous, which yields an essentially
        // zero standard deviation and would otherwise let the very next
        // legitimate observation trip the alarm.
        if (_sinceReset < MinSamples)
        {
            // The accumulators above have already moved, so pressure built during this quiet
            // stretch can trip the alarm on the first sample after it.
            InWarning = false;
            return false;
        }

        // With the defaults the warning shows only for pressure in (7.5, 15]. Anything higher
        // fires and clears it.
        InWarning = pressure > _threshold * _warningFraction;

        if (pressure <= _threshold)
        {
            return false;
        }

        // The triggering value becomes the sole sample and the mean of the new regime.
        ResetAround(value);
        return true;
    }

    /// <inheritdoc />
    public void Reset()
    {
        _mean = 0;
        _sumSquares = 0;
        _count = 0;
        _sinceReset = 0;
        // Unlike ResetAround, this clears the carried variance too, so the detector returns to a
        // full 30-sample cold start.
        _carriedVariance = 0;
        ClearAccumulators();
        InWarning = false;
    }

    /// <summary>
    /// Returns the running standard deviation, or the carried one if the
    /// live count has not yet reached <see cref="MinSamples"/>; null until
    /// either is meaningful.
    /// </summary>
    private double? CurrentStandardDeviation()
    {
        if (_count >= MinSamples)
        {
            // This is the sample variance (n − 1). Max guards against a tiny negative sum from
            // rounding.
            return Math.Sqrt(Math.Max(0, _sumSquares / (_count - 1)));
        }

        // Until the live count reaches 30, values are standardised against the new regime's mean
        // but the carried spread.
        return _carriedVariance > 0 ? Math.Sqrt(_carriedVariance) : null;
    }

    /// <summary>
    /// Re-anchors on a confirmed drift, carrying the learned variance forward.
    /// </summary>
    private void ResetAround(double value)
    {
        // Carry the variance forward. Without this, every drift reset would
        // strand the detector back in the cold-start dead zone — the new
        // regime would have to re-earn its baseline spread before any
        // subsequent drift could be detected.
        if (_count > 1)
        {
            // Observe re-anchors only after at least 30 samples since the last reset, so this
            // guard always holds when called from there. It keeps n − 1 away from zero.
            _carriedVariance = _sumSquares / (_count - 1);
        }

        _mean = value;
        _sumSquares = 0;
        _count = 1;
        _sinceReset = 0;

        ClearAccumulators();

        InWarning = false;
    }

    private void ClearAccumulators()
    {
        // Clear the accumulators. The new regime must re-earn its own history
        // rather than inherit pressure from the one that was just shown to be
        // over.
        _sumUp = _minUp = 0;
        _sumDown = _minDown = 0;
    }
}
