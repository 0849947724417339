namespace CyteBex.Core.Model;

public enum AdapterKind
{
    Other,
    Lan,
    WiFi,
    Bluetooth
}

public enum DiskHealthStatus
{
    Unknown,
    Healthy,
    Warning,
    Unhealthy
}

/// <summary>
/// What a feed carries; the kind decides how the contents are parsed.
/// </summary>
public enum FeedKind
{
    /// <summary>
    /// IpList is the zero value, so an unset kind parses as an IP list.
    /// </summary>
    IpList,
    DomainList,
    HashList,
    DShield,
    C2IntelCsv,
    IpSum,
    SslFingerprintCsv,
    Ja3Csv
}

/// <summary>
/// The shape of threat intelligence the package uses.
/// </summary>
public enum IndicatorType
{
    IpAddress,
    Domain,
    FileHash,
    TlsFingerprint
}

public enum VulnerabilitySeverity
{
    /// <summary>
    /// Medium is the zero value and there is no lower member, so a default severity reads as
    /// Medium.
    /// </summary>
    Medium,
    High,
    Critical
}
