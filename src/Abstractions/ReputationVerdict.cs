using System.Collections.Immutable;

namespace CyteBex.Core.Abstractions;

/// <summary>
/// Result of a reputation lookup against the configured providers.
/// </summary>
public sealed record ReputationVerdict
{
    /// <summary>The single address the verdict was computed for.</summary>
    public required string Address { get; init; }

    /// <summary>Composite trust band.</summary>
    public ReputationBand Band { get; init; }

    /// <summary>Reputation score from the primary provider, or null when unavailable.</summary>
    public double? Score { get; init; }

    /// <summary>Reverse-DNS hostname, if any.</summary>
    public string? Hostname { get; init; }

    /// <summary>Owning organization's display name.</summary>
    public string? Organization { get; init; }

    /// <summary>ASN string, if reported.</summary>
    public string? Asn { get; init; }

    /// <summary>True when the address is a known cloud / hosting provider's range.</summary>
    public bool IsCloudProvider { get; init; }

    /// <summary>Cloud provider's display name, when <see cref="IsCloudProvider"/> is true.</summary>
    public string? CloudProviderName { get; init; }

    /// <summary>AbuseIPDB confidence, if available.</summary>
    public int? AbuseConfidenceScore { get; init; }

    /// <summary>Free-form notes the providers attached.</summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();

    /// <summary>When the verdict was assembled.</summary>
    public DateTimeOffset CheckedAt { get; init; }

    /// <summary>Construct a minimal verdict for an address we couldn't reach a provider for.</summary>
    public static ReputationVerdict Unverified(string address, string reason, DateTimeOffset checkedAt) =>
        new()
        {
            Address = address,
            Band = ReputationBand.Unverified,
            Notes = [reason],
            CheckedAt = checkedAt,
        };
}

/// <summary>
/// Reputation settings.
/// </summary>
public sealed record ReputationSettings
{
    /// <summary>True when the reputation provider chain is enabled.</summary>
    public bool IsEnabled { get; init; }

    /// <summary>True when an AbuseIPDB API key is configured.</summary>
    public bool HasAbuseIpDbKey { get; init; }

    /// <summary>True when an IPinfo.io API token is configured.</summary>
    public bool HasIpInfoToken { get; init; }
}
