using CyteBex.Core.Detection.Ids;

namespace CyteBex.Core.Events;

/// <summary>
/// One discrete finding or action, as modules publish it on the event bus.
/// </summary>
public sealed record SecurityEvent
{
    public required EventKind Kind { get; init; }

    /// <summary>
    /// Not required: left unset, it reads Info.
    /// </summary>
    public Severity Severity { get; init; }

    /// <summary>The module that published the event.</summary>
    public required string Source { get; init; }

    public required string Message { get; init; }

    public string? Detail { get; init; }

    public string? RemoteAddress { get; init; }

    public string? ProcessName { get; init; }

    public string? FilePath { get; init; }

    /// <summary>An entity that is neither an address nor a process, such as a drive.</summary>
    public string? EntityId { get; init; }

    public ThreatIndicator Indicator { get; init; }

    /// <summary>The kind EntityId is scored as; without it EntityId is not scored.</summary>
    public EntityKind? EntityKindOverride { get; init; }
}
