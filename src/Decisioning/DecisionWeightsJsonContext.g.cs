using System.Text.Json.Serialization;

namespace CyteBex.Core.Decisioning;

[JsonSerializable(typeof(DecisionWeightsPayload))]
[JsonSourceGenerationOptions(WriteIndented = true)]
internal sealed partial class DecisionWeightsJsonContext : JsonSerializerContext
{
}
