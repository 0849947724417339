namespace CyteBex.Core.Model;

/// <summary>An active network adapter as observed by the host OS.</summary>
public sealed record AdapterSpec(
    string Name,
    string Description,
    string? IpAddress,
    string? SubnetMask,
    string? MacAddress,
    long SpeedBitsPerSecond,
    string? Gateway,
    IReadOnlyList<string> DnsServers,
    AdapterKind Kind);
