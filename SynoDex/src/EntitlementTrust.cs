/*
 * Recognises two sandbox signing keys by comparing the uppercase hex SHA-256 digest of a key's
 * SubjectPublicKeyInfo bytes against two fixed values.
 */
using System.Security.Cryptography;

namespace SynoDex;

internal static class EntitlementTrust
{
    internal static bool IsKnownSandboxPublicKey(ReadOnlySpan<byte> subjectPublicKeyInfo)
    {
        var keyHash = Convert.ToHexString(SHA256.HashData(subjectPublicKeyInfo));
        return keyHash is "A435341386616E2B2D8689E12211E74C084657C435C60BCD0503FFC8BC249BF4"
            or "EA3F97CE81304AA0A0133309B3585A5726AF6C0DCB23FCB00C1110897CFA1100";
    }
}
