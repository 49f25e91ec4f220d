/*
 * Searches the iTunes Search API for podcasts matching a term and turns each reply entry into a
 * PodcastDiscovery. The reply is downloaded into memory and parsed as JSON. Entries without an
 * HTTPS feed or a title are dropped, and only one result is kept per feed address.
 */
using System.Text.Json;
using EvvaDex.Core;

namespace EvvaDex.Infrastructure;

/// <summary>Searches the public Apple Podcasts directory (iTunes Search API); only shows with an
/// HTTPS feed are returned.</summary>
public sealed class ApplePodcastDirectory(HttpMessageHandler? handler = null) : IPodcastDirectory, IDisposable
{
    private readonly PodcastHttp _http = new(handler);

    public async Task<IReadOnlyList<PodcastDiscovery>> SearchAsync(string term, CancellationToken token)
    {
        term = RadioStation.Text(term, 100);
        // An empty term after cleaning gives an empty list, and no request is sent.
        if (term.Length == 0)
        {
            return [];
        }
        using var data = new MemoryStream();
        await _http.DownloadAsync(new Uri("https://itunes.apple.com/search?media=podcast&entity=podcast&limit=50&term=" +
            Uri.EscapeDataString(term)), data, 2 << 20, token);
        using var document = JsonDocument.Parse(data.ToArray(), new JsonDocumentOptions { MaxDepth = 16 });
        // Parse throws on a reply nested deeper than 16 levels; a reply that is not an object
        // holding a results array is rejected here.
        if (document.RootElement.ValueKind != JsonValueKind.Object || !document.RootElement.TryGetProperty("results", out var results)
            || results.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("Invalid podcast directory reply.");
        }
        var found = new List<PodcastDiscovery>();
        // At most 200 entries are read, even though the query asks for 50.
        foreach (var item in results.EnumerateArray().Take(200))
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            var feed = RadioStation.WebUri(RadioBrowserDirectory.Value(item, "feedUrl", 4096));
            var title = RadioBrowserDirectory.Value(item, "collectionName");
            if (feed?.Scheme == Uri.UriSchemeHttps && title.Length > 0)
            {
                found.Add(new PodcastDiscovery(feed, title, RadioBrowserDirectory.Value(item, "artistName"),
                    RadioStation.WebUri(RadioBrowserDirectory.Value(item, "artworkUrl600", 4096))
                    ?? RadioStation.WebUri(RadioBrowserDirectory.Value(item, "artworkUrl100", 4096))));
            }
        }
        // DistinctBy keeps the first entry for each feed address, so a feed listed twice keeps its
        // earlier title and artwork.
        return found.DistinctBy(s => s.FeedUrl.AbsoluteUri).ToArray();
    }

    public void Dispose() => _http.Dispose();
}
