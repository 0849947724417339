namespace CyteBex.Core.Licensing;

/// <summary>
/// What a licence token asserts: the payload LicenseTokenCodec signs and reads back.
/// </summary>
public sealed record LicenseClaims
{
    public LicenseEdition Edition { get; init; }

    public DateTimeOffset ExpiresAt { get; init; }

    /// <summary>
    /// True for a licence that never ends; ExpiresAt is then not shown.
    /// </summary>
    public bool IsLifetime { get; init; }

    public string? LicenseeName { get; init; }

    public string? LicenseeEmail { get; init; }

    /// <summary>The last characters of the licence key, for display only.</summary>
    public string? KeyFingerprint { get; init; }
}
