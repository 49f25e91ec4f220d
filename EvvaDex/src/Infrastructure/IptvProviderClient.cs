using System.Globalization;
using System.Text;
using System.Text.Json;
using EvvaDex.Core;

namespace EvvaDex.Infrastructure;

/// <summary>
/// A provider's player API (player_api.php with the login in its query) over the login's server.
/// </summary>
public sealed class IptvProviderClient(HttpClient http)
{
    // Stream lists of large providers run to tens of thousands of entries; every other answer is
    // small.
    private const long ListLimit = 32L << 20, AnswerLimit = 4L << 20;

    /// <summary>
    /// An http(s) address with a host and no credentials, query or fragment; the result ends in "/"
    /// so the API's paths resolve beneath it.
    /// </summary>
    public static Uri ValidateServer(string server)
    {
        if (!Uri.TryCreate((server ?? "").Trim(), UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp || uri.Host.Length == 0 ||
            uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0)
            throw new ArgumentException("Enter your provider's server address, such as https://provider.example.");
        return new Uri(uri.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/");
    }

    /// <summary>
    /// Checks the login, then loads Live TV, Movies and Series. Live TV must load; Movies or Series
    /// that fail come back empty and are named in Notice.
    /// </summary>
    public async Task<IptvProviderLibrary> LoadLibraryAsync(IptvProviderLogin login, CancellationToken token)
    {
        using (var account = await GetJsonAsync(login, null, AnswerLimit, token))
        {
            if (account.RootElement.ValueKind != JsonValueKind.Object ||
                !account.RootElement.TryGetProperty("user_info", out var user) || user.ValueKind != JsonValueKind.Object)
                throw new JsonException("Unsupported provider answer.");
            // auth is 1 for an accepted login (some servers send it as text); an account whose
            // status is given and is not Active cannot play either.
            var status = Scalar(user, "status");
            if (Scalar(user, "auth") != "1" || status.Length != 0 && !status.Equals("Active", StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Provider login refused.");
        }
        var live = await PlaylistAsync(login, "live", token);
        var notice = new List<string>();
        IptvPlaylist movies;
        try
        {
            movies = await PlaylistAsync(login, "vod", token);
        }
        catch (Exception error) when (Partial(error, token))
        {
            movies = new([]);
            notice.Add("Movies unavailable.");
        }
        IReadOnlyList<IptvSeries> series;
        try
        {
            series = await SeriesAsync(login, token);
        }
        catch (Exception error) when (Partial(error, token))
        {
            series = [];
            notice.Add("Series unavailable.");
        }
        return new(live, movies, series, string.Join(" ", notice));
    }

    /// <summary>
    /// Seasons in number order, each with its episodes in episode order.
    /// </summary>
    public async Task<IReadOnlyList<IptvSeason>> LoadSeasonsAsync(IptvProviderLogin login, IptvSeries series, CancellationToken token)
    {
        using var document = await GetJsonAsync(login, "get_series_info&series_id=" + Uri.EscapeDataString(series.Id), AnswerLimit, token);
        if (document.RootElement.ValueKind != JsonValueKind.Object ||
            !document.RootElement.TryGetProperty("episodes", out var groups))
            throw new JsonException("Unsupported provider answer.");
        // Episodes come as an object keyed by season number, or from some servers as an array of
        // per-season arrays.
        var seasons = groups.ValueKind switch
        {
            JsonValueKind.Object => groups.EnumerateObject().Select(p => (Key: p.Name, Items: p.Value)).ToArray(),
            JsonValueKind.Array => groups.EnumerateArray().Select(e => (Key: "", Items: e)).ToArray(),
            _ => throw new JsonException("Unsupported provider answer.")
        };
        var found = new List<(int Season, int Order, IptvEpisode Episode)>();
        foreach (var (key, items) in seasons)
        {
            if (items.ValueKind != JsonValueKind.Array) continue;
            foreach (var item in items.EnumerateArray().Where(i => i.ValueKind == JsonValueKind.Object))
            {
                var id = Scalar(item, "id");
                var extension = Scalar(item, "container_extension");
                if (id.Length == 0 || !Extension(extension)) continue;
                var season = Number(Scalar(item, "season")) ?? Number(key) ?? 0;
                var logo = item.TryGetProperty("info", out var info) && info.ValueKind == JsonValueKind.Object
                    ? Https(Scalar(info, "movie_image")) : null;
                found.Add((season, Number(Scalar(item, "episode_num")) ?? 0,
                    new(IptvHttp.Clean(Scalar(item, "title")), Stream(login, "series", id, extension), logo)));
            }
        }
        return found.GroupBy(e => e.Season).OrderBy(g => g.Key)
            .Select(g => new IptvSeason(g.Key, g.OrderBy(e => e.Order).Select(e => e.Episode).ToArray())).ToArray();
    }

    /// <summary>
    /// The channel's short guide in start order; titles arrive base64 encoded and times as Unix
    /// seconds.
    /// </summary>
    public async Task<IReadOnlyList<IptvProgramme>> LoadGuideAsync(IptvProviderLogin login, IptvChannel channel, CancellationToken token)
    {
        using var document = await GetJsonAsync(login, "get_short_epg&stream_id=" + Uri.EscapeDataString(channel.ProviderStreamId), AnswerLimit, token);
        if (document.RootElement.ValueKind != JsonValueKind.Object ||
            !document.RootElement.TryGetProperty("epg_listings", out var listings) || listings.ValueKind != JsonValueKind.Array)
            throw new JsonException("Unsupported provider answer.");
        var programmes = new List<IptvProgramme>();
        foreach (var item in listings.EnumerateArray().Where(i => i.ValueKind == JsonValueKind.Object))
        {
            if (!long.TryParse(Scalar(item, "start_timestamp"), NumberStyles.None, CultureInfo.InvariantCulture, out var start) ||
                !long.TryParse(Scalar(item, "stop_timestamp"), NumberStyles.None, CultureInfo.InvariantCulture, out var stop) ||
                stop <= start || stop > 253_402_300_799) continue;
            var title = Scalar(item, "title");
            var bytes = new byte[title.Length];
            // Text that is not base64 of UTF-8 (it holds white space, or decodes to bytes that are
            // not UTF-8) is shown as sent.
            if (!title.Any(char.IsWhiteSpace) && Convert.TryFromBase64String(title, bytes, out var length) &&
                System.Text.Unicode.Utf8.IsValid(bytes.AsSpan(0, length))) title = Encoding.UTF8.GetString(bytes, 0, length);
            programmes.Add(new(IptvHttp.Clean(title), DateTimeOffset.FromUnixTimeSeconds(start), DateTimeOffset.FromUnixTimeSeconds(stop)));
        }
        return programmes.OrderBy(p => p.Start).ToArray();
    }

    private static bool Partial(Exception error, CancellationToken token) =>
        error is HttpRequestException or JsonException or InvalidDataException ||
        error is OperationCanceledException && !token.IsCancellationRequested;

    private async Task<IptvPlaylist> PlaylistAsync(IptvProviderLogin login, string kind, CancellationToken token)
    {
        var groups = await CategoriesAsync(login, "get_" + kind + "_categories", token);
        using var document = await GetJsonAsync(login, "get_" + kind + "_streams", ListLimit, token);
        var live = kind == "live";
        var channels = new List<IptvChannel>();
        foreach (var item in Items(document))
        {
            var id = Scalar(item, "stream_id");
            // Live streams are requested as HLS; movies keep the file type the provider stores.
            var extension = live ? "m3u8" : Scalar(item, "container_extension");
            if (id.Length == 0 || !Extension(extension)) continue;
            channels.Add(new(IptvHttp.Clean(Scalar(item, "name")), Group(groups, item),
                Stream(login, live ? "live" : "movie", id, extension), Https(Scalar(item, "stream_icon")), live, id));
        }
        return new(channels);
    }

    private async Task<IReadOnlyList<IptvSeries>> SeriesAsync(IptvProviderLogin login, CancellationToken token)
    {
        var groups = await CategoriesAsync(login, "get_series_categories", token);
        using var document = await GetJsonAsync(login, "get_series", ListLimit, token);
        return Items(document).Where(i => Scalar(i, "series_id").Length != 0)
            .Select(i => new IptvSeries(Scalar(i, "series_id"), IptvHttp.Clean(Scalar(i, "name")), Group(groups, i), Https(Scalar(i, "cover"))))
            .ToArray();
    }

    private async Task<Dictionary<string, string>> CategoriesAsync(IptvProviderLogin login, string action, CancellationToken token)
    {
        using var document = await GetJsonAsync(login, action, AnswerLimit, token);
        var groups = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in Items(document))
            groups.TryAdd(Scalar(item, "category_id"), IptvHttp.Clean(Scalar(item, "category_name")));
        return groups;
    }

    private async Task<JsonDocument> GetJsonAsync(IptvProviderLogin login, string? action, long limit, CancellationToken token)
    {
        var address = new Uri(new Uri(login.Server), "player_api.php?username=" + Uri.EscapeDataString(login.Username) +
            "&password=" + Uri.EscapeDataString(login.Password) + (action is null ? "" : "&action=" + action));
        return JsonDocument.Parse(await IptvHttp.ReadAsync(http, address, limit, token), new JsonDocumentOptions { MaxDepth = 16 });
    }

    private static IEnumerable<JsonElement> Items(JsonDocument document) =>
        document.RootElement.ValueKind == JsonValueKind.Array
            ? document.RootElement.EnumerateArray().Where(i => i.ValueKind == JsonValueKind.Object)
            : throw new JsonException("Unsupported provider answer.");

    /// <summary>
    /// A string or number field as text; anything else, or text over 4096 characters, is empty.
    /// </summary>
    private static string Scalar(JsonElement item, string key) =>
        !item.TryGetProperty(key, out var value) ? "" : value.ValueKind switch
        {
            JsonValueKind.String when value.GetString()!.Length <= 4096 => value.GetString()!.Trim(),
            JsonValueKind.Number => value.GetRawText(),
            _ => ""
        };

    private static int? Number(string text) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : null;

    private static bool Extension(string text) => text.Length is > 0 and <= 8 && text.All(char.IsAsciiLetterOrDigit);

    private static string Group(Dictionary<string, string> groups, JsonElement item) =>
        groups.GetValueOrDefault(Scalar(item, "category_id"), "");

    /// <summary>
    /// Artwork that is not HTTPS is left out.
    /// </summary>
    private static Uri? Https(string text) =>
        Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.Host.Length != 0 ? uri : null;

    private static Uri Stream(IptvProviderLogin login, string section, string id, string extension) =>
        new(new Uri(login.Server), section + "/" + Uri.EscapeDataString(login.Username) + "/" +
            Uri.EscapeDataString(login.Password) + "/" + Uri.EscapeDataString(id) + "." + extension);
}
