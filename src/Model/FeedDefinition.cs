namespace CyteBex.Core.Model;

/// <summary>
/// Describes a threat-intelligence feed the agent can download and refresh.
/// </summary>
public sealed record FeedDefinition
{
    /// <summary>A stable, unique identifier for the feed.</summary>
    public required string Id { get; init; }

    /// <summary>The display name of the feed.</summary>
    public required string Name { get; init; }

    /// <summary>The HTTPS location of the feed data.</summary>
    public required Uri Url { get; init; }

    /// <summary>The format and content of the feed.</summary>
    public required FeedKind Kind { get; init; }

    /// <summary>A short description of what the feed contains.</summary>
    public required string Description { get; init; }

    /// <summary>How often the feed should be downloaded again.</summary>
    public required TimeSpan RefreshInterval { get; init; }

    /// <summary>
    /// Gets the kind of indicator this feed produces, derived from <see cref="Kind"/>.
    /// </summary>
    public IndicatorType IndicatorType => Kind switch
    {
        FeedKind.DomainList => IndicatorType.Domain,
        FeedKind.HashList => IndicatorType.FileHash,
        FeedKind.SslFingerprintCsv or FeedKind.Ja3Csv => IndicatorType.TlsFingerprint,
        _ => IndicatorType.IpAddress,
    };
}
