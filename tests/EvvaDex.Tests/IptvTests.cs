/*
 * Checks the IPTV side of the Android foundation against canned HTTP answers. A fake message
 * handler records every request URI with its Range header and answers from a function each test
 * supplies, so a test can check both what was asked and what came back. Provider wires that
 * handler into an AndroidProvider for a fixed HTTPS server and routes each request by its action
 * query value. Answer serves the Catalogue table and returns 404 for any action not in it. Further
 * tests cover the M3U loader, the range-aware compatibility stream, saved-provider storage, the
 * guide cache, refresh merging and each refusal path.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Web;
using EvvaDex.Android.Foundation;
using EvvaDex.Core;
using Xunit;

namespace EvvaDex.Tests;

public class IptvTests
{
    /// <summary>
    /// Records each request before answering, so tests can check order and count. Each entry is the
    /// absolute URI, a space and the Range header. Concatenating a null header adds nothing, so an
    /// entry without a range ends in a trailing space.
    /// </summary>
    sealed class Api(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<string> Sent { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Sent.Add(request.RequestUri!.AbsoluteUri + " " + request.Headers.Range);
            // The answer is built only from the request line and headers, and no body is read.
            return Task.FromResult(answer(request));
        }
    }

    /// <summary>
    /// Because TryComputeLength returns false, the response carries no Content-Length, and a reader
    /// learns the size only by reading the bytes.
    /// </summary>
    sealed class Unsized(byte[] data) : HttpContent
    {
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) => stream.WriteAsync(data).AsTask();

        protected override bool TryComputeLength(out long length) { length = 0; return false; }
    }

    /// <summary>
    /// XORs every byte with one fixed value, which undoes itself, so Unprotect just calls Protect.
    /// This keeps the password text out of the saved file while still round-tripping exactly.
    /// </summary>
    sealed class TestProtection : IProviderProtection
    {
        public byte[] Protect(byte[] plain) => [.. plain.Select(b => (byte)(b ^ 0x5A))];

        public byte[] Unprotect(byte[] encrypted) => Protect(encrypted);
    }

    /// <summary>
    /// Canned player_api answers keyed by the action query value. The empty key is the login call,
    /// which sends no action. Live streams are listed 105 then 101 and categories 1 then 2, so
    /// tests can tell provider order from sorted order. Stream 105 has an http icon and 101 an
    /// https one.
    /// </summary>
    static readonly Dictionary<string, string> Catalogue = new()
    {
        [""] = """{"user_info":{"auth":1,"status":"Active"}}""",
        ["get_live_categories"] = """[{"category_id":"1","category_name":"News"},{"category_id":"2","category_name":"Sport"}]""",
        ["get_live_streams"] = """[{"stream_id":105,"name":"Match","category_id":"2","stream_icon":"http://img.example/m.png"},{"stream_id":101,"name":"Headlines","category_id":"1","stream_icon":"https://img.example/n.png"}]""",
        ["get_vod_categories"] = """[{"category_id":"5","category_name":"Drama"},{"category_id":"6","category_name":"Action"}]""",
        ["get_vod_streams"] = """[{"stream_id":201,"name":"Film","category_id":"5","container_extension":"mkv"},{"stream_id":202,"name":"Chase","category_id":"6","container_extension":"mp4"}]""",
        ["get_series_categories"] = """[{"category_id":"7","category_name":"Comedy"}]""",
        ["get_series"] = """[{"series_id":301,"name":"Show","category_id":"7","cover":"https://img.example/s.jpg"}]""",
    };

    static HttpResponseMessage Json(string json) => new(HttpStatusCode.OK) { Content = new StringContent(json) };

    /// <summary>
    /// A null action means the login request. An action missing from the table, such as
    /// get_series_info, gets 404 Not Found.
    /// </summary>
    static HttpResponseMessage Answer(string? action) =>
        Catalogue.TryGetValue(action ?? "", out var json) ? Json(json) : new(HttpStatusCode.NotFound);

    /// <summary>
    /// Parses the action out of each request's query string and passes only that to the answer
    /// function, so a test can reply per action without reading the rest of the URL. The provider
    /// and the recording handler are returned together because tests assert on both.
    /// </summary>
    static (AndroidProvider Provider, Api Api) Provider(Func<string?, HttpResponseMessage> answer)
    {
        var api = new Api(r => answer(HttpUtility.ParseQueryString(r.RequestUri!.Query)["action"]));
        return (new AndroidProvider("https://tv.example", "user", "p@ss", api), api);
    }

    /// <summary>
    /// A 302 Found with an absolute Location, used for both API logins and stream opening.
    /// </summary>
    static HttpResponseMessage Redirect(string to) => new(HttpStatusCode.Found) { Headers = { Location = new(to) } };

    [Fact]
    public async Task LogsInAndLoadsTheCatalogue()
    {
        var (provider, api) = Provider(Answer);
        using var _ = provider;
        var library = await provider.LoadAsync(default);

        // The login is the first request, and the @ in the password is percent-encoded as %40. The
        // trailing space is the empty Range part of the recorded entry.
        Assert.StartsWith("https://tv.example/player_api.php?username=user&password=p%40ss ", api.Sent[0]);
        // Index 1 is Headlines, because channels keep the provider's order: 105 Match, then 101
        // Headlines.
        var news = library.Live.Channels[1];
        // A live URL is server/live/user/password/id.m3u8, with the same encoding of the password.
        Assert.Equal("https://tv.example/live/user/p%40ss/101.m3u8", news.Stream.AbsoluteUri);
        Assert.Equal(("Headlines", "News", "101", true), (news.Name, news.Group, news.ProviderStreamId, news.IsLive));
        // Movie URLs use the movie path and the stream's container_extension: 201 with mkv gives
        // 201.mkv.
        Assert.Equal("https://tv.example/movie/user/p%40ss/201.mkv", library.Movies.Channels[0].Stream.AbsoluteUri);
        Assert.False(library.Movies.Channels[0].IsLive);
        Assert.Equal(new IptvSeries("301", "Show", "Comedy", new("https://img.example/s.jpg")), library.Series.Single());
        // An empty Notice means every section loaded.
        Assert.Equal("", library.Notice);

        var live = AndroidLibrary.FromPlaylist(library.Live);
        Assert.Equal(("Headlines", "News", "https://img.example/n.png"), (live[1].Title, live[1].Group, live[1].Artwork));
        // Match's icon is http, so its Artwork is null, while Headlines keeps its https icon.
        Assert.Null(live[0].Artwork);
        // Live TV keeps the provider's order; movie categories are sorted by name.
        Assert.Equal(["Sport", "News"], AndroidIptvPresentation.Categories(live, true));
        Assert.Equal(["Action", "Drama"], AndroidIptvPresentation.Categories(AndroidLibrary.FromPlaylist(library.Movies), false));
    }

    [Fact]
    public async Task LoadsASeriesEpisodesBySeason()
    {
        // Every request gets this get_series_info answer. Seasons are keyed by strings and arrive
        // as 2 then 1, and season 1 lists episode 2 before episode 1, to show that both levels
        // come back sorted by number.
        var (provider, api) = Provider(a => Json("""
            {"info":{},"episodes":{
              "2":[{"id":"9003","episode_num":1,"title":"Return","container_extension":"mp4","season":2}],
              "1":[{"id":"9002","episode_num":2,"title":"Second","container_extension":"mkv","season":1},
                   {"id":"9001","episode_num":1,"title":"Pilot","container_extension":"mp4","season":1,"info":{"movie_image":"https://img.example/e1.jpg"}}]}}
            """));
        using var _ = provider;
        var seasons = await provider.EpisodesAsync(new("301", "Show", "Comedy", null), default);

        Assert.Contains("action=get_series_info&series_id=301", api.Sent[0]);
        // Seasons are ascending: key 1 comes before key 2.
        Assert.Equal([1, 2], seasons.Select(s => s.Number));
        Assert.Equal(["Pilot", "Second"], seasons[0].Episodes.Select(e => e.Name));
        // Episode streams use the series path with the episode id and that episode's own
        // extension: 9001 with mp4.
        Assert.Equal("https://tv.example/series/user/p%40ss/9001.mp4", seasons[0].Episodes[0].Stream.AbsoluteUri);
        // The episode logo comes from the episode's info.movie_image.
        Assert.Equal("https://img.example/e1.jpg", seasons[0].Episodes[0].Logo?.AbsoluteUri);
    }

    [Fact]
    public async Task ShowsNowAndNextForAChannel()
    {
        var now = DateTimeOffset.UtcNow;
        // Builds one short-EPG entry whose start and stop are minute offsets from now, sent as
        // Unix seconds inside strings. The title is the base64 of its UTF-8 bytes unless plain is
        // set.
        string Listing(string title, int from, int to, bool plain = false) =>
            $$"""{"title":"{{(plain ? title : Convert.ToBase64String(Encoding.UTF8.GetBytes(title)))}}","start_timestamp":"{{now.AddMinutes(from).ToUnixTimeSeconds()}}","stop_timestamp":"{{now.AddMinutes(to).ToUnixTimeSeconds()}}"}""";
        // Plain titles whose letters read as base64 stay as sent: one with a space, one whose bytes are not UTF-8.
        var (provider, api) = Provider(a => Json($$"""{"epg_listings":[{{Listing("Film", 20, 120)}},{{Listing("News at Six", -10, 20)}},{{Listing("Toon Time", 120, 150, true)}},{{Listing("Cartoons", 150, 180, true)}}]}"""));
        using var _ = provider;
        // The channel's ProviderStreamId, "101", is what the guide request quotes.
        var guide = await provider.GuideAsync(new("Headlines", "News", new("https://tv.example/live/user/p%40ss/101.m3u8"), null, true, "101"), default);

        // The stream id comes from ProviderStreamId, not from the stream URL.
        Assert.Contains("action=get_short_epg&stream_id=101", api.Sent[0]);
        // Listings are ordered by start whatever order they were sent in: News at Six (-10 to 20
        // minutes), Film (20 to 120), Toon Time (120 to 150), then Cartoons (150 to 180).
        Assert.Equal(["News at Six", "Film", "Toon Time", "Cartoons"], guide.Select(p => p.Title));
        // At now, News at Six is running and Film starts next, each shown with its local time.
        var summary = AndroidIptvPresentation.ProgrammeSummary(guide, now);
        Assert.StartsWith("Now: News at Six · " + guide[0].LocalTime + "\n\nNext: Film · ", summary);
        // The last listing stops at +180 minutes, so three hours on nothing is running or
        // upcoming, and both lines fall back to the not-supplied text.
        Assert.StartsWith("Now: Not supplied by provider\n\nNext: Not", AndroidIptvPresentation.ProgrammeSummary(guide, now.AddHours(3)));
    }

    [Fact]
    public async Task LoadsTheHttpsEntriesOfAnM3uPlaylist()
    {
        // The playlist has a tagged HTTPS entry whose tvg-name and title contain commas, an entry
        // with an http logo, an http stream, and a bare URL with no EXTINF line.
        var api = new Api(_ => Json("""
            #EXTM3U
            #EXTINF:-1 tvg-id="n" tvg-name="News, UK" tvg-logo="https://img.example/n.png" group-title="News",News, Live
            https://cdn.example/news.m3u8
            #EXTINF:-1 tvg-logo="http://img.example/m.png" group-title="Music",Music
            https://cdn.example/music.m3u8
            #EXTINF:-1 group-title="Old",Insecure
            http://cdn.example/old.m3u8
            https://cdn.example/bare.m3u8
            """));
        using var loader = new AndroidPlaylistLoader(api);
        var items = AndroidLibrary.FromPlaylist(await loader.LoadAsync("https://lists.example/tv.m3u", default));

        // The loader makes a single GET with no Range.
        Assert.Equal("https://lists.example/tv.m3u ", api.Sent.Single());
        // The http stream is dropped, the http logo leaves Music with no artwork, and the bare URL
        // gets the title Untitled and an empty group. The title is the text after the attributes,
        // so "News, Live" keeps its comma and the quoted comma in tvg-name does not split it.
        Assert.Equal([
            new("News, Live", "https://cdn.example/news.m3u8", "News", false, "https://img.example/n.png"),
            new("Music", "https://cdn.example/music.m3u8", "Music", false),
            new LibraryItem("Untitled", "https://cdn.example/bare.m3u8", "", false)], items);
    }

    [Fact]
    public async Task OpensACompatibilityStreamThroughARedirectWithARange()
    {
        // Requests to tv.example are redirected to an http CDN URL. The CDN answers 206 with 50
        // bytes and a Content-Range of 100-149 out of 1000.
        var api = new Api(r => r.RequestUri!.Host == "tv.example" ? Redirect("http://cdn.example/v.ts") :
            new(HttpStatusCode.PartialContent)
            {
                Content = new ByteArrayContent(new byte[50]) { Headers = { ContentRange = new(100, 149, 1000) } }
            });
        using var stream = new IptvCompatibilityStream(api);
        // Offset 100 and length 50 give the Range bytes=100-149 (100 + 50 - 1).
        await stream.OpenAsync(new("https://tv.example/live/user/pass/1.ts"), 100, 50, default);

        // The same Range is sent again on the redirected request.
        Assert.Equal(["https://tv.example/live/user/pass/1.ts bytes=100-149", "http://cdn.example/v.ts bytes=100-149"], api.Sent);
        // FinalUri is the address after the redirect, and Length is the 50 bytes of the range, not
        // the 1000 total.
        Assert.Equal(("http://cdn.example/v.ts", 50L), (stream.FinalUri.AbsoluteUri, stream.Length));
        // Only 50 bytes are returned though 64 were asked for.
        Assert.Equal(50, await stream.ReadAsync(new byte[64], 0, 64, default));
    }

    [Fact]
    public void RemembersAProvider()
    {
        // A fresh temp folder, deleted in the finally block even when an assert fails.
        var folder = Directory.CreateTempSubdirectory();
        try
        {
            var store = new SavedProviderStore(Path.Combine(folder.FullName, "provider-v1.bin"), new TestProtection());
            store.Save(new("https://tv.example", "user", "secret-pass"));

            // The file holds only the protected bytes, so the password text does not appear in it.
            Assert.DoesNotContain("secret-pass", Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(folder.FullName, "provider-v1.bin"))));
            Assert.Equal(new SavedProvider("https://tv.example", "user", "secret-pass"), store.Load());
            // After Forget, Load returns null.
            store.Forget();
            Assert.Null(store.Load());
        }
        finally { folder.Delete(true); }
    }

    [Fact]
    public void CachesAChannelGuide()
    {
        var now = DateTimeOffset.UtcNow;
        // Put's last two arguments are the stored time and the clock. TryGet's second argument
        // uses the same scale as the stored time: 1000 + 119,999 still hits and 1000 + 120,000
        // misses.
        var cache = new AndroidChannelGuideCache();
        // The programmes are given out of order, and one, Over, has already ended.
        cache.Put("101", [new("Later", now.AddMinutes(30), now.AddHours(1)), new("Over", now.AddHours(-2), now.AddHours(-1)),
            new("News", now.AddMinutes(-5), now.AddMinutes(30))], 1000, now);

        Assert.True(cache.TryGet("101", 1000 + 119_999, out var kept));
        // News, which started 5 minutes ago, is now, and Later is next, on separate lines.
        Assert.Equal("Now: News\nNext: Later", AndroidChannelGuideCache.Summary(kept, now));
        // Only the two programmes that have not ended come back.
        Assert.Equal(2, kept!.Count);
        Assert.False(cache.TryGet("101", 1000 + 120_000, out _));
    }

    [Fact]
    public void RefreshKeepsMoviesThatFailedToLoad()
    {
        // Builds a one-channel playlist named after its argument.
        IptvPlaylist List(string name) => new([new(name, "", new("https://tv.example/" + name), null, true, name)]);
        var previous = new IptvProviderLibrary(List("a"), List("film"), [new("1", "Old", "", null)], "");
        // The refresh brings new live and series lists but empty movies and a notice.
        var merged = AndroidIptvPresentation.MergeRefresh(previous, new(List("b"), new([]), [new("2", "New", "", null)], "Movies unavailable."));

        // The empty movie list is replaced by the previous one, kept by reference, while live and
        // series take the new values.
        Assert.Same(previous.Movies, merged.Movies);
        Assert.Equal(("b", "New"), (merged.Live.Channels[0].Name, merged.Series[0].Name));
    }

    /// <summary>
    /// Covers an auth flag of 0, and a string auth of "1" with a status other than Active.
    /// </summary>
    [Theory]
    [InlineData("""{"user_info":{"auth":0}}""")]
    [InlineData("""{"user_info":{"auth":"1","status":"Expired"}}""")]
    public async Task RefusedLoginIsReportedAsSuch(string login)
    {
        // Only the login (null action) returns the test's JSON. Every other action keeps its
        // catalogue answer, so any request after the login would succeed and appear in Sent.
        var (provider, api) = Provider(a => a is null ? Json(login) : Answer(a));
        using var _ = provider;
        var error = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => provider.LoadAsync(default));

        Assert.StartsWith("Login rejected", ProviderFailure.Message(error));
        // Only the login is sent, so loading stops before any catalogue request.
        Assert.Single(api.Sent);
    }

    /// <summary>
    /// Covers plain http, another scheme, user info in the authority, a query string, and text that
    /// is not a URI. Each is refused in the constructor before any request.
    /// </summary>
    [Theory]
    [InlineData("http://tv.example")]
    [InlineData("ftp://tv.example")]
    [InlineData("https://user:pw@tv.example")]
    [InlineData("https://tv.example/?x=1")]
    [InlineData("tv example")]
    public void InsecureOrInvalidServerIsRefused(string server) =>
        Assert.Throws<ArgumentException>(() => new AndroidProvider(server, "user", "pass", new Api(_ => Answer(null))));

    [Fact]
    public async Task LiveTvLoadsWhenMoviesFail()
    {
        // Only get_vod_streams fails, with a 500.
        var (provider, _) = Provider(a => a == "get_vod_streams" ? new(HttpStatusCode.InternalServerError) : Answer(a));
        using var __ = provider;
        var library = await provider.LoadAsync(default);

        Assert.Equal(2, library.Live.Channels.Count);
        // Movies come back empty while series still load and the notice reports the failure.
        Assert.Empty(library.Movies.Channels);
        Assert.Single(library.Series);
        Assert.Equal("Movies unavailable.", library.Notice);
    }

    [Fact]
    public async Task RedirectLoopIsRefused()
    {
        // Each host redirects to the other, so the chain never ends.
        using var stream = new IptvCompatibilityStream(new Api(r =>
            Redirect(r.RequestUri!.Host == "a.example" ? "https://b.example/v.ts" : "https://a.example/v.ts")));
        // Offset 0 with length -1 asks for the whole stream.
        var error = await Assert.ThrowsAsync<IOException>(() => stream.OpenAsync(new("https://a.example/v.ts"), 0, -1, default));

        Assert.Equal("IPTV redirect loop.", error.Message);
    }

    [Fact]
    public async Task SeekIsRefusedWhenTheServerIgnoresRange()
    {
        // A 200 OK with the full body shows the server ignored the Range, so opening at offset 100
        // fails.
        using var stream = new IptvCompatibilityStream(new Api(_ => new(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[500]) }));
        var error = await Assert.ThrowsAsync<IOException>(() => stream.OpenAsync(new("https://tv.example/v.ts"), 100, -1, default));

        Assert.Equal("IPTV server does not support this seek.", error.Message);
    }

    /// <summary>
    /// The four kinds are a redirected login, a body with no declared length of 5 &lt;&lt; 20 bytes
    /// (5 MiB), HTML, and a JSON array where an object is expected.
    /// </summary>
    [Theory]
    [InlineData("redirected", typeof(InvalidDataException))]
    [InlineData("oversized", typeof(InvalidDataException))]
    [InlineData("malformed", typeof(JsonException))]
    [InlineData("unexpected", typeof(JsonException))]
    public async Task UnsupportedProviderAnswersAreRefused(string kind, Type expected)
    {
        // Only the login answer varies; every other action still answers from the catalogue.
        var (provider, _) = Provider(a => a is not null ? Answer(a) : kind switch
        {
            "redirected" => Redirect("https://elsewhere.example/player_api.php"),
            "oversized" => new(HttpStatusCode.OK) { Content = new Unsized(new byte[5 << 20]) },
            "malformed" => Json("<html>Login</html>"),
            _ => Json("[]")
        });
        using var _ = provider;
        // The exception type differs per case, so any exception is caught and then checked against
        // the expected type.
        var error = await Assert.ThrowsAnyAsync<Exception>(() => provider.LoadAsync(default));

        Assert.IsAssignableFrom(expected, error);
        // ProviderFailure.Message gives the same opening text for every kind.
        Assert.StartsWith("The provider returned an unsupported", ProviderFailure.Message(error));
    }

    [Fact]
    public async Task AnAnswerThatIsNotAPlaylistIsRefused()
    {
        // A request for a playlist gets a 200 answer holding HTML.
        using var loader = new AndroidPlaylistLoader(new Api(_ => Json("<html>Sign in</html>")));

        await Assert.ThrowsAsync<InvalidDataException>(() => loader.LoadAsync("https://lists.example/tv.m3u", default));
    }
}
