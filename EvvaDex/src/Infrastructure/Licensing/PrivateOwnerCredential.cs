/*
 * Parses a strictly shaped JSON owner-activation credential that is bound to one device.
 * Afterwards it hands out its access key only for that device and only inside a validity window of
 * at most thirty minutes. Parse returns null for oversized, malformed or unexpected input instead
 * of throwing, and ToString never shows the key.
 */
using System.Text.Json;

namespace EvvaDex.Infrastructure.Licensing;

/// <summary>Separate, owner-bound, expiring private activation credential.</summary>
public sealed class PrivateOwnerCredential
{
    private readonly string _key;
    private readonly string _device;
    private readonly long _starts;
    private readonly long _expires;
    private PrivateOwnerCredential(string key, string device, long starts, long expires)
        => (_key, _device, _starts, _expires) = (key, device, starts, expires);

    public static PrivateOwnerCredential? Parse(ReadOnlyMemory<byte> json, string expectedDevice)
    {
        // The 2048-byte cap is checked before parsing, and the expected device must itself be 64
        // lowercase hex characters.
        if (json.Length > 2048 || !IsHex(expectedDevice)) return null;
        try
        {
            // MaxDepth 4 bounds nesting even though every accepted value is flat.
            using var document = JsonDocument.Parse(json, new() { MaxDepth = 4 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            var names = root.EnumerateObject().Select(p => p.Name).ToArray();
            string[] required = ["version", "purpose", "starts_at", "expires_at", "device_id", "access_key"];
            // The fields must match exactly: same count, no duplicates, no extras. A repeated
            // "version" key, for example, gives six names but only five distinct, so the input is
            // rejected.
            if (names.Length != required.Length || names.Distinct().Count() != required.Length || names.Except(required).Any()) return null;
            // For example, starts 1000 with expires 2800 passes (1800 seconds), while expires 2801
            // fails.
            if (!root.GetProperty("version").TryGetInt32(out var version) || version != 1
                || root.GetProperty("purpose").GetString() != "owner-activation"
                || !root.GetProperty("starts_at").TryGetInt64(out var starts) || !root.GetProperty("expires_at").TryGetInt64(out var expires)
                || starts <= 0 || expires <= starts || expires - starts > 30 * 60) return null;
            var key = root.GetProperty("access_key").GetString();
            var device = root.GetProperty("device_id").GetString();
            // The device comparison is ordinal and case-sensitive.
            return IsHex(key) && device == expectedDevice ? new(key!, device!, starts, expires) : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException) { return null; }
    }

    internal string? KeyFor(string device, DateTimeOffset now)
        => device == _device && now.ToUnixTimeSeconds() >= _starts && now.ToUnixTimeSeconds() < _expires ? _key : null;
    /// <summary>
    /// Uppercase hex and any length other than 64 are rejected.
    /// </summary>
    private static bool IsHex(string? value) => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    public override string ToString() => "Private owner credential (redacted)";
}
