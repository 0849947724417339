namespace CyteBex.Core.Model;

/// <summary>Whether the host is on Wi-Fi, and which network.</summary>
public sealed record WifiStatus(bool IsConnected, string? Ssid);
