using System.Dynamic;
using System.Text.Json;
using EvvaDex.Infrastructure.Licensing;
using EvvaDex.Core.Licensing;

namespace EvvaDex.Android.Foundation;

/// <summary>
/// Encrypts and decrypts saved licence state on Android.
/// </summary>
public interface IAndroidLicenceProtection
{
    byte[] Protect(byte[] plain);

    byte[] Unprotect(byte[] encrypted);
}

public interface IProviderProtection
{
    byte[] Protect(byte[] plain);

    byte[] Unprotect(byte[] encrypted);
}

/// <summary>
/// Keeps the saved licence in one protected file, replaced whole on each write.
/// </summary>
public sealed class AndroidLicenceStateStore(string path, IAndroidLicenceProtection protection) : ILicenceStateStore
{
    private readonly SemaphoreSlim _write = new(1, 1);

    public async Task<SavedLicence?> ReadAsync(CancellationToken cancellationToken = default)
    {
        byte[] encrypted;
        try { encrypted = await File.ReadAllBytesAsync(path, cancellationToken); }
        catch (FileNotFoundException) { return null; }
        // A file that cannot be opened or read is never taken for "no licence", which would offer
        // a fresh trial; it throws IOException, for which the session asks for recovery.
        SavedLicence? saved;
        try { saved = JsonSerializer.Deserialize<SavedLicence>(protection.Unprotect(encrypted)); }
        catch (Exception ex) { throw new IOException("The saved licence could not be read.", ex); }
        return saved ?? throw new IOException("The saved licence is empty.");
    }

    public async Task<bool> TryWriteAsync(SavedLicence? state, long expectedRevision, CancellationToken cancellationToken = default)
    {
        await _write.WaitAsync(cancellationToken);
        try
        {
            // A missing file stands at revision 0, the revision a first write expects.
            var current = await ReadAsync(cancellationToken);
            if ((current?.Revision ?? 0) != expectedRevision) return false;
            if (state is null)
            {
                File.Delete(path);
                return true;
            }
            var temporary = path + ".tmp";
            await File.WriteAllBytesAsync(temporary, protection.Protect(JsonSerializer.SerializeToUtf8Bytes(state)),
                cancellationToken);
            // The move replaces the old file in one step, so a reader sees either the old state or
            // the new one.
            File.Move(temporary, path, true);
            return true;
        }
        finally { _write.Release(); }
    }
}

/// <summary>
/// The in-memory gate: open only after a licence result that allows use.
/// </summary>
public sealed class AndroidLicenceAccess
{
    private volatile bool _canUse;

    public bool CanUse => _canUse;

    public void Accept(LicenceSessionResult state) => _canUse = state.CanUseApplication;

    public void Clear() => _canUse = false;

    public static SignedLicenceVerifier PublicVerifier(string pem) => new(pem);
}

public static class AndroidLicenceIdentity
{
    private static readonly byte[] Purpose = "EvvaDex licence device v1\n"u8.ToArray();

    /// <summary>
    /// The Android id never leaves the device: the licence uses its salted SHA-256, as the 64
    /// lowercase hex characters the verifier and credentials require.
    /// </summary>
    public static string FromAndroidId(string? androidId)
    {
        if (string.IsNullOrWhiteSpace(androidId))
            throw new InvalidOperationException("This device has no Android id.");
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
            [.. Purpose, .. System.Text.Encoding.UTF8.GetBytes(androidId)]));
    }
}
