using System.Text.Json;
using CyteBex.Core.Abstractions;

namespace CyteBex.Core.Decisioning;

/// <summary>
/// One tier, in the outcome vocabulary the operator already uses.
/// </summary>
public enum PolicyAction
{
    /// <summary>
    /// Ask is the zero value, so an unset tier reads as Ask.
    /// </summary>
    Ask,
    Watch,
    Act
}

/// <summary>
/// Off keeps today's behaviour. Advisory asks. Autonomous acts.
/// </summary>
public enum AutonomyMode
{
    /// <summary>
    /// Off is the zero value, so an unset mode keeps the Off behaviour.
    /// </summary>
    Off,
    Advisory,
    Autonomous
}

public interface IAutonomousAdvisor
{
    AutonomyMode Mode { get; set; }

    /// <summary>The tier for the decision the operator just answered.</summary>
    PolicyAction ActionFor(Guid? decisionId);

    IReadOnlyList<AutonomousActivity> RecentActivity();
}
