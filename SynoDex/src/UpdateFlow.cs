namespace SynoDex;

internal sealed class UpdateFlow(IUpdateDownloader downloader, IUpdateHandoff handoff)
{
    /// <summary>
    /// Download, prepare, then commit and shut down. canCommit is asked only after preparation, just
    /// before the irreversible step; when it no longer holds, the prepared update is disposed and the
    /// run ends as cancelled.
    /// </summary>
    internal async Task RunAsync(Version installed, Version announced, IProgress<int> progress, Func<bool> canCommit, Action shutdown, CancellationToken token)
    {
        var update = await downloader.DownloadAsync(installed, announced, progress, token);
        using var prepared = await handoff.PrepareAsync(update, token);
        if (!canCommit()) throw new OperationCanceledException(token);
        prepared.Commit();
        shutdown();
    }
}
