namespace SynoDex;

/// <summary>
/// Turns a verified payload into a prepared, not yet committed apply.
/// Preparation stages the payload next to the install (same volume, so both
/// atomic rename operations stay single renames and power loss leaves either
/// the untouched old tree or a verified, integrity-marked new tree) and
/// starts the pre-launched helper behind its readiness probe.
/// </summary>
internal interface IUpdateHandoff
{
    /// <summary>
    /// Stages the payload on the install volume and starts the helper, but nothing is applied until
    /// Commit.
    /// </summary>
    Task<IPreparedUpdate> PrepareAsync(
        DownloadedUpdate update,
        CancellationToken token);
}
