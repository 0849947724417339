namespace CyteBex.Core.Abstractions;

/// <summary>Outcome of applying a remediation response.</summary>
public sealed record RemediationResult(bool Succeeded, string Message);
