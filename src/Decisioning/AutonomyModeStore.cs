using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyteBex.Core.Decisioning;

/// <summary>
/// Where the autonomy mode lives between sessions.
/// </summary>
public sealed class AutonomyModeStore
{
    private readonly string _path;
    private readonly Lock _saveGate = new();

    public AutonomyModeStore(string? path = null)
    {
        _path = path ?? DefaultPath;
    }

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CyteBex", "autonomy.json");

    /// <summary>A missing or unreadable file means "never asked the user" — not fatal.</summary>
    public AutonomyMode Load()
    {
        try
        {
            // A first run with no file gets the same default as a corrupt one.
            if (!File.Exists(_path))
            {
                return AutonomyMode.Autonomous;
            }

            AutonomyModePayload? payload = JsonSerializer.Deserialize(
                File.ReadAllText(_path), AutonomyModeJsonContext.Default.AutonomyModePayload);

            // The name match is case-sensitive, and an unrecognised name falls back to Autonomous.
            return payload is not null && Enum.TryParse(payload.Mode, out AutonomyMode mode)
                ? mode
                : AutonomyMode.Autonomous;
        }
        catch (Exception)
        {
            return AutonomyMode.Autonomous;
        }
    }

    public void Save(AutonomyMode mode)
    {
        try
        {
            // SavedAt is written for reference only; Load never reads it.
            var payload = new AutonomyModePayload { Mode = mode.ToString(), SavedAt = DateTimeOffset.Now };

            lock (_saveGate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);

                // Temp file and replace, under a lock, so concurrent saves
                // cannot interleave on the shared temp name.
                string temp = _path + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(payload, AutonomyModeJsonContext.Default.AutonomyModePayload));
                // Writing to the temp file and then replacing in one move means a reader sees
                // either the old file or the complete new one, never a half-written file.
                File.Move(temp, _path, overwrite: true);
            }
        }
        catch (Exception)
        {
            // The mode falls back to its default next launch; not worth failing shutdown over.
        }
    }
}

internal sealed class AutonomyModePayload
{
    [JsonPropertyName("savedAt")]
    public DateTimeOffset SavedAt { get; set; }

    /// <summary>
    /// The mode is stored as the enum name, not its number, so reordering AutonomyMode does not
    /// change a saved mode's meaning.
    /// </summary>
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = nameof(AutonomyMode.Autonomous);
}
