namespace CyteBex.Core.Model;

/// <summary>
/// Reports the refresh state of a single configured threat-intelligence feed.
/// </summary>
public sealed record FeedStatus
{
    /// <summary>The identifier of the feed this status describes.</summary>
    public required string FeedId { get; init; }

    /// <summary>The time the feed last downloaded and parsed successfully, when known.</summary>
    public DateTimeOffset? LastSuccess { get; init; }

    /// <summary>The time of the most recent refresh attempt of any outcome, when known.</summary>
    public DateTimeOffset? LastAttempt { get; init; }

    /// <summary>The number of indicators currently loaded from the feed.</summary>
    public int IndicatorCount { get; init; }

    /// <summary>True when the most recent refresh attempt failed.</summary>
    public bool LastAttemptFailed { get; init; }

    /// <summary>A short description of the last failure, or null when there is none.</summary>
    public string? LastError { get; init; }
}
