using System.Collections.Frozen;
using CyteBex.Core.Events;

namespace CyteBex.Core.Detection.Ids;

/// <summary>
/// Per-hit score weights for each behavioural indicator. These are the
/// design parameters of the scoring engine.
///
/// Weighting rationale:
/// • A single low-confidence indicator (a suspicious port, one high-entropy
///   file) stays below the Threat line from one hit; behaviour must compound.
/// • A feed hit lands straight in Critical territory — reputation is the
///   highest-precision signal we have.
/// </summary>
public static class IndicatorWeights
{
    /// <summary>Score line for a "Suspicious" verdict.</summary>
    public const double Suspicious = 30;

    /// <summary>Score line for a "Threat" verdict.</summary>
    public const double Threat = 60;

    /// <summary>Score line for a "Critical" verdict.</summary>
    public const double Critical = 90;

    /// <summary>Fallback weight for an indicator we haven't catalogued.</summary>
    public const double Default = 40;

    /// <summary>
    /// Read these against the lines above. A weight of 90 or more (feed hits, canary, ransomware
    /// extension, blocklisted DNS) reaches Critical in one hit. SuspiciousPort at 40 is only
    /// Suspicious, and NewConnection at 5 stays far below every line on its own.
    /// </summary>
    private static readonly FrozenDictionary<ThreatIndicator, double> Weights =
        new Dictionary<ThreatIndicator, double>
        {
            [ThreatIndicator.SuspiciousPort] = 40,
            [ThreatIndicator.PortScan] = 70,
            [ThreatIndicator.LolbinNetwork] = 65,
            [ThreatIndicator.LateralMovement] = 75,
            [ThreatIndicator.AbuseIpHit] = 95,
            [ThreatIndicator.AbuseHashHit] = 95,
            [ThreatIndicator.MaliciousCommandLine] = 70,
            [ThreatIndicator.SpywareProcess] = 80,
            [ThreatIndicator.CanaryHit] = 90,
            [ThreatIndicator.RansomwareExtension] = 90,
            [ThreatIndicator.ShadowCopyDeletion] = 85,
            [ThreatIndicator.DeauthAttack] = 60,
            [ThreatIndicator.EvilTwin] = 80,
            [ThreatIndicator.UnknownWifiDevice] = 35,
            [ThreatIndicator.HighEntropyWrite] = 45,
            [ThreatIndicator.NewConnection] = 5,
            [ThreatIndicator.MassRename] = 85,
            [ThreatIndicator.MaliciousUsbContent] = 85,
            [ThreatIndicator.NewApplicationConnection] = 65,
            [ThreatIndicator.ConnectionFailureBurst] = 75,
            // A DNS answer taken straight off the blocklist is authoritative
            // network evidence — one hit is already Critical.
            [ThreatIndicator.MaliciousDnsQuery] = 90,
        }.ToFrozenDictionary();

    /// <summary>
    /// An uncatalogued indicator scores 40, which alone is Suspicious.
    /// </summary>
    public static double For(ThreatIndicator indicator) =>
        Weights.TryGetValue(indicator, out double weight) ? weight : Default;

    /// <summary>
    /// The lines are inclusive and checked from the top: 60 is Threat, 89.9 is Threat, 90 is
    /// Critical and 29.9 is Clean.
    /// </summary>
    public static ThreatSeverity SeverityFor(double score)
    {
        if (score >= Critical)
        {
            return ThreatSeverity.Critical;
        }

        if (score >= Threat)
        {
            return ThreatSeverity.Threat;
        }

        if (score >= Suspicious)
        {
            return ThreatSeverity.Suspicious;
        }

        return ThreatSeverity.Clean;
    }
}
