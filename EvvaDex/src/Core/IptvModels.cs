namespace EvvaDex.Core;

/// <summary>
/// A provider account: the validated server base address and the login details.
/// </summary>
public sealed record IptvProviderLogin(string Server, string Username, string Password)
{
    /// <summary>
    /// Replaces the record's generated text so credentials never reach logs.
    /// </summary>
    public override string ToString() => "Private provider login";
}

/// <summary>
/// Live TV, Movies and Series of one provider; Notice says which parts could not be loaded.
/// </summary>
public sealed record IptvProviderLibrary(IptvPlaylist Live, IptvPlaylist Movies, IReadOnlyList<IptvSeries> Series, string Notice);

public sealed record IptvPlaylist(IReadOnlyList<IptvChannel> Channels);

/// <summary>
/// ProviderStreamId is empty for playlist entries, which have no provider guide.
/// </summary>
public sealed record IptvChannel(string Name, string Group, Uri Stream, Uri? Logo, bool IsLive, string ProviderStreamId);

public sealed record IptvSeries(string Id, string Name, string Group, Uri? Poster);

public sealed record IptvSeason(int Number, IReadOnlyList<IptvEpisode> Episodes);

public sealed record IptvEpisode(string Name, Uri Stream, Uri? Logo);

public sealed record IptvProgramme(string Title, DateTimeOffset Start, DateTimeOffset End)
{
    /// <summary>
    /// Start and end in this device's time zone, such as "20:00–21:30".
    /// </summary>
    public string LocalTime => $"{Start.ToLocalTime():HH:mm}–{End.ToLocalTime():HH:mm}";
}
