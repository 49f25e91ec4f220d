using EvvaDex.Core;

namespace EvvaDex.Infrastructure;

public static class IptvGuide
{
    /// <summary>
    /// The programme on air at now (the latest to start when several overlap) and the first one
    /// starting after now; either is null when the guide has none.
    /// </summary>
    public static (IptvProgramme? Current, IptvProgramme? Next) NowNext(IEnumerable<IptvProgramme>? programmes, DateTimeOffset now)
    {
        var ordered = (programmes ?? []).Where(p => p is not null).OrderBy(p => p.Start).ToArray();
        return (ordered.LastOrDefault(p => p.Start <= now && p.End > now), ordered.FirstOrDefault(p => p.Start > now));
    }
}

public static class IptvGroupOrdering
{
    /// <summary>
    /// Each non-blank group once. Live TV keeps the provider's order, which puts its main channels
    /// first; movie and series categories are sorted by name so a long list is easy to scan.
    /// </summary>
    public static IEnumerable<string> Order(IEnumerable<string> groups, bool live)
    {
        var distinct = groups.Where(g => !string.IsNullOrWhiteSpace(g)).Distinct(StringComparer.Ordinal);
        return live ? distinct : distinct.OrderBy(g => g, StringComparer.OrdinalIgnoreCase);
    }
}
