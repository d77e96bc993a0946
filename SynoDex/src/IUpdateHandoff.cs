namespace SynoDex;

/// <summary>
/// Turns a downloaded installer into a prepared, not yet committed update.
/// Preparation stages the installer beside the download and verifies its
/// signature.
/// </summary>
internal interface IUpdateHandoff
{
    /// <summary>
    /// Stages and verifies the installer, but nothing is started until Commit.
    /// </summary>
    Task<IPreparedUpdate> PrepareAsync(
        DownloadedUpdate update,
        CancellationToken token);
}
