using System.Net;
using System.Text;
using System.Text.Json;
using EvvaDex.Android.Foundation;
using EvvaDex.Core;
using EvvaDex.Infrastructure;
using Xunit;

namespace EvvaDex.Tests;

public sealed class RadioPodcastTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "evvadex-podcasts-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    /// <summary>Answers every request through the given function and keeps the addresses asked.</summary>
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<Uri> Asked { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Asked.Add(request.RequestUri!);
            return Task.FromResult(answer(request));
        }
    }

    private static HttpResponseMessage Ok(string body) => new(HttpStatusCode.OK) { Content = new StringContent(body) };

    private static HttpResponseMessage Bytes(int length, bool stated = true)
    {
        var content = new ByteArrayContent(Enumerable.Range(0, length).Select(i => (byte)i).ToArray());
        if (!stated) content.Headers.ContentLength = null;
        return new(HttpStatusCode.OK) { Content = content };
    }

    private static RadioBrowserDirectory Radio(Handler handler, params string[] mirrors) =>
        new(new HttpClient(handler), _ => Task.FromResult<IReadOnlyList<Uri>>([.. mirrors.Select(m => new Uri(m))]));

    private static string Station(string id, string name, string url, int clicks, int ok = 1, string logo = "https://logo.test/a.png") =>
        $$"""{"stationuuid":"{{id}}","name":"{{name}}","url_resolved":"{{url}}","favicon":"{{logo}}","countrycode":"GB","codec":"MP3","bitrate":128,"tags":"jazz,smooth,late,night","lastcheckok":{{ok}},"clickcount":{{clicks}}}""";

    private static PodcastEpisode Episode(string id, string media = "https://cdn.test/ep.mp3") =>
        new(id, "Episode " + id, new Uri(media), "Show", "5 Mar 2024", PodcastMediaKind.Audio, new Uri("https://cdn.test/art.jpg"));

    [Fact]
    public async Task RadioSearchMergesNameAndTagMatchesIntoSecureItems()
    {
        var handler = new Handler(r => Ok(r.RequestUri!.Query.Contains("&name=")
            ? $"[{Station("a", "Jazz FM", "https://s.test/a", 10)},{Station("b", "Plain Jazz", "http://s.test/b", 99)}]"
            : $"[{Station("c", "Smooth", "https://s.test/c", 50, 0, "http://logo.test/c.png")},{Station("a", "Jazz FM", "https://s.test/a", 10)}]"));
        using var directory = Radio(handler, "https://mirror.test/");

        var stations = AndroidRadio.Supported(await directory.StationsAsync(new RadioQuery { Search = " Jazz " }, false, default));

        Assert.Equal(["a", "c"], stations.Select(s => s.Id));
        Assert.All(handler.Asked, u => Assert.Equal("mirror.test", u.Host));
        Assert.Contains("&name=jazz", handler.Asked[0].Query);
        Assert.Contains("&tag=jazz", handler.Asked[1].Query);
        Assert.Equal(new LibraryItem("Jazz FM", "https://s.test/a", "Radio · United Kingdom · MP3 128 kbps · jazz, smooth, late", true,
            "https://logo.test/a.png"), AndroidRadio.Item(stations[0]));
        Assert.Null(AndroidRadio.Item(stations[1]).Artwork);
    }

    [Fact]
    public async Task RadioCountryCategoriesAreNamedAndSorted()
    {
        using var directory = Radio(new Handler(_ => Ok("""
            [{"name":"GB","stationcount":5},{"name":"Europe","stationcount":9},{"name":"DE","stationcount":"7"},{"name":""}]
            """)), "https://mirror.test/");

        var categories = await directory.CategoriesAsync(true, false, default);

        Assert.Equal([new RadioCategory("Germany", "DE", 7), new RadioCategory("United Kingdom", "GB", 5)], categories);
    }

    [Fact]
    public async Task RadioTriesTheNextMirrorAndReusesItsReply()
    {
        var handler = new Handler(r => r.RequestUri!.Host == "down.test" ? new HttpResponseMessage(HttpStatusCode.BadGateway)
            : Ok($"[{Station("a", "One", "https://s.test/a", 1)}]"));
        using var directory = Radio(handler, "https://down.test/", "https://up.test/");

        await directory.StationsAsync(new RadioQuery { CountryCode = "gb" }, false, default);
        var again = await directory.StationsAsync(new RadioQuery { CountryCode = "gb" }, false, default);

        Assert.Equal("a", Assert.Single(again).Id);
        Assert.Equal(["down.test", "up.test"], handler.Asked.Select(u => u.Host));
        Assert.Contains("countrycode=GB", handler.Asked[1].Query);
    }

    [Fact]
    public async Task PodcastSearchReturnsEachHttpsShowOnce()
    {
        var handler = new Handler(_ => Ok("""
            {"resultCount":4,"results":[
            {"collectionName":"Daily News","artistName":"Newsroom","feedUrl":"https://feeds.test/news","artworkUrl600":"https://img.test/600.jpg"},
            {"collectionName":"Daily News again","feedUrl":"https://feeds.test/news"},
            {"collectionName":"Old Feed","feedUrl":"http://feeds.test/old"},
            {"collectionName":"","feedUrl":"https://feeds.test/untitled"}]}
            """));
        using var directory = new ApplePodcastDirectory(handler);

        var shows = await directory.SearchAsync("daily news", default);

        Assert.Equal([new PodcastDiscovery(new Uri("https://feeds.test/news"), "Daily News", "Newsroom", new Uri("https://img.test/600.jpg"))], shows);
        Assert.Equal("itunes.apple.com", handler.Asked[0].Host);
        Assert.Contains("media=podcast", handler.Asked[0].Query);
        Assert.Contains("term=daily%20news", handler.Asked[0].Query);
    }

    private const string Feed = """
        <?xml version="1.0" encoding="UTF-8"?>
        <rss version="2.0" xmlns:itunes="http://www.itunes.com/dtds/podcast-1.0.dtd">
        <channel><title>The Show</title><itunes:author>Host</itunes:author><itunes:image href="https://img.test/show.jpg"/>
        <item><title>First</title><guid>ep-1</guid><pubDate>Tue, 05 Mar 2024 10:00:00 GMT</pubDate><itunes:duration>1:05:00</itunes:duration>
          <enclosure url="https://cdn.test/1.mp3" type="audio/mpeg" length="10"/></item>
        <item><title>Second</title><itunes:image href="https://img.test/2.jpg"/><itunes:duration>2700</itunes:duration>
          <enclosure url="https://cdn.test/2.mp4" type="video/mp4"/></item>
        <item><title>No file</title></item>
        <item><title>Odd file</title><enclosure url="ftp://cdn.test/3.mp3" type="audio/mpeg"/></item>
        </channel></rss>
        """;

    [Fact]
    public async Task FeedIsReadIntoAShowOfPlayableEpisodes()
    {
        using var http = new PodcastHttp(new Handler(_ => Ok(Feed)));
        var feed = new Uri("https://feeds.test/show.xml");

        var show = await PodcastFeed.LoadAsync(http, feed, default);

        Assert.Equal(("The Show", "Host", new Uri("https://img.test/show.jpg")), (show.Title, show.Author, show.Artwork));
        Assert.Equal(["First", "Second"], show.Episodes.Select(e => e.Title));
        Assert.Equal(new LibraryItem("First", "https://cdn.test/1.mp3", "The Show · 5 Mar 2024 · 1 h 5 min", true, "https://img.test/show.jpg"),
            AndroidPodcasts.Item(show.Episodes[0]));
        Assert.Equal(new LibraryItem("Second", "https://cdn.test/2.mp4", "The Show · 45 min", false, "https://img.test/2.jpg"),
            AndroidPodcasts.Item(show.Episodes[1]));
        Assert.Matches("^[0-9a-f]{32}$", show.Episodes[0].Id);
        Assert.Equal(show.Episodes.Select(e => e.Id), (await PodcastFeed.LoadAsync(http, feed, default)).Episodes.Select(e => e.Id));
    }

    [Fact]
    public async Task AnHtmlPageIsNotAFeed()
    {
        using var http = new PodcastHttp(new Handler(_ => Ok("<!DOCTYPE html><html><body>Sign in<br></body></html>")));

        await Assert.ThrowsAsync<InvalidDataException>(() => PodcastFeed.LoadAsync(http, new Uri("https://feeds.test/page"), default));
    }

    [Fact]
    public void FollowsAreRestoredFromTheirSavedJson()
    {
        var news = new PodcastDiscovery(new Uri("https://feeds.test/news"), "News", "Newsroom", null);
        var json = JsonSerializer.Serialize(new[] { news, news with { Title = "Copy" }, new(new Uri("https://feeds.test/b"), "B", "", null) });

        Assert.Equal(["News", "B"], AndroidPodcasts.RestoreFollows(json).Select(s => s.Title));
    }

    [Fact]
    public void InvalidSavedFollowsAreRejectedWhole()
    {
        var good = """{"FeedUrl":"https://feeds.test/a","Title":"A","Author":"","Artwork":null}""";
        foreach (var json in new[]
        {
            $$"""[{{good}},{"FeedUrl":"http://feeds.test/b","Title":"B","Author":""}]""",
            $"[{good},null]",
            """[{"Title":"No feed","Author":""}]""",
            """[{"FeedUrl":"feeds/relative","Title":"C","Author":""}]""",
            "[" + string.Join(",", Enumerable.Repeat(good, 201)) + "]",
        })
        {
            Assert.Throws<InvalidDataException>(() => AndroidPodcasts.RestoreFollows(json));
        }
    }

    [Fact]
    public async Task DownloadIsKeptForOfflinePlayback()
    {
        using var http = new PodcastHttp(new Handler(_ => Bytes(100)));
        using var downloads = new AndroidPodcastDownloads(_root, http, 1000, 1000);

        var saved = await downloads.DownloadAsync(Episode("abc123"), default);

        Assert.Equal(new Uri("content://uk.co.evvadex.android.podcasts/abc123"), saved.MediaUrl);
        Assert.Equal(saved, Assert.Single(downloads.List()));
        using (var provider = new AndroidPodcastDownloads(_root, null, 1000, 1000))
        {
            Assert.Equal(100, File.ReadAllBytes(provider.PlaybackPath("abc123")).Length);
            await Assert.ThrowsAsync<InvalidOperationException>(() => provider.DownloadAsync(Episode("other"), default));
        }
        downloads.Remove("abc123");
        Assert.Empty(downloads.List());
        Assert.Throws<FileNotFoundException>(() => downloads.PlaybackPath("abc123"));
    }

    [Fact]
    public async Task PodcastHttpFollowsOnlyHttpsRedirects()
    {
        var handler = new Handler(r => r.RequestUri!.AbsolutePath switch
        {
            "/moved" => new HttpResponseMessage(HttpStatusCode.Found) { Headers = { Location = new Uri("/file", UriKind.Relative) } },
            "/insecure" => new HttpResponseMessage(HttpStatusCode.MovedPermanently) { Headers = { Location = new Uri("http://cdn.test/file") } },
            _ => Bytes(5),
        });
        using var http = new PodcastHttp(handler);
        using var target = new MemoryStream();

        Assert.Equal(5, await http.DownloadAsync(new Uri("https://cdn.test/moved"), target, 10, default));
        await Assert.ThrowsAsync<HttpRequestException>(() => http.DownloadAsync(new Uri("https://cdn.test/insecure"), target, 10, default));
        await Assert.ThrowsAsync<HttpRequestException>(() => http.DownloadAsync(new Uri("http://cdn.test/file"), target, 10, default));
        Assert.Equal(["/moved", "/file", "/insecure"], handler.Asked.Select(u => u.AbsolutePath));
    }

    [Fact]
    public async Task DownloadsStayWithinTheFileAndTotalLimits()
    {
        var sizes = new Dictionary<string, HttpResponseMessage>
        {
            ["/first"] = Bytes(600), ["/stated"] = Bytes(1001), ["/unstated"] = Bytes(1001, stated: false),
            ["/rest"] = Bytes(800, stated: false), ["/full"] = Bytes(1),
        };
        var handler = new Handler(r => sizes[r.RequestUri!.AbsolutePath]);
        using var http = new PodcastHttp(handler);
        using var downloads = new AndroidPodcastDownloads(_root, http, 1000, 1500);

        // The first download and its details leave less than 800 of the 1,500 bytes.
        await downloads.DownloadAsync(Episode("first", "https://cdn.test/first"), default);
        foreach (var name in new[] { "stated", "unstated", "rest" })
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => downloads.DownloadAsync(Episode(name, "https://cdn.test/" + name), default));
        }
        Assert.Equal(["first", "first.json"], Directory.GetFiles(_root).Select(Path.GetFileName).Order());

        using var small = new AndroidPodcastDownloads(_root, http, 1000, 600);
        await Assert.ThrowsAsync<InvalidDataException>(() => small.DownloadAsync(Episode("full", "https://cdn.test/full"), default));
        Assert.DoesNotContain("/full", handler.Asked.Select(u => u.AbsolutePath));
    }

    [Fact]
    public void DownloadIdsNameOnlyFilesUnderTheRoot()
    {
        Directory.CreateDirectory(_root);
        File.WriteAllText(Path.Combine(_root, "known.json"), "{}");
        File.WriteAllText(_root + "-secret", "x");
        using var downloads = new AndroidPodcastDownloads(_root, null, 10, 10);

        foreach (var id in new[] { null, "", "../" + Path.GetFileName(_root) + "-secret", "known.json", "a/b", new string('a', 65) })
        {
            Assert.Throws<ArgumentException>(() => downloads.PlaybackPath(id));
        }
        Assert.Throws<FileNotFoundException>(() => downloads.PlaybackPath("missing"));
        File.Delete(_root + "-secret");
    }
}
