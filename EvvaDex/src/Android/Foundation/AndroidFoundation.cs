/*
 * Adapts podcast, IPTV provider and radio data for the Android app, keeping only HTTPS media.
 * PrepareShow upgrades one narrow form of BBC download URL to HTTPS, and the Item methods turn
 * episodes and stations into library entries, dropping non-HTTPS artwork or logos. AndroidProvider
 * holds one login and one HttpClient, forwards each load to IptvProviderClient, and should be
 * disposed when done.
 */
using EvvaDex.Core;
using EvvaDex.Infrastructure;

namespace EvvaDex.Android.Foundation;

public static class AndroidPodcasts
{
    public static PodcastShow PrepareShow(PodcastShow show) => show with
    { Episodes = show.Episodes.Select(e => e with { MediaUrl = SecureBbcEpisode(e.MediaUrl) }).ToList() };

    public static Uri SecureBbcEpisode(Uri uri)
    {
        const string Prefix = "/mediaselector/6/redir/version/2.0/mediaset/audio-nondrm-download-rss/proto/http/vpid/";
        // Any URL not in this exact shape (default port, this host, no query or fragment, path
        // under Prefix) is returned unchanged.
        if (!PodcastFeed.IsHttp(uri) || !uri.IsDefaultPort || !uri.Host.Equals("open.live.bbc.co.uk",
            StringComparison.OrdinalIgnoreCase) || uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
            !uri.AbsolutePath.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return uri;
        }

        string suffix = uri.AbsolutePath[Prefix.Length..];
        // The suffix must be exactly 12 characters, 8 ASCII letters or digits plus ".mp3", as in
        // "abcd1234.mp3"; anything else is left as is.
        if (suffix.Length != 12 || !suffix.EndsWith(".mp3", StringComparison.Ordinal) ||
            suffix[..8].Any(c => !char.IsAsciiLetterOrDigit(c))) return uri;
        // Rebuilds the URL as https with /proto/http/ swapped for /proto/https/; only default-port
        // URLs reach here, so no port is carried over.
        return new("https://open.live.bbc.co.uk" + Prefix.Replace("/proto/http/", "/proto/https/",
            StringComparison.Ordinal) + suffix);
    }

    public static bool Supported(Uri uri) => PodcastFeed.IsHttp(uri) && uri.Scheme == Uri.UriSchemeHttps;

    public static LibraryItem Item(PodcastEpisode episode) =>
        new(episode.Title, episode.MediaUrl.AbsoluteUri, episode.ShowTitle + " · " + episode.Detail,
            episode.Kind == PodcastMediaKind.Audio,
            Supported(episode.Artwork) ? episode.Artwork.AbsoluteUri : null);

    public static IReadOnlyList<PodcastDiscovery> RestoreFollows(string json)
    {
        var values = System.Text.Json.JsonSerializer.Deserialize<List<PodcastDiscovery>>(json) ??
            throw new InvalidDataException("Invalid saved podcasts.");
        // One null entry, one non-HTTPS feed or more than 200 entries rejects the whole list;
        // among duplicate feed URLs the first is kept.
        if (values.Count > 200 || values.Any(s => s is null || !Supported(s.FeedUrl)))
            throw new InvalidDataException("Invalid saved podcasts.");
        return values.DistinctBy(s => s.FeedUrl.AbsoluteUri).ToArray();
    }
}

public sealed class AndroidProvider : IDisposable
{
    private readonly HttpClient http;
    private readonly IptvProviderClient client;
    private readonly IptvProviderLogin login;

    public AndroidProvider(string server, string username, string password, HttpMessageHandler? handler = null)
    {
        var baseAddress = IptvProviderClient.ValidateServer(server);
        if (baseAddress.Scheme != Uri.UriSchemeHttps) throw new ArgumentException("Use your provider's HTTPS address.");
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password) || username.Length > 512 ||
            password.Length > 512) throw new ArgumentException("Enter your provider login details.");
        login = new(baseAddress.AbsoluteUri, username, password);
        // The default handler follows no redirects and keeps no cookies; an HttpClient built with
        // only a handler also disposes that handler, a caller's included, when disposed.
        handler ??= new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
        http = new(handler) { Timeout = TimeSpan.FromSeconds(20) };
        client = new(http);
    }

    public Task<IptvProviderLibrary> LoadAsync(CancellationToken token) => client.LoadLibraryAsync(login, token);

    public Task<IReadOnlyList<IptvSeason>> EpisodesAsync(IptvSeries series, CancellationToken token) =>
        client.LoadSeasonsAsync(login, series, token);

    public Task<IReadOnlyList<IptvProgramme>> GuideAsync(IptvChannel channel, CancellationToken token) =>
        client.LoadGuideAsync(login, channel, token);

    /// <summary>
    /// Returns fixed text, so the login details never appear in it.
    /// </summary>
    public override string ToString() => "Private Android provider session";

    public void Dispose() => http.Dispose();
}

public static class AndroidRadio
{
    /// <summary>
    /// Duplicates by Id keep the first valid HTTPS station, and the 200 cap applies after filtering
    /// and de-duplication.
    /// </summary>
    public static IReadOnlyList<RadioStation> Supported(IEnumerable<RadioStation> stations) =>
        stations.Where(s => s.IsValid && s.Stream.Scheme == Uri.UriSchemeHttps).DistinctBy(s => s.Id).Take(200)
            .ToArray();

    public static LibraryItem Item(RadioStation station) =>
        new(station.Name, station.Stream.AbsoluteUri, "Radio · " + station.Detail, true,
            station.Logo?.Scheme == Uri.UriSchemeHttps ? station.Logo.AbsoluteUri : null);
}
