/*
 * Enumerations shared across the abstractions: reputation bands, supported router families,
 * startup-entry sources and the four VPN connection states.
 */
namespace CyteBex.Core.Abstractions;

public enum ReputationBand
{
    Unverified,
    Trusted,
    Unknown,
    Suspicious,
    Malicious
}

/// <summary>The router families the application can talk to.</summary>
public enum RouterKind
{
    None,
    UniFi,
    OpnSense,
    PfSense,
    OpenWrt
}

public enum StartupSource
{
    Registry,
    StartupFolder
}

public enum VpnConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Error
}
