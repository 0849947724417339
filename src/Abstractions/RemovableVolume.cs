namespace CyteBex.Core.Abstractions;

/// <summary>
/// Snapshot of one removable drive on the host.
/// </summary>
public sealed record RemovableVolume(string RootPath, string Label, long TotalBytes);
