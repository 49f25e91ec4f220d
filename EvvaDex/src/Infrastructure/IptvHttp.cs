namespace EvvaDex.Infrastructure;

/// <summary>
/// Bounded reads shared by the IPTV, radio and podcast clients, and text cleaning shared by the
/// provider client, the playlist loader and AndroidLibrary.SafeTitle.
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
        using var data = new MemoryStream();
        await CopyAsync(response, data, limit, "Response too large.", token);
        return new ReadOnlyMemory<byte>(data.GetBuffer(), 0, (int)data.Length);
    }

    /// <summary>
    /// Copies an answer's body into target and returns its length. More than limit bytes throws
    /// InvalidDataException with the tooLarge message: the stated size is checked first, and the
    /// limit is still enforced before each write, since the header may be absent or understated.
    /// </summary>
    public static async Task<long> CopyAsync(HttpResponseMessage response, Stream target, long limit, string tooLarge, CancellationToken token)
    {
        if (response.Content.Headers.ContentLength > limit) throw new InvalidDataException(tooLarge);
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await stream.ReadAsync(buffer, token)) != 0)
        {
            if ((total += read) > limit) throw new InvalidDataException(tooLarge);
            await target.WriteAsync(buffer.AsMemory(0, read), token);
        }
        return total;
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
