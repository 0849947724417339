using CyteBex.Core.Licensing;
using CyteBex.Core.Model;

namespace CyteBex.Core.Abstractions;

/// <summary>Expiring memory that keeps external services from being queried repeatedly.</summary>
public interface IFileReputationCache
{
    /// <summary>
    /// Expiry is judged against the now the caller passes, not against a clock inside the cache.
    /// </summary>
    bool TryGet(string sha256, DateTimeOffset now, out FileReputationVerdict verdict);
    /// <summary>
    /// Store takes no separate key, so the verdict itself must carry the hash that TryGet later
    /// looks up.
    /// </summary>
    void Store(FileReputationVerdict verdict, TimeSpan timeToLive);
    int PruneExpired(DateTimeOffset now);
    void Checkpoint();
}

/// <summary>Resolves file hashes against reputation sources.</summary>
public interface IFileReputationEngine
{
    FileReputationSettings Settings { get; }
    void SetEnabled(bool isEnabled);
    Task<FileReputationVerdict> LookupAsync(string sha256, CancellationToken cancellationToken);
    /// <summary>
    /// This is the synchronous counterpart to LookupAsync.
    /// </summary>
    bool TryGetCached(string sha256, out FileReputationVerdict verdict);
    /// <summary>Records an explicit operator decision about a hash.</summary>
    void RecordUserDecision(string sha256, bool trusted);
    /// <summary>Records a hash trusted automatically, with the reason for it.</summary>
    void RecordLearnedTrust(string sha256, string reason);
}

public interface IFileSystem
{
    IEnumerable<string> EnumerateFiles(string rootPath);
    IEnumerable<string> EnumerateTopLevelFiles(string directory);
    bool FileExists(string path);
    bool DirectoryExists(string path);
    /// <summary>
    /// Both results are nullable, so a path can have no write time or no size to report.
    /// </summary>
    DateTimeOffset? GetLastWriteTime(string path);
    long? GetFileSize(string path);
    byte[] ReadPrefix(string path, int maxBytes);
    bool TryWriteAllText(string path, string contents);
    bool TryWriteAllBytes(string path, byte[] contents);
    bool TryHide(string path);
    bool TryCopy(string sourcePath, string destinationPath);
    bool TryCreateDirectory(string path);
    bool TryMove(string sourcePath, string destinationPath);
    bool TryDelete(string path);
    /// <summary>SHA-256 of the whole file, or null when it cannot read the file.</summary>
    string? ComputeSha256(string path);
}

/// <summary>Host firewall control: block a single outbound address without touching unrelated rules.</summary>
public interface IFirewallService
{
    bool BlockAddress(string address, string reason);
    bool UnblockAddress(string address);

    /// <summary>Blocks every host connection a program makes by anchoring one rule to its exact executable path.</summary>
    bool BlockProgram(string executablePath, string reason);

    IReadOnlyCollection<string> GetBlockedAddresses();

    /// <summary>Firewall profiles that are currently switched off; empty when all are enforcing.</summary>
    IReadOnlyList<string> GetDisabledProfiles();

    /// <summary>Switches every firewall profile back on.</summary>
    bool EnableAllProfiles();
    /// <summary>
    /// Isolation is a state read back through IsHostIsolated, and RestoreNetwork undoes it.
    /// </summary>
    bool IsHostIsolated { get; }
    bool IsolateHost(string reason);
    bool RestoreNetwork();
}

public interface IFtpProfileStore
{
    IReadOnlyList<FtpProfile> Load();
    void Save(FtpProfile profile);
    void Delete(Guid id);
}

/// <summary>
/// Sessions are async-disposable; hold them in await using so disposal runs on every exit path.
/// </summary>
public interface IFtpSession : IAsyncDisposable
{
    string Host { get; }
    Task<IReadOnlyList<FtpEntry>> ListAsync(string remotePath, CancellationToken cancellationToken);
    /// <summary>
    /// The progress argument is optional here and in the other transfer methods, and may be null.
    /// </summary>
    Task<bool> UploadFileAsync(string localPath, string remoteDirectory, string fileName, IProgress<string>? progress, CancellationToken cancellationToken);
    Task<bool> DownloadFileAsync(string remotePath, string localDirectory, string fileName, IProgress<string>? progress, CancellationToken cancellationToken);
    Task<bool> UploadDirectoryAsync(string localPath, string remoteDirectory, IProgress<string>? progress, CancellationToken cancellationToken);
    Task<bool> DownloadDirectoryAsync(string remotePath, string localDirectory, IProgress<string>? progress, CancellationToken cancellationToken);
    Task<bool> DeleteAsync(string remotePath, bool isDirectory, CancellationToken cancellationToken);
    Task<bool> CreateDirectoryAsync(string remotePath, CancellationToken cancellationToken);
}

public interface IFtpSessionFactory
{
    Task<FtpConnectResult> ConnectAsync(string host, int port, string username, string password, bool usePassiveMode, CancellationToken cancellationToken);
}
