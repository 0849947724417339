using CyteBex.Core.Events;

namespace CyteBex.Core.Detection.Ids;

/// <summary>
/// One protected entity as it stands right now — the shape the console's
/// protected entities panel renders, separated from <see cref="EntityContext"/>
/// (whose score may be about to decay) and from the console's own bindings.
/// </summary>
public sealed record IdsEntityRow(
    string EntityId,
    EntityKind Kind,
    double Score,
    ThreatSeverity Severity,
    bool IsBlocked,
    IReadOnlyList<string> Evidence,
    DateTimeOffset LastSeen);
