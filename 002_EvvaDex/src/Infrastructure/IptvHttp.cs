using System.Net;

namespace EvvaDex.Infrastructure;

/// <summary>
/// Bounded reads and text cleaning shared by the provider client, the playlist loader and
/// AndroidLibrary.SafeTitle.
/// </summary>
internal static class IptvHttp
{
    /// <summary>
    /// Reads a whole answer of at most limit bytes. A redirect is refused rather than followed,
    /// and a failing status throws HttpRequestException with that status.
    /// </summary>
    public static async Task<ReadOnlyMemory<byte>> ReadAsync(HttpClient client, Uri address, long limit, CancellationToken token)
    {
        using var response = await client.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, token);
        if ((int)response.StatusCode is >= 300 and < 400) throw new InvalidDataException("Redirected response.");
        response.EnsureSuccessStatusCode();
        // The stated size is checked first and the limit is still enforced while reading, since
        // the header may be absent or understated.
        if (response.Content.Headers.ContentLength > limit) throw new InvalidDataException("Response too large.");
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        using var data = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(buffer, token)) != 0)
        {
            if (data.Length + read > limit) throw new InvalidDataException("Response too large.");
            data.Write(buffer, 0, read);
        }
        return new ReadOnlyMemory<byte>(data.GetBuffer(), 0, (int)data.Length);
    }

    /// <summary>
    /// Control characters are dropped and the trimmed text is cut to 200 characters.
    /// </summary>
    public static string Clean(string? raw)
    {
        var text = new string([.. (raw ?? "").Where(c => !char.IsControl(c))]).Trim();
        return text.Length > 200 ? text[..200].TrimEnd() : text;
    }
}
