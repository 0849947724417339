/*
 * Checks the static signature tables used by detection. These cover process names, command lines,
 * ransomware traces, autoruns, removable-media file names, the canary content and byte entropy.
 * Every test calls static members only, so the tests share no setup.
 */
using System.Security.Cryptography;
using System.Text;
using CyteBex.Core.Detection;

namespace CyteBex.Core.Tests;

public sealed class SignatureTests
{
    [Fact]
    public void SafeProcessesAndLolbinsMatchByNormalisedName()
    {
        Assert.True(ThreatSignatures.IsSafeProcess(" Chrome.EXE "));
        Assert.True(ThreatSignatures.IsSafeProcess("cytebex.exe"));
        Assert.False(ThreatSignatures.IsSafeProcess("certutil.exe"));
        Assert.False(ThreatSignatures.IsSafeProcess(null));
        Assert.True(ThreatSignatures.IsLivingOffTheLandBinary("CertUtil"));
        // A doubled .exe suffix collapses to a single one.
        Assert.Equal("a.exe", ThreatSignatures.NormalizeProcessName("a.exe.exe"));
    }

    [Fact]
    public void SuspiciousCommandLinesAreRecognised()
    {
        static bool Flagged(string command) => ThreatSignatures.SuspiciousCommandLines.Any(r => r.IsMatch(command));

        Assert.True(Flagged("vssadmin delete shadows /all /quiet"));
        Assert.True(Flagged("powershell -enc SQBFAFgAIAAoAE4AZQB3AC0ATwBiAGoA"));
        Assert.True(Flagged("wmic shadowcopy delete"));
        // An encoded argument this short is not flagged, so the -enc pattern needs a longer
        // payload.
        Assert.False(Flagged("powershell -enc short"));
        Assert.False(Flagged("vssadmin list shadows"));
        Assert.True(Flagged("powershell -ExecutionPolicy Bypass -File run.ps1"));
        Assert.Contains(RansomwareSignatures.RecoveryDestructionPatterns, r => r.IsMatch("wbadmin delete catalog -quiet"));
        IReadOnlySet<string> notes = RansomwareSignatures.RansomNoteNames;
        Assert.Contains("_README.txt", notes);
        // Only the name with the leading underscore is listed, so an ordinary README.txt is not
        // taken for a ransom note.
        Assert.DoesNotContain("README.txt", notes);
    }

    [Fact]
    public void AutorunsAndSpywareNamesAreFlaggedWithTrustedMarkersWinning()
    {
        Assert.True(SpywareSignatures.IsSuspiciousAutorun(@"C:\Users\a\AppData\Local\Temp\run.vbs"));
        // The system-folder marker wins even though the command runs a script from TEMP.
        Assert.False(SpywareSignatures.IsSuspiciousAutorun(@"C:\Windows\System32\wscript.exe %TEMP%\x.vbs"));
        Assert.False(SpywareSignatures.IsSuspiciousAutorun(@"C:\Tools\app.exe --minimised"));
        Assert.True(SpywareSignatures.IsKnownSpyware("XMRig.exe"));
        Assert.False(SpywareSignatures.IsKnownSpyware("notepad.exe"));
    }

    [Fact]
    public void RemovableMediaShapesAreRecognised()
    {
        Assert.Matches(RemovableMediaSignatures.DoubleExtension(), "Invoice.PDF.exe");
        Assert.DoesNotMatch(RemovableMediaSignatures.DoubleExtension(), "invoice.pdf");
        Assert.True(RemovableMediaSignatures.IsInGeneratedOrDependencyFolder("E:/site/node_modules/x.js"));
        Assert.True(RemovableMediaSignatures.IsInGeneratedOrDependencyFolder("E:/app/BIN/tool.exe"));
        // Folder names must match whole: BIN matches despite its casing, but binaries does not.
        Assert.False(RemovableMediaSignatures.IsInGeneratedOrDependencyFolder("E:/binaries/tool.exe"));
    }

    [Fact]
    public void CanaryBytesAndEntropy()
    {
        var seedHash = Convert.ToHexStringLower(SHA256.HashData("CANARY_SEED_2024"u8));
        var canary = Encoding.ASCII.GetString(RansomwareSignatures.CanaryContent);
        // The canary ends with the lowercase hex SHA-256 of a fixed seed, so changing the seed
        // changes its last line.
        Assert.EndsWith($"\nHash: {seedHash}\n", canary);

        byte[] uniform = [.. Enumerable.Range(0, 512).Select(i => (byte)i)];
        // 512 bytes that hold every value twice give the maximum of 8 bits per byte. All-zero
        // bytes give 0, and two values in equal share give 1.
        Assert.Equal(8, ShannonEntropy.Measure(uniform), 12);
        Assert.Equal(0, ShannonEntropy.Measure(new byte[64]));
        Assert.Equal(1, ShannonEntropy.Measure([1, 2, 1, 2]), 12);
    }
}
