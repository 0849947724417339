/*
 * Holds a fixed, case-insensitive table from bare program names to a ProcessFact record with three
 * plain-English text fields, and answers lookups through For. A caller's name first goes through
 * ThreatSignatures.NormalizeProcessName, and the result is then matched against the table keys.
 * Spyware name checks use the same normaliser, so both lookups reduce names to keys in the same
 * way. A lookup succeeds only when the normalised name equals one of the bare keys below, ignoring
 * case. The table is built once and never changes, so there is no setup step or call order to
 * follow.
 */
using System.Collections.Frozen;
using System.Collections.Generic;

namespace CyteBex.Core.Detection;

/// <summary>
/// Plain-English background for a handful of well-known Windows programs that are
/// legitimate in themselves but widely abused by attackers precisely BECAUSE they are
/// already signed, already installed, and already on the machine.
///
/// Distinct from <see cref="SpywareSignatures"/>: that is a BLOCKLIST of hacker tools that
/// have no legitimate purpose at all. These are the opposite - a fact sheet shown when one
/// of these trusted binaries turns up somewhere unexpected, so a non-technical reader can
/// tell "this is a real part of Windows doing its job" from "this is a real part of Windows
/// being used against you" without needing the underlying technical knowledge themselves.
/// </summary>
public static class ProcessKnowledgeBase
{
    /// <summary>
    /// The table is filled from an index initializer and then frozen, so a repeated key silently
    /// replaces the earlier entry instead of throwing. OrdinalIgnoreCase is given both to the
    /// builder dictionary and to ToFrozenDictionary, so "CMD", "Cmd" and "cmd" all reach the same
    /// record. Keys carry no ".exe" suffix and no folder. A new entry is only found if its key
    /// matches the form NormalizeProcessName produces. Each lookup of a key returns the same
    /// ProcessFact instance.
    /// </summary>
    private static readonly FrozenDictionary<string, ProcessFact> Facts = new Dictionary<string, ProcessFact>(
        StringComparer.OrdinalIgnoreCase)
    {
        ["cmd"] = new(
            WhatItIs: "Windows' command-line interpreter - present on every Windows machine, running " +
                      "batch scripts and one-off commands.",
            WhyItsTrusted: "Signed by Microsoft and launched constantly by legitimate scripts, installers " +
                           "and IT tooling.",
            WhyAttackersAbuseIt: "Used to chain together download-and-run one-liners, or to launch other " +
                                 "tools on this list with obfuscated arguments."),

        ["powershell"] = new(
            WhatItIs: "Windows' scripting and automation shell, used for everything from Group Policy " +
                      "scripts to routine admin tasks.",
            WhyItsTrusted: "Signed by Microsoft and present by default on every modern Windows install; " +
                           "heavily used by legitimate IT automation.",
            WhyAttackersAbuseIt: "Its -EncodedCommand option runs a Base64-obfuscated script with no file " +
                                 "ever written to disk, and Invoke-Expression can download and run code " +
                                 "straight from the internet in memory - a favourite for malware that " +
                                 "leaves nothing for antivirus to scan."),

        ["pwsh"] = new(
            WhatItIs: "The modern, cross-platform version of PowerShell (installed separately from the " +
                      "classic Windows one).",
            WhyItsTrusted: "Signed by Microsoft; used the same legitimate way as powershell.exe.",
            WhyAttackersAbuseIt: "Same abuse pattern as powershell.exe - encoded, in-memory commands that " +
                                 "never touch disk as a file."),

        ["wscript"] = new(
            WhatItIs: "Windows Script Host's GUI launcher, runs VBScript/JScript (.vbs/.js) files.",
            WhyItsTrusted: "Ships with every copy of Windows for legacy automation and logon scripts.",
            WhyAttackersAbuseIt: "A classic phishing payload: a .vbs attachment double-clicked by a user " +
                                 "runs through wscript.exe and downloads the real malware."),

        ["cscript"] = new(
            WhatItIs: "Windows Script Host's command-line launcher - the same engine as wscript.exe, " +
                      "run from a console instead of double-clicked.",
            WhyItsTrusted: "Ships with every copy of Windows for legacy automation and logon scripts.",
            WhyAttackersAbuseIt: "Same script-based delivery risk as wscript.exe, typically driven from a " +
                                 "batch file or scheduled task instead of a double-click."),

        ["mshta"] = new(
            WhatItIs: "Runs HTML Application (.hta) files - effectively a stripped-down Internet Explorer " +
                      "that can execute local script with full trust.",
            WhyItsTrusted: "Ships with Windows, historically used for small internal helper dialogs.",
            WhyAttackersAbuseIt: "A single .hta file, delivered by email or a malicious link, runs " +
                                 "arbitrary script with none of a browser's usual sandboxing."),

        ["rundll32"] = new(
            WhatItIs: "Loads and runs a specific function exported from a DLL file.",
            WhyItsTrusted: "Used constantly by Windows itself and by installed software to run small " +
                           "pieces of code from a shared library.",
            WhyAttackersAbuseIt: "Attackers point it at a malicious DLL, sometimes disguised with a " +
                                 "legitimate-looking name, to run code without ever dropping a standalone " +
                                 ".exe."),

        ["regsvr32"] = new(
            WhatItIs: "Registers or unregisters a DLL as a COM component.",
            WhyItsTrusted: "Used by ordinary installers to register legitimate software components.",
            WhyAttackersAbuseIt: "Can fetch and execute a script directly from a remote URL (the " +
                                 "\"Squiblydoo\" technique), skipping the need for any file to land on disk " +
                                 "at all."),

        ["certutil"] = new(
            WhatItIs: "Windows' certificate management command-line tool, for inspecting and managing " +
                      "certificates and certificate authorities.",
            WhyItsTrusted: "A standard tool IT admins use for certificate work.",
            WhyAttackersAbuseIt: "Has an undocumented ability to download a file from a URL and decode " +
                                 "Base64 - attackers use it as a built-in \"download this and run it\" " +
                                 "tool on a machine that has no browser or other downloader available."),

        ["bitsadmin"] = new(
            WhatItIs: "Command-line tool for the Background Intelligent Transfer Service (BITS) - the same " +
                      "low-priority, resumable download mechanism Windows Update itself uses.",
            WhyItsTrusted: "Used by legitimate software, including Windows Update, for background " +
                           "downloads that can pause and resume.",
            WhyAttackersAbuseIt: "Malware uses it to fetch payloads because the resulting network traffic " +
                                 "looks like ordinary background OS activity, and the download survives a " +
                                 "reboot."),

        ["wmic"] = new(
            WhatItIs: "Command-line front end to Windows Management Instrumentation, able to query or manage " +
                      "almost anything on the machine - or on another machine over the network.",
            WhyItsTrusted: "A standard admin tool for inventory, remote management and scripting.",
            WhyAttackersAbuseIt: "Can run commands on remote machines (a lateral-movement technique) and has " +
                                 "been used by ransomware specifically to delete Volume Shadow Copy backups " +
                                 "before encrypting files."),

        ["msbuild"] = new(
            WhatItIs: "The Microsoft build engine that compiles .NET projects.",
            WhyItsTrusted: "Present on any machine with Visual Studio or the .NET SDK installed; run " +
                           "constantly by developers and build servers.",
            WhyAttackersAbuseIt: "Its project file format can embed and execute inline C# code, letting " +
                                 "attackers compile and run malware using a signed Microsoft binary that " +
                                 "most security tools trust by default."),

        ["installutil"] = new(
            WhatItIs: ".NET Framework tool for running custom installer actions defined inside a .NET " +
                      "assembly.",
            WhyItsTrusted: "Ships with the .NET Framework and is used by legitimate .NET installers.",
            WhyAttackersAbuseIt: "Its installer-action model can be repurposed to execute arbitrary code " +
                                 "from a crafted .NET assembly, again under a trusted, signed Microsoft " +
                                 "binary."),

        ["msiexec"] = new(
            WhatItIs: "The Windows Installer engine that actually runs .msi installer packages.",
            WhyItsTrusted: "Every conventional software installer on Windows ultimately runs through this.",
            WhyAttackersAbuseIt: "A single command line can install a remote .msi package straight over " +
                                 "HTTP, giving attackers a signed, built-in way to pull down and run a " +
                                 "malicious package."),
    }.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Background for <paramref name="processName"/>, or <c>null</c> if it isn't one of the
    /// known "trusted binary abused as an attack tool" entries.
    /// </summary>
    public static ProcessFact? For(string? processName)
    {
        // processName may be null, and it is passed to the shared normaliser unchanged. This lets
        // process-fact lookups and spyware-name lookups agree on what counts as the same program.
        var normalized = ThreatSignatures.NormalizeProcessName(processName);
        // The Length check short-circuits, so an empty normalised name returns null without
        // touching the table. For example, a normalised "PowerShell" matches the "powershell" key
        // case-insensitively and returns that record, while "notepad" has no entry and yields
        // null.
        return normalized.Length > 0 && Facts.TryGetValue(normalized, out var fact)
            ? fact
            : null;
    }
}
