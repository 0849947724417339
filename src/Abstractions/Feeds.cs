namespace CyteBex.Core.Abstractions;

/// <summary>
/// Security-relevant details of an executable on disk.
/// </summary>
public sealed record ExecutableIdentity(
    string Sha256Hash,
    bool IsSigned,
    bool SignatureValid,
    string? Publisher,
    DateTimeOffset? CreatedUtc);

/// <summary>One failed logon attempt. Carries no credential material.</summary>
public sealed record FailedLogonAttempt(
    string SourceAddress,
    string Username,
    DateTimeOffset Timestamp);
