using CyteBex.Core.Events;

namespace CyteBex.Core.Abstractions;

/// <summary>
/// Only Detail, RemoteAddress and ProcessName are nullable.
/// </summary>
public sealed record StoredEvent(
    long Id,
    DateTimeOffset Timestamp,
    EventKind Kind,
    Severity Severity,
    string Source,
    string Message,
    string? Detail,
    string? RemoteAddress,
    string? ProcessName);

/// <summary>Filters applied when reading event history. Immutable value;
/// <see cref="Limit"/> defaults to 500.</summary>
public sealed record EventQuery
{
    public Severity? MinimumSeverity { get; init; }

    public EventKind? Kind { get; init; }

    public string? SearchText { get; init; }

    public DateTimeOffset? Since { get; init; }

    /// <summary>
    /// An initializer that sets other filters, or a with-copy, keeps this value unless Limit is
    /// named.
    /// </summary>
    public int Limit { get; init; } = 500;
}
