/*
 * Contracts for the monitoring pipeline: publishing and streaming events, processing one event,
 * persisting and querying events, identifying executables, reading failed logons, downloading
 * feeds, browsing files and picking a WireGuard configuration. The event bus takes SecurityEvent
 * objects one at a time and hands them back as an asynchronous stream. The store appends them in
 * batches and reads them back as StoredEvent records selected by an EventQuery.
 */
using CyteBex.Core.Events;
using CyteBex.Core.Licensing;
using CyteBex.Core.Model;

namespace CyteBex.Core.Abstractions;

public interface IEventBus
{
    void Publish(SecurityEvent securityEvent);
    IAsyncEnumerable<SecurityEvent> ReadAllAsync(CancellationToken cancellationToken = default);
}

/// <summary>Processes one event.</summary>
public interface IEventProcessor
{
    void Process(SecurityEvent securityEvent);
}

public interface IEventStore
{
    void Append(IReadOnlyList<SecurityEvent> events);
    IReadOnlyList<StoredEvent> Query(EventQuery query);
    long Count();
    /// <summary>
    /// Prune bounds the store by age and TrimToMostRecent by row count, and each of them returns an
    /// int.
    /// </summary>
    int Prune(DateTimeOffset olderThan);
    int TrimToMostRecent(int maxRows);
    void Clear();
    void Checkpoint();
}

/// <summary>Identifies the executable at a path on disk.</summary>
public interface IExecutableIdentityProvider
{
    ExecutableIdentity Identify(string path);
}

/// <summary>Reads recent Windows logon failures, the host's own brute-force signal.</summary>
public interface IFailedLogonProvider
{
    IReadOnlyList<FailedLogonAttempt> GetFailedLogonsSince(DateTimeOffset since);
}

/// <summary>Downloads a threat feed.</summary>
public interface IFeedDownloader
{
    Task<string> DownloadAsync(FeedDefinition feed, CancellationToken cancellationToken);
}

public interface IFilePanelBrowser
{
    IReadOnlyList<FilePanelEntry> ListDirectory(string path);
    IReadOnlyList<string> GetDriveRoots();
    bool TryDelete(string path, bool isDirectory);
    bool TryCreateDirectory(string path);
    bool TryRename(string oldPath, string newPath);
    bool TryWriteAllText(string path, string contents);
    /// <summary>
    /// maxChars caps how much of the file the returned preview carries.
    /// </summary>
    FilePreview GetPreview(string path, int maxChars);
    IReadOnlyList<string> FindFiles(string rootPath, string mask, int maxResults);
    DriveSpace GetDriveSpace(string path);
}

public interface IFilePickerService
{
    Task<string?> PickWireGuardConfigAsync();
}
