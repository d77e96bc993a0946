/*
 * Asks the licensing service for an entitlement token and hands any token it gets to an
 * EntitlementCache. Each call posts the device id and a fresh random nonce, then passes that same
 * nonce to the cache with the token. Redirects are off, each call is limited to five seconds, and
 * the body may be at most 24,000 bytes. Network, timeout, IO and JSON failures are caught and
 * ignored, so the cache is left as it was.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
namespace SynoDex;
public static class LicenseApiClient
{
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false })
    {BaseAddress = DesktopLicensing.Endpoint, Timeout = TimeSpan.FromSeconds(5)};
    internal static async Task RefreshAsync(EntitlementCache cache, string deviceId, HttpClient? client = null)
    {
        try
        {
            // With no injected client and no configured base address, the relative "license/check"
            // URI has nothing to resolve against, so it quietly returns.
            if (client is null && Client.BaseAddress is null) return;
            // 32 random bytes become 64 hex characters.
            var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var request = new HttpRequestMessage(HttpMethod.Post, "license/check") { Content = JsonContent.Create(new { device_id = deviceId, nonce }) };
            // ResponseHeadersRead lets the body be read in chunks below, so the size cap applies
            // before the whole body is held.
            using var response = await (client ?? Client).SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            if (!response.IsSuccessStatusCode) return;
            await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
            using var buffer = new MemoryStream();
            var chunk = new byte[4096];
            for (int count; (count = await stream.ReadAsync(chunk, deadline.Token)) > 0;)
            {
                // For example, 22,000 bytes buffered plus a 4,096-byte chunk makes 26,096, which
                // is over the cap, so it returns without accepting anything.
                if (buffer.Length + count > 24_000) return;
                buffer.Write(chunk, 0, count);
            }
            var result = JsonSerializer.Deserialize<EntitlementResponse>(buffer.ToArray(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A null body or a missing token leaves the cache untouched.
            if (result?.Token is not null) cache.Accept(result.Token, nonce);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException or JsonException or InvalidOperationException) { }
    }
    private sealed record EntitlementResponse(string? Token);
}
