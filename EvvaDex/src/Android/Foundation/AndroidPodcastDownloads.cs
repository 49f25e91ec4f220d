using System.Text.Json;
using EvvaDex.Core;
using EvvaDex.Infrastructure;

namespace EvvaDex.Android.Foundation;

/// <summary>
/// Episodes saved for offline listening: one file per episode id under root, its details beside it
/// in id.json, offered to the player as content://uk.co.evvadex.android.podcasts/id.
/// </summary>
public sealed class AndroidPodcastDownloads : IDisposable
{
    public const string Authority = "uk.co.evvadex.android.podcasts";

    private readonly string _root;
    private readonly PodcastHttp? _http;
    private readonly long _maxFileBytes;
    private readonly long _maxTotalBytes;
    // One download at a time, so the space check cannot be passed by two downloads together.
    private readonly SemaphoreSlim _gate = new(1);

    /// <summary>Without http, downloads can only be listed, resolved and removed.</summary>
    public AndroidPodcastDownloads(string root, PodcastHttp? http, long maxFileBytes, long maxTotalBytes)
    {
        _root = Path.GetFullPath(root);
        _http = http;
        _maxFileBytes = maxFileBytes;
        _maxTotalBytes = maxTotalBytes;
    }

    /// <summary>The file of a finished download; an id that is not one safe segment, or not
    /// downloaded, throws.</summary>
    public string PlaybackPath(string? id)
    {
        var path = Path.Combine(_root, Checked(id));
        return File.Exists(path) ? path : throw new FileNotFoundException("Download unavailable.");
    }

    /// <summary>Finished downloads, newest first, each with its content:// address as MediaUrl.</summary>
    public IReadOnlyList<PodcastEpisode> List()
    {
        if (!Directory.Exists(_root))
        {
            return [];
        }
        var found = new List<PodcastEpisode>();
        foreach (var details in new DirectoryInfo(_root).GetFiles("*.json").OrderByDescending(f => f.LastWriteTimeUtc))
        {
            try
            {
                var episode = JsonSerializer.Deserialize<PodcastEpisode>(File.ReadAllText(details.FullName));
                // Details whose id does not name their own finished file are skipped.
                if (episode is not null && episode.Id + ".json" == details.Name)
                {
                    PlaybackPath(episode.Id);
                    found.Add(Offline(episode));
                }
            }
            catch (Exception exception) when (exception is JsonException or IOException or ArgumentException)
            {
            }
        }
        return found;
    }

    /// <summary>Saves the episode under the per-file limit and what is left of the total limit, and
    /// returns it with its content:// address. A failed download leaves no file behind.</summary>
    public async Task<PodcastEpisode> DownloadAsync(PodcastEpisode episode, CancellationToken token)
    {
        var http = _http ?? throw new InvalidOperationException("Downloads are read-only here.");
        var path = Path.Combine(_root, Checked(episode.Id));
        await _gate.WaitAsync(token);
        try
        {
            Directory.CreateDirectory(_root);
            var used = new DirectoryInfo(_root).GetFiles().Where(f => f.FullName != path && f.FullName != path + ".json").Sum(f => f.Length);
            var limit = Math.Min(_maxFileBytes, _maxTotalBytes - used);
            if (limit <= 0)
            {
                throw new InvalidDataException("Download storage is full.");
            }
            var part = path + ".part";
            try
            {
                await using (var file = File.Create(part))
                {
                    await http.DownloadAsync(episode.MediaUrl, file, limit, token);
                }
                File.Move(part, path, true);
            }
            finally
            {
                File.Delete(part);
            }
            await File.WriteAllTextAsync(path + ".json", JsonSerializer.Serialize(episode), token);
            return Offline(episode);
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Remove(string id)
    {
        var path = Path.Combine(_root, Checked(id));
        File.Delete(path + ".json");
        File.Delete(path);
    }

    private static PodcastEpisode Offline(PodcastEpisode episode) =>
        episode with { MediaUrl = new Uri("content://" + Authority + "/" + episode.Id) };

    /// <summary>Ids are 1 to 64 ASCII letters and digits, so they can name no other file.</summary>
    private static string Checked(string? id) =>
        id is { Length: > 0 and <= 64 } && id.All(char.IsAsciiLetterOrDigit) ? id : throw new ArgumentException("Invalid download id.");

    public void Dispose() => _gate.Dispose();
}
