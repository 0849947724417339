/*
 * Maps each detection signal (a ThreatIndicator value) to a plain-language ThreatExplanation. Each
 * explanation holds a headline, what the signal means, why it matters, a suggested action, an
 * optional MITRE ATT&CK technique id with its link, and a RecommendedResponse. The table is filled
 * once as an ordinary Dictionary and then frozen into a FrozenDictionary that is only ever read.
 * For returns the matching entry, or the shared Default explanation for any indicator without one,
 * so callers never handle a missing key. The static fields are initialised in the order written,
 * on first use of the class.
 */
using System.Collections.Frozen;
using CyteBex.Core.Events;

namespace CyteBex.Core.Detection;

// A single "so what does this actually mean" blurb for one detection signal, with an optional "Learn more" link.
public sealed record ThreatExplanation(
    string Headline,
    string WhatItMeans,
    string WhyItMatters,
    string RecommendedAction,
    string? MitreId = null,
    string? LearnMoreUrl = null,
    RecommendedResponse Recommendation = RecommendedResponse.Review)
{
    /// <summary>
    /// True only when LearnMoreUrl is neither null nor empty, which lets callers decide whether to
    /// offer a link without checking for null themselves. Entries built without a technique id,
    /// such as AbuseIpHit, CanaryHit or EvilTwin, also leave the URL unset, so this returns false
    /// for them. It is also false for the Default explanation.
    /// </summary>
    public bool HasLearnMore => !string.IsNullOrEmpty(LearnMoreUrl);
}

// Static lookup from each detection signal to its explanation.
public static class ThreatKnowledgeBase
{
    /// <summary>
    /// Prefix for every technique link in the table below. Each linked entry appends the technique
    /// id and a trailing slash to it, so "T1571" becomes the prefix followed by "T1571/". The
    /// MitreId string and the link suffix are written separately in each entry, so changing one
    /// does not update the other.
    /// </summary>
    private const string AttackBase = "https://attack.mitre.org/techniques/";

    /// <summary>
    /// Uses a single TryGetValue lookup instead of a ContainsKey check followed by an indexer, and
    /// never throws for an unknown key. Any indicator missing from Entries, including an
    /// out-of-range value cast to the enum, gets the same shared Default instance. That fallback
    /// has no technique id, no link, and a Review recommendation, so callers should not rely on
    /// reference equality to tell which signal produced it.
    /// </summary>
    public static ThreatExplanation For(ThreatIndicator indicator) =>
        Entries.TryGetValue(indicator, out var explanation) ? explanation : Default;

    // The fallback for indicators without an entry below, rather than a KeyNotFoundException.
    public static readonly ThreatExplanation Default = new(
        Headline: "CyteBex noticed a combination of small things that added up, rather than one single obvious red flag.",
        WhatItMeans: "Its behavioural correlation engine flagged this from a combination of signals rather than one single named technique.",
        WhyItMatters: "Any one signal here might be innocent on its own - it's the pattern across several of them together that crossed the alert threshold.",
        RecommendedAction: "Check this row's detail text for the specific evidence, then Block or Trust based on whether you recognise the address or process.",
        Recommendation: RecommendedResponse.Review);

    /// <summary>
    /// The collection initialiser assigns through the indexer, so a repeated key would silently
    /// replace the earlier entry rather than throw as Add would. ToFrozenDictionary then copies the
    /// result into an immutable dictionary tuned for fast lookups. Recommendation is set
    /// independently of the RecommendedAction text. For example, BruteForce uses Dismiss because
    /// its text says the address is already blocked automatically, and NewConnection also uses
    /// Dismiss as background context. Several indicators share one technique: T1486 covers
    /// RansomwareExtension, HighEntropyWrite and MassRename, and T1046 covers PortScan and
    /// ConnectionFailureBurst.
    /// </summary>
    private static readonly FrozenDictionary<ThreatIndicator, ThreatExplanation> Entries =
        new Dictionary<ThreatIndicator, ThreatExplanation>
        {
            [ThreatIndicator.SuspiciousPort] = new(
                Headline: "This connection is using a type of internet \"door\" that malware commonly uses to sneak in or out.",
                WhatItMeans: "A connection is using a port number commonly associated with remote-access trojans and backdoors - not a port normally used for the kind of traffic that's actually flowing over it.",
                WhyItMatters: "Legitimate software almost always uses well-known ports for its protocol. Traffic on an odd port is one of the oldest ways malware hides its command-and-control channel in plain sight.",
                RecommendedAction: "If you recognise the process and it's software you installed on purpose, Trust it. If not, Block the address.",
                MitreId: "T1571",
                LearnMoreUrl: AttackBase + "T1571/", Recommendation: RecommendedResponse.Block),

            [ThreatIndicator.PortScan] = new(
                Headline: "Someone outside your network is testing which of your computer's doors are unlocked.",
                WhatItMeans: "Something at this address is probing many ports on your machine in quick succession.",
                WhyItMatters: "This is the classic first step of reconnaissance - mapping which services you have open - before a targeted attack.",
                RecommendedAction: "Block the address. There is essentially no legitimate reason for a remote host to scan your ports.",
                MitreId: "T1046", LearnMoreUrl: AttackBase + "T1046/", Recommendation: RecommendedResponse.Block),

            [ThreatIndicator.ConnectionFailureBurst] = new(
                Headline: "A program on this PC just tried to reach a burst of different addresses or ports that all refused the connection.",
                WhatItMeans: "This process attempted many outbound connections in quick succession that were refused or failed outright - the pattern network- or port-scanning software produces while probing for something reachable.",
                WhyItMatters: "Malware often scans a network, or the wider internet, for an open service before deciding what to attack next. A wave of failed connection attempts from one process, rather than the occasional failure any app can have, is a far more specific signal than a single failed connection on its own.",
                RecommendedAction: "Check which process triggered this and whether it's a network tool you recognise and use on purpose. If not, Block it and investigate.",
                MitreId: "T1046", LearnMoreUrl: AttackBase + "T1046/", Recommendation: RecommendedResponse.Block),

            [ThreatIndicator.LolbinNetwork] = new(
                Headline: "A tool that's normally trusted was just used to quietly reach the internet - exactly how attackers hide in plain sight.",
                WhatItMeans: "A legitimate, signed Windows tool (things like certutil, mshta, powershell, rundll32 or wscript - nicknamed \"LOLBins\", Living-Off-the-Land Binaries) just reached out to the network.",
                WhyItMatters: "Attackers favour these built-in tools specifically because Windows and most antivirus already trust them. Using one to download a payload or exfiltrate data blends in with normal system activity instead of dropping an obviously malicious .exe.",
                RecommendedAction: "Check which process triggered this (shown in the row) and whether you or a script you run legitimately uses it for network access. If not, Block the address and consider a full scan.",
                MitreId: "T1218", LearnMoreUrl: AttackBase + "T1218/", Recommendation: RecommendedResponse.Block),

            [ThreatIndicator.LateralMovement] = new(
                Headline: "Something on this computer is trying to jump over to another computer on your network.",
                WhatItMeans: "This process is trying to reach another machine on your own network using techniques (admin shares, remote service creation, WMI) normally used to spread from one already-compromised computer to the next.",
                WhyItMatters: "This is how a single infected machine turns into a network-wide breach. It usually means something already has a foothold and is trying to expand from it.",
                RecommendedAction: "Block the destination and look closely at the source process - this is one of the higher-confidence indicators CyteBex raises.",
                MitreId: "T1021", LearnMoreUrl: AttackBase + "T1021/", Recommendation: RecommendedResponse.Block),

            [ThreatIndicator.AbuseIpHit] = new(
                Headline: "This internet address has a track record of bad behaviour, already reported by others before you.",
                WhatItMeans: "This IP address appears in a threat-intelligence feed of addresses already reported for abuse - command-and-control servers, scanners, spam relays, or similar.",
                WhyItMatters: "Someone else has already seen this exact address behave badly. This isn't a guess based on behaviour, it's a match against a known-bad list.",
                RecommendedAction: "Block it - there is very little legitimate reason to be talking to a listed address.",
                Recommendation: RecommendedResponse.Block),

            [ThreatIndicator.AbuseHashHit] = new(
                Headline: "This exact file has already been caught being malicious somewhere else.",
                WhatItMeans: "The file involved matches the hash of a file already reported as malicious by other security tools or sandboxes.",
                WhyItMatters: "A hash match is about as close to certain as detection gets - it isn't a heuristic guess, it's the exact same file bytes as a known threat.",
                RecommendedAction: "Treat this as a confirmed threat: avoid running the file and block/quarantine it.",
                Recommendation: RecommendedResponse.Review),

            [ThreatIndicator.MaliciousDnsQuery] = new(
                Headline: "Something on this computer just looked up a domain name already reported as malicious.",
                WhatItMeans: "The domain name resolved matches an entry in CyteBex's local threat-intelligence blocklist - the same feed of known-bad addresses AbuseIpHit checks, matched against the name itself rather than the address it resolves to.",
                WhyItMatters: "A lookup alone doesn't prove the connection that follows it actually happened or succeeded, but there is essentially no legitimate reason for anything on this machine to be asking for a domain already flagged as malicious.",
                RecommendedAction: "Check which process triggered this. If you don't recognise it or what it's doing, block the address and investigate.",
                Recommendation: RecommendedResponse.Block),

            [ThreatIndicator.MaliciousCommandLine] = new(
                Headline: "This program was started in a sneaky way that's typical of an attack, not normal everyday use.",
                WhatItMeans: "The process was launched with command-line arguments matching a known malicious pattern - e.g. a hidden window, obfuscated/encoded PowerShell, disabling security tools, or a download-and-run one-liner.",
                WhyItMatters: "Attackers rarely need custom malware when a single disguised command line will do the job - this is one of the most common real-world infection patterns.",
                RecommendedAction: "Inspect the process and detail shown here. If you didn't run this command yourself, block the address and consider ending the process.",
                MitreId: "T1059", LearnMoreUrl: AttackBase + "T1059/", Recommendation: RecommendedResponse.Block),

            [ThreatIndicator.SpywareProcess] = new(
                Headline: "Software matching a known spying or monitoring tool was just found running quietly in the background.",
                WhatItMeans: "This process matches a signature associated with software that logs keystrokes, captures the screen, or exfiltrates data without visible user interaction.",
                WhyItMatters: "Spyware is built to be invisible - it usually shows no window and asks no permission, which is exactly why matching against known signatures (rather than \"did the user notice\") is how it gets caught.",
                RecommendedAction: "Trust only if this is monitoring software you deliberately installed (e.g. parental controls). Otherwise treat it as malicious.",
                MitreId: "T1056", LearnMoreUrl: AttackBase + "T1056/", Recommendation: RecommendedResponse.Block),

            [ThreatIndicator.CanaryHit] = new(
                Headline: "A hidden trap file was touched. Nothing legitimate should ever open it, so this is a strong warning sign.",
                WhatItMeans: "CyteBex planted a decoy file specifically to detect unauthorised access, and something just opened or modified it.",
                WhyItMatters: "No legitimate software has any reason to touch this file - it exists purely as a tripwire, so any access at all is a strong, low-false-positive signal that something is scanning or encrypting your files.",
                RecommendedAction: "Take this seriously on its own merits. Check IDS Threat Scoring for the process or address involved.",
                Recommendation: RecommendedResponse.Review),

            [ThreatIndicator.RansomwareExtension] = new(
                Headline: "A file was renamed the way ransomware renames files right after locking them.",
                WhatItMeans: "A file was renamed with an extension known to be used by a ransomware family.",
                WhyItMatters: "This is what a file looks like right after ransomware finishes encrypting it - the extension change is usually the last step, not the first sign.",
                RecommendedAction: "Act immediately: disconnect from the network if you can, and check Shadow Copy status before doing anything else.",
                MitreId: "T1486", LearnMoreUrl: AttackBase + "T1486/", Recommendation: RecommendedResponse.Review),

            [ThreatIndicator.ShadowCopyDeletion] = new(
                Headline: "Your automatic file backups are being deleted - something ransomware does on purpose so you can't undo the damage.",
                WhatItMeans: "Windows' built-in file backups (Volume Shadow Copies) are being deleted.",
                WhyItMatters: "Ransomware deletes these deliberately, before or during encryption, specifically so you can't just roll your files back afterwards. Legitimate software essentially never does this.",
                RecommendedAction: "Treat this as an active ransomware attempt - it's one of the strongest indicators CyteBex raises.",
                MitreId: "T1490", LearnMoreUrl: AttackBase + "T1490/", Recommendation: RecommendedResponse.Review),

            [ThreatIndicator.DeauthAttack] = new(
                Headline: "Devices are being forcibly kicked off your WiFi, over and over.",
                WhatItMeans: "A flood of WiFi deauthentication frames was seen, forcibly disconnecting devices from your wireless network.",
                WhyItMatters: "This is a standard way to either deny you WiFi service outright, or force a device to reconnect so it can be tricked into joining a lookalike access point (see Evil Twin).",
                RecommendedAction: "If this keeps happening, it's a targeted attack on your WiFi rather than a fluke - consider changing channels and checking for unfamiliar hardware nearby.",
                Recommendation: RecommendedResponse.Review),

            [ThreatIndicator.EvilTwin] = new(
                Headline: "A fake copy of your WiFi network was detected nearby, set up to trick your devices into connecting to it.",
                WhatItMeans: "A WiFi access point broadcasting your network's name (SSID) was detected, but its hardware address doesn't match your real router.",
                WhyItMatters: "This fake access point exists purely to trick your devices into connecting to it, so a nearby attacker can see or alter your traffic before it ever reaches your real router.",
                RecommendedAction: "Don't connect to it. Verify your router's real hardware address, and consider WPA3 if your router supports it.",
                Recommendation: RecommendedResponse.Review),

            [ThreatIndicator.UnknownWifiDevice] = new(
                Headline: "A device you don't recognise just joined your WiFi network.",
                WhatItMeans: "A device joined your WiFi network that CyteBex hasn't seen before and isn't on your trusted list.",
                WhyItMatters: "It could be a guest's phone - or it could be someone who guessed or cracked your WiFi password and is now sitting on your network.",
                RecommendedAction: "If you recognise it, Trust it. If not, Block it permanently, or leave it Untrusted to keep watching it - and consider changing your WiFi password.",
                Recommendation: RecommendedResponse.Review),

            [ThreatIndicator.HighEntropyWrite] = new(
                Headline: "A file was just scrambled the way ransomware scrambles files while it encrypts them.",
                WhatItMeans: "A file was rewritten with data that looks statistically random, rather than matching the structure a file of that type should normally have.",
                WhyItMatters: "Encrypted data looks like random noise. This is what you'd see mid-way through ransomware encrypting a document - well before the file extension itself changes.",
                RecommendedAction: "Treat this as an early ransomware warning - check which process wrote the file immediately.",
                MitreId: "T1486", LearnMoreUrl: AttackBase + "T1486/", Recommendation: RecommendedResponse.Review),

            [ThreatIndicator.NewConnection] = new(
                Headline: "Just a new connection to the internet. Most of these are completely normal.",
                WhatItMeans: "This is simply an outbound connection CyteBex hadn't logged before from this address.",
                WhyItMatters: "Most new connections are completely ordinary - a new website, a software update check, a game server. This exists as background context for IDS scoring, not as an accusation on its own.",
                RecommendedAction: "No action needed unless it's paired with other, more specific indicators for the same address.",
                Recommendation: RecommendedResponse.Dismiss),

            [ThreatIndicator.MassRename] = new(
                Headline: "A large number of files were renamed within seconds of each other - a classic ransomware warning sign.",
                WhatItMeans: "A large number of files were renamed in a short window of time.",
                WhyItMatters: "This is what ransomware looks like from the outside while it's running - it works through your files quickly, renaming each one as it finishes encrypting it.",
                RecommendedAction: "Stop and check immediately - don't wait for more evidence. Disconnect from the network if you can't identify the cause.",
                MitreId: "T1486", LearnMoreUrl: AttackBase + "T1486/", Recommendation: RecommendedResponse.Review),

            [ThreatIndicator.BruteForce] = new(
                Headline: "Something has been repeatedly guessing passwords against this computer and getting them wrong.",
                WhatItMeans: "A remote address failed to log in several times in a short window — the pattern a password-guessing (brute-force) attack leaves in the Windows security log, whether the target is Remote Desktop, a shared folder, or any other network logon.",
                WhyItMatters: "A handful of failed logons is normal (a typo, a saved credential going stale). A burst of them from one address in a couple of minutes is not — it's what an automated tool trying thousands of passwords looks like.",
                RecommendedAction: "The address is blocked automatically. If it's someone you recognise who mistyped a password repeatedly, unblock it from the firewall rules once they've confirmed the right one.",
                MitreId: "T1110", LearnMoreUrl: AttackBase + "T1110/", Recommendation: RecommendedResponse.Dismiss),

            [ThreatIndicator.NewApplicationConnection] = new(
                Headline: "A program that has not previously accessed the network is attempting an external connection.",
                WhatItMeans: "This executable has never been recorded connecting to the network before, and something about how it's doing so now — where it's running from, whether it's signed, how it was launched — raised its risk score enough to interrupt you.",
                WhyItMatters: "Most new connections are perfectly normal software you just installed or updated. This alert only fires for the combination of new-and-unusual, not for new alone — the specific reasons are listed on the alert itself.",
                RecommendedAction: "Check the application, publisher and location shown. If you recognise it, Trust Application so it stops asking. If not, Block it.",
                MitreId: "T1071", LearnMoreUrl: AttackBase + "T1071/", Recommendation: RecommendedResponse.Block),

            [ThreatIndicator.MaliciousUsbContent] = new(
                Headline: "A USB drive you just plugged in has a file that's already known to be malicious.",
                WhatItMeans: "A file matching a known-malicious signature was found on a USB drive that was just connected.",
                WhyItMatters: "Removable media is one of the oldest malware delivery methods precisely because it can hop between machines that have no network path to each other at all.",
                RecommendedAction: "Don't open anything from the drive. Eject it and scan it from a machine you're prepared to lose if it turns out to be infected.",
                MitreId: "T1091", LearnMoreUrl: AttackBase + "T1091/", Recommendation: RecommendedResponse.Review),
        }.ToFrozenDictionary();
}
