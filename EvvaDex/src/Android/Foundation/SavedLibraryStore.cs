/*
 * Stores the device library and play queue as a versioned JSON file, keeping only content URIs the
 * app can still read. Snapshot filters both lists through HasReadGrant and runs again on Load, so
 * items whose grant was revoked are dropped when the file is next loaded. Save writes through a
 * temporary file.
 */
using System.Text.Json;

namespace EvvaDex.Android.Foundation;

public static class SavedLibraryStore
{
    /// <summary>
    /// A content location is readable when it is granted itself or lies in the
    /// documents of a granted tree.
    /// </summary>
    public static bool HasReadGrant(string location, ISet<string> granted)
    {
        if (!Uri.TryCreate(location, UriKind.Absolute, out var item) || item.Scheme != "content") return false;
        if (granted.Contains(location)) return true;
        return granted.Any(root => Uri.TryCreate(root, UriKind.Absolute, out var tree) &&
            tree.Scheme == "content" && tree.AbsolutePath.StartsWith("/tree/", StringComparison.Ordinal) &&
            !tree.AbsolutePath.Contains("/document/", StringComparison.Ordinal) &&
            location.StartsWith(root.TrimEnd('/') + "/document/", StringComparison.Ordinal));
    }

    public static SavedLibrary Snapshot(IEnumerable<LibraryItem> library, IEnumerable<LibraryItem> queue, ISet<string> granted)
    {
        LibraryItem Clean(LibraryItem item) =>
            item with { Title = AndroidLibrary.SafeTitle(item.Title), Group = "On this device", Artwork = null };
        var valid = library.Where(item => item is not null && Uri.TryCreate(item.Location, UriKind.Absolute, out var u) &&
            u.Scheme == "content" && HasReadGrant(item.Location, granted))
            .DistinctBy(i => i.Location).Take(2_000).Select(Clean).ToArray();
        var locations = valid.Select(i => i.Location).ToHashSet(StringComparer.Ordinal);
        return new SavedLibrary(1, valid, queue.Where(i => i is not null)
            .Where(i => locations.Contains(i.Location))
            .Take(500)
            .Select(Clean)
            .ToArray());
    }

    public static SavedLibrary Load(string path, ISet<string> granted)
    {
        if (!File.Exists(path)) return new SavedLibrary(1, [], []);
        // The size check runs before reading, so an oversized file is never parsed.
        if (new FileInfo(path).Length > 4 * 1024 * 1024)
            throw new InvalidDataException("Saved library is too large.");
        var saved = JsonSerializer.Deserialize<SavedLibrary>(File.ReadAllText(path)) ?? throw new InvalidDataException();
        if (saved.Version != 1 || saved.Library is null || saved.Queue is null) throw new InvalidDataException("Unsupported saved library.");
        return Snapshot(saved.Library, saved.Queue, granted);
    }

    public static void Save(string path, SavedLibrary saved)
    {
        var text = JsonSerializer.Serialize(saved);
        if (System.Text.Encoding.UTF8.GetByteCount(text) > 4_194_304)
            throw new InvalidDataException("Saved library is too large.");
        var temp = path + ".tmp";
        // If this write fails, the move is skipped and the previous file stays in place.
        File.WriteAllText(temp, text);
        File.Move(temp, path, overwrite: true);
    }
}
