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
    private readonly string folder;

    // The gate: every test starts on a fresh profile folder and the free plan.
    public LicensingTests()
    {
        folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SynoDex");
        Assert.StartsWith(Profile, folder);
        Assert.False(LicenseManager.IsPro);
    }

    [Fact]
    public void TheFreePlanAllowsThreeOperationsADayAndANewDeviceIdGainsNothing()
    {
        for (int used = 0; used < 3; used++)
        {
            Assert.Equal(3 - used, UsageManager.GetRemainingToday());
            Assert.True(UsageManager.CanUse());
            UsageManager.RecordOperation();
        }
        Assert.False(UsageManager.CanUse());
        Assert.Equal(0, UsageManager.GetRemainingToday());

        File.Delete(Path.Combine(folder, "device.dat"));
        Assert.False(UsageManager.CanUse());
    }

    [Fact]
    public void TheNextUtcDayGivesThreeAgainButAClockWoundBackDoesNot()
    {
        var now = new DateTimeOffset(2025, 3, 1, 23, 0, 0, TimeSpan.Zero);
        var store = new FreeUsageStore(folder, "device", () => now);
        for (int i = 0; i < 3; i++) store.UsedToday(increment: true);
        Assert.Equal(3, store.UsedToday());

        now = now.AddHours(2);
        Assert.Equal(0, store.UsedToday());
        now = now.AddHours(-2);
        Assert.Equal(FreeUsageStore.DailyLimit, store.UsedToday());
    }

    [Fact]
    public void OnlyATokenSignedByAKnownKeyForThisDeviceAndRequestMakesThePlanPro()
    {
        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256), forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var keys = new Dictionary<string, string> { ["test"] = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()) };
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var cache = new EntitlementCache(Path.Combine(folder, DesktopLicensing.CacheFileName), "device", keys, DesktopLicensing.Profile);
        string Token(string device, long expires, ECDsa? signer = null) => Sign(signer ?? key, new
        {
            iss = DesktopLicensing.Profile.Issuer, aud = DesktopLicensing.Profile.Audience, sub = device,
            iat = now - 60, exp = expires, nonce = "nonce", plan = "pro"
        });

        Assert.False(cache.Accept(Token("other device", now + 3600), "nonce"));
        Assert.False(cache.Accept(Token("device", now + 3600), "other nonce"));
        Assert.False(cache.Accept(Token("device", now - 1), "nonce"));
        Assert.False(cache.Accept(Token("device", now + 3600, forger), "nonce"));
        Assert.False(cache.IsPro);

        Assert.True(cache.Accept(Token("device", now + 3600), "nonce"));
        Assert.True(cache.IsPro);
    }

    [Fact]
    public async Task ARefusedRefreshLeavesThePlanFree()
    {
        var handler = new RefusingHandler();
        var cache = new EntitlementCache(Path.Combine(folder, DesktopLicensing.CacheFileName), "device", DesktopLicensing.PublicKeys, DesktopLicensing.Profile);
        await LicenseApiClient.RefreshAsync(cache, "device", new HttpClient(handler) { BaseAddress = new Uri("https://license.invalid/") });
        Assert.Equal("/license/check", handler.Path);
        Assert.False(cache.IsPro);
        Assert.False(await LicenseManager.RestoreAsync());
    }

    private static string Sign(ECDsa key, object payload)
    {
        string signed = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "ES256", kid = "test" })) + "." +
            Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(payload));
        return signed + "." + Base64Url.EncodeToString(key.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256));
    }

    private sealed class RefusingHandler : HttpMessageHandler
    {
        internal string? Path;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Path = request.RequestUri?.AbsolutePath;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden));
        }
    }
}
