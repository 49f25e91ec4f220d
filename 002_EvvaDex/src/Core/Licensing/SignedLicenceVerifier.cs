using System.Security.Cryptography;
using System.Text.Json;

namespace EvvaDex.Core.Licensing;

public sealed class SignedLicenceVerifier
{
    private readonly RSAParameters _publicKey;
    private const int MaximumTokenLength = 8192;
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);

    public SignedLicenceVerifier(string publicKeyPem)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);

        // Keys below 2048 bits are refused at construction, so an instance never holds a weaker
        // key.
        if (rsa.KeySize < 2048)
            throw new ArgumentException("A licence verification key must have at least 2048 bits.", nameof(publicKeyPem));

        // Only the public half is kept; the RSA object is disposed when the constructor returns.
        _publicKey = rsa.ExportParameters(false);
    }

    private static bool IsDeviceId(string? value)
    {
        return value is { Length: 64 } && value.All(Uri.IsHexDigit);
    }

    private static byte[] Decode(string segment)
    {
        // Only the base64url alphabet is accepted, so '+', '/' and '=' in the input are rejected
        // rather than decoded.
        if (segment.Length == 0 ||
            segment.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
        {
            throw new FormatException("Invalid base64url segment.");
        }

        // Pads to a multiple of four, e.g. a 6-character segment gains two '='; a 5-character
        // remainder stays invalid and Convert throws.
        var padded = segment
            .Replace('-', '+')
            .Replace('_', '/')
            .PadRight((segment.Length + 3) / 4 * 4, '=');

        return Convert.FromBase64String(padded);
    }
}
