using System.Text;
using System.Text.RegularExpressions;
using EvvaDex.Core;
using EvvaDex.Infrastructure;

namespace EvvaDex.Android.Foundation;

/// <summary>
/// Loads an M3U playlist from an HTTPS address and keeps its HTTPS entries.
/// </summary>
public sealed class AndroidPlaylistLoader : IDisposable
{
    private static readonly Regex Attribute = new("([A-Za-z0-9-]+)=\"([^\"]*)\"", RegexOptions.CultureInvariant);
    private readonly HttpClient http;

    public AndroidPlaylistLoader(HttpMessageHandler? handler = null)
    {
        // As for a provider, redirects and cookies are off on the default handler.
        handler ??= new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
        http = new(handler) { Timeout = TimeSpan.FromSeconds(20) };
    }

    /// <summary>
    /// The playlist is at most 8 MiB and must start with #EXTM3U. Each entry takes its name, group
    /// and logo from the #EXTINF line before it; entries that are not HTTPS are left out.
    /// </summary>
    public async Task<IptvPlaylist> LoadAsync(string address, CancellationToken token)
    {
        var body = await IptvHttp.ReadAsync(http, AndroidLibrary.ValidateRemote(address), 8L << 20, token);
        var lines = Encoding.UTF8.GetString(body.Span).TrimStart('\uFEFF').Split('\n').Select(l => l.Trim())
            .Where(l => l.Length != 0).ToArray();
        if (lines.Length == 0 || !lines[0].StartsWith("#EXTM3U", StringComparison.Ordinal))
            throw new InvalidDataException("Not an M3U playlist.");
        var channels = new List<IptvChannel>();
        string name = "", group = "";
        Uri? logo = null;
        foreach (var line in lines.Skip(1))
        {
            if (line.StartsWith("#EXTINF:", StringComparison.Ordinal))
            {
                var attributes = Attribute.Matches(line).GroupBy(m => m.Groups[1].Value.ToLowerInvariant())
                    .ToDictionary(g => g.Key, g => g.First().Groups[2].Value);
                name = IptvHttp.Clean(Title(line));
                group = IptvHttp.Clean(attributes.GetValueOrDefault("group-title"));
                logo = Uri.TryCreate(attributes.GetValueOrDefault("tvg-logo"), UriKind.Absolute, out var image) ? image : null;
                continue;
            }
            if (line.StartsWith('#')) continue;
            if (Uri.TryCreate(line, UriKind.Absolute, out var stream) && stream.Scheme == Uri.UriSchemeHttps && stream.Host.Length != 0)
                channels.Add(new(name, group, stream, logo, true, ""));
            // The details belong to this entry only, kept or not.
            name = group = "";
            logo = null;
        }
        return new(channels);
    }

    /// <summary>
    /// The title follows the first comma outside quoted attribute values.
    /// </summary>
    private static string Title(string line)
    {
        var quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            if (line[i] == '"') quoted = !quoted;
            else if (line[i] == ',' && !quoted) return line[(i + 1)..];
        }
        return "";
    }

    public void Dispose() => http.Dispose();
}
