namespace CyteBex.Core.Abstractions;

/// <summary>A persistence mechanism enumerated by the local startup audit.</summary>
public sealed record StartupItem
{
    public required StartupSource Source { get; init; }

    /// <summary>Registry value name / .lnk path / scheduled-task path.</summary>
    public required string Location { get; init; }

    public required string Name { get; init; }

    public required string Command { get; init; }

    public bool IsEnabled { get; init; } = true;

    /// <summary>
    /// Command and IsEnabled are left out, so items differing only in those share a key.
    /// </summary>
    public string Key => $"{Source}:{Location}:{Name}";
}
