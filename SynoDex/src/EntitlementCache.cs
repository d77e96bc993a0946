/*
 * Keeps a device's verified entitlement token in protected local storage and answers whether that
 * device currently holds the "pro" plan. Accept verifies a new token against a nonce and stores it
 * with a last-seen time. IsPro re-verifies the stored token on each read and moves that time
 * forward, and Clear overwrites the record with no token. An in-memory revoked flag makes IsPro
 * return false without reading storage, and storage errors yield false instead of throwing.
 */
using System.Security.Cryptography;
using SynoDex.Licensing;

namespace SynoDex;

internal sealed record CachedEntitlement(string DeviceId, string Token, long LastSeenUtc);

internal sealed class EntitlementCache
{
    string deviceId;
    IReadOnlyDictionary<string, string> keys;
    EntitlementEnvironment environment;
    Func<DateTimeOffset>? clock;
    readonly ProtectedLocalState storage;
    bool revokedInMemory;
    /// <summary>
    /// Uses the injected clock when one is given, otherwise the system UTC time.
    /// </summary>
    DateTimeOffset Now => clock?.Invoke() ?? DateTimeOffset.UtcNow;

    public EntitlementCache(string path, string deviceId, IReadOnlyDictionary<string, string> keys,
        EntitlementEnvironment environment, Func<DateTimeOffset>? clock = null)
    {
        this.deviceId = deviceId;
        this.keys = keys;
        this.environment = environment;
        this.clock = clock;
        storage = new ProtectedLocalState(path, "entitlement:" + this.deviceId);
    }

    internal bool IsPro
    {
        get
        {
            if (revokedInMemory)
                return false;

            try
            {
                return storage.Locked(() =>
                {
                    var cached = storage.Read<CachedEntitlement>();
                    long observed = Now.ToUnixTimeSeconds();
                    // Allows the clock to sit at most 300 seconds behind the stored last-seen
                    // time: with LastSeenUtc 10000, an observed 9800 passes and 9600 is rejected.
                    if (cached == null || cached.DeviceId != deviceId || observed < cached.LastSeenUtc - 300)
                        return false;

                    // A slightly rewound clock is checked at the stored time instead, so it cannot
                    // verify the token at an earlier moment.
                    var verificationTime = DateTimeOffset.FromUnixTimeSeconds(Math.Max(observed, cached.LastSeenUtc));
                    var payload = EntitlementToken.Verify(cached.Token, keys, deviceId, verificationTime, environment, null);
                    if (payload == null)
                        return false;

                    // The last-seen time only ever moves forward.
                    if (observed > cached.LastSeenUtc)
                        storage.Write(cached with { LastSeenUtc = observed });

                    return payload.Plan == "pro";
                });
            }
            catch (Exception ex) when (ProtectedLocalState.IsStorageError(ex))
            {
                return false;
            }
        }
    }

    internal bool Accept(string token, string nonce)
    {
        var payload = EntitlementToken.Verify(token, keys, deviceId, Now, environment, nonce);
        if (payload == null)
            return false;

        // Set before the write so a free token revokes access even if storage then fails.
        if (payload.Plan == "free")
            revokedInMemory = true;

        try
        {
            return storage.Locked(() =>
            {
                storage.Write(new CachedEntitlement(deviceId, token, Math.Max(Now.ToUnixTimeSeconds(), payload.IssuedAt)));
                // After a successful write, any plan other than "pro" leaves the flag set.
                revokedInMemory = payload.Plan != "pro";
                return true;
            });
        }
        catch (Exception ex) when (ProtectedLocalState.IsStorageError(ex))
        {
            return false;
        }
    }

    internal void Clear()
    {
        // Set first so IsPro reports false even when the write fails.
        revokedInMemory = true;
        try
        {
            storage.Locked(() =>
            {
                storage.Write(new CachedEntitlement(deviceId, null!, Now.ToUnixTimeSeconds()));
                return true;
            });
        }
        catch (Exception ex) when (ProtectedLocalState.IsStorageError(ex))
        {
        }
    }
}
