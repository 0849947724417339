namespace CyteBex.Core.Abstractions;

/// <summary>Result marshalled back from the elevated helper / VSS path.</summary>
public sealed record ShadowCopyResult(bool Succeeded, uint ReturnCode, string Detail);
