using System.Collections.ObjectModel;
using SynoDex.Licensing;

namespace SynoDex;

/// <summary>
/// Where the desktop's licence comes from: the keys that sign entitlements, the tenant they are
/// bound to, the licence server and the checkout page.
/// </summary>
internal static class DesktopLicensing
{
    internal const string CacheFileName = "entitlement.dat";

    /// <summary>
    /// Key id to base64 SubjectPublicKeyInfo. The maker's public keys are not part of this source,
    /// so none is listed: no token verifies and every run is on the free plan.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> PublicKeys = ReadOnlyDictionary<string, string>.Empty;

    internal static readonly EntitlementEnvironment Profile = EntitlementEnvironment.Production;

    /// <summary>
    /// The licence server, from the SYNODEX_LICENSE_ENDPOINT environment variable; none by default.
    /// </summary>
    internal static readonly Uri? Endpoint =
        Uri.TryCreate(Environment.GetEnvironmentVariable("SYNODEX_LICENSE_ENDPOINT"), UriKind.Absolute, out var endpoint) ? endpoint : null;

    internal static Uri Checkout(string deviceId) => new("https://www.alvefen.example/checkout?device_id=" + Uri.EscapeDataString(deviceId));
}
