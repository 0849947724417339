/*
 * Contracts for work that reaches outside the core: alert delivery, archive handling, running
 * tools, listing TCP connections, detection modules, device name resolution, disk health and DNS
 * query telemetry. They are interfaces only and hold no shared state. Of them, only the DNS
 * telemetry contract has a lifecycle, with Start, Stop and an event for observed queries.
 */
using CyteBex.Core.Events;
using CyteBex.Core.Learning;
using CyteBex.Core.Licensing;
using CyteBex.Core.Model;

namespace CyteBex.Core.Abstractions;

/// <summary>Delivers operator-configured alerts and reports.</summary>
public interface IAlertNotifier
{
    EmailSettings Settings { get; }
    /// <summary>
    /// The password is passed apart from the settings object, and HasPassword reports only whether
    /// one is held, never its value.
    /// </summary>
    void SaveSettings(EmailSettings settings, string password);
    bool HasPassword { get; }
    Task<NotificationResult> SendTestAsync(CancellationToken cancellationToken);
    Task<NotificationResult> NotifyAsync(SecurityEvent securityEvent, CancellationToken cancellationToken);
}

public interface IArchiveService
{
    IReadOnlyList<ArchiveEntry> ListEntries(string zipPath, string internalPath);
    bool ExtractEntries(string zipPath, IReadOnlyList<string> entryNames, string internalPath, string destDir);
    bool CreateArchive(string zipPath, IReadOnlyList<string> sourcePaths);
}

/// <summary>Runs tool commands and returns their result.</summary>
public interface ICommandRunner
{
    /// <summary>
    /// The timeout and the token are two separate limits on one run, so a caller can bound its
    /// length and still cancel it early.
    /// </summary>
    Task<CommandResult> RunAsync(string fileName, string arguments, TimeSpan timeout, CancellationToken cancellationToken);
}

public interface IConnectionProvider
{
    IReadOnlyList<NetworkConnection> GetTcpConnections();
}

public interface IDetectionModule
{
    string Name { get; }
    string Description { get; }
    Task RunAsync(CancellationToken cancellationToken);
}

/// <summary>Resolves a device's network name.</summary>
public interface IDeviceNameResolver
{
    Task<string> ResolveAsync(string ipAddress, string macAddress, CancellationToken cancellationToken);
}

public interface IDiskHealthProvider
{
    IReadOnlyList<DiskHealthInfo> GetDiskHealth();
}

/// <summary>Reports the DNS queries observed on this host.</summary>
public interface IDnsTelemetryProvider
{
    bool IsAvailable { get; }
    event EventHandler<DnsQueryEvent> EventObserved;
    /// <summary>
    /// IsAvailable and the result of Start are the caller's only signals about whether telemetry is
    /// running; the queries themselves arrive through EventObserved.
    /// </summary>
    bool Start();
    void Stop();
}
