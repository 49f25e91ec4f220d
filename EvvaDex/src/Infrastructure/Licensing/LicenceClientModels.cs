/*
 * Defines the licence request contracts and their JSON shapes. ILicenceActivation and
 * ILicenceTransferActivation take no device id and report a LicenceSessionResult. ILicenceIssuer
 * and ILicenceTransferIssuer take the device id explicitly and report the service's status.
 * LicenceRequest and LicenceTokenReply are the snake_case bodies sent and received.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using EvvaDex.Core.Licensing;

namespace EvvaDex.Infrastructure.Licensing;

public enum ActivationReplyStatus
{
    Success,
    InvalidInput,
    Rejected,
    Conflict,
    Unavailable,
    InvalidResponse
}

public interface ILicenceActivation
{
    Task<LicenceSessionResult> CheckAsync(CancellationToken cancellationToken = default);
    Task<LicenceActivationResult> StartTrialAsync(CancellationToken cancellationToken = default);
    Task<LicenceActivationResult> ActivateAsync(string code, CancellationToken cancellationToken = default);
}

public interface ILicenceIssuer
{
    Task<ActivationReply> StartTrialAsync(string deviceId, CancellationToken cancellationToken = default);
    Task<ActivationReply> ActivateAsync(string deviceId, string code, CancellationToken cancellationToken = default);
}

public interface ILicenceTransferIssuer
{
    /// <summary>
    /// Unlike trial and activation, deactivation returns only a status and no token.
    /// </summary>
    Task<ActivationReplyStatus> DeactivateAsync(string deviceId, string code, string token, string requestId, CancellationToken cancellationToken = default);
}

public interface ILicenceTransferActivation
{
    Task<LicenceActivationResult> DeactivateAsync(string code, CancellationToken cancellationToken = default);
}

/// <summary>
/// The service's answer to a trial or activation request; Token is the signed licence on success.
/// </summary>
public sealed record ActivationReply(ActivationReplyStatus Status, string? Token);

/// <summary>
/// The licence state after a request, with the service's answer when the service was asked.
/// </summary>
public sealed record LicenceActivationResult(LicenceSessionResult Licence, ActivationReplyStatus? RequestStatus = null);

/// <summary>
/// Null fields are left out when written. For example, a trial request that sets only DeviceId
/// serializes as {"device_id":"…"}.
/// </summary>
internal sealed record LicenceRequest(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("code"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Code = null,
    [property: JsonPropertyName("token"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Token = null,
    [property: JsonPropertyName("request_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? RequestId = null);

/// <summary>
/// A reply with no "token" property deserializes with Token null, so readers must check it before
/// use.
/// </summary>
internal sealed record LicenceTokenReply([property: JsonPropertyName("token")] string? Token);
