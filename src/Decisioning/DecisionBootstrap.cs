using CyteBex.Core.Events;

namespace CyteBex.Core.Decisioning;

/// <summary>
/// Initial Score weights per indicator and the first-match bias B.
///
/// DERIVED, NOT INVENTED. SPEC Appendix A pins Score, the bias, and the 2.25 threshold
/// structurally — but it does not enumerate a per-indicator weight table. NewApplication
/// Connection's bias is 0.0 (§7.4.4, pinned). Every other weight here is a conservative
/// starting prior, chosen so that:
///   - an indicator with less evidence cannot reach the threshold without confirm.corroboration
///     (weights that moved a threat above 2.25 structurally would defeat the
///     confirmation-before-full-block design — SPEC §7.3);
///   - bias plus confirm.corroboration can still reach the threshold.
/// The model retrains on feedback (SPEC §7.6) and the user adjusts online (SPEC §6.13).
/// </summary>
public static class DecisionBootstrap
{
    /// <summary>
    /// An empty table differs from null. LolbinNetwork, HighEntropyWrite and EvilTwin return empty
    /// dictionaries, so they keep a rule table with no attribute weights, while unlisted indicators
    /// get null. Every table compares keys with StringComparer.Ordinal, so an attribute name that
    /// differs only in case does not match.
    /// </summary>
    public static IReadOnlyDictionary<string, double>? WeightsFor(ThreatIndicator indicator) => indicator switch
    {
        ThreatIndicator.SuspiciousPort => SuspiciousPort,
        ThreatIndicator.PortScan => PortScan,
        ThreatIndicator.BruteForce => BruteForce,
        ThreatIndicator.LolbinNetwork => LolbinNetwork,
        ThreatIndicator.LateralMovement => LateralMovement,
        ThreatIndicator.MaliciousCommandLine => MaliciousCommandLine,
        ThreatIndicator.AbuseIpHit => AbuseIpHit,
        ThreatIndicator.AbuseHashHit => AbuseHashHit,
        ThreatIndicator.ConnectionFailureBurst => ConnectionFailureBurst,
        ThreatIndicator.NewApplicationConnection => NewApplicationConnection,
        ThreatIndicator.CanaryHit => CanaryHit,
        ThreatIndicator.RansomwareExtension => RansomwareExtension,
        ThreatIndicator.ShadowCopyDeletion => ShadowCopyDeletion,
        ThreatIndicator.HighEntropyWrite => HighEntropyWrite,
        ThreatIndicator.SpywareProcess => SpywareProcess,
        ThreatIndicator.MaliciousUsbContent => MaliciousUsbContent,
        ThreatIndicator.DeauthAttack => DeauthAttack,
        ThreatIndicator.EvilTwin => EvilTwin,
        ThreatIndicator.UnknownWifiDevice => UnknownWifiDevice,
        ThreatIndicator.MaliciousDnsQuery => MaliciousDnsQuery,
        ThreatIndicator.HostsFileChanged => HostsFileChanged,
        // Any other indicator has no weight table: null keeps it on the
        // learned path (no rule cache).
        _ => null,
    };

    /// <summary>First-match bias B for the indicator.</summary>
    public static double BiasFor(ThreatIndicator indicator) => indicator switch
    {
        ThreatIndicator.SuspiciousPort => 3.00,              // alone ≥ 2.25 — immediate block
        ThreatIndicator.PortScan => 2.50,
        ThreatIndicator.BruteForce => 2.50,
        ThreatIndicator.LolbinNetwork => 2.00,
        ThreatIndicator.LateralMovement => 2.00,
        ThreatIndicator.MaliciousCommandLine => 2.50,
        ThreatIndicator.AbuseIpHit => 3.00,                  // §8.1: Score +3, immediate, no confirm
        ThreatIndicator.AbuseHashHit => 3.00,                // §8.3: Score +3
        ThreatIndicator.ConnectionFailureBurst => 2.00,
        ThreatIndicator.NewApplicationConnection => 0.00,    // SPEC §7.4.4, pinned
        // Canary — always escalating. One touch of a decoy file must reach
        // the threshold on its own.
        ThreatIndicator.CanaryHit => 3.00,
        ThreatIndicator.RansomwareExtension => 2.50,         // known marker — §7.5.6
        ThreatIndicator.ShadowCopyDeletion => 3.00,          // vssadmin/wbadmin — §7.5
        ThreatIndicator.HighEntropyWrite => 1.50,            // encrypted content only — corroboration required
        ThreatIndicator.SpywareProcess => 2.50,              // known indicator — §7.5.8
        ThreatIndicator.MaliciousUsbContent => 3.00,         // real threat — reaches threshold (SPEC §7.4.6)
        ThreatIndicator.DeauthAttack => 2.00,                // with unknown reason — corroboration required
        ThreatIndicator.EvilTwin => 2.00,                    // spoofable — corroboration required
        ThreatIndicator.UnknownWifiDevice => 1.00,           // contextual (SPEC §7.4.8)
        // DNS-agent detectors (F-BLOCK-6). Same weight classes as the analogous
        // network/file indicators: a malicious query is a behavioural pattern
        // (like PortScan); a hosts-file change is more explicit, mirroring AbuseIpHit.
        ThreatIndicator.MaliciousDnsQuery => 2.50,
        ThreatIndicator.HostsFileChanged => 3.00,
        _ => 0.0,
    };

    // ── Per-indicator weights ───────────────────────────────────────────

    private static readonly IReadOnlyDictionary<string, double> SuspiciousPort =
        new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["HasKnownProcessName"] = -0.5, // known legit process on a dangerous port still blocks eventually
        };

    /// <summary>
    /// The bias of 2.5 already clears 2.25. The known-process weight brings it to 2.0, so a scan
    /// from a known process sits 0.25 under the threshold until DistinctPortCount adds enough.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, double> PortScan =
        new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["DistinctPortCount"] = 0.05,   // the distinct-port count itself is the evidence
            ["HasKnownProcessName"] = -0.5,
        };

    /// <summary>
    /// Both weights are positive and the bias of 2.5 already clears 2.25. Nothing in this table can
    /// hold a brute-force match under the threshold.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, double> BruteForce =
        new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["FailureCount"] = 0.05,
            ["HasUsername"] = 0.3,          // targeted account vs. blind spray
        };

    /// <summary>
    /// At bias 2.0 this indicator sits 0.25 under the 2.25 threshold, and no attribute here can
    /// close that gap.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, double> LolbinNetwork =
        new Dictionary<string, double>(StringComparer.Ordinal)
        {
            // Bias 2.0 alone is already 'alert' (>= 1.0) — a LOLBin doing network is always at
            // least worth a look. Script-fetch content is corroborating, but corroboration
            // requires a same-process sequence (app.md F15), so the base pattern must stand
            // on its own.
        };

    /// <summary>
    /// With a known process the score drops from 2.0 to 1.7. That is still at alert level (at least
    /// 1.0) but further from the 2.25 threshold.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, double> LateralMovement =
        new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["HasKnownProcessName"] = -0.3, // some legit tools (sync clients) do scan
        };

    /// <summary>
    /// 2.5 − 1.5 = 1.0. A surface flagged as needing corroboration therefore lands exactly on the
    /// alert level, 1.25 short of the threshold.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, double> MaliciousCommandLine =
        new Dictionary<string, double>(StringComparer.Ordinal)
        {
            // Two-sided by design: strong, already distinctive surfaces reach threat with
            // bias 2.5 alone; weaker surfaces are marked as needing corroboration, which
            // pulls them below the threshold until same-process corroboration arrives.
            ["NeedsCorroboration"] = -1.5,
        };

    /// <summary>
    /// 3.0 − 0.3 = 2.7, so a known process lowers the score but does not take it below the 2.25
    /// threshold.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, double> AbuseIpHit =
        new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["FeedHitCount"] = 0.1,         // multiple independent feeds listing it
            ["HasKnownProcessName"] = -0.3, // a shared/legit host in a feed
        };

    /// <summary>
    /// This table has no negative weight, so nothing in it can pull an AbuseHashHit score below its
    /// 3.0 bias.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, double> AbuseHashHit =
        new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["FeedHitCount"] = 0.1,
        };

    /// <summary>
    /// The bias of 2.0 is 0.25 under the threshold, so FailureCount is the only weight here that
    /// can carry a burst over it. A known process widens the gap to 0.55.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, double> ConnectionFailureBurst =
        new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["FailureCount"] = 0.05,
            ["HasKnownProcessName"] = -0.3,
        };

    // SPEC §7.4.3 MaliciousDNSQuery (F-BLOCK-6): a DNS query for a known-malicious
    // destination from a tracked process. A known process nudges it down only
    // slightly (a legit tool's updater can query a reputed-bad domain).
    private static readonly IReadOnlyDictionary<string, double> MaliciousDnsQuery =
        new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["HasKnownProcessName"] = -0.3,
        };

    // SPEC §7.4.12 HostsFileChanged (F-BLOCK-6): a process adding new host mappings.
    // Weight class like AbuseIpHit — modifying the hosts file is an explicit, unusual act.
    private static readonly IReadOnlyDictionary<string, double> HostsFileChanged =
        new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["CustomMappingCount"] = 0.15,
            ["MappingDelta"] = 0.3,
        };

    // SPEC §7.4.4: contextual risk, not a probable cause. The bias is 0.0, so only
    // these attribute weights move the score; learned feedback can still move the row.
    private static readonly IReadOnlyDictionary<string, double> NewApplicationConnection =
        new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["NeverSeenBefore"] = 0.2,
            ["Unsigned"] = 0.3,
            ["SignatureInvalid"] = 0.4,
            ["UserWritableLocation"] = 0.3,
            ["RecentlyCreated"] = 0.2,
            ["RecentlyLaunched"] = 0.1,
            ["NewDestination"] = 0.1,
            ["MultipleDestinationsRecently"] = 0.2,
            ["UnusualPort"] = 0.2,
            ["UsbCorrelated"] = 0.3,
        };

    // A decoy-file access: the bias alone reaches the threshold; each further
    // violation adds a small amount on top.
    private static readonly IReadOnlyDictionary<string, double> CanaryHit =
        new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["ViolationCount"] = 0.10,
        };

    // SPEC §7.5.6: known ransomware extensions, processes outside known-backup lists.
    // The marker is itself a strong signal — it can reach the threshold on its own.
    private static readonly IReadOnlyDictionary<string, double> RansomwareExtension =
        new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["IsRansomNote"] = 0.30,         // a ransom note is unambiguous evidence
        };

    // SPEC §7.5.7: known vssadmin/wbadmin deletion activity. A known process name
    // lowers the score but still blocks eventually.
    private static readonly IReadOnlyDictionary<string, double> ShadowCopyDeletion =
        new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["HasKnownProcessName"] = -0.5,  // a named backup tool is still worth blocking, just less
        };

    // SPEC §7.5.9: encrypted-content burst without a ransomware marker. Only ONE
    // encrypted file does not reach the threshold (1.5 < 2.25) — the burst of
    // files is the escalation signal and confirm.corroboration/diversity does
    // the evidential work.
    private static readonly IReadOnlyDictionary<string, double> HighEntropyWrite =
        new Dictionary<string, double>(StringComparer.Ordinal);

    // SPEC §7.4.7/§7.5.8: a process matching a spyware indicator. A persistence-
    // mechanism match (scheduled job, autostart entry, service) is weighted down.
    private static readonly IReadOnlyDictionary<string, double> SpywareProcess =
        new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["IsPersistenceMatch"] = -0.50,
        };

    // SPEC §7.4.6: a USB/local file scan finding is a real threat — the bias of
    // 3.0 reaches the threshold on its own.
    private static readonly IReadOnlyDictionary<string, double> MaliciousUsbContent =
        new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["IsDoubleExtension"] = 0.2,     // masquerade shape corroborates (SPEC section 7.5.15)
        };

    // SPEC §7.4.9/§7.5.11: a Wi-Fi deauth burst. With a user-initiated reason this
    // is a no-op; with an unknown reason the pattern is suspicious.
    private static readonly IReadOnlyDictionary<string, double> DeauthAttack =
        new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["DisconnectCount"] = 0.10,
        };

    // SPEC §7.5.10: two BSSIDs advertising the same SSID with a different vendor —
    // spoofable flag, so weighted to require corroboration.
    private static readonly IReadOnlyDictionary<string, double> EvilTwin =
        new Dictionary<string, double>(StringComparer.Ordinal);

    // SPEC §7.4.8: contextual-only (risk badge), never enough to escalate alone.
    private static readonly IReadOnlyDictionary<string, double> UnknownWifiDevice =
        new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["HasHostname"] = -0.3,          // a named device is less likely a rogue
        };
}
