namespace CyteBex.Core.Licensing;

/// <summary>
/// Everything the rest of CyteBex needs to know about the current edition:
/// whether the user is entitled, what optional features they get, and what to say
/// on screen when they are not.
/// </summary>
public sealed record LicenseState
{
    /// <summary>No licence has ever been activated. The free product — fully usable,
    /// not degraded, not nagged.</summary>
    public static LicenseState NotActivated { get; } =
        new() { Status = LicenseStatus.NotActivated, Message = "No licence activated." };

    /// <summary>
    /// Status alone drives IsEntitled, NeedsAttention and StatusText. The edition, expiry and
    /// licensee texts read Claims instead.
    /// </summary>
    public required LicenseStatus Status { get; init; }

    /// <summary>Null unless a token has been verified.</summary>
    public LicenseClaims? Claims { get; init; }

    /// <summary>When the online server last checked this token. Null if never checked online.</summary>
    public DateTimeOffset? LastVerified { get; init; }

    /// <summary>Plain-English status shown to the user.</summary>
    public string Message { get; init; } = string.Empty;

    // ---- Derived ----

    /// <summary>True when the user is currently entitled to paid features.</summary>
    public bool IsEntitled => Status is LicenseStatus.Valid
        or LicenseStatus.Unverified
        or LicenseStatus.PendingActivation;

    /// <summary>True when the user should be told something needs attention — but the
    /// app itself keeps running either way.</summary>
    public bool NeedsAttention => Status is LicenseStatus.Unverified
        or LicenseStatus.Expired
        or LicenseStatus.PendingActivation;

    /// <summary>
    /// Null Claims and any edition outside the four named ones both show as "Unlicensed", whatever
    /// Status says.
    /// </summary>
    public string EditionName => Claims?.Edition switch
    {
        LicenseEdition.Personal => "Personal",
        LicenseEdition.Professional => "Professional",
        LicenseEdition.Enterprise => "Enterprise",
        LicenseEdition.Trial => "Trial",
        _ => "Unlicensed"
    };

    /// <summary>
    /// Exactly what users complain about not being able to find: what period the
    /// licence covers and when it ends. Handles lifetime and no-licence cases rather
    /// than rendering a million days or a null date.
    /// </summary>
    public string ExpiryText => Claims is null ? "—"
        : Claims.IsLifetime ? "Lifetime"
        : Claims.ExpiresAt.ToLocalTime().ToString("yyyy-MM-dd");

    /// <summary>
    /// NotActivated, and any status not listed, falls through to "Not licensed". Unverified and
    /// PendingActivation still read as licensed, in line with IsEntitled.
    /// </summary>
    public string StatusText => Status switch
    {
        LicenseStatus.Valid => "Licensed",
        LicenseStatus.Unverified => "Licensed (unverified)",
        LicenseStatus.PendingActivation => "Licensed (pending confirmation)",
        LicenseStatus.Expired => "Expired",
        LicenseStatus.MachineMismatch => "Machine mismatch",
        LicenseStatus.Invalid => "Invalid",
        LicenseStatus.Revoked => "Revoked",
        _ => "Not licensed"
    };

    /// <summary>
    /// Null and empty both render as a dash, so a blank field never shows.
    /// </summary>
    public string LicenseeText => Claims?.LicenseeName is { Length: > 0 } n ? n : "—";
    public string LicenseeEmailText => Claims?.LicenseeEmail is { Length: > 0 } e ? e : "—";

    /// <summary>For display only. Never the full key.</summary>
    public string MaskedKeyText => Claims?.KeyFingerprint is { Length: > 0 } f
        ? "••••-••••-••••-" + f
        : "—";
}
