/*
 * Checks, accepts and deactivates a device licence whose signed token and bookkeeping live in an
 * ILicenceStateStore, with one semaphore letting only one operation run at a time per instance.
 * RunAsync reads the saved state, verifies the incoming or saved token with SignedLicenceVerifier,
 * and writes a new revision when something changed. RetireAsync moves a paid licence through a
 * pending and then a completed deactivation. Both methods write with the revision they read and
 * retry up to three times before reporting Busy. A wall-clock and timestamp pair, captured on
 * first use, keeps the effective time from moving backwards within the process.
 */
using System.IO;

namespace EvvaDex.Core.Licensing;

public enum LicenceSessionStatus
{
    NotActivated,
    Trial,
    Licensed,
    Expired,
    ClockChanged,
    InvalidLicence,
    RecoveryRequired,
    StorageUnavailable,
    Busy,
    DeactivationPending,
    Deactivated
}

public sealed record LicenceSessionResult(
    LicenceSessionStatus Status,
    DateTimeOffset? ExpiresAt = null,
    int? Transfers = null)
{
    /// <summary>
    /// Only Trial and Licensed allow use; every other status, including Expired and ClockChanged,
    /// blocks the application.
    /// </summary>
    public bool CanUseApplication => Status is LicenceSessionStatus.Trial or LicenceSessionStatus.Licensed;
}

/// <summary>
/// Token and RequestId are set only while a deactivation is pending, so the caller can hand them
/// back to CompleteDeactivationAsync.
/// </summary>
public sealed record DeactivationPreparation(
    LicenceSessionResult Licence,
    string? Token,
    string? RequestId);

public sealed class LicenceSession
{
    private readonly SignedLicenceVerifier verifier;
    private readonly ILicenceStateStore store;
    private readonly string deviceId;
    private readonly TimeProvider _clock;
    /// <summary>
    /// A count of one means a check, an accept and a retirement never overlap on this instance.
    /// </summary>
    private readonly SemaphoreSlim _operation = new(1, 1);
    /// <summary>
    /// Wall time plus the timestamp at first use; adding the elapsed time since then gives a time
    /// that keeps advancing even if the system clock is set back.
    /// </summary>
    private (DateTimeOffset Utc, long Elapsed)? _anchor;

    public LicenceSession(
        SignedLicenceVerifier verifier,
        ILicenceStateStore store,
        string deviceId,
        TimeProvider? timeProvider = null)
    {
        this.verifier = verifier;
        this.store = store;
        this.deviceId = deviceId;
        _clock = timeProvider ?? TimeProvider.System;
    }

    public Task<LicenceSessionResult> CheckAsync(CancellationToken cancellationToken = default) =>
        RunAsync(null, null, cancellationToken);

    public Task<LicenceSessionResult> AcceptAsync(
        string token,
        CancellationToken cancellationToken = default) =>
        RunAsync(token ?? "", null, cancellationToken);

    public Task<LicenceSessionResult> AcceptTrialAsync(
        string token,
        CancellationToken cancellationToken = default) =>
        RunAsync(token ?? "", "trial", cancellationToken);

    public Task<LicenceSessionResult> AcceptPaidAsync(
        string token,
        CancellationToken cancellationToken = default) =>
        RunAsync(token ?? "", "paid", cancellationToken);

    private async Task<LicenceSessionResult> RunAsync(
        string? incoming,
        string? expectedKind,
        CancellationToken cancellationToken)
    {
        // The wait sits outside the try, so Release runs only after the semaphore was really
        // taken; a cancelled wait throws without releasing.
        await _operation.WaitAsync(cancellationToken);
        try
        {
            // The ??= sets the anchor on the first call only; later calls measure from it.
            _anchor ??= (_clock.GetUtcNow(), _clock.GetTimestamp());
            SavedLicence? saved = null;
            const int attempts = 3;
            // Each pass rereads the store, so a write that loses to another writer is retried
            // against fresh state.
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                try
                {
                    saved = await store.ReadAsync(cancellationToken);
                }
                catch (IOException)
                {
                    // A read IOException means the saved state needs recovery, while the same
                    // exception on write maps to StorageUnavailable.
                    return new(LicenceSessionStatus.RecoveryRequired);
                }
                catch (UnauthorizedAccessException)
                {
                    return new(LicenceSessionStatus.StorageUnavailable);
                }
                if (saved is not null && !saved.HasValidShape) return new(LicenceSessionStatus.RecoveryRequired);
                if (saved is null && incoming is null) return new(LicenceSessionStatus.NotActivated);
                var retirement = saved?.Retirement;
                if (retirement is not null)
                {
                    // The saved token is checked at its own saved time with no earlier time, so a
                    // retired paid licence still verifies after its real-time expiry; anything
                    // else means the record is inconsistent.
                    var acknowledged = verifier.Verify(
                        saved!.Token, deviceId, saved.LastObservedUtc, null);
                    if (!acknowledged.CanUseApplication ||
                        acknowledged.Licence.Kind != "paid") return new(LicenceSessionStatus.RecoveryRequired);
                    if (!retirement.Completed) return new(LicenceSessionStatus.DeactivationPending);
                    if (incoming is null) return new(LicenceSessionStatus.Deactivated);
                    var reactivation = verifier.Verify(
                        incoming, deviceId, _clock.GetUtcNow(), saved.LastObservedUtc);
                    // A reactivation must be a usable paid token and, if it has the same licence
                    // id, a later IssuedAt; re-sending the retired token itself is rejected.
                    if (!reactivation.CanUseApplication ||
                        reactivation.Licence.Kind != "paid" ||
                        reactivation.Licence.LicenceId == acknowledged.Licence.LicenceId &&
                        reactivation.Licence.IssuedAt <= acknowledged.Licence.IssuedAt)
                        return new(LicenceSessionStatus.InvalidLicence);
                }
                var utcNow = _clock.GetUtcNow();
                // Example: anchored at 10:00, 30 minutes elapse, then the clock is set to 09:00;
                // monotonicUtc is 10:30, so effectiveUtc stays 10:30.
                var monotonicUtc = _anchor!.Value.Utc +
                    _clock.GetElapsedTime(_anchor.Value.Elapsed);
                var effectiveUtc = utcNow > monotonicUtc ? utcNow : monotonicUtc;
                string candidate = incoming ?? saved!.Token;
                // The first check uses the plain wall clock and returns any result other than
                // Valid or Expired as it stands.
                var validation = verifier.Verify(candidate, deviceId, utcNow, saved?.LastObservedUtc);
                if (validation.Status is not (LicenceValidationStatus.Valid or LicenceValidationStatus.Expired))
                    return Map(validation);
                // The second check uses effectiveUtc, so winding the clock back during a session
                // cannot make an expired token valid again.
                var floated = verifier.Verify(
                    candidate, deviceId, effectiveUtc, saved?.LastObservedUtc);
                if (expectedKind is not null && floated.Licence?.Kind != expectedKind)
                    return new(LicenceSessionStatus.InvalidLicence);
                // A plain check on an expired saved token falls through so its LastObservedUtc is
                // still saved before Expired is returned; an unusable incoming token is returned
                // without writing.
                if (!floated.CanUseApplication &&
                    (incoming is not null || floated.Status != LicenceValidationStatus.Expired))
                    return Map(floated);
                if (incoming is not null && saved is not null)
                {
                    var stored = verifier.Verify(
                        saved.Token, deviceId, saved.LastObservedUtc, null);
                    if (stored.Status is not (
                        LicenceValidationStatus.Valid or LicenceValidationStatus.Expired))
                        return new(LicenceSessionStatus.RecoveryRequired);
                    // A trial token can never replace a paid one, and may replace a stored trial
                    // only when its id, issue time and expiry all match, so a fresh trial cannot
                    // restart the period.
                    if (floated.Licence.Kind == "trial" &&
                        (stored.Licence.Kind == "paid" ||
                         floated.Licence.LicenceId != stored.Licence.LicenceId ||
                         floated.Licence.IssuedAt != stored.Licence.IssuedAt ||
                         floated.Licence.ExpiresAt != stored.Licence.ExpiresAt))
                        return new(LicenceSessionStatus.InvalidLicence);
                }
                // Taking the later of the two keeps LastObservedUtc from ever moving backwards.
                var newestObserved = saved is not null && saved.LastObservedUtc > effectiveUtc
                    ? saved.LastObservedUtc
                    : effectiveUtc;
                // Nothing changed, so the write is skipped and the result is mapped directly.
                if (saved is not null && saved.Token == candidate && saved.LastObservedUtc == newestObserved)
                    return Map(floated);
                var revision = saved?.Revision ?? 0;
                // Stops at the last revision instead of overflowing the counter.
                if (revision == long.MaxValue) return new(LicenceSessionStatus.RecoveryRequired);
                // Only Revision, Token and LastObservedUtc are set here, unlike RetireAsync, which
                // copies the saved record with a with expression.
                var next = new SavedLicence
                {
                    Revision = revision + 1,
                    Token = candidate,
                    LastObservedUtc = newestObserved
                };
                try
                {
                    // TryWriteAsync gets the revision that was read; a false result sends the loop
                    // round to reread and try again.
                    if (await store.TryWriteAsync(next, revision, cancellationToken)) return Map(floated);
                }
                catch (IOException)
                {
                    return new(LicenceSessionStatus.StorageUnavailable);
                }
                catch (UnauthorizedAccessException)
                {
                    return new(LicenceSessionStatus.StorageUnavailable);
                }
            }
            // Three lost writes in a row are reported as Busy rather than waiting longer.
            return new(LicenceSessionStatus.Busy);
        }
        finally
        {
            _operation.Release();
        }
    }

    /// <summary>
    /// A valid paid token maps to Licensed with its transfer count; any other valid token maps to
    /// Trial with its expiry.
    /// </summary>
    private static LicenceSessionResult Map(LicenceValidation validation) => validation.Status switch
    {
        LicenceValidationStatus.Valid when validation.Licence.Kind == "paid" =>
            new(LicenceSessionStatus.Licensed, Transfers: validation.Licence.Transfers),
        LicenceValidationStatus.Valid => new(LicenceSessionStatus.Trial, validation.Licence.ExpiresAt),
        LicenceValidationStatus.Expired => new(LicenceSessionStatus.Expired),
        LicenceValidationStatus.ClockChanged => new(LicenceSessionStatus.ClockChanged),
        _ => new(LicenceSessionStatus.InvalidLicence)
    };

    public Task<DeactivationPreparation> BeginDeactivationAsync(
        CancellationToken cancellationToken = default) =>
        RetireAsync(null, null, cancellationToken);

    public async Task<LicenceSessionResult> CompleteDeactivationAsync(
        string token,
        string requestId,
        CancellationToken cancellationToken = default)
    {
        // The request id must be a non-empty GUID in the hyphenated D format, the same format
        // RetireAsync issues.
        if (string.IsNullOrEmpty(token) ||
            !Guid.TryParseExact(requestId, "D", out var id) || id == Guid.Empty)
            return new(LicenceSessionStatus.InvalidLicence);
        return (await RetireAsync(token, requestId, cancellationToken)).Licence;
    }

    /// <summary>
    /// Without an acknowledgement this starts a deactivation or returns the one already pending;
    /// with one it marks that deactivation completed.
    /// </summary>
    private async Task<DeactivationPreparation> RetireAsync(
        string? acknowledgedToken,
        string? acknowledgedId,
        CancellationToken cancellationToken)
    {
        await _operation.WaitAsync(cancellationToken);
        try
        {
            const int attempts = 3;
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                SavedLicence? saved;
                try { saved = await store.ReadAsync(cancellationToken); }
                catch (IOException) { return new(new(LicenceSessionStatus.RecoveryRequired), null, null); }
                catch (UnauthorizedAccessException)
                { return new(new(LicenceSessionStatus.StorageUnavailable), null, null); }
                if (saved is null) return new(new(LicenceSessionStatus.NotActivated), null, null);
                if (!saved.HasValidShape) return new(new(LicenceSessionStatus.RecoveryRequired), null, null);
                var utcNow = _clock.GetUtcNow();
                // Before retirement the token is checked at the current time against the last
                // observed time; once retiring, it is checked at its saved time, so expiry
                // meanwhile cannot block completion.
                var validation = verifier.Verify(
                    saved.Token, deviceId, saved.Retirement is null ? utcNow : saved.LastObservedUtc,
                    saved.Retirement is null ? saved.LastObservedUtc : null);
                if (!validation.CanUseApplication || validation.Licence.Kind != "paid")
                    return new(Map(validation), null, null);
                var retirement = saved.Retirement;
                // Completion needs both the stored token and the pending request id to match what
                // was handed out; a mismatch returns Busy.
                if (acknowledgedId is not null &&
                    (saved.Token != acknowledgedToken || retirement?.RequestId != acknowledgedId))
                    return new(new(LicenceSessionStatus.Busy), null, null);
                if (retirement?.Completed == true)
                    return new(new(LicenceSessionStatus.Deactivated), null, null);
                // Calling Begin again returns the same token and request id instead of creating a
                // new request.
                if (retirement is not null && acknowledgedId is null)
                    return new(
                        new(LicenceSessionStatus.DeactivationPending),
                        saved.Token,
                        retirement.RequestId);
                // With four or more transfers recorded, no deactivation starts; the caller gets
                // the ordinary licence result with no token.
                if (retirement is null && validation.Licence.Transfers >= 4)
                    return new(Map(validation), null, null);
                retirement ??= new LicenceRetirement { RequestId = Guid.NewGuid().ToString("D") };
                bool completed = acknowledgedId is not null;
                if (saved.Revision == long.MaxValue)
                    return new(new(LicenceSessionStatus.RecoveryRequired), null, null);
                var next = saved with
                {
                    Version = 2,
                    Revision = saved.Revision + 1,
                    LastObservedUtc = saved.LastObservedUtc > utcNow ? saved.LastObservedUtc : utcNow,
                    Retirement = retirement with { Completed = completed }
                };
                try
                {
                    // The token and request id are returned only while the deactivation is still
                    // pending.
                    if (await store.TryWriteAsync(next, saved.Revision, cancellationToken))
                        return new(new(completed
                            ? LicenceSessionStatus.Deactivated
                            : LicenceSessionStatus.DeactivationPending), completed ? null : saved.Token, completed ? null : retirement.RequestId);
                }
                catch (IOException) { return new(new(LicenceSessionStatus.StorageUnavailable), null, null); }
                catch (UnauthorizedAccessException) { return new(new(LicenceSessionStatus.StorageUnavailable), null, null); }
            }
            // Three lost writes in a row end as Busy.
            return new(new(LicenceSessionStatus.Busy), null, null);
        }
        finally { _operation.Release(); }
    }
}
