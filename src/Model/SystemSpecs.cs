namespace CyteBex.Core.Model;

/// <summary>
/// A snapshot of the local machine's hardware, operating system, and resource usage.
/// </summary>
public sealed record SystemSpecs
{
    /// <summary>The machine's computer name.</summary>
    public required string HostName { get; init; }

    /// <summary>The human-readable operating system description.</summary>
    public required string OperatingSystem { get; init; }

    /// <summary>The OS build or version string.</summary>
    public required string OsBuild { get; init; }

    /// <summary>The processor architecture (for example, X64 or Arm64).</summary>
    public required string Architecture { get; init; }

    /// <summary>The processor model name.</summary>
    public required string Processor { get; init; }

    /// <summary>The number of physical CPU cores.</summary>
    public int PhysicalCores { get; init; }

    /// <summary>The number of logical CPU cores (threads).</summary>
    public int LogicalCores { get; init; }

    /// <summary>The system-wide CPU usage percentage (0-100).</summary>
    public double CpuUsagePercent { get; init; }

    /// <summary>The total installed physical memory, in bytes.</summary>
    public long TotalMemoryBytes { get; init; }

    /// <summary>The physical memory currently in use, in bytes.</summary>
    public long UsedMemoryBytes { get; init; }

    /// <summary>The physical memory currently available, in bytes.</summary>
    public long AvailableMemoryBytes { get; init; }

    /// <summary>
    /// Gets the memory usage percentage derived from the memory figures.
    /// </summary>
    public double MemoryUsagePercent =>
        TotalMemoryBytes <= 0 ? 0d : UsedMemoryBytes * 100d / TotalMemoryBytes;

    /// <summary>The total page file (virtual memory) size, in bytes.</summary>
    public long TotalPageFileBytes { get; init; }

    /// <summary>The page file currently in use, in bytes.</summary>
    public long UsedPageFileBytes { get; init; }

    /// <summary>The system boot time.</summary>
    public DateTimeOffset BootTime { get; init; }

    /// <summary>The time elapsed since the system last booted.</summary>
    public TimeSpan Uptime { get; init; }

    /// <summary>The fixed and removable disk volumes on this machine.</summary>
    public IReadOnlyList<DiskSpec> Disks { get; init; } = Array.Empty<DiskSpec>();

    /// <summary>The network interface adapters on this machine.</summary>
    public IReadOnlyList<AdapterSpec> Adapters { get; init; } = Array.Empty<AdapterSpec>();

    /// <summary>The display adapter (GPU) names, when available.</summary>
    public IReadOnlyList<string> GraphicsAdapters { get; init; } = Array.Empty<string>();

    /// <summary>A stable, non-identifying fingerprint of this machine.</summary>
    public string MachineId { get; init; } = string.Empty;
}
