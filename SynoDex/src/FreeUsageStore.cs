/*
 * Counts the free uses taken each UTC day, up to DailyLimit, and stores the count twice: in a main
 * file and in an anchor file, both tied to the device id. Each UsedToday call reads both copies
 * and keeps the more advanced one. It then validates that record, rolls it forward to today and
 * writes it back to both files. A storage failure, an invalid record or a clock that seems to have
 * gone backwards makes the call report the limit as reached.
 */
using System.Globalization;
using System.IO;

namespace SynoDex;

internal sealed record FreeUsageState(int Version, string DeviceId, string Day, int Used, long LastSeenUtc);

internal sealed class FreeUsageStore
{
    internal const int DailyLimit = 3;
    private readonly ProtectedLocalState storage;
    private readonly ProtectedLocalState anchor;
    private string folder;
    private string deviceId;
    private Func<DateTimeOffset>? clock;
    private DateTimeOffset Now => clock?.Invoke() ?? DateTimeOffset.UtcNow;

    public FreeUsageStore(string folder, string deviceId, Func<DateTimeOffset>? clock = null)
    {
        this.folder = folder;
        this.deviceId = deviceId;
        this.clock = clock;
        storage = new(Path.Combine(this.folder, "usage-v2.dat"), "usage:" + deviceId);
        anchor = new(Path.Combine(this.folder, "usage-anchor-v2.dat"), "usage-anchor:" + deviceId);
    }

    /// <summary>
    /// Returns today's count, first adding one use when increment is set. The count never passes
    /// the limit: Used 2 becomes 3, but Used 3 stays 3.
    /// </summary>
    internal int UsedToday(bool increment = false)
    {
        try
        {
            return storage.Locked(() =>
            {
                DateTimeOffset time = Now;
                string today = time.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                FreeUsageState? state;
                try
                {
                    state = storage.Read<FreeUsageState>();
                    FreeUsageState? independent = anchor.Read<FreeUsageState>();
                    // The anchor replaces the main record when the main record is missing, when
                    // the anchor was seen later, or when both are for the same day and the anchor
                    // counts more uses. For example, main Used 1 and anchor Used 2 on one day
                    // gives 2.
                    if (independent is not null && (state is null ||
                        independent.LastSeenUtc > state.LastSeenUtc ||
                        (independent.Day == state.Day && independent.Used > state.Used)))
                        state = independent;
                }
                catch (Exception exception) when (ProtectedLocalState.IsStorageError(exception))
                {
                    // A record that exists but cannot be read is overwritten with a fully used
                    // day.
                    state = new(1, deviceId, today, DailyLimit, time.ToUnixTimeSeconds());
                    storage.Write(state);
                    anchor.Write(state);
                }
                if (state is null)
                {
                    int migrated = 0;
                    string legacy = Path.Combine(folder, "usage.txt");
                    if (File.Exists(legacy))
                    {
                        // A legacy file that is too long or malformed counts as a fully used day.
                        // A valid "day|used" entry gives used for the same local date, 0 for an
                        // earlier date and the limit for a later one.
                        migrated = DailyLimit;
                        FileInfo information = new(legacy);
                        if (information.Length <= 128)
                        {
                            string[] parts = File.ReadAllText(legacy).Split('|');
                            if (parts.Length == 2 &&
                                DateTime.TryParseExact(parts[0], "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                    DateTimeStyles.None, out DateTime day) &&
                                int.TryParse(parts[1], out int used) && used is >= 0 and <= DailyLimit)
                                migrated = day.Date == time.LocalDateTime.Date ? used :
                                    day.Date < time.LocalDateTime.Date ? 0 : DailyLimit;
                        }
                    }
                    state = new(1, deviceId, today, migrated, time.ToUnixTimeSeconds());
                }
                // A wrong version or device id, an out-of-range count, an unparsable day or a
                // negative timestamp replaces the record with a fully used day.
                if (state.Version != 1 || state.DeviceId != deviceId || state.Used is < 0 or > DailyLimit ||
                    !DateTime.TryParseExact(state.Day, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out _) || state.LastSeenUtc < 0)
                    state = new(1, deviceId, today, DailyLimit, time.ToUnixTimeSeconds());
                // This returns the limit without writing when the clock is more than five minutes
                // behind the last seen time, or when today is earlier than the stored day. For
                // example, with last seen 1000 and now 600, 600 is below 700, so the limit is
                // returned. With now 800 the call goes on and keeps 1000.
                if (time.ToUnixTimeSeconds() < state.LastSeenUtc - 5 * 60 || string.CompareOrdinal(today, state.Day) < 0)
                    return DailyLimit;
                if (string.CompareOrdinal(today, state.Day) > 0)
                    state = state with { Day = today, Used = 0 };
                state = state with
                {
                    Used = Math.Min(DailyLimit, state.Used + (increment ? 1 : 0)),
                    LastSeenUtc = Math.Max(state.LastSeenUtc, time.ToUnixTimeSeconds())
                };
                storage.Write(state);
                anchor.Write(state);
                return state.Used;
            });
        }
        catch (Exception exception) when (ProtectedLocalState.IsStorageError(exception))
        {
            return DailyLimit;
        }
    }
}
