/*
 * Keeps one shared EntitlementCache for the current device id behind a lock and creates a new one
 * when the id changes. IsPro, the refresh, the restore and the deactivation all reach the cache
 * through it. Storage errors turn into false or a no-op.
 */
using System.IO;
namespace SynoDex;
public static class LicenseManager
{
    private static readonly object Gate = new();
    private static EntitlementCache? currentCache;
    private static string? currentDevice;
    private static EntitlementCache CreateCache()
    {
        lock (Gate)
        {
            var deviceId = DeviceManager.GetDeviceId();
            // A changed device id replaces the cache, so one built for an earlier id is not
            // reused.
            if (currentCache is null || currentDevice != deviceId)
            {
                currentDevice = deviceId;
                currentCache = new EntitlementCache(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SynoDex", DesktopLicensing.CacheFileName),
                    deviceId, DesktopLicensing.PublicKeys, DesktopLicensing.Profile);
            }
            return currentCache;
        }
    }
    public static bool IsPro
    {
        // A storage failure reads as not Pro.
        get { try { return CreateCache().IsPro; } catch (Exception ex) when (ProtectedLocalState.IsStorageError(ex)) { return false; } }
    }
    internal static async Task RefreshAsync()
    {
        // The device id is read again here, apart from the read inside CreateCache.
        try { await LicenseApiClient.RefreshAsync(CreateCache(), DeviceManager.GetDeviceId()); }
        catch (Exception ex) when (ProtectedLocalState.IsStorageError(ex)) { }
    }
    internal static async Task<bool> RestoreAsync()
    {
        await RefreshAsync();
        // Read after the refresh, so a token accepted by it is counted.
        return IsPro;
    }
    public static void DeactivatePro()
    {
        try { CreateCache().Clear(); }
        catch (Exception ex) when (ProtectedLocalState.IsStorageError(ex)) { }
    }
}
