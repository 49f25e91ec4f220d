namespace EvvaDex.Android.Foundation;

/// <summary>An album as the jukebox UI sees it.</summary>
public sealed record JukeboxAlbum(string Title, string Artist, IReadOnlyList<LibraryItem> Tracks);
