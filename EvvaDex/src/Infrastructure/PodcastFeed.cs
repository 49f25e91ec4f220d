using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using EvvaDex.Core;

namespace EvvaDex.Infrastructure;

/// <summary>Reads an RSS 2.0 podcast feed: the channel's title, author and artwork, and up to 500
/// items that have an http or https enclosure.</summary>
public static class PodcastFeed
{
    private static readonly XNamespace Itunes = "http://www.itunes.com/dtds/podcast-1.0.dtd";

    /// <summary>Marks an episode with no artwork in its item or channel; it is not an http address.</summary>
    private static readonly Uri NoArtwork = new("", UriKind.Relative);

    public static bool IsHttp([NotNullWhen(true)] Uri? uri) =>
        uri is { IsAbsoluteUri: true } && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    /// <summary>Fetches the feed through http (at most 10 MiB) and reads it.</summary>
    public static async Task<PodcastShow> LoadAsync(PodcastHttp http, Uri feed, CancellationToken token)
    {
        using var data = new MemoryStream();
        await http.DownloadAsync(feed, data, 10 << 20, token);
        data.Position = 0;
        return Read(data, feed);
    }

    private static PodcastShow Read(Stream xml, Uri feed)
    {
        // No DTD is processed and nothing outside the document is resolved.
        using var reader = XmlReader.Create(xml, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
        XDocument document;
        try
        {
            document = XDocument.Load(reader);
        }
        catch (XmlException error)
        {
            // A page that is not XML, such as HTML, is not a feed either.
            throw new InvalidDataException("Not a podcast feed.", error);
        }
        var channel = document.Root?.Element("channel") ?? throw new InvalidDataException("Not a podcast feed.");
        var title = RadioStation.Text(channel.Element("title")?.Value, 200);
        var artwork = Image(channel) ?? RadioStation.WebUri(channel.Element("image")?.Element("url")?.Value.Trim());
        var episodes = new List<PodcastEpisode>();
        foreach (var item in channel.Elements("item"))
        {
            var enclosure = item.Element("enclosure");
            var media = RadioStation.WebUri(enclosure?.Attribute("url")?.Value.Trim());
            if (media is null)
            {
                continue;
            }
            var guid = item.Element("guid")?.Value.Trim();
            // The id hashes the feed with the item's guid (or its media address), so it stays the
            // same across refreshes and is safe as a file name.
            var id = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
                feed.AbsoluteUri + "\n" + (string.IsNullOrEmpty(guid) ? media.AbsoluteUri : guid))))[..32];
            var kind = enclosure!.Attribute("type")?.Value.StartsWith("video/", StringComparison.OrdinalIgnoreCase) == true
                ? PodcastMediaKind.Video : PodcastMediaKind.Audio;
            episodes.Add(new PodcastEpisode(id, RadioStation.Text(item.Element("title")?.Value, 300), media, title,
                Detail(item), kind, Image(item) ?? artwork ?? NoArtwork));
            if (episodes.Count == 500)
            {
                break;
            }
        }
        return new PodcastShow(feed, title, RadioStation.Text(channel.Element(Itunes + "author")?.Value, 200), artwork, episodes);
    }

    private static Uri? Image(XElement element) => RadioStation.WebUri(element.Element(Itunes + "image")?.Attribute("href")?.Value.Trim());

    /// <summary>Publication date and duration, such as "5 Mar 2024 · 1 h 5 min".</summary>
    private static string Detail(XElement item)
    {
        var parts = new List<string>();
        if (DateTimeOffset.TryParse(item.Element("pubDate")?.Value, CultureInfo.InvariantCulture,
            DateTimeStyles.AllowWhiteSpaces, out var published))
        {
            parts.Add(published.ToString("d MMM yyyy", CultureInfo.InvariantCulture));
        }
        // itunes:duration is seconds or H:MM:SS / MM:SS.
        var seconds = 0L;
        foreach (var part in (item.Element(Itunes + "duration")?.Value.Trim() ?? "").Split(':', 3))
        {
            seconds = long.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value < 1_000_000
                ? seconds * 60 + value : -1;
            if (seconds < 0) break;
        }
        var minutes = Math.Max(seconds, 0) / 60;
        if (minutes > 0)
        {
            parts.Add(minutes >= 60 ? $"{minutes / 60} h {minutes % 60} min" : $"{minutes} min");
        }
        return string.Join(" · ", parts);
    }
}
