/*
 * Checks the free plan's daily limit and the Pro entitlement. UsageManager and FreeUsageStore
 * count operations per UTC day, and EntitlementCache accepts a Pro token only when its device,
 * nonce, expiry and signature all hold. LicenseApiClient must keep the plan free when the server
 * refuses, even if the reply carries a valid token. Tokens are built here as ES256
 * header.payload.signature strings signed with throwaway P-256 keys.
 */
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace SynoDex.Tests;

[Collection("Profile")]
public sealed class LicensingTests : TempProfile
{
    /// <summary>
    /// This is the app's SynoDex folder under LocalApplicationData. It holds device.dat and, in
    /// these tests, the entitlement cache file.
    /// </summary>
    private readonly string folder;

    // The gate: every test starts on a fresh profile folder and the free plan.
    public LicensingTests()
    {
        folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SynoDex");
        // If LocalApplicationData does not lead into Profile, the test fails here before any state
        // is read or written.
        Assert.StartsWith(Profile, folder);
        Assert.False(LicenseManager.IsPro);
    }

    [Fact]
    public void TheFreePlanAllowsThreeOperationsADayAndANewDeviceIdGainsNothing()
    {
        for (int used = 0; used < 3; used++)
        {
            // Remaining goes 3, 2, 1 before each recorded operation.
            Assert.Equal(3 - used, UsageManager.GetRemainingToday());
            Assert.True(UsageManager.CanUse());
            UsageManager.RecordOperation();
        }
        Assert.False(UsageManager.CanUse());
        Assert.Equal(0, UsageManager.GetRemainingToday());

        // Deleting device.dat must not bring the allowance back.
        File.Delete(Path.Combine(folder, "device.dat"));
        Assert.False(UsageManager.CanUse());
    }

    [Fact]
    public void TheNextUtcDayGivesThreeAgainButAClockWoundBackDoesNot()
    {
        // This is one hour before UTC midnight, so two hours later falls on the next UTC day.
        var now = new DateTimeOffset(2025, 3, 1, 23, 0, 0, TimeSpan.Zero);
        // The clock is a closure over now, so reassigning now moves the store's time.
        var store = new FreeUsageStore(folder, "device", () => now);
        for (int i = 0; i < 3; i++) store.UsedToday(increment: true);
        Assert.Equal(3, store.UsedToday());

        now = now.AddHours(2);
        Assert.Equal(0, store.UsedToday());
        now = now.AddHours(-2);
        // A clock earlier than one the store has already seen counts as the limit used up, not as
        // the three operations recorded that day.
        Assert.Equal(FreeUsageStore.DailyLimit, store.UsedToday());
    }

    [Fact]
    public void OnlyATokenSignedByAKnownKeyForThisDeviceAndRequestMakesThePlanPro()
    {
        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256), forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var cache = Cache(key);
        // Every token carries the nonce "nonce" and is signed with the trusted key unless another
        // signer is given.
        string Token(string device, long expires, ECDsa? signer = null) => ProToken(signer ?? key, device, "nonce", expires);

        // Each refused token differs in one thing from the accepted one at the end: another
        // device, another request nonce, an expiry one second past, or a signature by a key the
        // cache does not know.
        Assert.False(cache.Accept(Token("other device", now + 3600), "nonce"));
        Assert.False(cache.Accept(Token("device", now + 3600), "other nonce"));
        Assert.False(cache.Accept(Token("device", now - 1), "nonce"));
        Assert.False(cache.Accept(Token("device", now + 3600, forger), "nonce"));
        // Refused tokens leave the cache on the free plan.
        Assert.False(cache.IsPro);

        Assert.True(cache.Accept(Token("device", now + 3600), "nonce"));
        Assert.True(cache.IsPro);
    }

    [Fact]
    public async Task ARefusedRefreshLeavesThePlanFree()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var handler = new RefusingHandler(key);
        var cache = Cache(key);
        // The handler answers the request in process, so the base address is never contacted.
        await LicenseApiClient.RefreshAsync(cache, "device", new HttpClient(handler) { BaseAddress = new Uri("https://license.invalid/") });
        Assert.Equal("/license/check", handler.Path);
        Assert.False(cache.IsPro);
        // LicenseManager is also expected to find no Pro plan to restore.
        Assert.False(await LicenseManager.RestoreAsync());
    }

    /// <summary>
    /// The cache file sits in the profile folder. Its only trusted key is the given key's
    /// SubjectPublicKeyInfo in Base64, under the key id "test" that Sign writes into every header.
    /// </summary>
    private EntitlementCache Cache(ECDsa key) => new(Path.Combine(folder, DesktopLicensing.CacheFileName), "device",
        new Dictionary<string, string> { ["test"] = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()) }, DesktopLicensing.Profile);

    /// <summary>
    /// iat lies a minute in the past, so the token is already issued when it is checked. The nonce
    /// may be null.
    /// </summary>
    private static string ProToken(ECDsa key, string device, string? nonce, long expires) => Sign(key, new
    {
        iss = DesktopLicensing.Profile.Issuer, aud = DesktopLicensing.Profile.Audience, sub = device,
        iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60, exp = expires, nonce, plan = "pro"
    });

    private static string Sign(ECDsa key, object payload)
    {
        // Header and payload are UTF-8 JSON, each Base64url-encoded without padding and joined
        // with a dot.
        string signed = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "ES256", kid = "test" })) + "." +
            Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(payload));
        // SignData hashes the ASCII header.payload text with SHA-256. By default it returns the
        // fixed-size r-then-s signature form that ES256 uses.
        return signed + "." + Base64Url.EncodeToString(key.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256));
    }

    /// <summary>Refuses with 403, yet its body holds a token that would be valid for this device and request.</summary>
    private sealed class RefusingHandler(ECDsa key) : HttpMessageHandler
    {
        internal string? Path;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Kept so the test can check which endpoint was called.
            Path = request.RequestUri?.AbsolutePath;
            using var body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken));
            // The token echoes the request's own nonce, so only the 403 status can make the client
            // refuse it.
            var token = ProToken(key, "device", body.RootElement.GetProperty("nonce").GetString(), DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600);
            return new HttpResponseMessage(HttpStatusCode.Forbidden) { Content = new StringContent(JsonSerializer.Serialize(new { token })) };
        }
    }
}
