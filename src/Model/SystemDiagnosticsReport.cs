namespace CyteBex.Core.Model;

/// <summary>
/// A point-in-time snapshot of host configuration and state, produced by a
/// diagnostics scan.
/// </summary>
public sealed record SystemDiagnosticsReport
{
    public required DateTimeOffset GeneratedAt { get; init; }

    /// <summary>
    /// True when the scan completed; when false, <see cref="FailureReason"/>
    /// explains why.
    /// </summary>
    public required bool Success { get; init; }

    public string? FailureReason { get; init; }

    /// <summary>
    /// Findings the operator should look at. Empty when everything is nominal.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Non-actionable context about the host.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();

    /// <summary>
    /// A failed report never counts as having no findings, even though its lists are empty.
    /// </summary>
    public bool HasNoFindings => Success && Warnings.Count == 0 && Notes.Count == 0;

    public bool HasWarnings => Warnings.Count > 0;

    /// <summary>
    /// Stamps local time; Warnings and Notes stay empty, so HasWarnings is false for a failed
    /// report.
    /// </summary>
    public static SystemDiagnosticsReport Failed(string reason) => new()
    {
        GeneratedAt = DateTimeOffset.Now,
        Success = false,
        FailureReason = reason,
    };
}
