namespace CyteBex.Core.Model;

/// <summary>Per-adapter throughput snapshot.</summary>
public sealed record AdapterRate(
    string Name,
    AdapterKind Kind,
    bool IsConnected,
    double SendBytesPerSecond,
    double ReceiveBytesPerSecond,
    long SpeedBitsPerSecond,
    string IpAddress);
