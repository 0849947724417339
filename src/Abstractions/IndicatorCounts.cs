namespace CyteBex.Core.Abstractions;

/// <summary>Per-kind indicator counts for the live cache.</summary>
public sealed record IndicatorCounts(int IpAddresses, int Domains, int FileHashes, int TlsFingerprints)
{
    /// <summary>
    /// Recomputed on each read; counts 3, 2, 1, 0 give 6.
    /// </summary>
    public int Total => IpAddresses + Domains + FileHashes + TlsFingerprints;

    public static IndicatorCounts Empty { get; } = new(0, 0, 0, 0);
}
