/*
 * Checks a signed licence token against an RSA public key fixed at construction. Verify splits the
 * token, decodes both segments with Decode, checks the signature, and only then parses and
 * validates the JSON payload. Any malformed or unsigned input becomes Invalid. Once a licence has
 * been read, it is returned with its status, and the checks run in order: device match, clock
 * rollback, then trial expiry.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace EvvaDex.Core.Licensing;

public sealed class SignedLicenceVerifier
{
    private readonly RSAParameters _publicKey;
    /// <summary>
    /// Longer tokens are rejected before any splitting, decoding or RSA work is done.
    /// </summary>
    private const int MaximumTokenLength = 8192;
    /// <summary>
    /// Example: if lastObserved is 12:00, then a now of 11:56 passes, while 11:54 yields
    /// ClockChanged.
    /// </summary>
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);

    public SignedLicenceVerifier(string publicKeyPem)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);

        // Keys under 2048 bits are refused here, so a weak key can never reach Verify.
        if (rsa.KeySize < 2048)
            throw new ArgumentException("A licence verification key must have at least 2048 bits.", nameof(publicKeyPem));

        // Only the public parameters are kept, and each Verify call builds a fresh RSA instance
        // from them.
        _publicKey = rsa.ExportParameters(false);
    }

    /// <summary>
    /// Checks a token of two base64url segments, a JSON payload and its RSA SHA-256 signature, for
    /// this device at the given time; lastObserved is the latest time already seen, if any.
    /// </summary>
    public LicenceValidation Verify(string token, string deviceId, DateTimeOffset now, DateTimeOffset? lastObserved)
    {
        if (token is null || token.Length > MaximumTokenLength) return new(LicenceValidationStatus.Invalid);
        SignedLicence licence;
        string tokenDevice;
        try
        {
            var segments = token.Split('.');
            // The token must contain exactly one dot.
            if (segments.Length != 2) return new(LicenceValidationStatus.Invalid);
            var payload = Decode(segments[0]);
            var signature = Decode(segments[1]);
            // The signature covers the payload segment's text exactly as sent.
            using (var rsa = RSA.Create(_publicKey))
            {
                if (!rsa.VerifyData(System.Text.Encoding.ASCII.GetBytes(segments[0]), signature,
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    return new(LicenceValidationStatus.Invalid);
            }
            // MaxDepth 4 limits how deeply the payload may nest.
            using var document = JsonDocument.Parse(payload, new() { MaxDepth = 4 });
            var root = document.RootElement;
            var kind = root.GetProperty("kind").GetString();
            var licenceId = root.GetProperty("licence_id").GetString();
            tokenDevice = root.GetProperty("device_id").GetString()!;
            var issued = DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("issued_at").GetInt64());
            // A missing or JSON null expires_at means no expiry.
            DateTimeOffset? expires = root.TryGetProperty("expires_at", out var expiry) &&
                expiry.ValueKind != JsonValueKind.Null
                    ? DateTimeOffset.FromUnixTimeSeconds(expiry.GetInt64())
                    : null;
            var transfers = root.GetProperty("transfers").GetInt32();
            // A trial must carry an expiry after its issue time; a paid licence does not expire.
            if (kind is not ("trial" or "paid") || string.IsNullOrEmpty(licenceId) || !IsDeviceId(tokenDevice) ||
                transfers < 0 || kind == "trial" && (expires is null || expires <= issued))
                return new(LicenceValidationStatus.Invalid);
            licence = new(kind, licenceId, issued, expires, transfers);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException or
            InvalidOperationException or KeyNotFoundException or ArgumentException)
        {
            // A missing property (KeyNotFoundException), a wrong value type, or bad base64 all end
            // here as Invalid instead of escaping to the caller.
            return new(LicenceValidationStatus.Invalid);
        }
        // Device mismatch is checked before the clock and expiry, so a token for another device
        // reports WrongComputer even when it has expired.
        if (!IsDeviceId(deviceId) || deviceId != tokenDevice) return new(LicenceValidationStatus.WrongComputer, licence);
        // A clock more than the tolerance behind the latest time already seen has been set back.
        if (lastObserved is not null && now < lastObserved.Value - ClockTolerance)
            return new(LicenceValidationStatus.ClockChanged, licence);
        // Because the comparison is >=, a trial becomes Expired at its exact expiry second.
        if (licence.Kind == "trial" && now >= licence.ExpiresAt) return new(LicenceValidationStatus.Expired, licence);
        return new(LicenceValidationStatus.Valid, licence);
    }

    private static bool IsDeviceId(string? value)
    {
        // The value must be exactly 64 hex digits, in either letter case.
        return value is { Length: 64 } && value.All(Uri.IsHexDigit);
    }

    private static byte[] Decode(string segment)
    {
        // '=' is outside the accepted alphabet, so segments must arrive unpadded.
        if (segment.Length == 0 ||
            segment.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
        {
            throw new FormatException("Invalid base64url segment.");
        }

        var padded = segment
            .Replace('-', '+')
            .Replace('_', '/')
            .PadRight((segment.Length + 3) / 4 * 4, '=');

        return Convert.FromBase64String(padded);
    }
}
