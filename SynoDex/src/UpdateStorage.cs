namespace SynoDex;

internal static class UpdateStorage
{
    /// <summary>
    /// Downloaded and staged installers live here, beside the app's other local state.
    /// </summary>
    internal static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SynoDex", "Updates");

    /// <summary>
    /// Runs at launch before any check or download, so whatever the folder holds was left by an
    /// earlier run. A file still in use (an installer that is running) is skipped.
    /// </summary>
    internal static void CleanupExpired()
    {
        if (!Directory.Exists(Folder)) return;
        foreach (var file in Directory.EnumerateFiles(Folder))
        {
            try { File.Delete(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
