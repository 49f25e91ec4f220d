using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using EvvaDex.Core.Licensing;

namespace EvvaDex.Infrastructure.Licensing;

/// <summary>
/// Outcome of a request to the licence service.
/// </summary>
public enum ActivationReplyStatus
{
    Success,
    InvalidInput,
    Rejected,
    Conflict,
    Unavailable,
    InvalidResponse
}

/// <summary>
/// Licence checks and activation as seen by the app.
/// </summary>
public interface ILicenceActivation
{
    Task<LicenceSessionResult> CheckAsync(CancellationToken cancellationToken = default);
    Task<LicenceActivationResult> StartTrialAsync(CancellationToken cancellationToken = default);
    Task<LicenceActivationResult> ActivateAsync(string code, CancellationToken cancellationToken = default);
}

/// <summary>
/// Sends trial and activation requests for a device to the licence service.
/// </summary>
public interface ILicenceIssuer
{
    Task<ActivationReply> StartTrialAsync(string deviceId, CancellationToken cancellationToken = default);
    Task<ActivationReply> ActivateAsync(string deviceId, string code, CancellationToken cancellationToken = default);
}

public interface ILicenceTransferIssuer
{
    /// <summary>
    /// Releases a licence from a device so it can be moved to another; requestId identifies the
    /// request.
    /// </summary>
    Task<ActivationReplyStatus> DeactivateAsync(string deviceId, string code, string token, string requestId, CancellationToken cancellationToken = default);
}

public interface ILicenceTransferActivation
{
    /// <summary>
    /// Releases this device's licence for the given code.
    /// </summary>
    Task<LicenceActivationResult> DeactivateAsync(string code, CancellationToken cancellationToken = default);
}
