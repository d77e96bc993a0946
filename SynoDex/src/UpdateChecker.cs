using System.Net.Http;

namespace SynoDex;

internal sealed class UpdateChecker(HttpClient? client = null)
{
    /// <summary>
    /// Redirects are off because the manifest and installer addresses are fixed; the timeout covers
    /// the wait for headers only, so a long installer download is not cut short.
    /// </summary>
    internal static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// One GET of the manifest. A manifest that Parse refuses, including one that is not newer than
    /// this installation, offers no update.
    /// </summary>
    internal async Task<InstallerRelease?> CheckOnceAsync(Version installed, CancellationToken token)
    {
        var manifest = await ReadManifestAsync(client ?? Http, token);
        try
        {
            return InstallerRelease.Parse(manifest, installed);
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads at most one byte past MaximumManifestBytes, so Parse rejects an oversized body without
    /// the rest of it ever being read.
    /// </summary>
    internal static async Task<byte[]> ReadManifestAsync(HttpClient client, CancellationToken token)
    {
        using var response = await client.GetAsync(InstallerRelease.ManifestUri, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        var buffer = new byte[InstallerRelease.MaximumManifestBytes + 1];
        int length = 0;
        for (int count; length < buffer.Length && (count = await stream.ReadAsync(buffer.AsMemory(length), token)) > 0;)
            length += count;
        return buffer[..length];
    }
}
