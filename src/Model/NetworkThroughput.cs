using System.Runtime.InteropServices;

namespace CyteBex.Core.Model;

/// <summary>
/// Counter snapshot for a single network adapter. The values are cumulative
/// counters, not throughput. Throughput is the difference between two
/// snapshots divided by the elapsed time.
/// </summary>
[StructLayout(LayoutKind.Auto)]
public readonly record struct NetworkThroughput
{
    public long BytesSent { get; init; }
    public long BytesReceived { get; init; }
    public long PacketsSent { get; init; }
    public long PacketsReceived { get; init; }
    public long IncomingErrors { get; init; }
    public long IncomingDiscards { get; init; }

    /// <summary>
    /// All counters are zero, so subtracting it from a snapshot gives back that snapshot's totals
    /// unchanged.
    /// </summary>
    public static NetworkThroughput Empty => default;
}
