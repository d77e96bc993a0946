namespace SynoDex;

/// <summary>
/// A verified, ready-to-apply update payload. <see cref="Commit"/> performs
/// the irreversible part (launching the apply helper) and never throws into
/// the caller: a stale handoff costs one re-check on the next launch.
///
/// This seam lives on purpose. The helper's byte-exact stdout/stderr/exit
/// contract is the only way to observe the apply and rollback outcomes while
/// the app is already exiting; the acceptance track drives it through this
/// interface against a signed fixture payload.
/// </summary>
internal interface IPreparedUpdate : IDisposable
{
    /// <summary>
    /// Launches the apply helper; failures stay inside, so callers need no try block around this
    /// call.
    /// </summary>
    void Commit();
}
