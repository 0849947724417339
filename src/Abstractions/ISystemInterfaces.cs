/*
 * Contracts for host-level services: secret protection, the settings lock, shadow copies, shell
 * commands, layout and startup settings, diagnostics, hardware facts, launching system tools,
 * threat-intelligence storage, user directories, VPN profiles and tunnel, vulnerability scanning,
 * the whitelist and Wi-Fi status. The settings lock and the VPN tunnel expose their state together
 * with change events, so observers can follow changes through LockStateChanged or StatusChanged.
 * The threat-intel store keeps indicators per feed and per IndicatorType, and it records the
 * outcome of each feed refresh.
 */
using CyteBex.Core.Model;

namespace CyteBex.Core.Abstractions;

/// <summary>Protects operator-entered secrets.</summary>
public interface ISecretProtector
{
    /// <summary>
    /// Protect and Unprotect form a pair: Unprotect expects back a value that Protect produced.
    /// </summary>
    string Protect(string plaintext);
    string Unprotect(string protectedValue);
}

/// <summary>Locks all settings changes behind an operator password.</summary>
public interface ISettingsLockService
{
    bool IsEnabled { get; }
    bool IsUnlocked { get; }
    bool CanChangeProtectedSettings { get; }
    bool IsReadOnly { get; }
    event EventHandler? LockStateChanged;
    void Enable(string password);
    bool Disable(string currentPassword);
    bool ChangePassword(string currentPassword, string newPassword);
    bool TryUnlock(string password);
    void LockNow();
    /// <summary>
    /// SetSecurityAnswer requires the current password, while ResetPasswordAfterSecurityAnswer
    /// takes only a new one. Whatever TryAnswerSecurityQuestion establishes must therefore be held
    /// by the implementation between those calls.
    /// </summary>
    string? SecurityQuestion { get; }
    bool HasSecurityAnswer { get; }
    bool SetSecurityAnswer(string currentPassword, string question, string answer);
    bool TryAnswerSecurityQuestion(string answer);
    bool ResetPasswordAfterSecurityAnswer(string newPassword);
}

public interface IShadowCopyService
{
    /// <summary>
    /// When no volume is given, the root of the C: volume is used.
    /// </summary>
    ShadowCopyResult Create(string volumeRoot = @"C:\");
}

/// <summary>Runs a prepared one-line shell command and streams its output.</summary>
public interface IShellCommandRunner
{
    /// <summary>
    /// Output is streamed through progress, which may be null, and the int result comes back once
    /// the command ends.
    /// </summary>
    Task<int> RunAsync(string command, string workingDirectory, IProgress<string>? progress, CancellationToken cancellationToken);
}

public interface IShellLayoutStore
{
    bool UseGroupedNav { get; set; }
    bool ShowStatusPanel { get; set; }
    IReadOnlyList<string> CollapsedSections { get; set; }
    event EventHandler? Changed;
}

public interface IStartupItemProvider
{
    IReadOnlyList<StartupItem> GetStartupItems();
    bool SetEnabled(StartupItem item, bool enabled);
}

/// <summary>Runs network and system diagnostics and reports the findings.</summary>
public interface ISystemDiagnosticsReportService
{
    Task<SystemDiagnosticsReport> RunAsync(IProgress<string>? progress, CancellationToken cancellationToken);
}

/// <summary>Static hardware specification (CPU, memory, GPU, adapters).</summary>
public interface ISystemInfoProvider
{
    SystemSpecs GetSpecs();
    /// <summary>Total CPU utilisation percentage across all cores.</summary>
    double SampleCpuUsagePercent();
}

/// <summary>Opens Windows system tools at the operator's request.</summary>
public interface ISystemLauncher
{
    bool OpenNetworkConnections();
    bool OpenWifiSettings();
    bool OpenAdminCommandPrompt();
    bool OpenUrl(string url);
    bool OpenFolder(string path);
}

public interface IThreatIntelStore
{
    /// <summary>
    /// Replace rather than add: the given indicators stand for the feed's whole set of that type.
    /// </summary>
    void ReplaceFeedIndicators(string feedId, IndicatorType type, IReadOnlyList<string> indicators);
    void RecordFeedResult(string feedId, bool succeeded, int indicatorCount, string? error);
    IReadOnlyList<FeedStatus> GetFeedStatuses();
    /// <summary>
    /// The current time is passed in, so the decision rests only on the feed, that time and what
    /// the store holds.
    /// </summary>
    bool NeedsRefresh(FeedDefinition feed, DateTimeOffset now);
    /// <summary>
    /// Each match returns a list rather than a bool, so one value can match several entries.
    /// </summary>
    IReadOnlyList<string> MatchIpAddress(string address);
    IReadOnlyList<string> MatchDomain(string domain);
    IReadOnlyList<string> MatchFileHash(string hash);
    IndicatorCounts GetCounts();
    void Checkpoint();
}

public interface IUserProfile
{
    string HomeDirectory { get; }
    IReadOnlyList<string> WatchedDirectories { get; }
    string ProductDataDirectory { get; }
}

/// <summary>VPN profiles and active-profile selection.</summary>
public interface IVpnProfileStore
{
    IReadOnlyList<VpnProfile> Load();
    void Save(VpnProfile profile);
    void Delete(Guid id);
    /// <summary>
    /// A null value means that no profile is selected.
    /// </summary>
    Guid? ActiveProfileId { get; set; }
}

/// <summary>Starts and stops the local WireGuard tunnel for the active profile.</summary>
public interface IVpnTunnelService
{
    VpnTunnelStatus Status { get; }
    event EventHandler<VpnTunnelStatus>? StatusChanged;
    Task<bool> ConnectAsync(VpnProfile profile, CancellationToken cancellationToken = default);
    Task DisconnectAsync();
}

/// <summary>Scans the host's security posture and remediates single checks.</summary>
public interface IVulnerabilityProbe
{
    IReadOnlyList<VulnerabilityCheck> Scan();
    /// <summary>
    /// Remediation works on one check at a time, which is addressed by its id string.
    /// </summary>
    RemediationResult Remediate(string checkId);
}

public interface IWhitelist
{
    bool IsTrustedAddress(string address);
    bool IsTrustedProcess(string processName);
    /// <summary>
    /// IsTrusted takes an address and a process name together, next to the two single-value checks.
    /// </summary>
    bool IsTrusted(string address, string processName);
    void AddAddress(string address);
    void AddProcess(string processName);
    void RemoveAddress(string address);
    void RemoveProcess(string processName);
    /// <summary>
    /// Entity ids are kept apart from addresses and processes, and Snapshot returns only the
    /// address and process lists.
    /// </summary>
    bool IsTrustedEntity(string entityId);
    void AddEntity(string entityId);
    void RemoveEntity(string entityId);
    (IReadOnlyList<string> Addresses, IReadOnlyList<string> Processes) Snapshot();
}

public interface IWifiProvider
{
    WifiStatus GetStatus();
}
