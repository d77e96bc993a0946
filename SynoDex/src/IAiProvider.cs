namespace SynoDex;

/// <summary>
/// Gates the AI rail so other branches can inject a test double
/// (overview.md Section 2 rule 3, testability seam). Chunks arriving here
/// are already bounded (AiPacker), but the provider also bounds the batch
/// it actually sends.
/// </summary>
internal interface IAiProvider : IAsyncDisposable
{
    /// <summary>
    /// Returns the provider's answer for the instruction over the given chunks; the token cancels
    /// the request.
    /// </summary>
    Task<string> SelectAsync(
        string instruction,
        AiChunk[] chunks,
        CancellationToken token);
}
