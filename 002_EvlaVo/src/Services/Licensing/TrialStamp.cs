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

    internal sealed record Reading(DateTime StartedUtc);

    public TrialStartOutcome Start(DateTime nowUtc)
    {
        var r = store.Read();
        if (r.Outcome == TrialStampReadOutcome.Present) return TrialStartOutcome.AlreadyStarted;
        // An unreadable stamp may hide an earlier start, so no new one is written over it.
        if (r.Outcome == TrialStampReadOutcome.Unavailable) return TrialStartOutcome.PersistenceFailed;
        return store.Write(new Reading(nowUtc)) ? TrialStartOutcome.Started : TrialStartOutcome.PersistenceFailed;
    }

    /// <summary>
    /// Whole days left in the tryout; null when it never started or its stamp cannot be read. A start
    /// stamped in the future cannot lengthen the tryout: it counts as ended.
    /// </summary>
    public int? DaysLeft(DateTime nowUtc) =>
        store.Read() is { Outcome: TrialStampReadOutcome.Present, Stamp: { } s }
            ? s.StartedUtc > nowUtc ? 0 : Math.Max(0, (int)Math.Ceiling((s.StartedUtc.AddDays(TryoutDays) - nowUtc).TotalDays))
            : null;
}

internal sealed class RegistryTrialStampStore : ITrialStampStore
{
    private const string KeyPath = @"Software\EvlaVo\Install", ValueName = "FirstRun";

    public TrialStampReading Read()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            // A value of another kind is unreadable, not missing, so no new tryout is written over it.
            return key?.GetValue(ValueName) switch
            {
                long ticks => new(TrialStampReadOutcome.Present, new FirstRunTattoo.Reading(new DateTime(ticks, DateTimeKind.Utc))),
                null => new(TrialStampReadOutcome.Missing, null),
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
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Tryout stamp not written");
            return false;
        }
    }
}
