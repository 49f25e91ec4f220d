/*
 * Turns an exception from loading a provider into a message for the user. The switch arms are
 * tried in order, so 401 and 403 responses match before the general HTTP case, and any exception
 * that matches no arm gets the fallback message.
 */
using System.Net;
using System.Text.Json;

namespace EvvaDex.Android.Foundation;

public static class ProviderFailure
{
    /// <summary>
    /// A cancelled task throws TaskCanceledException, which derives from
    /// OperationCanceledException, so it gets the timeout message.
    /// </summary>
    public static string Message(Exception error) => error switch
    {
        UnauthorizedAccessException => "Login rejected or subscription inactive. Check your details with your provider.",
        OperationCanceledException => "Connection timed out or was cancelled. You can retry without entering your details again.",
        HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden } =>
            "The provider refused access. Check your subscription and login details.",
        HttpRequestException => "Could not reach the HTTPS provider. Check your internet connection and provider address. Secure connection checks remain enabled.",
        JsonException or InvalidDataException => "The provider returned an unsupported, redirected or oversized response. Check the provider server address.",
        _ => "Could not load the provider. Check your details and try again. Your previous catalogue is unchanged."
    };
}
