namespace CyteBex.Core.Model;

/// <summary>A single running process as seen by the host OS at one moment.</summary>
public sealed record ProcessSnapshot
{
    public required int ProcessId { get; init; }
    public required string Name { get; init; }

    /// <summary>
    /// Empty rather than null when not set, so readers need no null check.
    /// </summary>
    public string CommandLine { get; init; } = string.Empty;
}
