using CyteBex.Core.Events;

namespace CyteBex.Core.Decisioning;

/// <summary>An action the autonomous core took on its own, for the autonomy log.</summary>
public sealed record AutonomousActivity(
    DateTimeOffset At,
    PolicyAction Action,
    ThreatIndicator Indicator,
    string Summary,
    double Score,
    string Rationale);
