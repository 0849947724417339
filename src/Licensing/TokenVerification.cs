namespace CyteBex.Core.Licensing;

/// <summary>
/// Result of checking a token's signature and reading its claims.
///
/// This is only the cryptographic half. Expiry, the update window and the machine
/// binding are judged by the caller, because they depend on policy and on which
/// machine is asking — not on the token alone.
/// </summary>
public sealed record TokenVerification(
    bool IsValid,
    LicenseClaims? Claims,
    string Error)
{
    /// <summary>
    /// A failure never carries claims, and Ok always does with an empty Error, so IsValid and
    /// Claims always agree.
    /// </summary>
    public static TokenVerification Fail(string error) => new(false, null, error);
    public static TokenVerification Ok(LicenseClaims claims) => new(true, claims, string.Empty);
}
