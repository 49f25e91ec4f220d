/*
 * Wraps the Radio Browser web API as an IRadioDirectory that returns station lists and country or
 * tag categories. StationsAsync and CategoriesAsync build query paths and pass them to GetAsync.
 * GetAsync serializes all requests behind one semaphore. It serves fresh cached JSON, or discovers
 * mirrors through the injected delegate and tries them in turn. ParseStations and CategoryAsync
 * then turn the validated JSON array into bounded, deduplicated records. The cache, the mirror
 * list and its timestamp are shared by every call and are only touched while the semaphore is
 * held.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using EvvaDex.Core;

namespace EvvaDex.Infrastructure;

/// <summary>Radio Browser using .NET HTTP/JSON primitives.
/// If a mirror fails, bounded per-mirror retries recover, and the mirror list
/// is discovered again once every tried mirror has failed.</summary>
public sealed class RadioBrowserDirectory : IRadioDirectory, IDisposable
{
    /// <summary>
    /// Shared by every request; disposing this directory also disposes it, even when it was passed
    /// to the constructor.
    /// </summary>
    private readonly HttpClient _client;
    private readonly Func<CancellationToken, Task<IReadOnlyList<Uri>>> _discover;
    /// <summary>
    /// Maps a request path to its JSON and fetch time; holds at most 32 entries, evicting the
    /// oldest first.
    /// </summary>
    private readonly Dictionary<string, (DateTimeOffset Time, string Json)> _cache = [];
    /// <summary>
    /// Allows one request at a time, so the cache and mirror fields need no other locking, but
    /// cache hits also wait behind a slow fetch.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1);
    /// <summary>
    /// Null until the first request, and reset to null after every tried mirror fails, which forces
    /// discovery on the next call.
    /// </summary>
    private IReadOnlyList<Uri>? _servers;
    private DateTimeOffset _serversAt;

    public RadioBrowserDirectory(
        HttpClient client,
        Func<CancellationToken, Task<IReadOnlyList<Uri>>> discover)
    {
        _client = client;
        _discover = discover;
        // This per-request limit is shorter than the 25-second overall deadline in GetAsync, so
        // one hung mirror still leaves time to try others.
        _client.Timeout = TimeSpan.FromSeconds(8);
        _client.DefaultRequestHeaders.UserAgent.ParseAdd("EvvaDex/1.1.0 (+https://radio-player.example)");
    }

    /// <summary>Finds its mirrors itself through DiscoverAsync.</summary>
    public RadioBrowserDirectory() : this(new HttpClient(), DiscoverAsync)
    {
    }

    /// <summary>Selects randomized resolved addresses and canonicalizes each
    /// Radio Browser server identity through reverse DNS. Only names under the
    /// directory's API domain are accepted as mirrors.</summary>
    private static async Task<IReadOnlyList<Uri>> DiscoverAsync(CancellationToken token)
    {
        // Duplicate addresses are removed and the rest are shuffled before taking 8, so load
        // spreads across mirrors and reverse lookups stay bounded.
        var candidates = (await Dns.GetHostAddressesAsync("all.api.radio-browser.info", token))
            .Distinct()
            .OrderBy(_ => Random.Shared.Next())
            .Take(8);
        var hosts = new List<Uri>();
        foreach (var address in candidates)
        {
            try
            {
                // The lookup itself is not given the token; WaitAsync only stops the wait, so
                // cancellation returns promptly while the lookup may keep running.
                var name = (await Dns.GetHostEntryAsync(address).WaitAsync(token))
                    .HostName.TrimEnd('.');
                // A reverse name outside the API domain is dropped, so an address whose reverse
                // name points elsewhere never becomes a mirror.
                if (name.EndsWith(".api.radio-browser.info", StringComparison.OrdinalIgnoreCase))
                {
                    hosts.Add(new Uri("https://" + name + "/"));
                }
            }
            catch (SocketException)
            {
            }
        }
        // Two addresses that resolve to the same host name become one mirror here.
        return hosts.Count > 0 ? hosts.Distinct().ToArray()
            : throw new HttpRequestException("Radio directory unavailable");
    }

    /// <summary>Serializes cached, bounded directory requests across the first
    /// mirrors. Failures invalidate the mirror list so later requests cannot
    /// keep selecting a stale dead server.</summary>
    private async Task<string> GetAsync(string path, bool refresh, CancellationToken token)
    {
        await _gate.WaitAsync(token);
        try
        {
            // A refresh skips only the cache read; the fetched result still replaces the cached
            // entry below.
            if (!refresh && _cache.TryGetValue(path, out var cached)
                && DateTimeOffset.UtcNow - cached.Time < TimeSpan.FromMinutes(15))
            {
                return cached.Json;
            }
            // The linked deadline covers discovery and all mirror attempts together, and it still
            // ends early if the caller cancels.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeSpan.FromSeconds(25));
            // The mirror list is also rediscovered after one hour, even if every mirror has kept
            // working.
            if (_servers is null || DateTimeOffset.UtcNow - _serversAt > TimeSpan.FromHours(1))
            {
                _servers = await _discover(deadline.Token);
                _serversAt = DateTimeOffset.UtcNow;
            }
            // At most three mirrors are tried per request, in the shuffled order from discovery.
            foreach (var host in _servers.Take(3))
            {
                try
                {
                    using var response = await _client.GetAsync(
                        new Uri(host, path),
                        HttpCompletionOption.ResponseHeadersRead, deadline.Token);
                    response.EnsureSuccessStatusCode();
                    // The buffer never grows past 2 MiB, even when the stated size was absent or
                    // understated.
                    using var data = new MemoryStream();
                    // The copy is capped at 2 << 20 bytes, which is 2 MiB.
                    await IptvHttp.CopyAsync(response, data, 2 << 20, "Directory response too large", deadline.Token);
                    var json = System.Text.Encoding.UTF8.GetString(data.ToArray());
                    using var parsed = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
                    // Only an array root is accepted, so callers can enumerate the root without
                    // checking its kind; any other root counts as a mirror failure.
                    if (parsed.RootElement.ValueKind != JsonValueKind.Array)
                    {
                        throw new JsonException();
                    }
                    // With 32 entries and a new path, the entry with the oldest fetch time is
                    // removed. Overwriting a path already cached is also counted.
                    if (_cache.Count >= 32)
                    {
                        _cache.Remove(_cache.MinBy(p => p.Value.Time).Key);
                    }
                    _cache[path] = (DateTimeOffset.UtcNow, json);
                    return json;
                }
                catch (Exception exception) when (
                    exception is HttpRequestException or JsonException or InvalidDataException
                    || exception is OperationCanceledException && !deadline.IsCancellationRequested)
                {
                    continue;
                }
            }
            // Reached only when every tried mirror failed, so the next call rediscovers mirrors.
            _servers = null;
            throw new HttpRequestException("Radio directory unavailable");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Fetches up to 100 popularity-ordered matches and, for searched
    /// names, merges an equal bounded native raw-tag page before final ranking.</summary>
    public async Task<IReadOnlyList<RadioStation>> StationsAsync(
        RadioQuery query, bool refresh, CancellationToken token)
    {
        // The offset is clamped before it is put in the path, so an Offset of -5 becomes 0 and
        // 50000 becomes 10000.
        var path = $"json/stations/search?hidebroken=true&order=clickcount&reverse=true&limit=100&offset={Math.Clamp(query.Offset, 0, 10_000)}";
        if (!string.IsNullOrEmpty(query.CountryCode))
        {
            path += "&countrycode=" + Uri.EscapeDataString(query.CountryCode.ToUpperInvariant());
        }
        if (!string.IsNullOrEmpty(query.Genre))
        {
            path += "&tagExact=true&tag=" + Uri.EscapeDataString(query.Genre);
        }
        // The search term is lowercased, so searches that differ only in case share one cache key.
        var term = RadioStation.Text(query.Search, 100).Trim().ToLowerInvariant();
        var results = ParseStations(await GetAsync(
            path + (term.Length > 0 ? "&name=" + Uri.EscapeDataString(term) : ""),
            refresh, token));
        if (term.Length > 0)
        {
            // The tag page uses no offset, country or genre filter, so its matches are not limited
            // by those filters.
            var tagMatches = ParseStations(await GetAsync(
                "json/stations/search?hidebroken=true&order=clickcount&reverse=true&limit=100&tag=" + Uri.EscapeDataString(term),
                refresh, token));
            // With 100 name matches and 100 tag matches sharing 10 ids, 190 stations remain; these
            // are sorted with working ones first, then by popularity.
            results = results.Concat(tagMatches)
                .DistinctBy(s => s.Id).OrderByDescending(s => s.Working)
                .ThenByDescending(s => s.Popularity).Take(200).ToArray();
        }
        return results;
    }

    /// <summary>Reads a string field bounded to the given length; missing or
    /// non-string fields yield an empty string.</summary>
    internal static string Value(JsonElement item, string key, int limit = 200) =>
        item.TryGetProperty(key, out var value)
        && value.ValueKind == JsonValueKind.String
        ? RadioStation.Text(value.GetString(), limit)
        : "";

    /// <summary>Accepts either JSON numbers or string scalars for popularity.</summary>
    private static long Number(JsonElement item, string key) =>
        item.TryGetProperty(key, out var value)
        && (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)
            || value.ValueKind == JsonValueKind.String
            && long.TryParse(value.GetString(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out number))
            ? number : 0;

    /// <summary>
    /// Parses a JSON array of station objects; it reads only the first 200 elements and skips those
    /// without an id, a usable URL or a non-blank name.
    /// </summary>
    public static IReadOnlyList<RadioStation> ParseStations(string json)
    {
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions
        { MaxDepth = 16 });
        var collected = new List<RadioStation>();
        foreach (var item in document.RootElement.EnumerateArray().Take(200))
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            // The resolved stream URL is preferred, and the plain url field is used only when that
            // one is missing or not a web URI.
            var url = RadioStation.WebUri(Value(item, "url_resolved", 4096))
                ?? RadioStation.WebUri(Value(item, "url", 4096));
            var id = Value(item, "stationuuid", 100);
            var name = Value(item, "name");
            if (url is not null && id.Length > 0 && !string.IsNullOrWhiteSpace(name))
            {
                collected.Add(new RadioStation(id, name, url)
                {
                    Logo = RadioStation.WebUri(Value(item, "favicon", 4096)),
                    Homepage = RadioStation.WebUri(Value(item, "homepage", 4096)),
                    Country = CountryName(item), Language = Value(item, "language"),
                    Tags = Value(item, "tags"), Codec = Value(item, "codec", 30),
                    Bitrate = (int)Math.Clamp(Number(item, "bitrate"), 0, 10_000),
                    Working = Number(item, "lastcheckok") == 1, Popularity = Math.Max(0, Number(item, "clickcount"))
                });
            }
        }
        // When an id repeats, DistinctBy keeps its first occurrence in array order.
        return collected.DistinctBy(s => s.Id).OrderByDescending(s => s.Working).ThenByDescending(s => s.Popularity).ToArray();
    }

    /// <summary>Uses culture-data country names when available; otherwise the
    /// mirror's free-text country is returned.</summary>
    private static string CountryName(JsonElement item)
    {
        // With a limit of 2, a longer code is cut to its first two characters before RegionInfo
        // resolves it.
        var code = Value(item, "countrycode", 2);
        if (code.Length == 2)
        {
            try
            {
                // Codes unknown to culture data throw ArgumentException, which falls through to
                // the free-text country.
                return new RegionInfo(code).EnglishName;
            }
            catch (ArgumentException)
            {
            }
        }
        return Value(item, "country", 70);
    }

    /// <summary>
    /// Returns up to 300 categories. For countries, Name is the English region name and the raw
    /// code is kept for filtering.
    /// </summary>
    public async Task<IReadOnlyList<RadioCategory>> CategoriesAsync(
        bool countries, bool refresh, CancellationToken token)
    {
        using var document = JsonDocument.Parse(await GetAsync(
            "json/" + (countries ? "countrycodes" : "tags") + "?hidebroken=true&order=stationcount&reverse=true&limit=300",
            refresh, token));
        var values = new List<RadioCategory>();
        foreach (var item in document.RootElement.EnumerateArray().Take(300))
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            var raw = Value(item, "name", 100);
            if (raw.Length == 0)
            {
                continue;
            }
            var name = raw;
            if (countries)
            {
                // Country entries whose name is not a two-letter code are dropped rather than
                // shown unresolved.
                if (raw.Length != 2)
                {
                    continue;
                }
                try
                {
                    // If culture data has no region for the code, the raw code is used as the
                    // display name.
                    name = new RegionInfo(raw).EnglishName;
                }
                catch (ArgumentException)
                {
                }
            }
            values.Add(new RadioCategory(name, raw, (int)Math.Clamp(Number(item, "stationcount"), 0, int.MaxValue)));
        }
        // Countries are sorted by display name, while tags keep the server's order by station
        // count.
        return countries ? values.OrderBy(s => s.Name).ToArray() : values;
    }

    public void Dispose() => _client.Dispose();
}
