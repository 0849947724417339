using System.Text.Json.Serialization;

namespace CyteBex.Core.Decisioning;

[JsonSerializable(typeof(AutonomyModePayload))]
[JsonSourceGenerationOptions(WriteIndented = true)]
internal sealed partial class AutonomyModeJsonContext : JsonSerializerContext
{
}
