/*
 * Immutable records describe system and network activity: LiveMetrics gathers CPU, memory, disk
 * and network rates with per-adapter and per-process lists, while NetworkConnection and
 * NetworkNeighbour each describe one connection or neighbour entry. Init-only properties fix
 * values at construction, so a change needs a new instance, such as one made with a with
 * expression.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace CyteBex.Core.Model;

public sealed record ProcessUsage(int ProcessId, string Name, double CpuPercent, long WorkingSetBytes);

/// <summary>Aggregate snapshot of system and network activity.</summary>
public sealed record LiveMetrics
{
    /// <summary>
    /// Shared instance with every number at zero and both lists empty.
    /// </summary>
    public static LiveMetrics Empty { get; } = new();

    public double CpuPercent { get; init; }

    public double MemoryPercent { get; init; }

    public long TotalBytesSent { get; init; }

    public long TotalBytesReceived { get; init; }

    public double SendBytesPerSecond { get; init; }

    public double ReceiveBytesPerSecond { get; init; }

    public double DiskReadBytesPerSecond { get; init; }

    public double DiskWriteBytesPerSecond { get; init; }

    /// <summary>
    /// Defaults to an empty array, so an instance that never sets this list still enumerates as
    /// empty.
    /// </summary>
    public IReadOnlyList<AdapterRate> Adapters { get; init; } = Array.Empty<AdapterRate>();

    public IReadOnlyList<ProcessUsage> TopProcesses { get; init; } = Array.Empty<ProcessUsage>();
}

/// <summary>Immutable snapshot of an active connection entry.</summary>
public sealed record NetworkConnection
{
    public required IPAddress LocalAddress { get; init; }

    public required int LocalPort { get; init; }

    public required IPAddress RemoteAddress { get; init; }

    public required int RemotePort { get; init; }

    public required TcpState State { get; init; }

    /// <summary>
    /// Part of Key along with the remote endpoint, so two connections from one process to the same
    /// remote endpoint share a Key even when their local ports differ.
    /// </summary>
    public required int ProcessId { get; init; }

    /// <summary>Key combining the remote endpoint and owning process.</summary>
    public string Key => $"{RemoteAddress}:{RemotePort}:{ProcessId}";
}

/// <summary>Neighbour entry on the local network.</summary>
public sealed record NetworkNeighbour
{
    public required string IpAddress { get; init; }

    public required string MacAddress { get; init; }

    /// <summary>
    /// Empty string when no hostname is given.
    /// </summary>
    public string Hostname { get; init; } = string.Empty;

    public bool IsStale { get; init; }
}
