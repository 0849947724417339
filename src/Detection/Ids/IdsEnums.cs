/*
 * Entity kinds and severity grades, Clean through Critical, for IDS findings.
 */
namespace CyteBex.Core.Detection.Ids;

public enum EntityKind
{
    Address,
    Process,
    WifiDevice,
    Host,
    RemovableMedia
}

public enum ThreatSeverity
{
    Clean,
    Suspicious,
    Threat,
    Critical
}
