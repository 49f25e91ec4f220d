/*
 * Posts JSON licence requests for trials, activations and deactivations to a fixed service, and
 * turns the HTTP outcome into an ActivationReplyStatus. Trial and activation go through
 * TokenAsync, which also reads a token from a successful reply; deactivation maps the status only.
 * SendAsync turns unreachable or timed-out calls into null, and both paths report that as
 * Unavailable.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace EvvaDex.Infrastructure.Licensing;

/// <summary>
/// Sends trial, activation and deactivation requests to the licence service as HTTPS JSON posts.
/// </summary>
public sealed class HttpLicenceIssuer : ILicenceIssuer, ILicenceTransferIssuer
{
    /// <summary>
    /// The trailing slash keeps relative paths such as "trial" below the licence folder; without
    /// it, the last segment of the base would be replaced.
    /// </summary>
    private static readonly Uri Service = new("https://mediaplayer.example/api/licence/");
    private readonly HttpClient http;
    private readonly PrivateTrialCredential? trialCredential;
    private readonly PrivateOwnerCredential? ownerCredential;

    public HttpLicenceIssuer(
        HttpMessageHandler? handler = null,
        PrivateTrialCredential? trialCredential = null,
        PrivateOwnerCredential? ownerCredential = null)
    {
        // Redirects and cookies are off on the default handler; a handler passed in is used as
        // given.
        handler ??= new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
        http = new(handler) { BaseAddress = Service, Timeout = TimeSpan.FromSeconds(20) };
        this.trialCredential = trialCredential;
        this.ownerCredential = ownerCredential;
    }

    /// <summary>
    /// The header key is derived from the device id and the current UTC time; with no credential it
    /// is null, and no header is sent.
    /// </summary>
    public Task<ActivationReply> StartTrialAsync(string deviceId, CancellationToken cancellationToken = default) =>
        TokenAsync("trial", new(deviceId), trialCredential?.KeyFor(deviceId, DateTimeOffset.UtcNow), cancellationToken);

    public Task<ActivationReply> ActivateAsync(string deviceId, string code, CancellationToken cancellationToken = default) =>
        TokenAsync("activate", new(deviceId, code), ownerCredential?.KeyFor(deviceId, DateTimeOffset.UtcNow),
            cancellationToken);

    public async Task<ActivationReplyStatus> DeactivateAsync(string deviceId, string code, string token, string requestId,
        CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync("deactivate", new(deviceId, code, token, requestId), null, cancellationToken);
        return response is null ? ActivationReplyStatus.Unavailable : Map(response);
    }

    private async Task<ActivationReply> TokenAsync(string path, LicenceRequest request, string? key,
        CancellationToken cancellationToken)
    {
        using var response = await SendAsync(path, request, key, cancellationToken);
        if (response is null) return new(ActivationReplyStatus.Unavailable, null);
        var status = Map(response);
        // The body is read only for a success reply; a body of JSON null gives Success with a null
        // token.
        if (status != ActivationReplyStatus.Success) return new(status, null);
        // Malformed JSON becomes InvalidResponse; any other exception from reading the body still
        // propagates.
        try
        {
            var reply = await response.Content.ReadFromJsonAsync<LicenceTokenReply>(cancellationToken);
            return new(ActivationReplyStatus.Success, reply?.Token);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return new(ActivationReplyStatus.InvalidResponse, null);
        }
    }

    /// <summary>
    /// Returns null when the service cannot be reached or does not answer in time; the caller's
    /// own cancellation still throws.
    /// </summary>
    private async Task<HttpResponseMessage?> SendAsync(string path, LicenceRequest request, string? key,
        CancellationToken cancellationToken)
    {
        // Owner keys are sent under the same PrivateTrialCredential.HeaderName as trial keys.
        using var message = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(request) };
        // A private credential's key goes only in its header, and only inside its time window.
        if (key is not null) message.Headers.Add(PrivateTrialCredential.HeaderName, key);
        // A TaskCanceledException while the caller's token is not set comes from the client's
        // 20-second timeout, so it is reported as null, like a network failure.
        try { return await http.SendAsync(message, cancellationToken); }
        catch (HttpRequestException) { return null; }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { return null; }
    }

    /// <summary>
    /// The arms are checked in order, so the specific 4xx codes win over the general &gt;= 400
    /// case: 404 gives Rejected, 429 and 503 give Unavailable, and a 302, which the default handler
    /// does not follow, gives InvalidResponse.
    /// </summary>
    private static ActivationReplyStatus Map(HttpResponseMessage response) => (int)response.StatusCode switch
    {
        >= 200 and < 300 => ActivationReplyStatus.Success,
        400 or 422 => ActivationReplyStatus.InvalidInput,
        409 => ActivationReplyStatus.Conflict,
        408 or 429 or >= 500 => ActivationReplyStatus.Unavailable,
        >= 400 => ActivationReplyStatus.Rejected,
        _ => ActivationReplyStatus.InvalidResponse
    };
}
