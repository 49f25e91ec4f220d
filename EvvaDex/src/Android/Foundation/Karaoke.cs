namespace EvvaDex.Android.Foundation;

/// <summary>An audio+CD+G karaoke song.</summary>
public sealed record KaraokeSong(string Title, string Audio, string Cdg);

/// <summary>One pending rotation entry: a song requested by a singer.</summary>
public sealed record SingerRequest(Guid Id, LibraryItem Song, string Singer);

/// <summary>Everything persisted between runs.</summary>
public sealed record KaraokeFile(
    int Version,
    KaraokeSong[] Songs,
    SingerRequest[] Rotation);
