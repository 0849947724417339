namespace CyteBex.Core.Abstractions;

/// <summary>
/// High-level result the activate endpoint returns.
/// </summary>
public enum ActivationOutcome
{
    /// <summary>
    /// The token is valid and currently active (or freshly issued).
    /// Activated is the zero value, so a default ActivationOutcome reads as Activated.
    /// </summary>
    Activated,

    /// <summary>The token has the wrong shape.</summary>
    Malformed,

    /// <summary>The token's ciphertext did not decrypt.</summary>
    DecryptionFailed,

    /// <summary>The decrypted plaintext could not be parsed.</summary>
    PayloadInvalid,

    /// <summary>The token is too old to be accepted at activation.</summary>
    Expired,

    /// <summary>The activation call came from an address we don't trust.</summary>
    Forbidden,

    /// <summary>The activation request body was missing or unreadable.</summary>
    BadRequest,

    /// <summary>Anything unexpected happened on the server.</summary>
    InternalError,

    /// <summary>The server understood the request and declined it.</summary>
    Refused,

    /// <summary>No answer was possible.</summary>
    Unreachable,
}

/// <summary>
/// Body of the activation response.
/// </summary>
/// <param name="Outcome">High-level state of the request.</param>
/// <param name="Token">The token the request was about.</param>
/// <param name="Message">Human-friendly note.</param>
public sealed record ActivationResponse(
    ActivationOutcome Outcome,
    string Token,
    string Message);
