using System.Text.Json.Serialization;

namespace CyteBex.Core.Learning;

/// <summary>
/// Contexte de serialisation source-generee pour
/// PatternOfLifePayload. Evite la reflection JSON, plus AOT-friendly.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(PatternOfLifePayload))]
internal sealed partial class PatternOfLifeJsonContext : JsonSerializerContext
{
}
