using CyteBex.Core.Licensing;
using CyteBex.Core.Model;

namespace CyteBex.Core.Abstractions;

/// <summary>Reads the default gateway address(es), the router a new device is routed through.</summary>
public interface IGatewayProvider
{
    /// <summary>
    /// This is a list because a host can have more than one default gateway, and it may be empty.
    /// </summary>
    IReadOnlyList<string> GetDefaultGatewayAddresses();
}

/// <summary>Persists the operator's GuardianCommander preferences.</summary>
public interface IGuardianCommanderSettingsStore
{
    GuardianCommanderSettings Load();
    void Save(GuardianCommanderSettings settings);
}

public interface IHostsBaselineStore
{
    bool HasBaseline { get; }
    /// <summary>
    /// The nullable fingerprint pairs with HasBaseline. RecordBaseline sets the fingerprint and the
    /// mapping count together.
    /// </summary>
    string? BaselineFingerprint { get; }
    int BaselineCustomMappingCount { get; }
    void RecordBaseline(string fingerprint, int customMappingCount);
}

public interface IHostsFileService
{
    HostsFileSnapshot Read();
}

/// <summary>The producer's licence authority.</summary>
public interface ILicenseServer
{
    /// <summary>
    /// Activation sends the licence key and the heartbeat sends only a token id; both carry the
    /// machine id.
    /// </summary>
    Task<ActivationResponse> ActivateAsync(string licenseKey, string machineId, CancellationToken cancellationToken);
    Task<ActivationResponse> HeartbeatAsync(string tokenId, string machineId, CancellationToken cancellationToken);
}

/// <summary>The single authority for CyteBex's licence state.</summary>
public interface ILicenseService
{
    LicenseState State { get; }
    event EventHandler<LicenseState>? StateChanged;

    /// <summary>
    /// Refresh is synchronous and returns the state, alongside the State property and the
    /// StateChanged event.
    /// </summary>
    LicenseState Refresh();
    Task<LicenseState> ActivateAsync(string licenseKey, CancellationToken cancellationToken);
    Task<LicenseState> HeartbeatIfDueAsync(CancellationToken cancellationToken);
    void Deactivate();
}

public interface ILiveMetricsProvider
{
    LiveMetrics Sample();
    IReadOnlyList<AdapterRate> SampleAdapterRates();

    /// <summary>Just CPU and memory; the rest of the system panel is skipped.</summary>
    (double CpuPercent, double MemoryPercent) SampleQuickSystem();

    /// <summary>Disk activity and latency sampled alone, for when the disk gauge is the visible one.</summary>
    (double BusyPercent, double WritesPerSec, double LatencyMs) SampleQuickDisk();

    void SetDiskGaugeActive(bool active);
}

public interface IMachineIdentity
{
    /// <summary>The stable identifier of this machine.</summary>
    string Id { get; }
}

/// <summary>Locks all network-modifying actions behind a password.</summary>
public interface INetworkActionsLockService
{
    bool IsEnabled { get; }
    bool IsUnlocked { get; }
    bool CanAct { get; }
    event EventHandler? LockStateChanged;
    void Enable(string password);
    bool Disable(string currentPassword);
    bool ChangePassword(string currentPassword, string newPassword);
    bool TryUnlock(string password);
    void LockNow();
    string? SecurityQuestion { get; }
    bool HasSecurityAnswer { get; }
    /// <summary>
    /// Setting the question and answer requires the current password.
    /// </summary>
    bool SetSecurityAnswer(string currentPassword, string question, string answer);
    bool TryAnswerSecurityQuestion(string answer);
    /// <summary>
    /// This takes no current password or answer, so any check must rest on state left by an earlier
    /// TryAnswerSecurityQuestion.
    /// </summary>
    bool ResetPasswordAfterSecurityAnswer(string newPassword);
}

public interface INetworkStatisticsProvider
{
    NetworkThroughput Sample();
}

/// <summary>Network telemetry: every send, receive and failed connection attempt.</summary>
public interface INetworkTelemetryProvider
{
    bool IsAvailable { get; }
    event EventHandler<NetworkTelemetryEvent> EventObserved;
    bool Start();
    void Stop();
}

public interface IOuiRegistryUpdater
{
    Task RefreshIfStaleAsync(CancellationToken cancellationToken = default);
}

public interface IPanelLayoutStore
{
    IReadOnlyList<string> GetOrder(string pageKey);
    void SetOrder(string pageKey, IReadOnlyList<string> order);
    void ResetOrder(string pageKey);
}

public interface IProcessController
{
    bool TerminateTree(int processId);
}

/// <summary>Per-process CPU and memory for behavioural detection.</summary>
public interface IProcessCpuSampler
{
    IReadOnlyList<ProcessUsage> Sample();
}

public interface IProcessInspector
{
    string GetProcessName(int processId);
    IReadOnlyList<ProcessSnapshot> EnumerateWithCommandLines();
    /// <summary>
    /// The path is nullable, while GetProcessName is declared non-null.
    /// </summary>
    string? GetExecutablePath(int processId);
}

/// <summary>Neutralises a file by moving it into quarantine.</summary>
public interface IQuarantineService
{
    /// <summary>
    /// quarantinedPath may be null, so check the returned bool before using it.
    /// </summary>
    bool Quarantine(string path, out string? quarantinedPath);
    bool Delete(string path);
}

public interface IRemovableMediaProvider
{
    IReadOnlyList<RemovableVolume> GetRemovableVolumes();
}

public interface IReputationCache
{
    /// <summary>
    /// Expiry is judged against the now the caller passes.
    /// </summary>
    bool TryGet(string address, DateTimeOffset now, out ReputationVerdict verdict);
    /// <summary>
    /// Store takes no address, so the verdict must carry the address that TryGet looks up.
    /// </summary>
    void Store(ReputationVerdict verdict, TimeSpan timeToLive);

    /// <summary>Takes one unit of a provider's daily allowance; false once that day is spent.</summary>
    bool TryConsumeBudget(string provider, int dailyLimit, DateTimeOffset utcNow);

    int PruneExpired(DateTimeOffset now);
    void Checkpoint();
}

public interface IReputationEngine
{
    ReputationSettings Settings { get; }
    /// <summary>
    /// The enable flag and both credentials are saved together in one call.
    /// </summary>
    void SaveSettings(bool isEnabled, string abuseIpDbKey, string ipInfoToken);
    Task<ReputationVerdict> LookupAsync(string address, CancellationToken cancellationToken);
}

public interface IRobocopyRunner
{
    Task<RobocopyResult> CopyFilesAsync(string sourceDir, string destDir, IReadOnlyList<string> fileNames, bool move, IProgress<string>? progress, CancellationToken cancellationToken);
    Task<RobocopyResult> CopyDirectoryAsync(string sourceDir, string destDir, bool move, IProgress<string>? progress, CancellationToken cancellationToken);
}

/// <summary>The reaction that moves beyond the host firewall: blocking a device at the router or gateway.</summary>
public interface IRouterBlockService
{
    bool IsConfigured { get; }
    string? ConfiguredRouterName { get; }
    event EventHandler? ConfigurationChanged;
    /// <summary>
    /// Blocking and unblocking identify the device by both its MAC and its IP address.
    /// </summary>
    Task<bool> BlockAsync(string macAddress, string ipAddress, CancellationToken cancellationToken);
    Task<bool> UnblockAsync(string macAddress, string ipAddress, CancellationToken cancellationToken);
    /// <summary>Identifies the router at this host without changing anything.</summary>
    Task<(RouterKind Kind, string DisplayName)> DetectAsync(string candidateHost, CancellationToken cancellationToken);
    /// <summary>Verifies a potential router connection using the operator's account.</summary>
    Task<bool> TestConnectionAsync(RouterCredentials credentials, CancellationToken cancellationToken);
    void Save(RouterCredentials credentials);
    void Clear();
}

/// <summary>How the application talks to one router family.</summary>
public interface IRouterIntegration
{
    RouterKind Kind { get; }
    string DisplayName { get; }
    /// <summary>
    /// Credentials are passed into every call rather than set once on the integration.
    /// </summary>
    Task<bool> LooksLikeThisRouterAsync(string baseUrl, CancellationToken cancellationToken);
    Task<bool> TestConnectionAsync(RouterCredentials credentials, CancellationToken cancellationToken);
    Task<bool> BlockAsync(RouterCredentials credentials, string macAddress, string ipAddress, CancellationToken cancellationToken);
    Task<bool> UnblockAsync(RouterCredentials credentials, string macAddress, string ipAddress, CancellationToken cancellationToken);
}

public interface IRouterIntegrationStore
{
    /// <summary>
    /// The result is nullable, so there may be no stored credentials.
    /// </summary>
    RouterCredentials? Load();
    void Save(RouterCredentials credentials);
    void Clear();
}
