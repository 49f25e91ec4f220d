namespace EvvaDex.Core;

/// <summary>One internet radio station from the directory.</summary>
public sealed class RadioStation(string id, string name, Uri stream)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public Uri Stream { get; } = stream;
    public Uri? Logo { get; init; }
    public Uri? Homepage { get; init; }
    public string Country { get; init; } = "";
    public string Language { get; init; } = "";
    public string Tags { get; init; } = "";
    public string Codec { get; init; } = "";
    public int Bitrate { get; init; }
    public bool Working { get; init; }
    public long Popularity { get; init; }

    /// <summary>Country, codec and bitrate, and the first three tags, for the station's row.</summary>
    public string Detail => string.Join(" · ", new[]
    {
        Country, (Codec + (Bitrate > 0 ? $" {Bitrate} kbps" : "")).Trim(),
        string.Join(", ", Tags.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Take(3))
    }.Where(s => s.Length > 0));

    public bool IsValid => !string.IsNullOrEmpty(Id) && !string.IsNullOrWhiteSpace(Name) && WebUri(Stream?.OriginalString) is not null;

    /// <summary>Drops control characters, trims and cuts the text to at most limit characters;
    /// null gives an empty string.</summary>
    public static string Text(string? value, int limit)
    {
        var text = new string([.. (value ?? "").Where(c => !char.IsControl(c)).Take(limit)]).Trim();
        return text.Length > 0 && char.IsHighSurrogate(text[^1]) ? text[..^1] : text;
    }

    /// <summary>An absolute http or https address, or null.</summary>
    public static Uri? WebUri(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            ? uri : null;
}

public sealed record RadioQuery
{
    public int Offset { get; init; }
    public string? CountryCode { get; init; }
    public string? Genre { get; init; }
    public string? Search { get; init; }
}

public sealed record RadioCategory(string Name, string Code, int StationCount);
