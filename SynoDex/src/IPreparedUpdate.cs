namespace SynoDex;

/// <summary>
/// A verified, ready-to-start update installer. <see cref="Commit"/> performs
/// the irreversible part (starting the installer) and never throws into
/// the caller: a stale handoff costs one re-check on the next launch.
/// </summary>
internal interface IPreparedUpdate : IDisposable
{
    /// <summary>
    /// Starts the installer; failures stay inside, so callers need no try block around this
    /// call.
    /// </summary>
    void Commit();
}
