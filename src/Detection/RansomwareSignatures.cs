using System.Collections.Frozen;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CyteBex.Core.Detection;

/// <summary>
/// Indicators of ransomware-style file encryption, split in two: the Shadow Disk
/// Guardian (protect) side writes a canary file into watched folders and alerts the
/// instant anything has been encrypted, while Ransomware Scan (audit) looks for the
/// encrypted-file and ransom-note patterns a host would accumulate if an encryption
/// run had already happened somewhere the shadow guard wasn't watching.
/// </summary>
public static partial class RansomwareSignatures
{
    /// <summary>
    /// Shannon entropy, in bits per byte measured over a file's first 64 KB, above which
    /// content is treated as encrypted. A fixed threshold - not baselined per file - ported
    /// from the original tool's notion that typical documents and source code sit clearly
    /// below it (roughly 4-6.5 for compressed/text content) while genuine ciphertext
    /// exceeds it regardless of the original plaintext.
    /// </summary>
    public const double EntropyThreshold = 7.2;

    /// <summary>How much of a file's head is sampled for entropy - picked per the Python original's reasoning: ample for a true entropy estimate while keeping the guard cheap on large files.</summary>
    public const int EntropySampleBytes = 65_536;

    /// <summary>
    /// File extensions actively used by known ransomware families/encryptors for the
    /// files they've scrambled. A small sample is enough; comprehensiveness matters
    /// less here than not false-positiving on a normal file's extension.
    /// </summary>
    public static readonly FrozenSet<string> EncryptedExtensions = new[]
    {
        ".locked", ".encrypted", ".enc", ".crypt", ".crypted",
        ".wannacry", ".wnry", ".wcry", ".wncry",
        ".ryuk", ".dharma", ".phobos", ".revil", ".lockbit", ".blackmatter", ".alphv",
        ".hive", ".conti", ".darkside", ".ragnar", ".egregor", ".maze", ".cl0p", ".makop",
        ".stop", ".djvu", ".locky", ".petya", ".zepto", ".odin", ".cerber", ".pay2decrypt",
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Ransom-note filenames dropped alongside encrypted files - a high-confidence,
    /// low-volume signal on its own, since nothing legitimate writes files with these names.
    /// </summary>
    public static readonly FrozenSet<string> RansomNoteNames = new[]
    {
        "how_to_decrypt.txt", "how_to_recover.txt",
        "decrypt_instructions.txt", "recovery_file.txt", "!readme.txt", "_readme.txt",
        "ransom.txt", "files_encrypted.txt", "restore_files.txt",
        "your_files_are_encrypted.txt", "decrypt.txt", "help_decrypt.html",
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The ".*" gaps allow any text between the keywords, so "vssadmin.exe Delete Shadows /all
    /// /quiet" matches. The keywords must appear in this order, though: "shadows ... delete" does
    /// not match. This applies to all four patterns.
    /// </summary>
    [GeneratedRegex(@"vssadmin.*delete.*shadows", RegexOptions.IgnoreCase)]
    private static partial Regex ShadowCopyDeletion();

    [GeneratedRegex(@"wmic.*shadowcopy.*delete", RegexOptions.IgnoreCase)]
    private static partial Regex WmicShadowCopyDeletion();

    /// <summary>
    /// Either bcdedit setting is enough on its own: recoveryenabled or bootstatuspolicy.
    /// </summary>
    [GeneratedRegex(@"bcdedit.*(recoveryenabled|bootstatuspolicy)", RegexOptions.IgnoreCase)]
    private static partial Regex BootRecoveryTampering();

    [GeneratedRegex(@"wbadmin.*delete.*catalog", RegexOptions.IgnoreCase)]
    private static partial Regex BackupCatalogueDeletion();

    /// <summary>
    /// Command-line patterns a process uses to destroy recovery options before or during
    /// an encryption run - deleting shadow copies or neutering boot recovery. Used by the
    /// audit (Ransomware Scan) side to recognise a process doing the "cut off the victim's
    /// way back" step, as opposed to merely reading or writing files.
    /// </summary>
    public static IReadOnlyList<Regex> RecoveryDestructionPatterns { get; } =
    [
        ShadowCopyDeletion(),
        WmicShadowCopyDeletion(),
        BootRecoveryTampering(),
        BackupCatalogueDeletion(),
    ];

    /// <summary>The exact bytes the protect-side engine writes as a canary.</summary>
    public static byte[] CanaryContent { get; } = BuildCanaryContent();

    /// <summary>
    /// Builds the canary bytes: a fixed banner plus the SHA-256 of the literal seed
    /// <c>CANARY_SEED_2024</c>, so every canary written carries identical content.
    /// </summary>
    private static byte[] BuildCanaryContent()
    {
        // The hash is worked out once, when the static property is initialised, and it is 64
        // lowercase hex characters. Changing the seed or the banner changes every future canary,
        // and canaries written earlier will no longer compare equal.
        var hash = Convert.ToHexStringLower(SHA256.HashData("CANARY_SEED_2024"u8));
        // ASCII with a literal "\n" (not Environment.NewLine) keeps the bytes identical on every
        // platform, so the content can be compared byte for byte.
        return Encoding.ASCII.GetBytes(
            $"CyteBex Pro CANARY FILE\nAny modification triggers ransomware detection.\nHash: {hash}\n");
    }
}
