/*
 * Activates, trials and deactivates a licence for one device by coordinating a licence session
 * with an issuer. Starting a trial and activating with a code share RunAsync: it reads the current
 * session state, asks the issuer for a token, and hands that token to the session to accept.
 * Deactivation runs in three steps: the session prepares, the transfer issuer confirms, and then
 * the session completes. One semaphore serialises every state-changing call, while CheckAsync runs
 * without it.
 */
using EvvaDex.Core.Licensing;

namespace EvvaDex.Infrastructure.Licensing;

public sealed class LicenceActivation(LicenceSession session, ILicenceIssuer issuer, string deviceId) : ILicenceActivation, ILicenceTransferActivation
{
    /// <summary>
    /// Single permit, so at most one RunAsync or DeactivateAsync body runs at a time; later callers
    /// wait, and the wait can be cancelled.
    /// </summary>
    private readonly SemaphoreSlim _operation = new(1, 1);

    public Task<LicenceSessionResult> CheckAsync(CancellationToken cancellationToken = default) =>
        session.CheckAsync(cancellationToken);

    public Task<LicenceActivationResult> StartTrialAsync(CancellationToken cancellationToken = default) =>
        RunAsync(null, cancellationToken);

    public async Task<LicenceActivationResult> ActivateAsync(string code, CancellationToken cancellationToken = default)
    {
        // A code that fails normalisation is reported as InvalidInput alongside a fresh session
        // check, without calling the issuer or taking the semaphore.
        var normalized = ActivationCode.Normalize(code);
        return normalized is null
            ? new(await session.CheckAsync(cancellationToken), ActivationReplyStatus.InvalidInput)
            : await RunAsync(normalized, cancellationToken);
    }

    public async Task<LicenceActivationResult> DeactivateAsync(string code, CancellationToken cancellationToken = default)
    {
        await _operation.WaitAsync(cancellationToken);
        try
        {
            var normalized = ActivationCode.Normalize(code);
            // Deactivation needs the issuer to also implement ILicenceTransferIssuer; without that
            // it is answered like a bad code.
            if (normalized is null || issuer is not ILicenceTransferIssuer transfers)
                return new(await session.CheckAsync(cancellationToken), ActivationReplyStatus.InvalidInput);

            var prepared = await session.BeginDeactivationAsync(cancellationToken);
            // Without both a token and a request id, the prepared licence state is returned as is
            // and the issuer is never called.
            if (prepared.Token is null || prepared.RequestId is null)
                return new(prepared.Licence);

            var reply = await transfers.DeactivateAsync(deviceId, normalized, prepared.Token, prepared.RequestId, cancellationToken);
            if (reply != ActivationReplyStatus.Success)
                return new(await session.CheckAsync(cancellationToken), reply);

            // The session is completed only after the issuer reports success, reusing the token
            // and request id from the preparation step.
            return new(await session.CompleteDeactivationAsync(prepared.Token, prepared.RequestId, cancellationToken), ActivationReplyStatus.Success);
        }
        finally { _operation.Release(); }
    }

    private async Task<LicenceActivationResult> RunAsync(string? code, CancellationToken cancellationToken)
    {
        await _operation.WaitAsync(cancellationToken);
        try
        {
            var current = await session.CheckAsync(cancellationToken);
            // An already licensed session is returned unchanged, whether or not a code was given.
            if (current.Status == LicenceSessionStatus.Licensed)
                return new(current);
            // A trial only starts from NotActivated; with a trial active, expired or deactivated, only
            // a code can proceed.
            if (code is null && current.Status != LicenceSessionStatus.NotActivated)
                return new(current);
            // Any status other than these four ends here without calling the issuer.
            if (current.Status is not LicenceSessionStatus.NotActivated and not LicenceSessionStatus.Trial
                and not LicenceSessionStatus.Expired and not LicenceSessionStatus.Deactivated)
                return new(current);

            // A null code selects the trial path, and the same choice is made again when the token
            // is accepted.
            var reply = code is null
                ? await issuer.StartTrialAsync(deviceId, cancellationToken)
                : await issuer.ActivateAsync(deviceId, code, cancellationToken);
            // A Success reply with no token is reported as InvalidResponse. If the earlier state
            // allowed use, the session is read again; otherwise the earlier snapshot is returned.
            if (reply.Status != ActivationReplyStatus.Success || reply.Token is null)
                return new(current.CanUseApplication ? await session.CheckAsync(cancellationToken) : current,
                    reply.Status == ActivationReplyStatus.Success ? ActivationReplyStatus.InvalidResponse : reply.Status);

            var accepted = code is null ? await session.AcceptTrialAsync(reply.Token, cancellationToken)
                : await session.AcceptPaidAsync(reply.Token, cancellationToken);
            // The call counts as successful only if the accepted token leaves the application
            // usable; otherwise InvalidResponse follows the same re-read rule as above.
            if (accepted.CanUseApplication)
                return new(accepted, ActivationReplyStatus.Success);
            return new(current.CanUseApplication ? await session.CheckAsync(cancellationToken) : accepted, ActivationReplyStatus.InvalidResponse);
        }
        finally { _operation.Release(); }
    }
}
