using System;
using System.Collections.Frozen;
using System.Linq;
using System.Text.RegularExpressions;

namespace CyteBex.Core.Detection;

/// <summary>
/// Static, read-only signature bank shared by the host and network inspectors.
/// Patterns are source-generated, so they are built once at compile time rather
/// than re-parsed on every scan cycle.
/// </summary>
public static partial class ThreatSignatures
{
    private const string ShippedImageName = "cytebex";

    public static readonly FrozenSet<int> SuspiciousPorts = new[]
    {
        4444, 1337, 31337, 12345, 54321, 9001, 6667, 6666, 5555, 7777, 9999, 8888
    }.ToFrozenSet();

    public static readonly FrozenSet<int> LateralMovementPorts = new[]
    {
        445, 135, 139, 3389, 5985, 5986, 22, 23, 1433, 1521, 5432, 3306, 6379, 27017
    }.ToFrozenSet();

    /// <summary>
    /// Process images always treated as benign.
    /// </summary>
    public static readonly FrozenSet<string> SafeProcesses = new[]
    {
        "svchost.exe", "system", "lsass.exe", "services.exe", "wininit.exe",
        "csrss.exe", "winlogon.exe", "explorer.exe",
        "chrome.exe", "firefox.exe", "msedge.exe",
        "python.exe", "pythonw.exe", "python3",
        // Linux daemons
        "systemd", "networkmanager", "dhclient", "wpa_supplicant", "chrome", "firefox",
        // Modern Windows core utilities.
        "backgroundtaskhost.exe", "searchhost.exe"
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Microsoft-signed binaries adversaries routinely abuse (LOLBins). Unlike
    /// <see cref="SafeProcesses"/>, these still receive the suspicious command-line
    /// analysis — invoking them is normal; invoking them <em>maliciously</em> is not.
    /// </summary>
    public static readonly FrozenSet<string> LivingOffTheLandBinaries = new[]
    {
        "cmd.exe", "powershell.exe", "pwsh.exe", "wscript.exe", "cscript.exe",
        "mshta.exe", "rundll32.exe", "regsvr32.exe", "certutil.exe", "bitsadmin.exe",
        "wmic.exe", "msbuild.exe", "installutil.exe", "msiexec.exe"
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Lookups compare normalized names, so "Chrome.EXE", "chrome.exe" and "chrome" all match.
    /// Entries that normalize to the same name, such as "chrome.exe" and "chrome", collapse into
    /// one.
    /// </summary>
    private static readonly FrozenSet<string> NormalizedSafeProcesses =
        SafeProcesses.Select(NormalizeProcessName).ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    private static readonly FrozenSet<string> NormalizedLolbins =
        LivingOffTheLandBinaries.Select(NormalizeProcessName).ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>Resolves the image name the agent is actually running under,
    /// falling back to the shipped name when the process path is unavailable.</summary>
    private static string ResolveOwnProcessImage()
    {
        // Both a missing path and an InvalidOperationException fall back to the shipped name.
        try
        {
            var path = Environment.ProcessPath;
            // For "/opt/ng/agent.exe" this yields "agent", which is later compared against
            // normalized input.
            return string.IsNullOrEmpty(path)
                ? ShippedImageName
                : NormalizeProcessName(System.IO.Path.GetFileNameWithoutExtension(path));
        }
        catch (InvalidOperationException)
        {
            return ShippedImageName;
        }
    }

    /// <summary>True when the name matches either the shipped image name or the
    /// image the agent is currently running under.</summary>
    public static bool IsOwnProcess(string? processName)
    {
        if (string.IsNullOrWhiteSpace(processName)) return false;
        var name = NormalizeProcessName(processName);
        return name.Equals(ShippedImageName, StringComparison.OrdinalIgnoreCase)
            || name.Equals(OwnProcessImage, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null or blank input normalizes to an empty name that no listed entry produces, so the result
    /// is false.
    /// </summary>
    public static bool IsSafeProcess(string? processName)
        => IsOwnProcess(processName) || NormalizedSafeProcesses.Contains(NormalizeProcessName(processName));

    public static bool IsLivingOffTheLandBinary(string? processName)
        => NormalizedLolbins.Contains(NormalizeProcessName(processName));

    /// <summary>Strips the trailing <c>.exe</c> only, so names containing
    /// interior dots are kept intact.</summary>
    public static string NormalizeProcessName(string? processName)
    {
        if (string.IsNullOrWhiteSpace(processName)) return string.Empty;
        const string Extension = ".exe";
        // Trimming comes first, so " CMD.EXE " still loses its extension and becomes "CMD". Only
        // one trailing ".exe" is removed, so "a.exe.exe" becomes "a.exe".
        var name = processName.Trim();
        return name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)
            ? name[..^Extension.Length]
            : name;
    }

    /// <summary>Command-line rules, most specific first.</summary>
    public static IReadOnlyList<Regex> SuspiciousCommandLines { get; } =
    [
        EncodedCommand(), InvokeExpression(), DownloadCradle(), ShadowCopyDeletion(),
        WmicShadowCopyDeletion(), BootConfigTampering(), HiddenWindow(), ExecutionPolicyBypass(),
        CredentialDumping()
    ];

    /// <summary>Markers with no provenance of their own. Alone they
    /// indicate little — <c>-w hidden</c> is also how many helpers,
    /// autoupdaters and build scripts are spawned.</summary>
    public static IReadOnlyList<Regex> LowSpecificityCommandLines { get; } =
    [
        HiddenWindow(), ExecutionPolicyBypass()
    ];

    /// <summary>
    /// At least 20 Base64 characters must follow the switch, so a bare or short argument does not
    /// match.
    /// </summary>
    [GeneratedRegex(@"(-enc|-encodedcommand)\s+[A-Za-z0-9+/=]{20,}", RegexOptions.IgnoreCase)]
    private static partial Regex EncodedCommand();

    [GeneratedRegex(@"invoke-(expression|iex|webrequest)", RegexOptions.IgnoreCase)]
    private static partial Regex InvokeExpression();

    [GeneratedRegex(@"downloadstring|downloadfile", RegexOptions.IgnoreCase)]
    private static partial Regex DownloadCradle();

    /// <summary>
    /// The terms must appear in this order on one line, as in "vssadmin delete shadows /all /quiet",
    /// because without RegexOptions.Singleline "." does not match a newline.
    /// </summary>
    [GeneratedRegex(@"vssadmin.*delete.*shadows", RegexOptions.IgnoreCase)]
    private static partial Regex ShadowCopyDeletion();

    /// <summary>
    /// Follows the same ordering and single-line rule as the vssadmin pattern.
    /// </summary>
    [GeneratedRegex(@"wmic.*shadowcopy.*delete", RegexOptions.IgnoreCase)]
    private static partial Regex WmicShadowCopyDeletion();

    [GeneratedRegex(@"bcdedit.*(recoveryenabled|bootstatuspolicy)", RegexOptions.IgnoreCase)]
    private static partial Regex BootConfigTampering();

    /// <summary>
    /// Also listed in LowSpecificityCommandLines.
    /// </summary>
    [GeneratedRegex(@"-nop\s+-w\s+hidden|-windowstyle\s+hidden", RegexOptions.IgnoreCase)]
    private static partial Regex HiddenWindow();

    [GeneratedRegex(@"bypass.*executionpolicy|executionpolicy.*bypass", RegexOptions.IgnoreCase)]
    private static partial Regex ExecutionPolicyBypass();

    [GeneratedRegex(@"mimikatz|sekurlsa|lsadump", RegexOptions.IgnoreCase)]
    private static partial Regex CredentialDumping();

    /// <summary>
    /// Static initializers run in declaration order, so this is set last. No earlier initializer
    /// reads it, and one that did would see null.
    /// </summary>
    public static readonly string OwnProcessImage = ResolveOwnProcessImage();
}
