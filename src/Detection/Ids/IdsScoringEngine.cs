using Microsoft.Extensions.Logging;
using CyteBex.Core.Abstractions;
using CyteBex.Core.Events;
using CyteBex.Core.Networking;

namespace CyteBex.Core.Detection.Ids;

/// <summary>
/// The behavioural scoring engine. Other modules emit raw discrete
/// <see cref="SecurityEvent"/>s — a port was scanned, an artefact matched a
/// signature, a device sent deauth frames. This engine listens to all of
/// them and turns the stream into a running suspicion score per entity
/// (address, process, Wi-Fi device, or removable drive) that decays back
/// towards zero once behaviour normalises.
///
/// Rationale: in a home, "port 445 is hostile" is almost always wrong —
/// the LAN uses it constantly. But port 445 + a running-from-%APPDATA%
/// unsigned binary + removable-media content is what ransomware actually
/// looks like. Scoring, not matching, is what it takes to avoid crying
/// wolf. Alerts are raised once per entity and severity (a bounded seen-key
/// cache), and only a Critical crossing feeds the auto-block action, so the
/// log stays readable.
/// </summary>
public sealed class IdsScoringEngine : IEventProcessor
{
    /// <summary>
    /// Process drops every event with this source, so each event this engine publishes must carry
    /// it or it would be scored again.
    /// </summary>
    public const string SourceName = "IDS";

    private readonly IEventBus _eventBus;
    private readonly IFirewallService _firewall;
    private readonly IWhitelist _whitelist;
    private readonly IReputationCache _reputationCache;
    private readonly IFileReputationEngine? _fileReputation;
    private readonly IExecutableIdentityProvider? _identityProvider;
    private readonly ILogger<IdsScoringEngine> _logger;
    private readonly TimeProvider _time;

    private readonly Lock _gate = new();
    /// <summary>
    /// Keyed by id alone and case-insensitively: "Host.exe" and "host.exe" share one entity, and an
    /// entity keeps the kind of the first event that created it.
    /// </summary>
    private readonly Dictionary<string, EntityContext> _entities = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds "{id}:{severity}" keys, so an entity alerts at most once per level while its key is
    /// held. Forget and PurgeDecayed leave these keys in place.
    /// </summary>
    private readonly BoundedKeySet _alerted = new(MaxAlertKeys, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The cap is enforced only inside PurgeDecayed. Past 500 entries the 200 coolest go, so 501
    /// entries drop to 301, and between purges the table can exceed the cap.
    /// </summary>
    private const int MaxEntities = 500;
    private const int EntitiesDroppedWhenFull = 200;
    private const int MaxAlertKeys = 1000;
    // Entities decayed below this are dropped: a stream of random entity
    // keys (routed addresses) must not grow memory without bound.
    private const double PurgeBelowScore = 2.0;

    public IdsScoringEngine(
        IEventBus eventBus,
        IFirewallService firewall,
        IWhitelist whitelist,
        IReputationCache reputationCache,
        ILogger<IdsScoringEngine> logger,
        TimeProvider? timeProvider = null,
        IFileReputationEngine? fileReputation = null,
        IExecutableIdentityProvider? identityProvider = null)
    {
        _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
        _firewall = firewall ?? throw new ArgumentNullException(nameof(firewall));
        _whitelist = whitelist ?? throw new ArgumentNullException(nameof(whitelist));
        _reputationCache = reputationCache ?? throw new ArgumentNullException(nameof(reputationCache));
        _fileReputation = fileReputation;
        _identityProvider = identityProvider;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>Number of tracked entities (instrumentation / tests).</summary>
    public int TrackedEntityCount
    {
        get
        {
            lock (_gate)
            {
                return _entities.Count;
            }
        }
    }

    /// <inheritdoc />
    public void Process(SecurityEvent securityEvent)
    {
        ArgumentNullException.ThrowIfNull(securityEvent);

        // Our own publications must never be scored — feedback loops create
        // self-inflicted IDS incidents.
        if (securityEvent.Source == SourceName)
        {
            return;
        }

        // Any other kind, including this engine's own IdsAlert and Action events, is ignored.
        switch (securityEvent.Kind)
        {
            case EventKind.Threat:
                ScoreThreat(securityEvent);
                break;
            case EventKind.Suspect:
                ScoreSuspect(securityEvent);
                break;
            case EventKind.Connection:
                ScoreConnection(securityEvent);
                break;
        }
    }

    /// <summary>
    /// One event can score up to three entities with the same weight. The process score never
    /// raises an alert from here; it only accumulates.
    /// </summary>
    private void ScoreThreat(SecurityEvent securityEvent)
    {
        ThreatIndicator indicator = securityEvent.Indicator;
        double weight = IndicatorWeights.For(indicator);

        if (!string.IsNullOrWhiteSpace(securityEvent.RemoteAddress))
        {
            Score(securityEvent.RemoteAddress!, EntityKind.Address, indicator, weight, securityEvent.Detail, alert: true);
        }
        if (!string.IsNullOrWhiteSpace(securityEvent.ProcessName))
        {
            Score(
                securityEvent.ProcessName!,
                EntityKind.Process,
                indicator,
                weight,
                securityEvent.Detail,
                alert: false,
                filePath: securityEvent.FilePath);
        }
        // An EntityId without a kind override is ignored.
        if (!string.IsNullOrWhiteSpace(securityEvent.EntityId) && securityEvent.EntityKindOverride is { } kind)
        {
            Score(securityEvent.EntityId!, kind, indicator, weight, securityEvent.Detail, alert: true);
        }
    }

    private void ScoreSuspect(SecurityEvent securityEvent)
    {
        // An unset indicator (None) counts as a new connection at weight 5. Suspect events build
        // address scores but never alert on their own.
        ThreatIndicator indicator = securityEvent.Indicator == ThreatIndicator.None
            ? ThreatIndicator.NewConnection
            : securityEvent.Indicator;

        if (!string.IsNullOrWhiteSpace(securityEvent.RemoteAddress))
        {
            Score(securityEvent.RemoteAddress!, EntityKind.Address, indicator, IndicatorWeights.For(indicator), securityEvent.Detail, alert: false);
        }
    }

    private void ScoreConnection(SecurityEvent securityEvent)
    {
        // Private (LAN) peers are never scored from plain connection events.
        if (string.IsNullOrWhiteSpace(securityEvent.RemoteAddress)
            || AddressClassifier.IsPrivate(securityEvent.RemoteAddress))
        {
            return;
        }

        // Our own flows (scan, DNS refresh, feed lookups) are not evidence of
        // anything.
        if (ThreatSignatures.IsOwnProcess(securityEvent.ProcessName))
        {
            return;
        }

        Score(
            securityEvent.RemoteAddress!,
            EntityKind.Address,
            ThreatIndicator.NewConnection,
            IndicatorWeights.For(ThreatIndicator.NewConnection),
            securityEvent.Detail,
            alert: false);
    }

    /// <summary>
    /// The order matters: the own-process and trust checks return before anything is created, so
    /// excluded keys never take a table slot.
    /// </summary>
    private void Score(
        string key,
        EntityKind kind,
        ThreatIndicator indicator,
        double weight,
        string? detail,
        bool alert,
        string? filePath = null)
    {
        // Our own processes are never subject to the process pipeline —
        // scoring them would incriminate the scanner itself.
        if (kind == EntityKind.Process && ThreatSignatures.IsOwnProcess(key))
        {
            return;
        }

        if (IsTrusted(key, kind))
        {
            return;
        }

        // File reputation modulates process scoring from real evidence: a
        // cached reputation hit is stronger than any behavioural heuristic,
        // and a clean verdict means a soft behavioural indicator is likely a
        // false positive. Unknown (nothing to say / not yet checked) is left
        // alone; this path only looks at the cache, never the network.
        if (kind == EntityKind.Process && !string.IsNullOrEmpty(filePath))
        {
            switch (FileBandFor(filePath!))
            {
                // A clean file discounts only soft indicators, so a hard indicator from a
                // known-good binary still scores in full.
                case FileReputationBand.KnownGood when IsSoftIndicator(indicator):
                    return;
                case FileReputationBand.KnownBad:
                    // Raises the hit to at least the Critical line: a SuspiciousPort hit from a
                    // known-bad file counts 90 instead of 40.
                    weight = Math.Max(weight, IndicatorWeights.Critical);
                    break;
            }
        }

        EntityContext entity;
        // Lookup, creation and Add share one lock. Without it, concurrent events for a new key
        // could create two entities, and one entity's hits would be lost.
        lock (_gate)
        {
            if (!_entities.TryGetValue(key, out entity!))
            {
                entity = new EntityContext(key, kind, _time);
                _entities[key] = entity;
            }

            entity.Add(indicator, weight, detail);
        }

        // This runs after the lock is released; MaybeAlert takes it again to read a consistent
        // snapshot.
        if (alert)
        {
            MaybeAlert(entity, indicator);
        }
    }

    /// <summary>
    /// An entity the user (or learning) has marked trusted stays at score 0.
    /// Without this a trusted peer could still rack up an IDS score and
    /// surface in the entities table as "ambient noise you can't touch".
    /// </summary>
    private bool IsTrusted(string key, EntityKind kind)
    {
        return kind switch
        {
            // A cached Trusted reputation verdict marks an address safe
            // without a manual allow-list entry, read from the cache only
            // (no I/O here).
            EntityKind.Address =>
                _whitelist.IsTrustedAddress(key) || HasCachedTrustedReputation(key),
            EntityKind.Process => _whitelist.IsTrustedProcess(key),
            EntityKind.WifiDevice or EntityKind.RemovableMedia => _whitelist.IsTrustedEntity(key),
            _ => false,
        };
    }

    private bool HasCachedTrustedReputation(string address)
    {
        // Only a Trusted band counts, and the cache judges freshness against the current time.
        return _reputationCache.TryGet(address, _time.GetUtcNow(), out ReputationVerdict verdict)
               && verdict.Band == ReputationBand.Trusted;
    }

    private FileReputationBand FileBandFor(string filePath)
    {
        // Both services are optional. Without either, every file is Unknown and process weights
        // pass through unchanged.
        if (_fileReputation is null || _identityProvider is null)
        {
            return FileReputationBand.Unknown;
        }

        ExecutableIdentity? identity;
        try
        {
            identity = _identityProvider.Identify(filePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException)
        {
            // The file vanished or is unreadable between the sighting and the
            // identity read — this is background enrichment, not a reason to
            // fault the scoring engine's event processing.
            return FileReputationBand.Unknown;
        }

        return identity is not null
               && _fileReputation.TryGetCached(identity.Sha256Hash, out FileReputationVerdict verdict)
            ? verdict.Band
            : FileReputationBand.Unknown;
    }

    // Indicators that, alone or together, are too weak to justify an alert:
    // a known-clean verdict discounts exactly these. A port scan or content
    // rename keeps its full weight.
    private static bool IsSoftIndicator(ThreatIndicator indicator) => indicator is
        ThreatIndicator.SuspiciousPort or ThreatIndicator.LolbinNetwork or
        ThreatIndicator.NewConnection or ThreatIndicator.NewApplicationConnection or
        ThreatIndicator.ConnectionFailureBurst;

    /// <summary>Drops an entity and its decay history (user cleared it).</summary>
    public void Forget(string entityId)
    {
        lock (_gate)
        {
            _entities.Remove(entityId);
        }
    }

    /// <summary>
    /// Score, level and evidence are read under one lock so they agree. An entity climbing
    /// Suspicious → Threat → Critical yields three alerts; falling back and climbing again yields
    /// none while the keys are held.
    /// </summary>
    private void MaybeAlert(EntityContext entity, ThreatIndicator trigger)
    {
        double score;
        ThreatSeverity severity;
        IReadOnlyList<string> top;
        bool autoBlock;

        lock (_gate)
        {
            score = entity.CurrentScore;
            severity = entity.Severity;
            top = entity.TopIndicators(3);
            autoBlock = entity.IsBlocked;
        }

        if (severity == ThreatSeverity.Clean)
        {
            return;
        }

        string alertKey = $"{entity.EntityId}:{severity}";
        // The key is taken before publishing, and auto-block sits below this return. So blocking
        // is attempted only on the event that first records the Critical key.
        if (!_alerted.TryAdd(alertKey))
        {
            return;
        }

        // Threat and Critical levels go out with Alert bus severity and Suspicious with Warn.
        // Address entities travel in RemoteAddress, all others in EntityId.
        _eventBus.Publish(new SecurityEvent
        {
            Kind = EventKind.IdsAlert,
            Message = $"IDS [{severity.ToString().ToUpperInvariant()}]: {entity.EntityId}",
            Detail = $"Score {score:0} · trigger {trigger} · evidence {string.Join(" | ", top)}",
            Severity = severity >= ThreatSeverity.Threat ? Severity.Alert : Severity.Warn,
            Source = SourceName,
            RemoteAddress = entity.Kind == EntityKind.Address ? entity.EntityId : null,
            EntityId = entity.Kind == EntityKind.Address ? null : entity.EntityId,
            Indicator = trigger,
        });

        // Only Critical triggers a response, and only for addresses and removable drives; other
        // kinds stop at the alert. autoBlock is a snapshot, so AutoBlock checks again under the
        // lock.
        if (severity != ThreatSeverity.Critical || autoBlock)
        {
            return;
        }

        if (entity.Kind == EntityKind.Address)
        {
            AutoBlock(entity, score);
        }
        else if (entity.Kind == EntityKind.RemovableMedia)
        {
            // A USB drive can't be firewalled: the automatic response marks
            // the drive as handled and publishes an action event.
            AutoConfirmRemovableMedia(entity, score);
        }
    }

    private void AutoBlock(EntityContext entity, double score)
    {
        lock (_gate)
        {
            // The flag is claimed under the lock before the firewall call, so two racing Critical
            // events cannot both block. The call itself runs outside the lock.
            if (entity.IsBlocked)
            {
                return;
            }
            entity.IsBlocked = true;
        }

        bool blocked = _firewall.BlockAddress(entity.EntityId, $"IDS score {score:0}");
        // On failure the flag is cleared, so IsBlocked reflects only a block the firewall
        // accepted.
        if (!blocked)
        {
            lock (_gate)
            {
                entity.IsBlocked = false;
            }
            _logger.LogWarning("IDS auto-block failed for {Entity}", entity.EntityId);
        }

        // An Action event is published whether or not the block succeeded.
        _eventBus.Publish(new SecurityEvent
        {
            Kind = EventKind.Action,
            Message = blocked ? $"IDS auto-block: {entity.EntityId}" : $"IDS auto-block failed: {entity.EntityId}",
            Detail = $"Score {score:0}",
            Severity = Severity.Warn,
            Source = SourceName,
            RemoteAddress = entity.EntityId,
        });
    }

    private void AutoConfirmRemovableMedia(EntityContext entity, double score)
    {
        lock (_gate)
        {
            // For drives IsBlocked means "already handled", so the response is published once.
            if (entity.IsBlocked)
            {
                return;
            }

            entity.IsBlocked = true;
        }

        _eventBus.Publish(new SecurityEvent
        {
            Kind = EventKind.Action,
            Message = $"IDS auto-response: {entity.EntityId} isolated",
            Detail = $"Score {score:0} - malicious content on this device has been quarantined/moved automatically",
            Severity = Severity.Warn,
            Source = SourceName,
            EntityId = entity.EntityId,
        });
    }

    /// <summary>
    /// Snapshot of the entity table above a minimum score, hottest first,
    /// for status reporting and the table export.
    /// </summary>
    public IReadOnlyList<IdsEntityRow> GetTable(double minimumScore = 5)
    {
        lock (_gate)
        {
            // ToArray runs inside the lock, so callers get a snapshot rather than a lazy view over
            // the live dictionary. Scores are read as decayed at call time.
            return _entities.Values
                .Select(entity => new IdsEntityRow(
                    entity.EntityId,
                    entity.Kind,
                    entity.CurrentScore,
                    entity.Severity,
                    entity.IsBlocked,
                    entity.TopIndicators(3),
                    entity.LastSeen))
                .Where(row => row.Score >= minimumScore)
                .OrderByDescending(row => row.Score)
                .ToArray();
        }
    }

    /// <summary>Drops entities whose score has decayed to noise.</summary>
    public void PurgeDecayed()
    {
        lock (_gate)
        {
            // Keys are copied out first, because removing from a Dictionary while enumerating it
            // throws.
            foreach (string entityId in _entities
                .Where(pair => pair.Value.CurrentScore < PurgeBelowScore)
                .Select(pair => pair.Key)
                .ToArray())
            {
                _entities.Remove(entityId);
            }

            // A high-rate stream of always-warm entities can keep every
            // entry's score above the floor. The table is advisory (a
            // dropped entity rebuilds on its next event), so hitting the
            // cap evicts the coolest entries instead of letting memory
            // grow with adversarial cardinality.
            if (_entities.Count > MaxEntities)
            {
                // Ordered coolest first by current, decayed score.
                foreach (string entityId in _entities
                    .OrderBy(pair => pair.Value.CurrentScore)
                    .Take(EntitiesDroppedWhenFull)
                    .Select(pair => pair.Key)
                    .ToArray())
                {
                    _entities.Remove(entityId);
                }
            }
        }
    }
}
