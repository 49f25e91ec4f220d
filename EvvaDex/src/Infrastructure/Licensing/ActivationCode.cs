namespace EvvaDex.Infrastructure.Licensing;

/// <summary>
/// Licence codes as emailed: letters and digits, often typed with spaces or hyphens between groups.
/// </summary>
public static class ActivationCode
{
    /// <summary>
    /// Returns the code without separators and in upper case, so "abcd-efgh ijkl-mnop" becomes
    /// "ABCDEFGHIJKLMNOP"; null when it is not 16 to 64 ASCII letters and digits.
    /// </summary>
    public static string? Normalize(string? code)
    {
        if (code is null) return null;
        var compact = new string(code.Where(c => c != '-' && !char.IsWhiteSpace(c)).ToArray());
        return compact.Length is >= 16 and <= 64 && compact.All(char.IsAsciiLetterOrDigit)
            ? compact.ToUpperInvariant()
            : null;
    }
}
