using System.Diagnostics;

namespace SynoDex;

/// <summary>
/// trustRequestedProcess says whether this handoff may start the installer process its caller
/// requests; false refuses to prepare one, so nothing is staged or started. It never relaxes a
/// check: the installer's signature is verified either way.
/// </summary>
internal sealed class UpdateHandoff(bool trustRequestedProcess) : IUpdateHandoff
{
    private readonly IUpdateSignatureVerifier verifier = new AuthenticodeSignatureVerifier();

    public async Task<IPreparedUpdate> PrepareAsync(DownloadedUpdate update, CancellationToken token)
    {
        if (!trustRequestedProcess) throw new InvalidOperationException("Starting the installer was not requested.");
        // Staging renames the download to the installer's own file name in the same folder, and the
        // staged file is the one verified and started.
        string staged = Path.Combine(Path.GetDirectoryName(update.FilePath)!, update.Release.Url.Segments[^1]);
        File.Move(update.FilePath, staged, true);
        try
        {
            await Task.Run(() => verifier.Verify(staged), token);
        }
        catch
        {
            File.Delete(staged);
            throw;
        }
        return new PreparedUpdate(staged);
    }

    private sealed class PreparedUpdate(string path) : IPreparedUpdate
    {
        private bool committed;

        /// <summary>
        /// The shell start lets Windows ask for the elevation the installer needs; a refusal or any
        /// other failure stays here.
        /// </summary>
        public void Commit()
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                committed = true;
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            if (committed) return;
            try { File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
