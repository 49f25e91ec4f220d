using System.Buffers;
using System.Security.Cryptography;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace EvvaDex.Core.Licensing;

public enum LicenceValidationStatus { Valid, Invalid, WrongComputer, Expired, ClockChanged }

/// <summary>
/// What a verified token grants: its kind ("trial" or "paid"), identity, dates and transfers used.
/// </summary>
public sealed record SignedLicence(
    string Kind,
    string LicenceId,
    DateTimeOffset IssuedAt,
    DateTimeOffset? ExpiresAt,
    int Transfers);

/// <summary>
/// The outcome of checking one token; Licence is present once the token's signature and shape hold.
/// </summary>
public sealed record LicenceValidation(LicenceValidationStatus Status, SignedLicence? Licence = null)
{
    [MemberNotNullWhen(true, nameof(Licence))]
    public bool CanUseApplication => Status == LicenceValidationStatus.Valid && Licence is not null;
}
