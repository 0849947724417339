using CyteBex.Core.Events;

namespace CyteBex.Core.Detection.Ids;

/// <summary>
/// The IDS unit of analysis: one host, account, process or user, accumulating
/// weighted <see cref="ThreatIndicator"/>s against a wall clock with exponential
/// decay. Modelling *entities* rather than single findings lets separate
/// signals about the same subject add up.
/// </summary>
/// <remarks>
/// <para>
/// <b>Deliberately not thread safe.</b> Callers are expected to serialise
/// every access; this type does no locking of its own.
/// </para>
/// <para>
/// <b>The clock is injectable</b> (<see cref="System.TimeProvider"/>, default
/// <see cref="System.TimeProvider.System"/>), so the decay arithmetic never
/// reads wall time directly.
/// </para>
/// </remarks>
public sealed class EntityContext
{
    /// <summary>Decay half-life. Isolated or scattered findings age away
    /// quickly, while a sustained intrusion keeps its indicators fresh.</summary>
    public static readonly TimeSpan HalfLife = TimeSpan.FromMinutes(5);

    /// <summary>Minimum interval between two applications of decay.</summary>
    private static readonly TimeSpan DecayInterval = TimeSpan.FromSeconds(30);

    /// <summary>Bounds the retained indicator list; the oldest entries are
    /// dropped first.</summary>
    private const int MaxRetainedIndicators = 100;

    /// <summary>
    /// Kept in insertion order, oldest first, which the trimming in Add relies on.
    /// </summary>
    private readonly List<ScoredIndicator> _indicators = [];
    private readonly TimeProvider _time;
    private double _score;
    private DateTimeOffset _lastDecay;

    public EntityContext(string entityId, EntityKind kind, TimeProvider? timeProvider = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(entityId);
        _time = timeProvider ?? TimeProvider.System;
        EntityId = entityId;
        Kind = kind;
        FirstSeen = _time.GetUtcNow();
        LastSeen = FirstSeen;
        _lastDecay = FirstSeen;
    }

    public string EntityId { get; }
    public EntityKind Kind { get; }
    public DateTimeOffset FirstSeen { get; }
    public DateTimeOffset LastSeen { get; private set; }

    /// <summary>True once a containment action has been engaged for this
    /// entity.</summary>
    public bool IsBlocked { get; internal set; }

    /// <summary>Current decayed score.
    /// Reading the score applies any decay that has elapsed since the last read,
    /// so it is always current at the moment of consultation.</summary>
    public double CurrentScore
    {
        get
        {
            // Reading has a side effect: it may change both the score and the decay timestamp.
            ApplyDecay();
            return _score;
        }
    }

    public ThreatSeverity Severity => IndicatorWeights.SeverityFor(CurrentScore);

    /// <summary>Adds one indicator and returns the new score.</summary>
    public double Add(ThreatIndicator indicator, double weight, string detail = "")
    {
        // Decay is applied before adding, so the new weight counts in full. For example, 10 points
        // that are five minutes old become 5, and adding 8 then gives 13.
        ApplyDecay();
        _score += weight;
        LastSeen = _time.GetUtcNow();

        _indicators.Add(new ScoredIndicator(indicator, weight, Truncate(detail), LastSeen));
        if (_indicators.Count > MaxRetainedIndicators)
        {
            // Dropping old entries does not subtract their weight from the score.
            _indicators.RemoveRange(0, _indicators.Count - MaxRetainedIndicators);
        }
        return _score;
    }

    /// <summary>Distinct indicator kinds, strongest first, each with the weight
    /// of its strongest contribution.</summary>
    public IReadOnlyList<string> TopIndicators(int count = 3)
    {
        var kinds = new Dictionary<ThreatIndicator, double>();
        foreach (var indicator in _indicators.OrderByDescending(i => i.Weight))
        {
            // Keeps the first — the strongest contribution carrying this kind.
            kinds.TryAdd(indicator.Indicator, indicator.Weight);
            if (kinds.Count >= count)
            {
                break;
            }
        }
        // Weights are rounded to whole numbers, so 12.6 renders as "+13".
        return kinds.Select(pair => $"{pair.Key}(+{pair.Value:0})").ToArray();
    }

    /// <summary>Halves the score once per elapsed <see cref="HalfLife"/>,
    /// applied no more often than every <see cref="DecayInterval"/>.</summary>
    private void ApplyDecay()
    {
        var now = _time.GetUtcNow();
        var elapsed = now - _lastDecay;
        // A clock that moves backward also gives a negative elapsed time and returns here.
        // _lastDecay stays put, so the skipped time is decayed on a later call.
        if (elapsed < DecayInterval)
        {
            return;
        }

        // The exponent is fractional, so decay is continuous: 10 minutes gives a factor of 0.25
        // (40 becomes 10), and 2.5 minutes gives about 0.71. Add accepts any weight, and a
        // negative score is clamped to zero here.
        _score = Math.Max(0.0, _score * Math.Pow(0.5, elapsed / HalfLife));
        _lastDecay = now;
    }

    private static string Truncate(string? detail)
    {
        if (string.IsNullOrEmpty(detail))
        {
            return string.Empty;
        }
        return detail.Length > 60 ? detail[..60] : detail;
    }

    private readonly record struct ScoredIndicator(ThreatIndicator Indicator, double Weight, string Detail, DateTimeOffset At);
}
