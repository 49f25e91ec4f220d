namespace EvvaDex.Core;

/// <summary>A show found in the directory or followed; followed shows are saved as JSON.</summary>
public sealed record PodcastDiscovery(Uri FeedUrl, string Title, string Author, Uri? Artwork);

public sealed record PodcastShow(Uri FeedUrl, string Title, string Author, Uri? Artwork, IReadOnlyList<PodcastEpisode> Episodes);

/// <summary>Id is stable for one episode of one feed and is a single path-safe segment.</summary>
public sealed record PodcastEpisode(
    string Id, string Title, Uri MediaUrl, string ShowTitle, string Detail, PodcastMediaKind Kind, Uri Artwork);
