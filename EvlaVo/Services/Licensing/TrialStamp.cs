using Microsoft.Win32;
using Serilog;

namespace EvlaVo.Services.Licensing;

internal sealed record TrialStampReading(TrialStampReadOutcome Outcome, FirstRunTattoo.Reading? Stamp);

/// <summary>
/// The tryout's start, kept where uninstalling or erasing the app's data does not reach, so a fresh install
/// does not hand out a second tryout.
/// </summary>
internal sealed class FirstRunTattoo(ITrialStampStore store)
{
    public const int TryoutDays = 14;

    internal sealed record Reading(DateTime StartedUtc, DateTime SeenUtc);

    public TrialStartOutcome Start(DateTime nowUtc)
    {
        var r = store.Read();
        if (r.Outcome == TrialStampReadOutcome.Present) return TrialStartOutcome.AlreadyStarted;
        // An unreadable stamp may hide an earlier start, so no new one is written over it.
        if (r.Outcome == TrialStampReadOutcome.Unavailable) return TrialStartOutcome.PersistenceFailed;
        return store.Write(new Reading(nowUtc, nowUtc)) ? TrialStartOutcome.Started : TrialStartOutcome.PersistenceFailed;
    }

    /// <summary>
    /// Whole days left in the tryout; null when it never started or its stamp cannot be read. It counts
    /// from the latest time the stamp was seen, so a clock set back cannot reopen it, and a start
    /// stamped in the future cannot lengthen it: it counts as ended.
    /// </summary>
    public int? DaysLeft(DateTime nowUtc)
    {
        if (store.Read() is not { Outcome: TrialStampReadOutcome.Present, Stamp: { } s }) return null;
        if (nowUtc > s.SeenUtc) store.Write(s with { SeenUtc = nowUtc });
        var at = nowUtc > s.SeenUtc ? nowUtc : s.SeenUtc;
        return s.StartedUtc > nowUtc ? 0 : Math.Max(0, (int)Math.Ceiling((s.StartedUtc.AddDays(TryoutDays) - at).TotalDays));
    }
}

internal sealed class RegistryTrialStampStore : ITrialStampStore
{
    private const string KeyPath = @"Software\EvlaVo\Install", ValueName = "FirstRun", SeenName = "LastSeen";

    public TrialStampReading Read()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            // A value of another kind is unreadable, not missing, so no new tryout is written over it.
            // A start without its seen time counts as seen at its start.
            return (key?.GetValue(ValueName), key?.GetValue(SeenName)) switch
            {
                (long ticks, var seen and (long or null)) => new(TrialStampReadOutcome.Present, new FirstRunTattoo.Reading(
                    new DateTime(ticks, DateTimeKind.Utc), new DateTime(seen as long? ?? ticks, DateTimeKind.Utc))),
                (null, _) => new(TrialStampReadOutcome.Missing, null),
                _ => new(TrialStampReadOutcome.Unavailable, null),
            };
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Tryout stamp unreadable");
            return new(TrialStampReadOutcome.Unavailable, null);
        }
    }

    public bool Write(FirstRunTattoo.Reading reading)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
            key.SetValue(ValueName, reading.StartedUtc.ToUniversalTime().Ticks, RegistryValueKind.QWord);
            key.SetValue(SeenName, reading.SeenUtc.ToUniversalTime().Ticks, RegistryValueKind.QWord);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Tryout stamp not written");
            return false;
        }
    }
}
