using CyteBex.Core.Abstractions;
using CyteBex.Core.Events;

namespace CyteBex.Core.Tests;

/// <summary>A clock the test moves by hand.</summary>
internal sealed class ManualClock : TimeProvider
{
    private DateTimeOffset _now = new(2026, 1, 5, 12, 0, 0, TimeSpan.Zero);

    public override DateTimeOffset GetUtcNow() => _now;

    public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;

    public void Advance(TimeSpan by) => _now += by;
}

/// <summary>A fresh temporary folder, removed afterwards.</summary>
internal sealed class TempFolder : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("cytebex-tests-").FullName;

    public string File(string name) => Path.Combine(Root, name);

    public void Dispose() => Directory.Delete(Root, recursive: true);
}

internal sealed class RecordingBus : IEventBus
{
    public List<SecurityEvent> Published { get; } = [];

    public void Publish(SecurityEvent securityEvent) => Published.Add(securityEvent);

    public IAsyncEnumerable<SecurityEvent> ReadAllAsync(CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();
}

internal sealed class RecordingFirewall : IFirewallService
{
    public bool Accepts { get; set; } = true;
    public List<string> Blocked { get; } = [];

    public bool BlockAddress(string address, string reason)
    {
        Blocked.Add(address);
        return Accepts;
    }

    public bool UnblockAddress(string address) => throw new NotSupportedException();
    public bool BlockProgram(string executablePath, string reason) => throw new NotSupportedException();
    public IReadOnlyCollection<string> GetBlockedAddresses() => Blocked;
    public IReadOnlyList<string> GetDisabledProfiles() => [];
    public bool EnableAllProfiles() => throw new NotSupportedException();
    public bool IsHostIsolated => false;
    public bool IsolateHost(string reason) => throw new NotSupportedException();
    public bool RestoreNetwork() => throw new NotSupportedException();
}

/// <summary>Trusts whatever names the test puts in Trusted.</summary>
internal sealed class SetWhitelist : IWhitelist
{
    public HashSet<string> Trusted { get; } = new(StringComparer.OrdinalIgnoreCase);

    public bool IsTrustedAddress(string address) => Trusted.Contains(address);
    public bool IsTrustedProcess(string processName) => Trusted.Contains(processName);
    public bool IsTrusted(string address, string processName) => IsTrustedAddress(address) || IsTrustedProcess(processName);
    public bool IsTrustedEntity(string entityId) => Trusted.Contains(entityId);
    public void AddAddress(string address) => Trusted.Add(address);
    public void AddProcess(string processName) => Trusted.Add(processName);
    public void AddEntity(string entityId) => Trusted.Add(entityId);
    public void RemoveAddress(string address) => Trusted.Remove(address);
    public void RemoveProcess(string processName) => Trusted.Remove(processName);
    public void RemoveEntity(string entityId) => Trusted.Remove(entityId);
    public (IReadOnlyList<string> Addresses, IReadOnlyList<string> Processes) Snapshot() => ([.. Trusted], []);
}

internal sealed class DictionaryReputationCache : IReputationCache
{
    public Dictionary<string, ReputationVerdict> Verdicts { get; } = new(StringComparer.OrdinalIgnoreCase);

    public bool TryGet(string address, DateTimeOffset now, out ReputationVerdict verdict) =>
        Verdicts.TryGetValue(address, out verdict!);

    public void Store(ReputationVerdict verdict, TimeSpan timeToLive) => Verdicts[verdict.Address] = verdict;
    public bool TryConsumeBudget(string provider, int dailyLimit, DateTimeOffset utcNow) => false;
    public int PruneExpired(DateTimeOffset now) => 0;
    public void Checkpoint() { }
}

/// <summary>Hashes a path to its own text and answers cached bands per hash.</summary>
internal sealed class KnownFiles : IFileReputationEngine, IExecutableIdentityProvider
{
    public Dictionary<string, FileReputationBand> Bands { get; } = [];

    public ExecutableIdentity Identify(string path) => new(path, false, false, null, null);

    public bool TryGetCached(string sha256, out FileReputationVerdict verdict)
    {
        verdict = new FileReputationVerdict { Sha256 = sha256, Band = Bands.GetValueOrDefault(sha256) };
        return Bands.ContainsKey(sha256);
    }

    public FileReputationSettings Settings { get; } = new();
    public void SetEnabled(bool isEnabled) => throw new NotSupportedException();
    public Task<FileReputationVerdict> LookupAsync(string sha256, CancellationToken cancellationToken) => throw new NotSupportedException();
    public void RecordUserDecision(string sha256, bool trusted) => throw new NotSupportedException();
    public void RecordLearnedTrust(string sha256, string reason) => throw new NotSupportedException();
}

internal sealed class FixedMachine(string id) : IMachineIdentity
{
    public string Id { get; } = id;
}

internal sealed class FolderProfile(string dataDirectory) : IUserProfile
{
    public string HomeDirectory => dataDirectory;
    public IReadOnlyList<string> WatchedDirectories => [];
    public string ProductDataDirectory => dataDirectory;
}
