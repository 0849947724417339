using System;
using System.Collections.Generic;

namespace CyteBex.Core.Learning;

/// <summary>
/// A streaming quantile estimator that keeps five marker cells, no matter how
/// many observations arrive. The obvious alternative — keep every raw value,
/// sort, read the percentile — turns the baseline's hour-of-week percentile
/// buckets into an unbounded memory consumer.
///
/// This implements Jain &amp; Chlamtac (1985), <i>The P² algorithm for
/// dynamic calculation of quantiles and histograms without storing
/// observations</i>. The estimate is a piecewise-parabolic interpolation
/// between five adaptively placed markers, so memory is fixed at five doubles
/// and the per-observation cost is a handful of comparisons.
///
/// <para><b>Accuracy.</b> This is an <i>approximation</i>. The trade is
/// deliberate: anomaly detection thresholds against far coarser structure than
/// the estimator's error, so keeping exact values would buy nothing.</para>
///
/// <para><b>Not thread-safe.</b> Callers must synchronise access
/// externally.</para>
/// </summary>
public sealed class PSquareQuantile
{
    private readonly double _p;
    private long _count;

    // Marker heights, ordered positions, and their desired positions.
    private readonly double[] _heights = new double[5];
    private readonly double[] _positions = new double[5];
    private readonly double[] _desired = new double[5];
    private readonly double[] _increment = new double[5];

    // Buffer used only while fewer than five observations have arrived, at
    // which point the cells are seeded and this stops being consulted.
    private readonly double[] _initial = new double[5];

    /// <param name="quantile">The quantile to track in the open interval (0, 1).</param>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Raised when <paramref name="quantile"/> is not in (0, 1). P² is defined
    /// for interior quantiles only; a caller asking for the maximum should be
    /// tracking the maximum outright.
    /// </exception>
    public PSquareQuantile(double quantile = 0.5)
    {
        if (quantile is <= 0 or >= 1)
        {
            throw new ArgumentOutOfRangeException(nameof(quantile));
        }

        _p = quantile;
    }

    /// <summary>The quantile being tracked.</summary>
    public double Quantile => _p;

    /// <summary>
    /// How many observations have been folded in. Before five have arrived the
    /// estimator is exact, not approximate — it simply sorts what it has.
    /// </summary>
    public long Count => _count;

    /// <summary>
    /// The current quantile estimate. Returns 0 before any observation, which
    /// callers treat uniformly with "insufficient history".
    /// </summary>
    public double Value
    {
        get
        {
            if (_count == 0)
            {
                return 0;
            }

            if (_count < 5)
            {
                // Too few for P² to have settled; answer exactly rather than
                // extrapolating from a near-degenerate set of markers.
                var sorted = _initial.AsSpan(0, (int)_count).ToArray();
                Array.Sort(sorted);
                // Nearest rank on the sorted prefix, with halves rounded up. For p = 0.5 and four
                // values, 0.5 × 3 = 1.5 rounds to 2, so the upper of the two middle values is
                // returned.
                var rank = (int)Math.Round(_p * (sorted.Length - 1), MidpointRounding.AwayFromZero);
                return sorted[Math.Clamp(rank, 0, sorted.Length - 1)];
            }

            // Marker 2 is the one whose desired position tracks the p-quantile. Markers 0 and 4
            // hold the observed minimum and maximum, and markers 1 and 3 track p/2 and (1 + p)/2.
            return _heights[2];
        }
    }

    /// <summary>
    /// Reconstructs a previously-saved estimator so the streaming P² state
    /// persists across restarts. Only the five markers and their bookkeeping
    /// are saved, never the underlying stream.
    /// </summary>
    public PSquareQuantile(
        double quantile,
        long count,
        double[] heights,
        double[] positions,
        double[] desired,
        double[] increment,
        double[] initial)
        : this(quantile)
    {
        // Array.Copy throws if any of these arrays holds fewer than five elements.
        _count = count;
        Array.Copy(heights, _heights, 5);
        Array.Copy(positions, _positions, 5);
        Array.Copy(desired, _desired, 5);
        Array.Copy(increment, _increment, 5);
        Array.Copy(initial, _initial, 5);
    }

    /// <summary>Marker heights view used by the snapshot serialiser.</summary>
    public double[] HeightsSnapshotForPersistence => (double[])_heights.Clone();

    /// <summary>Marker positions view used by the snapshot serialiser.</summary>
    public double[] PositionsSnapshotForPersistence => (double[])_positions.Clone();

    /// <summary>Desired-position view used by the snapshot serialiser.</summary>
    public double[] DesiredSnapshotForPersistence => (double[])_desired.Clone();

    /// <summary>Increment view used by the snapshot serialiser.</summary>
    public double[] IncrementSnapshotForPersistence => (double[])_increment.Clone();

    /// <summary>Pre-buffer view used by the snapshot serialiser; nonzero only when fewer than five values have been folded.</summary>
    public double[] InitialSnapshotForPersistence => (double[])_initial.Clone();

    /// <summary>Folds one observation into the estimate.</summary>
    public void Observe(double value)
    {
        // Non-finite values are dropped without being counted. An infinity would otherwise become
        // a permanent extreme marker and poison every interpolation after it.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return;
        }

        if (_count < 5)
        {
            _initial[_count] = value;
            _count++;
            if (_count == 5)
            {
                // Sorting in place leaves the buffer in sorted order, not arrival order. From here
                // on, Observe and Value read only the markers.
                Array.Sort(_initial);
                Array.Copy(_initial, _heights, 5);
                for (var i = 0; i < 5; i++)
                {
                    // Positions are 1-based, as in the P² formulation, so the desired-position
                    // formulas below line up with them.
                    _positions[i] = i + 1;
                }

                // The desired positions start at 1, 1+2p, 1+4p, 3+2p and 5. For p = 0.5 that is 1,
                // 2, 3, 4, 5, exactly the seeded positions.
                _desired[0] = 1;
                _desired[1] = 1 + 2 * _p;
                _desired[2] = 1 + 4 * _p;
                _desired[3] = 3 + 2 * _p;
                _desired[4] = 5;

                // This is how far each desired position grows per observation. After n
                // observations marker 2 wants to sit at 1 + (n − 1)p. For p = 0.9 the increments
                // are 0, 0.45, 0.9, 0.95 and 1.
                _increment[0] = 0;
                _increment[1] = _p / 2;
                _increment[2] = _p;
                _increment[3] = (1 + _p) / 2;
                _increment[4] = 1;
            }

            return;
        }

        _count++;

        int cell;
        // Find the cell k with heights[k] ≤ value < heights[k+1]. A value outside the current
        // range replaces the minimum or maximum marker, so markers 0 and 4 are always the exact
        // extremes seen. A value equal to the maximum falls in cell 3.
        if (value < _heights[0])
        {
            _heights[0] = value;
            cell = 0;
        }
        else if (value < _heights[1])
        {
            cell = 0;
        }
        else if (value < _heights[2])
        {
            cell = 1;
        }
        else if (value < _heights[3])
        {
            cell = 2;
        }
        else if (value <= _heights[4])
        {
            cell = 3;
        }
        else
        {
            _heights[4] = value;
            cell = 3;
        }

        for (var i = cell + 1; i < 5; i++)
        {
            _positions[i]++;
        }

        for (var i = 0; i < 5; i++)
        {
            _desired[i] += _increment[i];
        }

        // Nudge the three interior markers toward their desired positions.
        for (var i = 1; i <= 3; i++)
        {
            var offset = _desired[i] - _positions[i];
            // A marker moves only when it lags its target by at least one and the neighbour on
            // that side is more than one position away. This keeps positions strictly increasing
            // integers, so no denominator in Parabolic or Linear can reach zero.
            if ((offset >= 1 && _positions[i + 1] - _positions[i] > 1) ||
                (offset <= -1 && _positions[i - 1] - _positions[i] < -1))
            {
                var direction = Math.Sign(offset);
                var parabolic = Parabolic(i, direction);

                // The parabolic estimate is accepted only if it stays strictly between the
                // neighbouring heights. Otherwise the linear step keeps the heights ordered.
                _heights[i] = _heights[i - 1] < parabolic && parabolic < _heights[i + 1]
                    ? parabolic
                    : Linear(i, direction);

                _positions[i] += direction;
            }
        }
    }

    /// <summary>
    /// This is the piecewise-parabolic height for marker i moved by direction (±1). Every position
    /// gap used here is at least one, by the rule kept in Observe.
    /// </summary>
    private double Parabolic(int i, int direction)
    {
        var span = _positions[i + 1] - _positions[i - 1];
        return _heights[i] + (direction / span) * (
            ((_positions[i] - _positions[i - 1] + direction) * (_heights[i + 1] - _heights[i]) /
             (_positions[i + 1] - _positions[i])) +
            ((_positions[i + 1] - _positions[i] - direction) * (_heights[i] - _heights[i - 1]) /
             (_positions[i] - _positions[i - 1])));
    }

    private double Linear(int i, int direction)
    {
        return _heights[i] + direction * (_heights[i + direction] - _heights[i]) /
            (_positions[i + direction] - _positions[i]);
    }
}

/// <summary>
/// An hour-of-week histogram of how much activity usually happens at each hour
/// slot, decayed continuously so the weighting is itself a baseline that
/// adapts rather than a one-off snapshot.
///
/// A night-shift engineer and a daytime one look identical by a pure
/// percentile — both logs land in a distribution — but they are the same
/// event at very different probabilities. Only a time-of-week dimension can
/// tell them apart, and this is the smallest structure that does so.
/// </summary>
public sealed class TimeCycleHistogram
{
    private const int Buckets = 24 * 7;
    /// <summary>
    /// Gaps shorter than this skip the pass over all buckets. Once a decay has run, the skipped
    /// time still counts from that decay, so decay is deferred, not lost. Before the first decay,
    /// and after a restore, elapsed time is measured from the latest observation.
    /// </summary>
    private static readonly TimeSpan MinElapsedBeforeDecay = TimeSpan.FromHours(1);

    private readonly double _halfLifeDays;
    private readonly double[] _weight = new double[Buckets];
    private double _total;
    private long _observations;
    private DateTimeOffset? _lastObserved;
    private DateTimeOffset? _lastDecayed;
    private const long MinObservationsForSignal = 50;

    /// <param name="halfLifeDays">
    /// How quickly old activity fades. Expressed in days because that is the
    /// unit humans reason in; the decay is computed from elapsed time below,
    /// so observations arriving at an irregular cadence still decay by
    /// wall-clock time rather than by observation count.
    /// </param>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Raised when <paramref name="halfLifeDays"/> is not positive.
    /// </exception>
    public TimeCycleHistogram(double halfLifeDays = 30)
    {
        if (halfLifeDays <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(halfLifeDays));
        }

        _halfLifeDays = halfLifeDays;
    }

    /// <summary>How quickly old activity fades, in days.</summary>
    public double HalfLifeDays => _halfLifeDays;

    /// <summary>The total weight currently held across all buckets, after decay.</summary>
    public double Total => _total;

    /// <summary>How many raw observations have been folded in, including ones decayed to near-zero.</summary>
    public long Count => _observations;

    /// <summary>When the most recent observation arrived, if any have.</summary>
    public DateTimeOffset? LastObserved => _lastObserved;

    /// <summary>
    /// Reconstructs a histogram from a previously-saved snapshot so the
    /// time-cycle signal persists across restarts. The snapshot holds only
    /// non-zero buckets, so its size stays bounded regardless of stream length.
    /// </summary>
    public TimeCycleHistogram(
        double halfLifeDays,
        double total,
        long observations,
        DateTimeOffset? lastObserved,
        IReadOnlyDictionary<int, double> buckets)
        : this(halfLifeDays)
    {
        _total = total;
        _observations = observations;
        _lastObserved = lastObserved;

        foreach (var (index, weight) in buckets)
        {
            if (index is >= 0 and < Buckets)
            {
                _weight[index] = weight;
            }
        }
    }

    /// <summary>
    /// Sparse view of the bucket weights used by snapshot serialisers —
    /// emits only non-zero buckets so the snapshot file stays small.
    /// </summary>
    public IReadOnlyDictionary<int, double> SparseBucketsForPersistence()
    {
        var sparse = new Dictionary<int, double>();
        for (var i = 0; i < Buckets; i++)
        {
            if (_weight[i] != 0)
            {
                sparse[i] = _weight[i];
            }
        }

        return sparse;
    }

    /// <summary>
    /// Records that activity arrived at <paramref name="timestamp"/>, decaying
    /// every bucket first so that an observation at a long-vacant slot outweighs
    /// its raw count once the rest of the histogram has faded.
    /// </summary>
    public void Observe(DateTimeOffset timestamp)
    {
        ApplyDecay(timestamp);
        _weight[BucketFor(timestamp)] += 1;
        _total += 1;
        _observations++;
        _lastObserved = timestamp;
    }

    /// <summary>
    /// How expected activity at <paramref name="timestamp"/>'s hour-of-week slot
    /// is, on a 0–1 scale where 1 means it is the busiest slot the history has
    /// seen and 0 means the slot carries no weight.
    /// </summary>
    /// <remarks>
    /// Returns a neutral 1 until enough observations have accumulated, so an
    /// empty or brand-new histogram does not manufacture surprise. Normalising
    /// against the busiest observed slot, rather than against a constant, makes
    /// this adapt to deployments whose traffic levels differ by orders of
    /// magnitude.
    /// </remarks>
    public double Weight(DateTimeOffset timestamp)
    {
        // Below 50 observations every slot reads as fully expected, so Surprise is 0.
        if (_observations < MinObservationsForSignal)
        {
            return 1;
        }

        var peak = 0d;
        for (var i = 0; i < Buckets; i++)
        {
            if (_weight[i] > peak)
            {
                peak = _weight[i];
            }
        }

        // This is the ratio to the busiest slot, in 0–1. With a peak of 40 and this slot at 10,
        // Weight is 0.25 and Surprise is 0.75.
        return peak <= 0 ? 1 : _weight[BucketFor(timestamp)] / peak;
    }

    /// <summary>The complement of <see cref="Weight"/>: how surprising activity here is.</summary>
    public double Surprise(DateTimeOffset timestamp)
    {
        return 1 - Weight(timestamp);
    }

    private static int BucketFor(DateTimeOffset timestamp)
    {
        // The slot uses the timestamp's own offset, so the same instant given in two different
        // offsets can land in different slots.
        return ((int)timestamp.DayOfWeek * 24) + timestamp.Hour;
    }

    private void ApplyDecay(DateTimeOffset now)
    {
        // The first call starts the decay clock. Elapsed time is then counted from the last decay,
        // not the last observation, so a stream of observations under an hour apart still fades.
        var last = _lastDecayed ??= _lastObserved ?? now;

        // An earlier, out-of-order timestamp gives a negative elapsed time and falls under the
        // one-hour check, so decay never runs backwards.
        var elapsed = now - last;
        if (elapsed < MinElapsedBeforeDecay)
        {
            return;
        }

        // For example, 15 days elapsed with a 30-day half-life gives 0.5^0.5 ≈ 0.707.
        var factor = Math.Pow(0.5, elapsed.TotalDays / _halfLifeDays);
        // A factor that rounds to 1 leaves the last-decay time untouched, so elapsed time keeps
        // growing until the decay takes effect.
        if (factor >= 1)
        {
            return;
        }

        _total = 0;
        for (var i = 0; i < Buckets; i++)
        {
            _weight[i] *= factor;
            _total += _weight[i];
        }

        _lastDecayed = now;
    }
}
