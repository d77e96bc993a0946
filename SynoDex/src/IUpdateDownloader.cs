namespace SynoDex;

/// <summary>
/// Produces a verified payload from the announced candidate. Implementations
/// must reject anything that is not the announced bytes (size, digest,
/// version ceiling) before returning; the signature is checked immediately
/// after by the handoff. Reports percent as it streams.
/// </summary>
internal interface IUpdateDownloader
{
    /// <summary>
    /// Reports progress as a percentage; the result must already match the announced size, digest
    /// and version ceiling.
    /// </summary>
    Task<DownloadedUpdate> DownloadAsync(
        Version current,
        Version announced,
        IProgress<int> progress,
        CancellationToken token);
}
