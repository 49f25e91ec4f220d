/*
 * Stores a karaoke song list and a singer rotation as a versioned JSON file. Load reads and checks
 * the file, then runs its songs and rotation through Snapshot, the same filter used before saving,
 * so only content URIs in the grant set survive. Arrange interleaves requests one per singer per
 * round, and Singer trims and caps a singer name.
 */
using System.Text.Json;

namespace EvvaDex.Android.Foundation;

public static class KaraokeLibrary
{
    /// <summary>
    /// Two names pair only when the audio ends in .mp3, the graphics end in .cdg, and the base
    /// names match ignoring case. For example, Song.MP3 and song.cdg pair, but Song.mp3 and
    /// Song.mp4 do not.
    /// </summary>
    public static bool IsPair(string audioName, string cdgName) =>
        Path.GetExtension(audioName).Equals(".mp3", StringComparison.OrdinalIgnoreCase) &&
        Path.GetExtension(cdgName).Equals(".cdg", StringComparison.OrdinalIgnoreCase) &&
        Path.GetFileNameWithoutExtension(audioName).Equals(Path.GetFileNameWithoutExtension(cdgName), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null becomes empty. Control characters are dropped after trimming, and at most 60 characters
    /// are kept.
    /// </summary>
    public static string Singer(string value) => new([.. ((value ?? "").Trim()).Where(c => !char.IsControl(c)).Take(60)]);

    public static IReadOnlyList<SingerRequest> Arrange(IEnumerable<SingerRequest> requests)
    {
        var source = requests.ToArray();
        // Groups keep the order in which each singer first appears, and names match after trimming
        // and ignoring case.
        var groups = source.Where(r => !string.IsNullOrWhiteSpace(r.Singer)).GroupBy(r => r.Singer.Trim(), StringComparer.OrdinalIgnoreCase).Select(g => new Queue<SingerRequest>(g)).ToArray();
        var result = new List<SingerRequest>();
        // Each pass takes one request from every singer who still has one, so A1, A2, B1 becomes
        // A1, B1, A2.
        while (groups.Any(g => g.Count != 0))
            foreach (var group in groups) if (group.TryDequeue(out var request)) result.Add(request);
        // Requests with a blank singer go last, in their original order.
        result.AddRange(source.Where(r => string.IsNullOrWhiteSpace(r.Singer)));
        return result;
    }

    public static KaraokeFile Snapshot(IEnumerable<KaraokeSong> songs, IEnumerable<SingerRequest> rotation, ISet<string> grants)
    {
        bool granted(string s) => Uri.TryCreate(s, UriKind.Absolute, out var u) && u.Scheme == "content" && grants.Contains(s);
        // A song needs both its audio and its graphics granted. Duplicates by audio URI keep the
        // first song, and at most 2,000 remain.
        var valid = songs.Where(s => s is not null && granted(s.Audio) && granted(s.Cdg)).DistinctBy(s => s.Audio).Take(2_000)
            .Select(s => s with { Title = AndroidLibrary.SafeTitle(s.Title) }).ToArray();
        // An audio request survives only if its location is the audio of a kept song; non-audio
        // requests skip that check. At most 500 are kept, with artwork and music cleared and the
        // group forced to Karaoke.
        var requests = rotation.Where(r => r is not null && r.Song is LibraryItem && granted(r.Song.Location))
            .Where(r => !r.Song.IsAudio || valid.Any(s => s.Audio == r.Song.Location)).Take(500)
            .Select(r => r with { Singer = Singer(r.Singer), Song = r.Song with { Artwork = null, Music = null, Group = "Karaoke", Title = AndroidLibrary.SafeTitle(r.Song.Title) } }).ToArray();
        return new KaraokeFile(1, valid, requests);
    }

    public static KaraokeFile Load(string path, ISet<string> grants)
    {
        if (!File.Exists(path)) return new(1, [], []);
        // Files over 4 MiB are rejected before being read.
        if (new FileInfo(path).Length > 4 * 1024 * 1024) throw new InvalidDataException();
        var file = JsonSerializer.Deserialize<KaraokeFile>(File.ReadAllText(path));
        if (file is null || file.Version != 1 || file.Songs is null || file.Rotation is null) throw new InvalidDataException();
        return Snapshot(file.Songs, file.Rotation, grants);
    }

    public static void Save(string path, KaraokeFile file)
    {
        var text = JsonSerializer.Serialize(file);
        if (System.Text.Encoding.UTF8.GetByteCount(text) > 4_194_304) throw new InvalidDataException();
        // The new text goes to a .tmp file first, so a failed write leaves the existing file
        // untouched.
        File.WriteAllText(path + ".tmp", text); File.Move(path + ".tmp", path, true);
    }
}
