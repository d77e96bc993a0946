namespace SynoDex;

/// <summary>
/// Single source of truth for update-file trust: the implementation requires a
/// trusted Authenticode signature. Throws on anything that is not a valid
/// signature.
/// </summary>
internal interface IUpdateSignatureVerifier
{
    /// <summary>
    /// Returns normally only for a valid, trusted signature; anything else throws.
    /// </summary>
    void Verify(string path);
}
