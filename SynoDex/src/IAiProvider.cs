namespace SynoDex;

/// <summary>
/// The provider AiPdfService asks for quotes. Chunks arriving here are
/// already bounded by AiPdfService, but the provider also bounds the batch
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
