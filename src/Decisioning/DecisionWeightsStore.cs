using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyteBex.Core.Decisioning;

/// <summary>
/// Persisted per-indicator model state. Mutable; passed to
/// <see cref="DecisionWeightsStore.Save"/> as snapshot.
/// </summary>
public sealed class PersistedModel
{
    /// <summary>
    /// These JSON names are the file format; renaming one silently drops that value from existing
    /// files on load.
    /// </summary>
    [JsonPropertyName("weights")]
    public Dictionary<string, double> Weights { get; set; } = new();

    [JsonPropertyName("bias")]
    public double Bias { get; set; }

    [JsonPropertyName("updateCount")]
    public int UpdateCount { get; set; }
}

/// <summary>
/// On-disk shape: a map of indicator → learned model state.
/// Tolerant to unknown fields so newer schemas load in older binaries.
/// </summary>
internal sealed class DecisionWeightsPayload
{
    [JsonPropertyName("models")]
    public Dictionary<string, PersistedModel> Models { get; set; } = new();

    [JsonPropertyName("savedAt")]
    public DateTimeOffset SavedAt { get; set; }
}

/// <summary>
/// One JSON file holding every indicator model's learned weights.
/// Atomic .tmp+move, corrupt or missing files load as empty (bootstrap
/// prior), and a failed save can never fail a caller.
/// </summary>
public sealed class DecisionWeightsStore
{
    private readonly string _path;
    private readonly Lock _saveGate = new();

    public DecisionWeightsStore(string? path = null)
    {
        _path = path ?? DefaultPath;
    }

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CyteBex", "decision-weights.json");

    public IReadOnlyDictionary<string, PersistedModel> Load()
    {
        try
        {
            // A missing file loads as empty, so every model starts from the bootstrap.
            if (!File.Exists(_path)) return new Dictionary<string, PersistedModel>(StringComparer.Ordinal);
            string json = File.ReadAllText(_path);
            DecisionWeightsPayload? payload = JsonSerializer.Deserialize(json,
                DecisionWeightsJsonContext.Default.DecisionWeightsPayload);
            // A JSON null document yields no payload and so an empty map.
            return payload?.Models ?? new Dictionary<string, PersistedModel>(StringComparer.Ordinal);
        }
        catch (Exception)
        {
            // Unreadable or malformed files load as empty too.
            return new Dictionary<string, PersistedModel>(StringComparer.Ordinal);
        }
    }

    public void Save(IReadOnlyDictionary<string, PersistedModel> models)
    {
        try
        {
            var payload = new DecisionWeightsPayload
            {
                Models = new Dictionary<string, PersistedModel>(models, StringComparer.Ordinal),
                SavedAt = DateTimeOffset.Now
            };
            // Serialises saves through this instance so two writers never share the .tmp file at
            // once.
            using (Lock.Scope _ = _saveGate.EnterScope())
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                string tmp = _path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(payload,
                    DecisionWeightsJsonContext.Default.DecisionWeightsPayload));
                // Replacing by move means readers see either the old or the new whole file, never
                // a partial write.
                File.Move(tmp, _path, overwrite: true);
            }
        }
        catch (Exception)
        {
            // Persistence is best-effort: a lost checkpoint only costs some
            // relearning, never correctness or a crash.
        }
    }
}
