namespace CyteBex.Core.Model;

/// <summary>
/// State of one mounted volume.
/// </summary>
public sealed record DiskSpec(
    string Name,
    string FileSystem,
    long TotalBytes,
    long UsedBytes,
    long FreeBytes)
{
    /// <summary>
    /// Non-positive totals give 0 instead of dividing by zero; 25 of 100 bytes gives 25.0.
    /// </summary>
    public double UsedPercent => TotalBytes <= 0 ? 0 : UsedBytes * 100.0 / TotalBytes;
}
