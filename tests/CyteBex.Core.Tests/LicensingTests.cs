/*
 * Covers license tokens signed with a P-256 ECDSA key and verified against the base64
 * SubjectPublicKeyInfo of its public half, plus the display text of a license state. A token has
 * three dot-separated parts. The tests swap the middle part, verify with a foreign key, change the
 * leading tag and pass bad base64, and each case must fail with its own reason. PublicKey exports
 * only the public half of the key.
 */
using System.Security.Cryptography;
using CyteBex.Core.Licensing;

namespace CyteBex.Core.Tests;

public sealed class LicensingTests
{
    private static readonly LicenseClaims Claims = new()
    {
        Edition = LicenseEdition.Professional,
        ExpiresAt = new DateTimeOffset(2027, 6, 30, 12, 0, 0, TimeSpan.Zero),
        LicenseeName = "Ada Example",
        KeyFingerprint = "7Q2K",
    };

    [Fact]
    public void IssuedTokenVerifiesWithItsPublicKeyAndGivesBackTheClaims()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        var result = LicenseTokenCodec.Verify(LicenseTokenCodec.Issue(Claims, key), PublicKey(key));

        Assert.True(result.IsValid, result.Error);
        Assert.Equal(Claims, result.Claims);
    }

    [Fact]
    public void TamperedForeignAndMalformedTokensFailWithTheirReason()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var token = LicenseTokenCodec.Issue(Claims, key);
        var parts = token.Split('.');
        // This middle part comes from a token signed by the other key with IsLifetime set. Spliced
        // in under the first key's signature, it changes the claims, so the token must fail as
        // forged.
        var lifetime = LicenseTokenCodec.Issue(Claims with { IsLifetime = true }, other).Split('.')[1];
        const string forged = "Signature does not verify — the token was not issued by CyteBex.";

        Assert.Equal(forged, LicenseTokenCodec.Verify($"{parts[0]}.{lifetime}.{parts[2]}", PublicKey(key)).Error);
        Assert.Equal(forged, LicenseTokenCodec.Verify(token, PublicKey(other)).Error);
        // Replacing the first four characters changes the format tag and leaves the rest of the
        // token intact.
        Assert.Equal("Token format not recognised.", LicenseTokenCodec.Verify("NGL2" + token[4..], PublicKey(key)).Error);
        // "abcde" has five characters, a length that no valid base64 string can have.
        Assert.Equal("Token is not valid base64.", LicenseTokenCodec.Verify("NGL1.abcde.abcd", PublicKey(key)).Error);
        Assert.Equal("No token.", LicenseTokenCodec.Verify("  ", PublicKey(key)).Error);
        Assert.Null(LicenseTokenCodec.Verify(token, PublicKey(other)).Claims);
    }

    [Fact]
    public void StateDescribesEditionExpiryAndStatus()
    {
        var valid = new LicenseState { Status = LicenseStatus.Valid, Claims = Claims };
        // The masked key keeps only the fingerprint and hides the groups before it, and a missing
        // email shows as a dash.
        Assert.Equal(("Professional", "Licensed", "Ada Example", "—", "••••-••••-••••-7Q2K"),
            (valid.EditionName, valid.StatusText, valid.LicenseeText, valid.LicenseeEmailText, valid.MaskedKeyText));
        Assert.Equal(Claims.ExpiresAt.ToLocalTime().ToString("yyyy-MM-dd"), valid.ExpiryText);
        Assert.True(valid.IsEntitled);

        // A lifetime license shows Lifetime in place of a date, yet an Expired status still
        // removes entitlement and flags the license for attention.
        var lifetime = valid with { Status = LicenseStatus.Expired, Claims = Claims with { IsLifetime = true } };
        Assert.Equal(("Lifetime", "Expired", false, true),
            (lifetime.ExpiryText, lifetime.StatusText, lifetime.IsEntitled, lifetime.NeedsAttention));

        // A status value outside the enum falls back to the unlicensed texts.
        var unlisted = new LicenseState { Status = (LicenseStatus)42 };
        Assert.Equal(("Not licensed", "Unlicensed", "—"), (unlisted.StatusText, unlisted.EditionName, unlisted.ExpiryText));
        Assert.False(LicenseState.NotActivated.IsEntitled);
    }

    private static string PublicKey(ECDsa key) => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
}
