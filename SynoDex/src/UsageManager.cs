namespace SynoDex;

/// <summary>
/// The free plan's daily limit as the tool windows see it; Pro is never limited or counted.
/// </summary>
internal static class UsageManager
{
    internal static bool CanUse() => LicenseManager.IsPro || GetRemainingToday() > 0;

    internal static void RecordOperation()
    {
        if (!LicenseManager.IsPro)
            UsedToday(increment: true);
    }

    internal static int GetRemainingToday() => FreeUsageStore.DailyLimit - UsedToday();

    /// <summary>
    /// Like the store itself, an unreadable device id reads as the limit used up.
    /// </summary>
    private static int UsedToday(bool increment = false)
    {
        try
        {
            return new FreeUsageStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SynoDex"),
                DeviceManager.GetDeviceId()).UsedToday(increment);
        }
        catch (Exception ex) when (ProtectedLocalState.IsStorageError(ex))
        {
            return FreeUsageStore.DailyLimit;
        }
    }
}
