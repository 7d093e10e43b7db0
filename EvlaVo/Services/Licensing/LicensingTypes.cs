/*
 * Declares the licensing result enums and the trial-stamp store contract used by licensing code.
 */
namespace EvlaVo.Services.Licensing;

internal interface ITrialStampStore
{
    TrialStampReading Read();
    /// <summary>
    /// Returns bool for success; Read gives a TrialStampReading, while Write takes a
    /// FirstRunTattoo.Reading, so the two directions use different types.
    /// </summary>
    bool Write(FirstRunTattoo.Reading reading);
}

internal enum LicenseCheckOutcome
{
    NotAttempted,
    Completed,
    Unreachable,
}

public enum LicenseClearOutcome
{
    Cleared,
    NewerActivationPreserved,
    PersistenceFailed,
}

public enum LicenseStatus
{
    Unlicensed,
    Activated,
    OfflineGrace,
    GraceExpired,
    Invalid,
    DisabledReadOnly,
    FirstRunGrace,
}

internal enum TrialStampReadOutcome
{
    Present,
    Missing,
    Unavailable,
}

public enum TrialStartOutcome
{
    Started,
    AlreadyStarted,
    PersistenceFailed,
}
