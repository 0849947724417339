/*
 * Turns hosts-file lines into a snapshot that keeps every line in order and counts the lines that
 * differ from a default file. Each line becomes one entry with its 1-based number and raw text.
 * Only lines with an address and a hostname carry those two values. The count includes malformed
 * lines and mappings whose first hostname is not in the default set. The snapshot's last flag is
 * true only when that count is zero.
 */
namespace CyteBex.Core.Abstractions;

public static class HostsFileParser
{
    /// <summary>
    /// Matching ignores case, so "LocalHost" also counts as a default hostname.
    /// </summary>
    public static readonly IReadOnlySet<string> DefaultHostnames = new HashSet<string>(
        StringComparer.OrdinalIgnoreCase)
    {
        "localhost"
    };

    public static HostsFileSnapshot Parse(
        string path,
        IReadOnlyList<string> lines)
    {
        var entries = new List<HostsEntry>(lines.Count);
        var changedEntryCount = 0;

        for (var index = 0; index < lines.Count; index++)
        {
            var raw = lines[index];
            var trimmed = raw.Trim();
            // Entry numbers start at 1, so the first line is entry 1.
            var lineNumber = index + 1;

            // Whitespace-only lines are kept with their raw text, so the snapshot still lists
            // every line of the file.
            if (trimmed.Length == 0)
            {
                entries.Add(new HostsEntry(
                    lineNumber,
                    raw,
                    null,
                    null,
                    false,
                    true,
                    true));
                continue;
            }

            if (trimmed.StartsWith('#'))
            {
                entries.Add(new HostsEntry(
                    lineNumber,
                    raw,
                    null,
                    null,
                    true,
                    false,
                    true));
                continue;
            }

            var contentWithoutComment = trimmed.Split('#', 2)[0].Trim();
            var parts = contentWithoutComment.Split(
                new[] { ' ', '\t' },
                StringSplitOptions.RemoveEmptyEntries);

            // A line with fewer than two fields, such as a lone address, is kept without address
            // or hostname and counted as a change.
            if (parts.Length < 2)
            {
                entries.Add(new HostsEntry(
                    lineNumber,
                    raw,
                    null,
                    null,
                    false,
                    false,
                    false));
                changedEntryCount++;
                continue;
            }

            var ipAddress = parts[0];
            var hostname = parts[1];
            var isDefault = DefaultHostnames.Contains(hostname);

            entries.Add(new HostsEntry(
                lineNumber,
                raw,
                ipAddress,
                hostname,
                false,
                false,
                isDefault));

            if (!isDefault)
            {
                changedEntryCount++;
            }
        }

        return new HostsFileSnapshot(
            path,
            entries,
            changedEntryCount,
            changedEntryCount == 0);
    }
}
