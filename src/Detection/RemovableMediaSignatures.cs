using System.Collections.Frozen;
using System.Text.RegularExpressions;

namespace CyteBex.Core.Detection;

/// <summary>
/// Indicators of malicious content on flash drives, SD cards and other removable media -
/// the classic path onto an otherwise patched machine is an attacker with physical or
/// momentary access pre-loading a drive with an autorun-triggering or double-extension
/// payload.
/// </summary>
public static partial class RemovableMediaSignatures
{
    /// <summary>
    /// The file a drive's root must NOT carry - Windows' legacy AutoRun mechanism.
    /// </summary>
    public const string AutorunFileName = "autorun.inf";

    /// <summary>
    /// A file whose REAL extension is hidden behind an innocuous-looking one - e.g.
    /// <c>invoice.pdf.exe</c>, <c>photo.jpg.scr</c> - a long-standing social-engineering
    /// trick, worth flagging on its own rather than relying on the outer extension alone.
    /// </summary>
    [GeneratedRegex(
        @"\.(pdf|doc|docx|xls|xlsx|jpg|jpeg|png|gif|txt|zip|rar|mp3|mp4)\.(exe|dll|bat|cmd|scr|pif|vbs|js|ps1|com|hta)$",
        RegexOptions.IgnoreCase)]
    public static partial Regex DoubleExtension();

    /// <summary>
    /// Extensions that execute or interpret code outside a browser sandbox, and so are
    /// worth a second look on a removable drive regardless of where they appear on it.
    /// </summary>
    public static readonly FrozenSet<string> DangerousExtensions = new[]
    {
        ".exe", ".dll", ".bat", ".cmd", ".vbs", ".ps1", ".js", ".jse", ".wsf",
        ".scr", ".pif", ".lnk", ".inf", ".hta", ".msi", ".docm", ".xlsm", ".iso",
        // OneNote's embedded-object trick has no file extension of its own to match on -
        // real content lives inside .one, which this list would otherwise miss entirely.
        ".img", ".one",
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Folder names that indicate a project's generated or dependency content rather than
    /// anything a user authored themselves - there is a large documented base rate of
    /// legitimate-but-suspicious-looking binaries (updaters, auto-generated installers and
    /// the like) inside exactly these locations, so file scans skip them.
    /// </summary>
    public static readonly FrozenSet<string> GeneratedOrDependencyFolders = new[]
    {
        "node_modules", ".git", ".vs", "bin", "obj", "dist", "build",
        "packages", ".nuget", "vendor", "publish", "ngtest",
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Whether any segment of <paramref name="path"/> is one of
    /// <see cref="GeneratedOrDependencyFolders"/>, splitting on either path separator.
    /// </summary>
    public static bool IsInGeneratedOrDependencyFolder(string path)
    {
        // Both separators are split on, so "E:\x\node_modules\y" and "E:/x/node_modules/y" are
        // handled the same. Each segment has to match a whole folder name, case-insensitively:
        // "BIN" matches, but "binaries" and "my_build" do not. Empty segments from doubled or
        // leading separators never match. The last segment is the file name itself, so a file
        // called "build" also counts.
        foreach (var segment in path.Split(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar))
        {
            if (GeneratedOrDependencyFolders.Contains(segment))
            {
                return true;
            }
        }

        return false;
    }
}
