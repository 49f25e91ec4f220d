namespace EvvaDex.Core;

/// <summary>
/// Searches for podcasts.
/// </summary>
public interface IPodcastDirectory
{
    /// <summary>
    /// Returns the podcasts that match the search term.
    /// </summary>
    Task<IReadOnlyList<PodcastDiscovery>> SearchAsync(string term, CancellationToken token);
}
