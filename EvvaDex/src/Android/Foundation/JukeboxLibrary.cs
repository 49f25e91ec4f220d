/*
 * Groups audio items into albums keyed case-insensitively by trimmed album name and album artist;
 * items without an album each become a single keyed by location. Tracks sort by disc, track and
 * title; albums are filtered by query, then sorted.
 */
namespace EvvaDex.Android.Foundation;

public static class JukeboxLibrary
{
    /// <summary>
    /// An empty query keeps every album. Missing discs count as disc 1, and missing track numbers
    /// sort last.
    /// </summary>
    public static IReadOnlyList<JukeboxAlbum> Albums(IEnumerable<LibraryItem> items, string query = "") =>
        items.Where(i=>i.IsAudio)
            .GroupBy(i=> string.IsNullOrWhiteSpace(i.Music?.Album) ? ("single", i.Location) : (i.Music!.Album!.Trim().ToUpperInvariant(), AlbumArtist(i).ToUpperInvariant()))
            .Select(g=>new JukeboxAlbum(string.IsNullOrWhiteSpace(g.First().Music?.Album)?g.First().Title:g.First().Music!.Album!,AlbumArtist(g.First()),g.OrderBy(i=>i.Music?.Disc is >0 ? i.Music!.Disc!.Value : 1).ThenBy(i=>i.Music?.Track is >0 ? i.Music!.Track!.Value : int.MaxValue).ThenBy(i=>i.Title,StringComparer.OrdinalIgnoreCase).ToArray()))
            .Where(a=>a.Title.Contains(query.Trim(),StringComparison.OrdinalIgnoreCase) || a.Artist.Contains(query.Trim(),StringComparison.OrdinalIgnoreCase) || a.Tracks.Any(t=>t.Title.Contains(query.Trim(),StringComparison.OrdinalIgnoreCase)))
            .OrderBy(a=>a.Title,StringComparer.OrdinalIgnoreCase).ThenBy(a=>a.Artist,StringComparer.OrdinalIgnoreCase).ToArray()
            ;
    /// <summary>
    /// Falls back from album artist to artist, then to "Unknown artist".
    /// </summary>
    private static string AlbumArtist(LibraryItem item) => string.IsNullOrWhiteSpace(item.Music?.AlbumArtist)?(string.IsNullOrWhiteSpace(item.Music?.Artist) ? "Unknown artist" : item.Music!.Artist!):item.Music!.AlbumArtist!;
    /// <summary>
    /// Reads "3/12" as 3 and clamps it to 0–9999; null or unparsable text gives 0.
    /// </summary>
    public static int Number(string? value) => int.TryParse(value?.Split('/')[0],out var n)?Math.Clamp(n,0,9999):0;
}
