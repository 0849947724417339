using System;
using System.Collections.Generic;

namespace CyteBex.Core.Abstractions
{
    /// <summary>One row in an FTP file listing.</summary>
    public sealed record FtpEntry(
        string Name,
        string FullPath,
        bool IsDirectory,
        long? SizeBytes,
        DateTimeOffset? Modified);

    /// <summary>
    /// The outcome of an attempted FtpConnect. Exactly one of Session/Error is
    /// meaningful: Session is non-null on success, Error carries a human-readable
    /// reason otherwise.
    /// </summary>
    public sealed record FtpConnectResult(IFtpSession? Session, string? Error);

    /// <summary>
    /// One side of the commander's dual-pane layout. Sort/view modes are stored as
    /// plain strings so this model stays free of any UI-toolkit enum.
    /// </summary>
    public sealed record CommanderPanelState(string? Path = null, string SortMode = "Name", string ViewMode = "Detailed");

    /// <summary>
    /// The commander's persisted layout, preserved across restarts.
    /// <see cref="Default"/> holds every property's shipped default.
    /// </summary>
    public sealed record GuardianCommanderSettings(
        CommanderPanelState? Left = null,
        CommanderPanelState? Right = null,
        bool ConfirmBeforeDelete = true,
        bool RememberSession = true,
        string ColorPreset = "Classic")
    {
        /// <summary>
        /// Built once and returned as the same instance on every read. Its Left and Right panels
        /// are null here, not default panel states, so readers must handle a missing panel
        /// themselves. The other values are ConfirmBeforeDelete and RememberSession true and
        /// ColorPreset "Classic". Because positional record properties are init-only, callers
        /// cannot alter this shared instance; a `with` expression such as `Default with {
        /// ColorPreset = "Dark" }` builds a new copy instead.
        /// </summary>
        public static GuardianCommanderSettings Default { get; } = new();
    }

    /// <summary>
    /// One parsed line of a hosts file — the unit the hosts editor displays and
    /// round-trips. Classified into a valid mapping (<see cref="IpAddress"/> +
    /// <see cref="Hostname"/>), a comment, or a blank. <see cref="RawLine"/> keeps the
    /// line verbatim so serialization can round-trip it, including lines the parser
    /// cannot interpret. Pure: no IO.
    /// </summary>
    public sealed record HostsEntry(
        int LineNumber,
        string RawLine,
        string? IpAddress,
        string? Hostname,
        bool IsComment,
        bool IsBlank,
        bool IsDefault);

    /// <summary>
    /// An immutable, read-only snapshot of a parsed hosts file. Carries the source
    /// <see cref="Path"/>, the parsed <see cref="Entries"/>, the number of custom mappings,
    /// an <see cref="IsEssentiallyDefault"/> flag, and an optional <see cref="ReadError"/>.
    /// Pure: no IO.
    /// </summary>
    public sealed record HostsFileSnapshot(
        string Path,
        IReadOnlyList<HostsEntry> Entries,
        int CustomMappingCount,
        bool IsEssentiallyDefault,
        string? ReadError = null);
}
