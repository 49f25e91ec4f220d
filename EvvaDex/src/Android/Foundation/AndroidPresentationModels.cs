/*
 * Supplies display helpers for the Android app: a fixed list of colour themes with a fallback
 * lookup, a bounded, time-limited cache of per-channel programme guides, and builders for category
 * lists and now/next text. Only the cache holds state; Put stamps each guide with a
 * caller-supplied tick, and TryGet must be given a tick from the same clock to judge age. The
 * other helpers are stateless and pass their input through the Core guide and ordering routines.
 */
using EvvaDex.Core;
using EvvaDex.Infrastructure;

namespace EvvaDex.Android.Foundation;

public static class AndroidAppearance
{
    public static IReadOnlyList<AndroidColourTheme> Themes { get; } = Array.AsReadOnly([
        new AndroidColourTheme("signature", "Signature · Purple to Blue", "#482080", "#084B98", "#D6B5FF"),
        new AndroidColourTheme("ocean", "Ocean · Teal to Blue", "#075C66", "#164783", "#9BEAFF"),
        new AndroidColourTheme("emerald", "Emerald · Green to Teal", "#155D37", "#006168", "#A3F2C6"),
        new AndroidColourTheme("sunset", "Sunset · Amber to Rose", "#784017", "#77234D", "#FFDC9D"),
        new AndroidColourTheme("berry", "Berry · Magenta to Violet", "#782663", "#42217F", "#F4B8FF")
    ]);

    /// <summary>
    /// Ids are compared exactly and case-sensitively, so an unknown, differently cased or null id
    /// falls back to the first theme, "signature".
    /// </summary>
    public static AndroidColourTheme Resolve(string id)
    {
        return Themes.FirstOrDefault(t => t.Id == id) ?? Themes[0];
    }
}

public sealed class AndroidChannelGuideCache
{
    /// <summary>
    /// Loaded is the tick passed to Put; it decides both expiry in TryGet and which entry is
    /// evicted when full.
    /// </summary>
    private readonly Dictionary<string, (long Loaded, IReadOnlyList<IptvProgramme>? Items)> entries = [];

    public int Count => entries.Count;

    public bool TryGet(string id, long tick, out IReadOnlyList<IptvProgramme>? items)
    {
        items = null;
        // A negative age, where tick is earlier than the load, counts as a miss, as does an age of
        // 120000 or more.
        if (!entries.TryGetValue(id, out var value) ||
            tick - value.Loaded < 0 ||
            tick - value.Loaded >= 120_000) return false;
        // A hit can still yield null items, since Put stores a null guide as null; Summary turns
        // that into its unavailable text.
        items = value.Items;
        return true;
    }

    public void Put(string id, IEnumerable<IptvProgramme>? items, long tick, DateTimeOffset now)
    {
        // At 128 entries a new id evicts the oldest load; replacing an existing id evicts nothing.
        if (!entries.ContainsKey(id) && entries.Count >= 128)
        {
            // The whole dictionary is scanned for the smallest load tick, so eviction costs a pass
            // over up to 128 entries.
            entries.Remove(entries.MinBy(p => p.Value.Loaded).Key);
        }
        // Finished programmes are dropped and at most 48 are kept in start order; null items are
        // stored as null.
        entries[id] = (tick, items?
            .Where(p => p.End > now)
            .OrderBy(p => p.Start)
            .Take(48)
            .ToArray());
    }

    public static string Summary(IReadOnlyList<IptvProgramme>? items, DateTimeOffset now)
    {
        if (items == null) return "Programme information unavailable";
        var (current, next) = IptvGuide.NowNext(items, now);
        return "Now: " + (current is null ? "Not supplied" : AndroidLibrary.SafeTitle(current.Title)) +
               "\nNext: " + (next is null ? "Not supplied" : AndroidLibrary.SafeTitle(next.Title));
    }
}

public static class AndroidIptvPresentation
{
    public static IReadOnlyList<string> Categories(IEnumerable<LibraryItem> items, bool live)
    {
        // The result is copied to an array, so later changes to items do not alter the returned
        // list.
        return IptvGroupOrdering.Order(items.Select(i => i.Group), live).ToArray();
    }

    public static IptvProviderLibrary MergeRefresh(IptvProviderLibrary? previous, IptvProviderLibrary updated)
    {
        // For example, with a previous library and a notice containing "Movies unavailable",
        // movies come from previous while series and every other field come from updated; the
        // match is ordinal, so the notice must use that exact casing.
        return updated with
        {
            Movies = previous is not null && updated.Notice.Contains("Movies unavailable", StringComparison.Ordinal) ? previous.Movies : updated.Movies,
            Series = previous is not null && updated.Notice.Contains("Series unavailable", StringComparison.Ordinal) ? previous.Series : updated.Series
        };
    }

    public static string ProgrammeSummary(IEnumerable<IptvProgramme>? programmes, DateTimeOffset now)
    {
        var (current, next) = IptvGuide.NowNext(programmes, now);
        // Unlike Summary, this accepts a null sequence directly and adds each programme's local
        // time.
        return "Now: " + (current is null ? "Not supplied by provider" : AndroidLibrary.SafeTitle(current.Title) + " · " + current.LocalTime) +
               "\n\nNext: " + (next is null ? "Not supplied by provider" : AndroidLibrary.SafeTitle(next.Title) + " · " + next.LocalTime);
    }
}
