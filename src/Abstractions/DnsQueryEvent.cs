/*
 * Immutable record of one DNS lookup; only its timestamp and queried name must be set.
 */
namespace CyteBex.Core.Abstractions;

public sealed record DnsQueryEvent
{
    public required DateTimeOffset Timestamp { get; init; }

    public required string QueryName { get; init; }

    public int ProcessId { get; init; }

    public bool Succeeded { get; init; }
}
