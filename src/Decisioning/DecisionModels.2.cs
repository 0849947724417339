using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using CyteBex.Core.Abstractions;
using CyteBex.Core.Detection;
using CyteBex.Core.Detection.Ids;
using CyteBex.Core.Events;
using CyteBex.Core.Learning;

namespace CyteBex.Core.Decisioning;

/// <summary>
/// How the operator finally answered a decision, reported back to the engine.
/// </summary>
public enum DecisionOutcome
{
    /// <summary>Contained.</summary>
    Blocked,

    /// <summary>Durable trust on the whitelist.</summary>
    Whitelisted,

    /// <summary>Trusted by judgement, which is weaker than whitelisting.</summary>
    Trusted,

    /// <summary>Permitted on this occurrence only.</summary>
    AllowedOnce,

    Dismissed
}

public interface IDecisionEngine
{
    DecisionVerdict Evaluate(ThreatIndicator indicator, IReadOnlyDictionary<string, double> features, LearningContext? learning = null);
    /// <summary>
    /// Outcomes are reported by decision id alone, with no indicator or features.
    /// </summary>
    void ReportOutcome(Guid decisionId, DecisionOutcome outcome);
}
