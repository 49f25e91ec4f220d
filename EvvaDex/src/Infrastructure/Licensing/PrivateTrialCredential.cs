/*
 * Parses a five-field JSON private-test credential bound to one device and releases its access key
 * only for that device during a window of at most thirty minutes. Parse returns null instead of
 * throwing on oversized, malformed or extra-field input, and ToString redacts the key.
 */
using System.Text.Json;

namespace EvvaDex.Infrastructure.Licensing;

/// <summary>User-supplied, expiring private-test credential. Parsing is side-effect free and redacted.</summary>
public sealed class PrivateTrialCredential
{
    public const string HeaderName = "X-EvvaDex-Private-Test";
    private readonly string _key;
    private readonly string _device;
    private readonly long _starts;
    private readonly long _expires;

    private PrivateTrialCredential(string key, string device, long starts, long expires)
        => (_key, _device, _starts, _expires) = (key, device, starts, expires);

    public static PrivateTrialCredential? Parse(ReadOnlyMemory<byte> json, string expectedDevice)
    {
        // Size and device format are checked before any JSON parsing, so oversized input is never
        // parsed.
        if (json.Length > 2048 || !IsHex(expectedDevice)) return null;
        try
        {
            // MaxDepth 4 caps nesting; the accepted shape is a flat object.
            using var document = JsonDocument.Parse(json, new() { MaxDepth = 4 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            var names = root.EnumerateObject().Select(p => p.Name).ToArray();
            string[] required = ["version", "starts_at", "expires_at", "device_id", "access_key"];
            // The field set must match exactly, so a duplicate key or any extra field (such as
            // "purpose") yields null.
            if (names.Length != required.Length || names.Distinct().Count() != required.Length || names.Except(required).Any()) return null;
            if (!root.GetProperty("version").TryGetInt32(out var version) || version != 1) return null;
            // Starts must be positive and expires later, with at most 1800 seconds between them;
            // for example, 500 to 2300 passes and 500 to 2301 fails.
            if (!root.GetProperty("starts_at").TryGetInt64(out var starts) || !root.GetProperty("expires_at").TryGetInt64(out var expires)
                || starts <= 0 || expires <= starts || expires - starts > 30 * 60) return null;
            var key = root.GetProperty("access_key").GetString();
            var device = root.GetProperty("device_id").GetString();
            // The key must be 64 lowercase hex characters, and the device must equal
            // expectedDevice exactly.
            return IsHex(key) && device == expectedDevice ? new(key!, device!, starts, expires) : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException) { return null; }
    }

    internal string? KeyFor(string device, DateTimeOffset now)
    {
        // A request at second _expires is already refused, since the window excludes its end.
        return device == _device && now.ToUnixTimeSeconds() >= _starts && now.ToUnixTimeSeconds() < _expires ? _key : null;
    }

    /// <summary>
    /// Only the characters 0-9 and a-f are allowed, at exactly 64 characters.
    /// </summary>
    private static bool IsHex(string? value) => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    public override string ToString() => "Private trial credential (redacted)";
}
