namespace SynoDex;

/// <summary>
/// Single source of truth for update-file trust: the production implementation
/// wraps the embedded, pinned XML verifier (and on Windows also requires a
/// trusted Authenticode signature), platform implementations wrap platform
/// signing verification. Throws on anything that is not a valid signature from
/// the pinned key.
/// </summary>
internal interface IUpdateSignatureVerifier
{
    /// <summary>
    /// Returns normally only for a valid signature from the pinned key; anything else throws.
    /// </summary>
    void Verify(string path);
}
