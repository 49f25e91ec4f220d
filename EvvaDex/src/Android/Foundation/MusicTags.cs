namespace EvvaDex.Android.Foundation;

/// <summary>One audio file's artist/album tags.</summary>
public sealed record MusicTags(string Artist, string Album, string AlbumArtist, int? Disc, int? Track);
