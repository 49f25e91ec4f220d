using System.Buffers;
using System.Security.Cryptography;
using System.Buffers.Binary;

namespace EvvaDex.Core.Licensing;

public enum LicenceValidationStatus { Valid, Invalid, WrongComputer, Expired, ClockChanged }
/// <summary>
/// Overall licence state of the running app.
/// </summary>
public enum LicenceSessionStatus
{
    NotActivated,
    TrialActive,
    PaidActive,
    TrialExpired,
    ClockChanged,
    InvalidLicence,
    RecoveryRequired,
    StorageUnavailable,
    Busy,
    DeactivationPending,
    Deactivated
}
