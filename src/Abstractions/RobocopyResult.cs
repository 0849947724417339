namespace CyteBex.Core.Abstractions;

/// <summary>
/// Outcome of one robocopy invocation.
/// </summary>
/// <param name="Succeeded">True when the robocopy session succeeded.</param>
/// <param name="ExitCode">Raw robocopy exit code.</param>
/// <param name="Output">Captured output of the run.</param>
public sealed record RobocopyResult(bool Succeeded, int ExitCode, string Output);
