using System.Net.Http;
using System.Security.Cryptography;

namespace SynoDex;

/// <summary>
/// trustRequestedRelease says whether this service may fetch the release its caller requests (the
/// announced version the user chose to install); false refuses every download. It never relaxes a
/// check: the manifest, the length and the SHA-256 are checked either way.
/// </summary>
internal sealed class UpdateDownloadService(bool trustRequestedRelease, HttpClient? client = null) : IUpdateDownloader
{
    public async Task<DownloadedUpdate> DownloadAsync(Version current, Version announced, IProgress<int> progress, CancellationToken token)
    {
        if (!trustRequestedRelease) throw new InvalidOperationException("This update was not requested.");
        var http = client ?? UpdateChecker.Http;
        // The manifest is read again with the announced version as its ceiling, so a release that
        // changed since the banner appeared is refused.
        var release = InstallerRelease.Parse(await UpdateChecker.ReadManifestAsync(http, token), current, announced);
        Directory.CreateDirectory(UpdateStorage.Folder);
        string path = Path.Combine(UpdateStorage.Folder, Guid.NewGuid().ToString("N") + ".download");
        try
        {
            using var response = await http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            await using (var input = await response.Content.ReadAsStreamAsync(token))
            await using (var output = File.Create(path))
            {
                var buffer = new byte[128 * 1024];
                long total = 0;
                int previous = -1;
                for (int read; (read = await input.ReadAsync(buffer, token)) > 0;)
                {
                    // Stops as soon as more bytes arrive than the manifest announced.
                    total += read;
                    if (total > release.Bytes) throw new InvalidDataException("The update download is larger than announced.");
                    await output.WriteAsync(buffer.AsMemory(0, read), token);
                    int percent = (int)(100 * total / release.Bytes);
                    if (percent != previous) progress.Report(previous = percent);
                }
                if (total != release.Bytes) throw new InvalidDataException("The update download was incomplete.");
            }
            await using (var saved = File.OpenRead(path))
                if (Convert.ToHexString(await SHA256.HashDataAsync(saved, token)) != release.Sha256)
                    throw new InvalidDataException("The update download does not match its SHA-256.");
            return new DownloadedUpdate(release, path);
        }
        catch
        {
            // A partial or refused download is never left behind.
            File.Delete(path);
            throw;
        }
    }
}
