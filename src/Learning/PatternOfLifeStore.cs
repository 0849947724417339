using System.Text.Json;
using System.Text.Json.Serialization;
using CyteBex.Core.Abstractions;

namespace CyteBex.Core.Learning;

/// <summary>
/// The baseline — per-entity profiles of what HawkSense has learned.
///
/// Five thousand entities, each a few KB of floats: that is a `Dictionary` and
/// a save file, not a store.
/// </summary>
public sealed class PatternOfLifeStore
{
    private const int MaxEntities = 5_000;
    /// <summary>
    /// 4 000. Trimming starts only once the count passes 5 000, then drops to 4 000. At 5 001 the 1
    /// 001 stalest go at once, so trimming does not run on every new entity.
    /// </summary>
    private const int TrimTo = MaxEntities * 4 / 5;

    /// <summary>
    /// Rounded as written, not as computed: the learned values stay full
    /// doubles in memory and are rounded only in the save file.
    /// </summary>
    private const int DoubleRoundDigits = 6;

    /// <summary>Markers a P² quantile estimator keeps.</summary>
    private const int MarkerCount = 5;

    private readonly IMachineIdentity _machine;
    private readonly string _path;
    private readonly Dictionary<EntityKey, EntityProfile> _profiles = new();
    private readonly Lock _gate = new();
    private readonly Lock _saveGate = new();
    private DateTimeOffset? _baselineAt;

    public PatternOfLifeStore(IMachineIdentity machine, IUserProfile profile, string? path = null)
    {
        _machine = machine ?? throw new ArgumentNullException(nameof(machine));
        ArgumentNullException.ThrowIfNull(profile);
        _path = path ?? Path.Combine(profile.ProductDataDirectory, "pattern-of-life.json");

        Load();
    }

    /// <summary>Entities currently tracked.</summary>
    public int Count
    {
        get { using (_gate.EnterScope()) return _profiles.Count; }
    }

    /// <summary>True once the vigil has closed.</summary>
    public bool HasBaseline => BaselineAt is not null;

    /// <summary>When the vigil closed, or null while it is still open.</summary>
    public DateTimeOffset? BaselineAt
    {
        get { using (_gate.EnterScope()) return _baselineAt; }
    }

    /// <summary>
    /// Close the vigil and save. Re-calling it is a no-op, so a second
    /// "establish" can never move the baseline's date.
    /// </summary>
    public void EstablishBaseline(DateTimeOffset at)
    {
        using (_gate.EnterScope())
        {
            // A repeat call returns without saving.
            if (_baselineAt is not null)
                return;

            _baselineAt = at;
        }

        // Save is called after the lock is released: Save takes _gate only to snapshot, and the
        // file write stays outside it.
        Save();
    }

    /// <summary>Fold one sighting of one entity into its profile, creating it
    /// on first sight.</summary>
    public void Observe(EntityKey key, IReadOnlyDictionary<string, double> metrics, IReadOnlyDictionary<string, string>? categories, DateTimeOffset timestamp)
    {
        ArgumentNullException.ThrowIfNull(metrics);

        using (_gate.EnterScope())
        {
            if (!_profiles.TryGetValue(key, out var profile))
            {
                profile = new EntityProfile(key, timestamp);
                _profiles[key] = profile;
                // Only an insert can grow the count, so this is the only place the cap is checked.
                TrimIfNeeded();
            }

            profile.Observe(metrics, categories, timestamp);
        }
    }

    /// <summary>Run a read against one profile under the store's lock —
    /// <paramref name="whenMissing"/> if the entity is unknown.</summary>
    public T Read<T>(EntityKey key, Func<EntityProfile, T> read, T whenMissing)
    {
        ArgumentNullException.ThrowIfNull(read);

        // The read delegate runs inside the store lock, so the profile cannot change while it is
        // read.
        using (_gate.EnterScope())
            return _profiles.TryGetValue(key, out var profile) ? read(profile) : whenMissing;
    }

    /// <summary>The profile itself, or null if the entity is unknown.</summary>
    public EntityProfile? TryGetProfile(EntityKey key)
    {
        using (_gate.EnterScope())
            return _profiles.TryGetValue(key, out var profile) ? profile : null;
    }

    /// <summary>
    /// Retention: drop every entity not seen since the cutoff and return how
    /// many went. The caller decides the cutoff, so expiry lives there
    /// explicitly rather than in a clock the store consults behind your back.
    /// </summary>
    public int Prune(DateTimeOffset cutoff)
    {
        EntityKey[] cold;
        using (_gate.EnterScope())
        {
            // The keys are copied to an array before removal, because removing from a Dictionary
            // while enumerating it throws. Only strictly earlier LastSeen values go; an entity
            // seen exactly at the cutoff stays.
            cold = _profiles.Where(kv => kv.Value.LastSeen < cutoff).Select(kv => kv.Key).ToArray();
            foreach (var key in cold)
                _profiles.Remove(key);
        }

        // Nothing is saved here; the removal reaches disk on the next Save.
        return cold.Length;
    }

    /// <summary>Write the store to disk now.</summary>
    public void Persist() => Save();

    /// <summary>
    /// Past the cap, forget the *stalest* — an entity nothing has touched in
    /// longest is the first one a bounded memory should give back.
    /// </summary>
    private void TrimIfNeeded()
    {
        if (_profiles.Count <= MaxEntities)
            return;

        // OrderBy is stable, so entities with equal LastSeen go in dictionary enumeration order.
        // ToArray materialises the keys before any removal.
        foreach (var key in _profiles
            .OrderBy(kv => kv.Value.LastSeen)
            .Take(_profiles.Count - TrimTo)
            .Select(kv => kv.Key)
            .ToArray())
        {
            _profiles.Remove(key);
        }
    }

    /// <summary>
    /// A corrupt store is ignored and a different machine's store is deleted;
    /// either way the store starts from a clean baseline rather than failing
    /// to come up.
    /// </summary>
    private void Load()
    {
        try
        {
            if (!File.Exists(_path))
                return;

            var payload = JsonSerializer.Deserialize(File.ReadAllText(_path), PatternOfLifeJsonContext.Default.PatternOfLifePayload);

            // A file holding the JSON literal null deserialises to a null payload and leaves the
            // store empty.
            if (payload is null)
                return;

            // The machine id is compared ordinally. A mismatch deletes the file and starts with no
            // entities and no baseline date.
            if (!string.Equals(payload.MachineId, _machine.Id, StringComparison.Ordinal))
            {
                File.Delete(_path);
                return;
            }

            using (_gate.EnterScope())
            {
                // An entry whose key does not parse is skipped on its own; the rest still load. If
                // a key appears twice, the later entry wins.
                foreach (var dto in payload.Entities)
                {
                    if (TryMaterialise(dto, out var key, out var profile))
                        _profiles[key] = profile;
                }

                // The baseline date is restored even when every entity entry was skipped.
                _baselineAt = payload.BaselineAt;
            }
        }
        catch (Exception)
        {
            // The store starts empty and will save fresh.
        }
    }

    private void Save()
    {
        // Snapshot under the store lock, write under a separate one: a JSON
        // rewrite must not stall observe calls, but two writers must not
        // share a temp path either. The write lock is taken before the
        // snapshot, so saves land in snapshot order and an older one never
        // overwrites a newer file.
        try
        {
            using (_saveGate.EnterScope())
            {
                // SavedAt uses the local offset, not UTC.
                PatternOfLifePayload payload;
                using (_gate.EnterScope())
                {
                    payload = new PatternOfLifePayload
                    {
                        MachineId = _machine.Id,
                        BaselineAt = _baselineAt,
                        SavedAt = DateTimeOffset.Now,
                        // Rounded at the boundary by ToDto.
                        Entities = _profiles.Values.Select(ToDto).ToList(),
                    };
                }

                var directory = Path.GetDirectoryName(_path);
                // The directory is created before writing; this does nothing if it already exists.
                // It is skipped when the path has no directory part.
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);

                // The payload is written to a temp file, then moved over the target with
                // overwrite. A crash mid-write therefore leaves the previous file whole. The fixed
                // ".tmp" name is why writers serialise on _saveGate.
                var tempPath = _path + ".tmp";
                File.WriteAllText(tempPath, JsonSerializer.Serialize(payload, PatternOfLifeJsonContext.Default.PatternOfLifePayload));
                File.Move(tempPath, _path, overwrite: true);
            }
        }
        catch (Exception)
        {
            // A failed save is not fatal: what was learned can be relearned.
        }
    }

    private static EntityProfileDto ToDto(EntityProfile profile)
    {
        // Ordinal comparers match the ones TryMaterialise uses on load.
        var metrics = new Dictionary<string, MetricStatDto>(StringComparer.Ordinal);
        foreach (var (name, stat) in profile.MetricsForPersistence)
        {
            // Only the mean, variance, heights and initial values are rounded. Alpha, counts,
            // positions, desired positions and increments are written as they are.
            metrics[name] = new MetricStatDto
            {
                Alpha = stat.Ems.Alpha,
                Mean = Round(stat.Ems.Mean),
                Variance = Round(stat.Ems.Variance),
                Count = stat.Ems.Count,
                Median = new PSquareDto
                {
                    Quantile = stat.Median.Quantile,
                    Count = stat.Median.Count,
                    Heights = Round(stat.Median.HeightsSnapshotForPersistence),
                    Positions = stat.Median.PositionsSnapshotForPersistence,
                    Desired = stat.Median.DesiredSnapshotForPersistence,
                    Increment = stat.Median.IncrementSnapshotForPersistence,
                    Initial = Round(stat.Median.InitialSnapshotForPersistence),
                },
            };
        }

        var categories = new Dictionary<string, CategoryDto>(StringComparer.Ordinal);
        foreach (var (name, set) in profile.CategoriesForPersistence)
            categories[name] = new CategoryDto { Values = [.. set.Values] };

        // Only the buckets the histogram yields are written, not the full cycle.
        var buckets = new Dictionary<int, double>();
        foreach (var (index, mass) in profile.Timing.SparseBucketsForPersistence())
            buckets[index] = Round(mass);

        return new EntityProfileDto
        {
            Key = profile.Key.ToString(),
            FirstSeen = profile.FirstSeen,
            LastSeen = profile.LastSeen,
            Observations = profile.ObservationCount,
            MetricHalfLife = profile.MetricHalfLife,
            Metrics = metrics,
            Categories = categories,
            Timing = new TimingDto
            {
                HalfLifeDays = profile.Timing.HalfLifeDays,
                Total = Round(profile.Timing.Total),
                Observations = profile.Timing.Count,
                LastObserved = profile.Timing.LastObserved,
                Buckets = buckets,
            },
        };
    }

    private static bool TryMaterialise(EntityProfileDto dto, out EntityKey key, out EntityProfile profile)
    {
        profile = null!;
        if (!EntityKey.TryParse(dto.Key, out key))
            return false;

        // A missing timing section comes back as a 30-day half-life with no mass and no buckets.
        var timing = new TimeCycleHistogram(
            dto.Timing?.HalfLifeDays ?? 30,
            dto.Timing?.Total ?? 0,
            dto.Timing?.Observations ?? 0,
            dto.Timing?.LastObserved,
            dto.Timing?.Buckets ?? new Dictionary<int, double>());

        var metrics = new Dictionary<string, EntityProfile.MetricStat>(StringComparer.Ordinal);
        foreach (var (name, stat) in dto.Metrics ?? new Dictionary<string, MetricStatDto>())
        {
            var ems = new ExponentialMovingStats(stat.Alpha, stat.Mean, stat.Variance, stat.Count);

            // The estimator's *identity* is its target — you cannot resume
            // a median from another percentile's markers, so take the
            // serialized one's.
            var median = stat.Median is { Heights.Length: MarkerCount } s
                ? new PSquareQuantile(
                    s.Quantile == 0 ? 0.5 : s.Quantile, s.Count, s.Heights,
                    Pad(s.Positions), Pad(s.Desired), Pad(s.Increment), Pad(s.Initial))
                : new PSquareQuantile(0.5);

            metrics[name] = new EntityProfile.MetricStat(ems, median);
        }

        var categories = new Dictionary<string, EntityProfile.CategorySet>(StringComparer.Ordinal);
        foreach (var (name, dtoSet) in dto.Categories ?? new Dictionary<string, CategoryDto>())
        {
            // Seeded in the file's first-seen order.
            var set = new EntityProfile.CategorySet(256);
            foreach (var value in dtoSet.Values ?? [])
                set.Seed(value);

            categories[name] = set;
        }

        profile = new EntityProfile(
            key,
            dto.FirstSeen,
            dto.LastSeen,
            dto.Observations,
            dto.MetricHalfLife == 0 ? 200 : dto.MetricHalfLife,
            timing,
            metrics,
            categories);

        return true;
    }

    /// <summary>
    /// For example, 2.718281828 is written as 2.718282.
    /// </summary>
    private static double Round(double value) => Math.Round(value, DoubleRoundDigits);

    private static double[] Round(double[] values)
    {
        var destination = new double[values.Length];
        for (var i = 0; i < values.Length; i++)
            destination[i] = Math.Round(values[i], DoubleRoundDigits);
        return destination;
    }

    private static double[] Pad(double[] values)
    {
        // Null or short arrays are zero-filled up to five; longer ones are cut to the first five.
        var destination = new double[MarkerCount];
        if (values is not null)
            Array.Copy(values, destination, Math.Min(MarkerCount, values.Length));
        return destination;
    }
}

/// <summary>On-disk shape of the baseline.</summary>
internal sealed class PatternOfLifePayload
{
    [JsonPropertyName("machineId")] public string MachineId { get; set; } = string.Empty;
    [JsonPropertyName("baselineAt")] public DateTimeOffset? BaselineAt { get; set; }
    [JsonPropertyName("savedAt")] public DateTimeOffset SavedAt { get; set; }
    [JsonPropertyName("entities")] public List<EntityProfileDto> Entities { get; set; } = [];
}

internal sealed class EntityProfileDto
{
    [JsonPropertyName("key")] public string Key { get; set; } = string.Empty;
    [JsonPropertyName("firstSeen")] public DateTimeOffset FirstSeen { get; set; }
    [JsonPropertyName("lastSeen")] public DateTimeOffset LastSeen { get; set; }
    [JsonPropertyName("observations")] public long Observations { get; set; }
    [JsonPropertyName("metricHalfLife")] public double MetricHalfLife { get; set; }
    [JsonPropertyName("metrics")] public Dictionary<string, MetricStatDto> Metrics { get; set; } = new();
    [JsonPropertyName("categories")] public Dictionary<string, CategoryDto> Categories { get; set; } = new();
    [JsonPropertyName("timing")] public TimingDto? Timing { get; set; }
}

internal sealed class MetricStatDto
{
    [JsonPropertyName("alpha")] public double Alpha { get; set; }
    [JsonPropertyName("mean")] public double Mean { get; set; }
    [JsonPropertyName("variance")] public double Variance { get; set; }
    [JsonPropertyName("count")] public long Count { get; set; }
    [JsonPropertyName("median")] public PSquareDto? Median { get; set; }
}

internal sealed class PSquareDto
{
    [JsonPropertyName("q")] public double Quantile { get; set; }
    [JsonPropertyName("count")] public long Count { get; set; }
    [JsonPropertyName("heights")] public double[] Heights { get; set; } = [];
    [JsonPropertyName("positions")] public double[] Positions { get; set; } = [];
    [JsonPropertyName("desired")] public double[] Desired { get; set; } = [];
    [JsonPropertyName("increment")] public double[] Increment { get; set; } = [];
    [JsonPropertyName("initial")] public double[] Initial { get; set; } = [];
}

internal sealed class CategoryDto
{
    [JsonPropertyName("values")] public List<string> Values { get; set; } = [];
}

internal sealed class TimingDto
{
    [JsonPropertyName("halfLifeDays")] public double HalfLifeDays { get; set; }
    [JsonPropertyName("total")] public double Total { get; set; }
    [JsonPropertyName("observations")] public long Observations { get; set; }
    [JsonPropertyName("lastObserved")] public DateTimeOffset? LastObserved { get; set; }
    [JsonPropertyName("buckets")] public Dictionary<int, double> Buckets { get; set; } = new();
}
