namespace EvvaDex.Android.Foundation;

/// <summary>
/// One appearance theme: the two gradient colours of the surfaces and the highlight colour, as
/// "#RRGGBB" text.
/// </summary>
public sealed record AndroidColourTheme(string Id, string Name, string Left, string Right, string Highlight);
