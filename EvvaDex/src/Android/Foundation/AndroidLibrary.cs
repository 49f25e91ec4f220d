using EvvaDex.Infrastructure;

namespace EvvaDex.Android.Foundation;

/// <summary>
/// Title cleaning, address checks and the search and category filters shared by the library lists.
/// </summary>
public static class AndroidLibrary
{
    /// <summary>
    /// Control characters are dropped and the trimmed title is cut to 200 characters; a missing or
    /// blank title becomes "Untitled".
    /// </summary>
    public static string SafeTitle(string? raw) => IptvHttp.Clean(raw) is { Length: > 0 } text ? text : "Untitled";

    /// <summary>
    /// Only HTTPS addresses and content: documents granted on the device can be played.
    /// </summary>
    public static bool IsPlayable(string? location) =>
        Uri.TryCreate(location, UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttps && uri.Host.Length != 0 || uri.Scheme == "content");

    public static Uri ValidateRemote(string address)
    {
        if (!Uri.TryCreate(address.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps ||
            uri.Host.Length == 0 || uri.UserInfo.Length != 0)
            throw new ArgumentException("Enter a valid HTTPS source address.", nameof(address));
        return uri;
    }

    /// <summary>
    /// Media matches the title and the music tags; the other libraries match the title or the group
    /// (a channel's category, a station's country or a podcast's show).
    /// </summary>
    public static IEnumerable<LibraryItem> Filter(IEnumerable<LibraryItem> items, LibraryMode mode, string query)
    {
        var text = (query ?? "").Trim();
        if (text.Length == 0) return items;
        bool has(string? value) => value?.Contains(text, StringComparison.OrdinalIgnoreCase) == true;
        return mode is LibraryMode.Media or LibraryMode.Jukebox
            ? items.Where(i => has(i.Title) || has(i.Music?.Artist) || has(i.Music?.Album) || has(i.Music?.AlbumArtist))
            : items.Where(i => has(i.Title) || has(i.Group));
    }

    public static IReadOnlyList<LibraryItem> InCategory(IEnumerable<LibraryItem> items, string? category) =>
        category is null ? items.ToArray() : items.Where(i => i.Group == category).ToArray();

    public static IReadOnlyList<string> Categories(IEnumerable<LibraryItem> items) =>
        IptvGroupOrdering.Order(items.Select(i => i.Group), live: false).ToArray();

    /// <summary>
    /// Channels become video items in playlist order, grouped by their category; a logo is kept as
    /// artwork only when it is HTTPS.
    /// </summary>
    public static IReadOnlyList<LibraryItem> FromPlaylist(EvvaDex.Core.IptvPlaylist playlist) =>
        playlist.Channels.Select(c => new LibraryItem(SafeTitle(c.Name), c.Stream.AbsoluteUri, c.Group, false,
            c.Logo?.Scheme == Uri.UriSchemeHttps ? c.Logo.AbsoluteUri : null)).ToArray();
}
