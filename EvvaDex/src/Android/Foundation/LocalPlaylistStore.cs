/*
 * Builds, validates and stores named playlists of local content URIs as a versioned JSON file.
 * FromQueue accepts a queue only when every item is a content URI with a read grant. Save and Load
 * both run Validate, so the file on disk and in memory obey the same limits. Resolve maps stored
 * locations back to library items.
 */
using System.Text.Json;

namespace EvvaDex.Android.Foundation;

public static class LocalPlaylistStore
{
    public static string ValidateName(string name)
    {
        name = name.Trim();
        // The 1–60 limit applies after trimming, so padded names pass, and any control character
        // rejects the name.
        if (name.Length is < 1 or > 60 || name.Any(char.IsControl)) throw new ArgumentException("Use a name of 1–60 characters.");
        return name;
    }

    public static LocalPlaylist FromQueue(string name, IEnumerable<LibraryItem> queue, ISet<string> grants)
    {
        var locations = queue.Select(i => i.Location).ToArray();
        // An empty queue fails, as does a queue over 500 items or any item that is not a granted
        // content URI.
        if (locations.Length is < 1 or > 500 || locations.Any(l => !IsLocal(l) || !SavedLibraryStore.HasReadGrant(l, grants)))
            throw new ArgumentException("Save playlists using local files with remembered access only. Online or temporary items cannot be saved.");
        return new(ValidateName(name), locations);
    }

    private static bool IsLocal(string value) => Uri.TryCreate(value, UriKind.Absolute, out var u) && u.Scheme == "content";

    private static void Validate(PlaylistFile file)
    {
        // A file may hold at most 50 playlists.
        if (file.Version != 1 || file.Playlists is null || file.Playlists.Length > 50) throw new InvalidDataException();
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each stored name must already be trimmed and unique ignoring case, so "Rock" and "rock"
        // conflict. A name that ValidateName rejects surfaces as its ArgumentException.
        foreach (var list in file.Playlists)
            if (list is null || list.Name is null || ValidateName(list.Name) != list.Name || !set.Add(list.Name) ||
                list.Locations is not { Length: >= 1 and <= 500 } || list.Locations.Any(l => !IsLocal(l))) throw new InvalidDataException();
    }

    public static PlaylistFile Load(string path)
    {
        if (!File.Exists(path)) return new(1, []);
        if (new FileInfo(path).Length > 4 * 1024 * 1024) throw new InvalidDataException();
        var file = JsonSerializer.Deserialize<PlaylistFile>(File.ReadAllText(path)) ?? throw new InvalidDataException();
        Validate(file);
        return file;
    }

    public static void Save(string path, IEnumerable<LocalPlaylist> lists)
    {
        var file = new PlaylistFile(1, [.. lists]);
        // Validation runs before serializing, so an invalid set is never written.
        Validate(file);
        var text = JsonSerializer.Serialize(file);
        if (System.Text.Encoding.UTF8.GetByteCount(text) > 4_194_304) throw new InvalidDataException();
        File.WriteAllText(path + ".tmp", text);
        File.Move(path + ".tmp", path, true);
    }

    public static IReadOnlyList<LibraryItem> Resolve(LocalPlaylist list, IEnumerable<LibraryItem> library)
    {
        // Duplicate library entries keep the first item per location.
        var lookup = library.DistinctBy(i => i.Location).ToDictionary(i => i.Location, StringComparer.Ordinal);
        // Locations not in the library are skipped, so the result keeps playlist order and repeats
        // but can be shorter.
        return [.. list.Locations.Where(lookup.ContainsKey).Select(l => lookup[l])];
    }
}
