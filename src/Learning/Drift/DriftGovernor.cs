using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CyteBex.Core.Learning.Drift;

/// <summary>
/// A drift that has been detected on one named stream.
/// </summary>
/// <param name="StreamKey">The stream the shift was detected on.</param>
/// <param name="At">When the shift was detected.</param>
/// <param name="ObservationsBeforeShift">
/// How many observations the detector had absorbed before the shift was
/// declared.
/// </param>
public sealed record DriftSignal(string StreamKey, DateTimeOffset At, long ObservationsBeforeShift);

/// <summary>
/// Gives every baseline stream its own <see cref="IDriftDetector"/>, keyed by
/// stream name: one detector per (device, metric), one per (user, process),
/// one per (user, login server), and so on.
/// </summary>
/// <remarks>
/// <para>
/// Per-stream rather than global, because drift here is local: an admin who
/// starts logging in from a new place has shifted their own login-server
/// stream, and nothing about anybody else's. A single global detector would
/// have to either fire on every one of those changes — drowning the model in
/// re-learning signals that carry no information — or be tuned so insensitive
/// that it never fires at all.
/// </para>
/// <para>
/// Thread-safe: every member takes the same lock.
/// </para>
/// </remarks>
public sealed class DriftGovernor
{
    /// <summary>
    /// Trimming to 4,000 once the map passes 5,000 leaves headroom. The sort over every stream then
    /// runs about once per thousand new streams, not on each insert.
    /// </summary>
    private const int MaxStreams = 5_000;
    private const int TrimTo = 4_000;

    private readonly Func<IDriftDetector> _detectorFactory;
    private readonly TimeSpan _adaptationWindow;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, StreamState> _streams = new(StringComparer.Ordinal);

    private sealed class StreamState(IDriftDetector detector)
    {
        public IDriftDetector Detector { get; } = detector;
        public DateTimeOffset LastObservedAt { get; set; }
        public DateTimeOffset? AdaptingUntil { get; set; }
        public DateTimeOffset? LastDriftAt { get; set; }
        public int DriftCount { get; set; }
    }

    /// <param name="detectorFactory">
    /// Builds the detector for a new stream. Defaults to
    /// <see cref="PageHinkley"/>; the factory is injectable so a stream can
    /// swap in a different detector without this class changing.
    /// </param>
    /// <param name="adaptationWindow">
    /// How long a newly shifted stream counts as <see cref="IsAdapting"/>.
    /// </param>
    public DriftGovernor(Func<IDriftDetector>? detectorFactory = null, TimeSpan? adaptationWindow = null)
    {
        _detectorFactory = detectorFactory ?? (static () => new PageHinkley());
        _adaptationWindow = adaptationWindow ?? TimeSpan.FromHours(6);
        // This check runs after defaulting, so only an explicitly zero or negative window is
        // rejected.
        if (_adaptationWindow <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(adaptationWindow));
        }
    }

    /// <summary>How many streams are currently being watched.</summary>
    public int StreamCount
    {
        get
        {
            using (_gate.EnterScope())
            {
                return _streams.Count;
            }
        }
    }

    /// <summary>
    /// Folds one observation into <paramref name="streamKey"/>'s detector.
    /// </summary>
    /// <returns>
    /// A <see cref="DriftSignal"/> if this observation is the one that
    /// revealed the shift; <c>null</c> otherwise, including while the stream
    /// is already adapting — a slowly-rising count must not be reported as
    /// twenty separate drifts just because the detector keeps firing while the
    /// new level is absorbed.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="streamKey"/> is null.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="streamKey"/> is empty.
    /// </exception>
    public DriftSignal? Observe(string streamKey, double value, DateTimeOffset now)
    {
        ArgumentException.ThrowIfNullOrEmpty(streamKey);

        // The lock also covers the detector call, because a detector is single-threaded state.
        using var _ = _gate.EnterScope();

        if (!_streams.TryGetValue(streamKey, out var state))
        {
            // Stamped before the trim, so the new stream is the freshest and never the one shed.
            state = new StreamState(_detectorFactory()) { LastObservedAt = now };
            _streams[streamKey] = state;
            TrimIfNeeded();
        }

        state.LastObservedAt = now;

        // Count is read before Observe because a firing detector re-anchors and restarts its
        // count. The signal reports the count without the triggering value.
        var sinceReset = state.Detector.Count;
        if (!state.Detector.Observe(value))
        {
            return null;
        }

        // This is evaluated before the window is extended below; evaluated afterwards, every
        // firing would look like a repeat.
        var alreadyAdapting = state.AdaptingUntil is { } until && now < until;

        // Every firing, reported or not, restarts the window from now. A detector that keeps
        // firing while the new level settles stays silent until it has been quiet for a full
        // window.
        state.AdaptingUntil = now + _adaptationWindow;
        state.LastDriftAt = now;

        if (alreadyAdapting)
        {
            return null;
        }

        // Suppressed firings are not counted.
        state.DriftCount++;
        return new DriftSignal(streamKey, now, sinceReset);
    }

    /// <summary>
    /// <c>true</c> while <paramref name="streamKey"/> is in the window after a
    /// drift.
    /// </summary>
    public bool IsAdapting(string streamKey, DateTimeOffset now)
    {
        using var _ = _gate.EnterScope();
        return _streams.TryGetValue(streamKey, out var state) &&
               state.AdaptingUntil is { } until && now < until;
    }

    /// <summary>
    /// <c>true</c> while <paramref name="streamKey"/> is showing the
    /// pre-alarm pressure the detector tracks before a drift is confirmed.
    /// </summary>
    public bool IsWarning(string streamKey)
    {
        using var _ = _gate.EnterScope();
        return _streams.TryGetValue(streamKey, out var state) && state.Detector.InWarning;
    }

    /// <summary>How many drifts have been declared on <paramref name="streamKey"/>; 0 for an unknown stream.</summary>
    public int DriftCount(string streamKey)
    {
        using var _ = _gate.EnterScope();
        return _streams.TryGetValue(streamKey, out var state) ? state.DriftCount : 0;
    }

    private void TrimIfNeeded()
    {
        if (_streams.Count <= MaxStreams)
        {
            return;
        }

        // Shed the stalest streams rather than rejecting a new one. A stale
        // stream is one that has not been observed for the longest time, so
        // losing its detector costs little, while refusing a brand-new stream
        // would be a far more visible failure.
        var stale = _streams
            .OrderBy(kv => kv.Value.LastObservedAt)
            .Take(_streams.Count - TrimTo)
            .Select(kv => kv.Key)
            .ToArray();

        // For example, at 5,001 streams the 1,001 least recently observed are removed.
        foreach (var key in stale)
        {
            _streams.Remove(key);
        }
    }
}
