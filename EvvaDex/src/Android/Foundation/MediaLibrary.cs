/*
 * Filters library items by media kind and sorts them by title in either direction, ignoring case.
 */
namespace EvvaDex.Android.Foundation;

public static class MediaLibrary
{
    public static IReadOnlyList<LibraryItem> Browse(IEnumerable<LibraryItem> items, MediaFilter filter, bool descending) =>
        (descending ? Select(items, filter).OrderByDescending(i => i.Title, StringComparer.OrdinalIgnoreCase)
                    : Select(items, filter).OrderBy(i => i.Title, StringComparer.OrdinalIgnoreCase)).ToArray();

    /// <summary>
    /// For any filter other than All, Music keeps only audio items, and every other filter keeps
    /// only non-audio items.
    /// </summary>
    private static IEnumerable<LibraryItem> Select(IEnumerable<LibraryItem> items, MediaFilter filter) =>
        items.Where(i => filter == MediaFilter.All || filter == MediaFilter.Music == i.IsAudio);
}
