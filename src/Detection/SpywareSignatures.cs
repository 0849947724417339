using System.Collections.Frozen;

namespace CyteBex.Core.Detection;

/// <summary>
/// Indicators of spyware, RATs and cryptocurrency miners. Covers the concepts the original
/// CyteBex spyware/mining guard used: a name/behaviour signature plus a CPU-usage
/// heuristic for miners specifically (the one category where resource use, not just identity,
/// is the tell).
/// </summary>
public static class SpywareSignatures
{
    /// <summary>
    /// A process hammering the CPU is worth a look after the machine has been idle -
    /// cryptocurrency miners are the canonical reason for this check in the original tool,
    /// since a miner's tell is sustained, near-total CPU use rather than an unusual name.
    /// </summary>
    public const double MinerCpuThresholdPercent = 75;

    /// <summary>
    /// Known spyware/RAT/miner executable names. Catches the default-named build of a
    /// well-known tool - a trivially modified copy goes undetected here, which is why
    /// <see cref="IsSuspiciousAutorun"/> and the miner CPU heuristic exist as complements.
    /// </summary>
    public static readonly FrozenSet<string> ProcessNames = new[]
    {
        // Remote-access trojans and keyloggers
        "njrat", "nanocore", "darkcomet", "quasar", "asyncrat", "remcos", "ammyy",
        "hawkeye", "formbook", "lokibot", "azorult", "agent tesla",
        // Stalkerware and consumer spyware
        "mspy", "hoverwatch", "flexispy", "ardamax", "revealer", "spyrix",
        // Cryptocurrency miners
        "xmrig", "minerd", "cpuminer", "cgminer", "bfgminer", "nicehash",
        "claymore", "phoenixminer",
        // Network/lateral-movement staples that have no legitimate background presence on a home PC
        "nc", "ncat", "socat", "psexec", "paexec", "wmiexec", "plink",
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// File extensions that would have to be launched each logon to persist via a Run key or
    /// AppInit_DLLs - a legitimate installer sets a proper app identity and does NOT normally
    /// need a bare <c>notepad.exe evil.vbs</c>-style persistence entry like this.
    /// </summary>
    public static readonly FrozenSet<string> SuspiciousStartupExtensions = new[]
    {
        ".vbs", ".ps1", ".bat", ".cmd", ".js", ".jse", ".wsf", ".scr", ".pif",
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Fragments that, combined with <see cref="SuspiciousStartupExtensions"/>, make a
    /// startup entry worth a closer look - a script living directly in <c>%TEMP%</c> or
    /// started via PowerShell is the shape a sideloaded persistence entry takes, while a
    /// legitimate vendor updater lives under Program Files, never a temp folder.
    /// </summary>
    public static readonly string[] SuspiciousAutorunMarkers = ["temp", "powershell", "wscript", "cscript", "mshta", "regsvr32", ".vbs", ".ps1", ".bat", ".js"];

    /// <summary>
    /// Markers of a legitimate, trusted location - a command containing ONE of these stays
    /// under-flagged on purpose: most of Windows' own built-in startup entries live under
    /// <c>%WINDIR%</c>/System32, and flagging those would make this check useless in
    /// practice (a known, documented tradeoff of this sort of heuristic).
    /// </summary>
    public static readonly string[] TrustedAutorunMarkers = ["program files", "windows", "system32", "microsoft"];

    /// <summary>
    /// Whether a startup entry's launch command looks like it belongs to spyware/adware
    /// rather than a normal, trusted program - see <see cref="SuspiciousAutorunMarkers"/>/
    /// <see cref="TrustedAutorunMarkers"/>.
    /// </summary>
    public static bool IsSuspiciousAutorun(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return false;
        }

        // Trusted markers are checked first and win outright, and they match anywhere in the text.
        // So "C:\Windows\System32\wscript.exe %TEMP%\x.vbs" returns false, and so does any command
        // whose user or folder name happens to contain "windows" or "microsoft".
        foreach (var trusted in TrustedAutorunMarkers)
        {
            if (command.Contains(trusted, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        // Any single marker is enough. Example: "C:\Users\a\AppData\Local\Temp\run.vbs" contains
        // "temp" and ".vbs" and no trusted marker, so it is flagged. Because this is a substring
        // match, "temp" also fires inside words such as "template".
        foreach (var suspicious in SuspiciousAutorunMarkers)
        {
            if (command.Contains(suspicious, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // A command with neither kind of marker is not flagged. Blank input returned false earlier
        // for the same reason.
        return false;
    }

    /// <summary>
    /// Whether <paramref name="processName"/> is one of the well-known spyware/miner/RAT
    /// names in <see cref="ProcessNames"/> - delegates to <see cref="ThreatSignatures"/>'
    /// normalization so paths and <c>.exe</c> suffixes are handled consistently.
    /// </summary>
    public static bool IsKnownSpyware(string? processName) =>
        ProcessNames.Contains(ThreatSignatures.NormalizeProcessName(processName));
}
