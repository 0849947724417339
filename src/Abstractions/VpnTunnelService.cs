namespace CyteBex.Core.Abstractions;

/// <summary>An imported WireGuard profile. <c>ConfigText</c> is the raw .conf.</summary>
public sealed record VpnProfile(Guid Id, string Name, string Endpoint, string ConfigText, DateTimeOffset ImportedAt);

/// <summary>Live tunnel state and counters.</summary>
public sealed record VpnTunnelStatus(
    VpnConnectionState State,
    Guid? ProfileId,
    DateTimeOffset? ConnectedAt,
    long BytesSent,
    long BytesReceived,
    string? ErrorMessage)
{
}
