namespace CyteBex.Core.Events;

/// <summary>
/// How serious an event is, and therefore how loudly it is treated.
/// </summary>
public enum Severity
{
    /// <summary>
    /// Info is the zero value, so an unset severity reads as Info.
    /// </summary>
    Info,
    Warn,
    Alert
}

/// <summary>
/// What part of the system produced an event, so the UI can filter and colour by source.
/// </summary>
public enum EventKind
{
    System,
    Connection,
    Threat,
    Action,
    Suspect,
    IdsAlert,
    Statistics,
    Heartbeat
}

/// <summary>
/// What indicator of compromise an event matched, if any.
/// </summary>
public enum ThreatIndicator
{
    /// <summary>
    /// None is the zero value. Add new indicators at the end, because inserting one renumbers every
    /// later member.
    /// </summary>
    None,
    SuspiciousPort,
    PortScan,
    LolbinNetwork,
    LateralMovement,
    AbuseIpHit,
    AbuseHashHit,
    MaliciousCommandLine,
    SpywareProcess,
    CanaryHit,
    RansomwareExtension,
    ShadowCopyDeletion,
    DeauthAttack,
    EvilTwin,
    UnknownWifiDevice,
    HighEntropyWrite,
    NewConnection,
    MassRename,
    MaliciousUsbContent,
    BruteForce,
    NewApplicationConnection,
    ConnectionFailureBurst,
    MaliciousDnsQuery,
    HostsFileChanged
}
