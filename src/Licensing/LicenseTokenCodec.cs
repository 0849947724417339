using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyteBex.Core.Licensing;

/// <summary>
/// Reads and writes a licence token.
///
/// <para>A token is <c>NGL1.&lt;payload&gt;.&lt;signature&gt;</c>, where the payload is the
/// JSON claims as <see cref="JsonOptions"/> writes them and the signature is ECDSA
/// with SHA-256 over the first two segments. The payload is Base64url with no padding so the
/// whole key can be pasted without an email client wrapping an "=" across two lines.</para>
///
/// <para>Verification needs only the public key.
/// Issuing needs the private key, which lives only in the licence server.</para>
/// </summary>
public static class LicenseTokenCodec
{
    /// <summary>
    /// The prefix is part of the signed data, so changing it makes every token already issued fail
    /// to verify.
    /// </summary>
    public const string Prefix = "NGL1";

    /// <summary>
    /// Shared by Issue and Verify so the payload is written and read the same way. Null claims are
    /// left out when writing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Verify a token's signature and read its claims. Everything else — expiry, the
    /// update window, the machine binding — is judged by the caller.
    /// </summary>
    public static TokenVerification Verify(string? token, string publicKeySpki)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return TokenVerification.Fail("No token.");
        }

        // Trimming first lets a pasted key with stray whitespace or newlines pass. Any token
        // without exactly two dots is rejected.
        var parts = token.Trim().Split('.');
        if (parts.Length != 3 || parts[0] != Prefix)
        {
            return TokenVerification.Fail("Token format not recognised.");
        }

        byte[] payload;
        byte[] signature;
        try
        {
            payload = FromBase64Url(parts[1]);
            signature = FromBase64Url(parts[2]);
        }
        catch (FormatException)
        {
            return TokenVerification.Fail("Token is not valid base64.");
        }

        // The signed data is the prefix and payload text exactly as received, matching what Issue
        // signed.
        var signedData = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        // The signature is checked before the payload is parsed, so unsigned JSON never reaches
        // the deserialiser.
        if (!VerifySignature(signedData, signature, publicKeySpki))
        {
            return TokenVerification.Fail("Signature does not verify — the token was not issued by CyteBex.");
        }

        try
        {
            var claims = JsonSerializer.Deserialize<LicenseClaims>(payload, JsonOptions);
            // A payload that is the JSON literal null deserialises to null rather than throwing.
            return claims is null
                ? TokenVerification.Fail("Token payload was empty.")
                : TokenVerification.Ok(claims);
        }
        catch (JsonException)
        {
            return TokenVerification.Fail("Token payload could not be read.");
        }
    }

    private static bool VerifySignature(byte[] data, byte[] signature, string publicKeySpki)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            // The key is Base64 SubjectPublicKeyInfo. Bad Base64 or a malformed key throws here
            // and is reported below as a signature that does not verify.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpki), out _);

            // The server may emit either signature encoding, so accept both rather than
            // failing on an encoding difference.
            return ecdsa.VerifyData(
                       data, signature, HashAlgorithmName.SHA256,
                       DSASignatureFormat.Rfc3279DerSequence)
                   || ecdsa.VerifyData(
                       data, signature, HashAlgorithmName.SHA256,
                       DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            // A malformed key or signature is treated as not verifying rather than thrown to the
            // caller.
            return false;
        }
    }

    /// <summary>Issue a token. Needs the private signing key.</summary>
    public static string Issue(LicenseClaims claims, ECDsa signingKey)
    {
        ArgumentNullException.ThrowIfNull(claims);
        ArgumentNullException.ThrowIfNull(signingKey);

        var payload = ToBase64Url(JsonSerializer.SerializeToUtf8Bytes(claims, JsonOptions));
        var signedData = Encoding.ASCII.GetBytes(Prefix + "." + payload);
        // Issued tokens use the DER encoding. Verify also accepts the fixed-width form.
        var signature = signingKey.SignData(
            signedData, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);

        return $"{Prefix}.{payload}.{ToBase64Url(signature)}";
    }

    private static string ToBase64Url(byte[] value) => Convert.ToBase64String(value)
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string value)
    {
        var text = value.Replace('-', '+').Replace('_', '/');
        // This restores the padding ToBase64Url stripped. A 10-character string gets two "=" and a
        // 12-character one gets none. A length of 4n+1 gets three, which is never valid Base64 and
        // throws FormatException, caught in Verify.
        var padding = (4 - text.Length % 4) % 4;
        return Convert.FromBase64String(text + new string('=', padding));
    }
}
