/*
 * Verifies a signed licence token and returns its claims. Verify splits the compact JWS into
 * header, payload and signature, and picks a public key by the header's kid. It checks the ES256
 * signature over the first two parts, then accepts the decoded EntitlementPayload only if every
 * binding claim matches.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SynoDex.Licensing;

namespace SynoDex;

/// <summary>
/// iat and exp are Unix seconds, compared with the time the caller passes.
/// </summary>
internal sealed record EntitlementPayload(
    [property: JsonPropertyName("iss")] string? Issuer,
    [property: JsonPropertyName("aud")] string? Audience,
    [property: JsonPropertyName("sub")] string? Subject,
    [property: JsonPropertyName("iat")] long IssuedAt,
    [property: JsonPropertyName("exp")] long ExpiresAt,
    [property: JsonPropertyName("nonce")] string? Nonce,
    [property: JsonPropertyName("plan")] string? Plan);

internal static class EntitlementToken
{
    private sealed record Header([property: JsonPropertyName("alg")] string? Algorithm, [property: JsonPropertyName("kid")] string? KeyId);

    /// <summary>
    /// Returns the payload of a compact JWS signed ES256 by the key its kid names and bound to this
    /// environment, device, time and (when given) nonce; anything else, including a null or
    /// malformed token, returns null.
    /// </summary>
    internal static EntitlementPayload? Verify(string? token, IReadOnlyDictionary<string, string> keys, string deviceId,
        DateTimeOffset time, EntitlementEnvironment environment, string? nonce)
    {
        try
        {
            var parts = token?.Split('.');
            // A null token gives null parts, and a token with too few or too many dots fails the
            // length test.
            if (parts is not { Length: 3 })
                return null;

            var header = JsonSerializer.Deserialize<Header>(Base64Url.DecodeFromChars(parts[0]));
            // An unknown kid returns null; no other key is tried.
            if (header?.Algorithm != "ES256" || header.KeyId is null || !keys.TryGetValue(header.KeyId, out var key))
                return null;

            // A production client refuses the known sandbox keys whatever kid names them.
            var subjectPublicKeyInfo = Convert.FromBase64String(key);
            if (environment == EntitlementEnvironment.Production && EntitlementTrust.IsKnownSandboxPublicKey(subjectPublicKeyInfo))
                return null;

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out _);
            // The signed input is the two encoded parts joined by a dot, exactly as received. The
            // signature is checked in .NET's default fixed-width r and s form.
            if (!ecdsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url.DecodeFromChars(parts[2]), HashAlgorithmName.SHA256))
                return null;

            var payload = JsonSerializer.Deserialize<EntitlementPayload>(Base64Url.DecodeFromChars(parts[1]));
            long now = time.ToUnixTimeSeconds();
            // exp is exclusive: with iat 100 and exp 200, a time of 199 passes and 200 fails. A
            // null nonce skips the nonce check, and only the plans "free" and "pro" are accepted.
            return payload != null && payload.Issuer == environment.Issuer && payload.Audience == environment.Audience &&
                payload.Subject == deviceId && payload.IssuedAt <= now && now < payload.ExpiresAt &&
                (nonce == null || payload.Nonce == nonce) && payload.Plan is "free" or "pro"
                ? payload : null;
        }
        catch (Exception)
        {
            // Bad base64, bad JSON, bad key bytes and every other throw all end here, so callers
            // see a single failure value.
            return null;
        }
    }
}
