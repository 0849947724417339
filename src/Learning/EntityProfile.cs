/*
 * Keeps the learned baseline for one entity and updates it one observation at a time. Observe
 * sends each numeric value to a decaying mean/variance estimator and a running median estimator,
 * adds each non-empty categorical value to a bounded set, and records the timestamp in the timing
 * histogram. Queries for a name that was never observed return 0 or false rather than throwing.
 * The internal constructor rebuilds a profile from persisted parts and uses the dictionaries it is
 * given as its own live state.
 */
namespace CyteBex.Core.Learning;

/// <summary>
/// The learned baseline for one <see cref="EntityKey"/>: streaming statistics for every
/// numeric behaviour dimension, a bounded vocabulary of observed values for every
/// categorical one, and a timing histogram.
/// </summary>
public sealed class EntityProfile
{
    /// <summary>
    /// Caps distinct values per categorical dimension; once it is exceeded, the earliest-added
    /// values are evicted first.
    /// </summary>
    private const int MaxValuesPerCategory = 256;

    private readonly double _metricHalfLife;
    private readonly Dictionary<string, MetricStat> _metrics = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CategorySet> _categories = new(StringComparer.Ordinal);

    public EntityProfile(EntityKey key, DateTimeOffset firstSeen,
        double metricHalfLife = 200.0, double timingHalfLifeDays = 30.0)
    {
        Key = key;
        FirstSeen = firstSeen;
        LastSeen = firstSeen;
        _metricHalfLife = metricHalfLife;
        Timing = new TimeCycleHistogram(timingHalfLifeDays);
    }

    internal EntityProfile(EntityKey key, DateTimeOffset firstSeen, DateTimeOffset lastSeen,
        long observationCount, double metricHalfLife, TimeCycleHistogram timing,
        Dictionary<string, MetricStat> metrics, Dictionary<string, CategorySet> categories)
    {
        Key = key;
        FirstSeen = firstSeen;
        LastSeen = lastSeen;
        ObservationCount = observationCount;
        _metricHalfLife = metricHalfLife;
        Timing = timing;
        // The caller's dictionaries replace the Ordinal ones built by the field initialisers, so
        // their comparers and later changes carry through.
        _metrics = metrics;
        _categories = categories;
    }

    public EntityKey Key { get; }
    public DateTimeOffset FirstSeen { get; }
    public DateTimeOffset LastSeen { get; private set; }
    public long ObservationCount { get; private set; }
    public TimeCycleHistogram Timing { get; }

    public IReadOnlyCollection<string> MetricNames => _metrics.Keys;
    public IReadOnlyCollection<string> CategoryNames => _categories.Keys;

    public double MetricHalfLife => _metricHalfLife;

    /// <summary>Record one observation — the numeric and categorical dimensions a
    /// behaviour carried, and when it happened.</summary>
    public void Observe(
        IReadOnlyDictionary<string, double> metrics,
        IReadOnlyDictionary<string, string>? categories,
        DateTimeOffset timestamp)
    {
        ArgumentNullException.ThrowIfNull(metrics);

        // Counts every call, even when both dictionaries are empty.
        ObservationCount++;
        // LastSeen only moves forward. An out-of-order timestamp does not rewind it, but it is
        // still recorded in Timing below.
        if (timestamp > LastSeen)
        {
            LastSeen = timestamp;
        }

        foreach (var (name, value) in metrics)
        {
            if (!_metrics.TryGetValue(name, out var stat))
            {
                // A dimension gets its estimators on first sight, using this profile's half-life,
                // with the quantile estimator set to 0.5 (the median).
                stat = new MetricStat(
                    new ExponentialMovingStats(_metricHalfLife),
                    new PSquareQuantile(0.5));
                _metrics[name] = stat;
            }

            stat.Ems.Observe(value);
            stat.Median.Observe(value);
        }

        if (categories is not null)
        {
            foreach (var (name, value) in categories)
            {
                // Null or empty values are skipped, so they never take one of the capped slots.
                if (string.IsNullOrEmpty(value))
                {
                    continue;
                }

                if (!_categories.TryGetValue(name, out var set))
                {
                    set = new CategorySet(MaxValuesPerCategory);
                    _categories[name] = set;
                }

                set.Observe(value);
            }
        }

        Timing.Observe(timestamp);
    }

    /// <summary>The streaming statistics for one numeric dimension, or null if unseen.</summary>
    public ExponentialMovingStats? Metric(string name)
        => _metrics.TryGetValue(name, out var stat) ? stat.Ems : null;

    /// <summary>
    /// Returns 0.0 for an unseen dimension, which looks the same as a real median of zero.
    /// </summary>
    public double MedianOf(string name)
        => _metrics.TryGetValue(name, out var stat) ? stat.Median.Value : 0.0;

    /// <summary>Z-score of <paramref name="value"/> on a numeric dimension.
    /// Zero when the dimension has never been seen or has too few observations.</summary>
    public double ZScore(string name, double value)
        => _metrics.TryGetValue(name, out var stat) ? stat.Ems.ZScore(value) : 0.0;

    public double TimingWeight(DateTimeOffset timestamp) => Timing.Weight(timestamp);
    public double TimingSurprise(DateTimeOffset timestamp) => Timing.Surprise(timestamp);

    public int DistinctCount(string name)
        => _categories.TryGetValue(name, out var set) ? set.Count : 0;

    public bool HasSeen(string name, string value)
        => _categories.TryGetValue(name, out var set) && set.Contains(value);

    /// <summary>
    /// These are read-only views over the live dictionaries, not snapshots.
    /// </summary>
    internal IReadOnlyDictionary<string, MetricStat> MetricsForPersistence => _metrics;
    internal IReadOnlyDictionary<string, CategorySet> CategoriesForPersistence => _categories;

    internal sealed record MetricStat(ExponentialMovingStats Ems, PSquareQuantile Median);

    internal sealed class CategorySet
    {
        private readonly int _capacity;
        private readonly HashSet<string> _values;
        private readonly Queue<string> _order;

        public CategorySet(int capacity)
        {
            _capacity = capacity;
            _values = new HashSet<string>(StringComparer.Ordinal);
            _order = new Queue<string>();
        }

        public int Count => _values.Count;
        public bool Contains(string value) => _values.Contains(value);
        public IReadOnlyCollection<string> Values => _values;

        public void Observe(string value)
        {
            // A repeat returns early without moving the value in the queue, so eviction is by
            // first insertion, not by recent use. For example, with capacity 2, the sequence a, b,
            // a, c evicts a even though a was just seen.
            if (!_values.Add(value))
            {
                return;
            }

            _order.Enqueue(value);
            while (_order.Count > _capacity)
            {
                // Every value in the queue is also in the set, so a dequeue removes exactly one
                // value and Count drops back to capacity.
                _values.Remove(_order.Dequeue());
            }
        }

        /// <summary>
        /// Unlike Observe, this does not trim to capacity. A set seeded past capacity stays
        /// oversized until the next new value passes through Observe.
        /// </summary>
        public void Seed(string value)
        {
            if (_values.Add(value))
            {
                _order.Enqueue(value);
            }
        }
    }
}
