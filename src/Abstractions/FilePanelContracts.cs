/*
 * Immutable records that carry file panel data: directory entries, content previews and drive
 * capacity, with nullable size and modification time.
 */
namespace CyteBex.Core.Abstractions;

public sealed record FilePanelEntry(
	string Name,
	string FullPath,
	bool IsDirectory,
	bool IsArchive,
	long? SizeBytes,
	DateTimeOffset? Modified);

public sealed record FilePreview(
	bool IsImage,
	bool IsText,
	string? Text,
	bool Truncated);

public sealed record DriveSpace(
	long TotalBytes,
	long FreeBytes);
