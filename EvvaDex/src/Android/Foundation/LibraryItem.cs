namespace EvvaDex.Android.Foundation;

/// <summary>
/// One playable entry in a library list: a local file, a stream, a station or an episode.
/// </summary>
public sealed record LibraryItem(string Title, string Location, string Group, bool IsAudio, string? Artwork = null)
{
    public MusicTags? Music { get; init; }
}
