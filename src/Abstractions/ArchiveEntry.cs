/*
 * Describes one archive item by name, directory flag and optional byte size.
 */
namespace CyteBex.Core.Abstractions;

public sealed record ArchiveEntry(
    string Name,
    bool IsDirectory,
    long? SizeBytes);
