namespace CyteBex.Core.Abstractions;

/// <summary>
/// Outcome of a reputation check for a single file.
/// </summary>
public sealed record FileReputationVerdict
{
	public required string Sha256 { get; init; }
	public FileReputationBand Band { get; init; } = FileReputationBand.Unknown;
	public int? TrustScore { get; init; }
	public string? Source { get; init; }
	public string? Family { get; init; }
	public string? KnownFileName { get; init; }
	public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
	public DateTimeOffset CheckedAt { get; init; }

	/// <summary>
	/// Carries only the hash and check time; score, source and names stay null and notes empty.
	/// </summary>
	public static FileReputationVerdict UnknownFor(string sha256, DateTimeOffset checkedAt) =>
		new()
		{
			Sha256 = sha256,
			Band = FileReputationBand.Unknown,
			CheckedAt = checkedAt,
		};
}

/// <summary>
/// Switch for the reputation cross-check.
/// </summary>
public sealed record FileReputationSettings
{
	/// <summary>
	/// Checking stays on unless a settings value turns it off.
	/// </summary>
	public bool IsEnabled { get; init; } = true;
}
