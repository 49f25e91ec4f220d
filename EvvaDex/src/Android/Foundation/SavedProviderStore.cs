/*
 * Keeps one SavedProvider in a protected JSON file. Save validates, serializes, protects and
 * writes the file through a temporary copy. Load checks the size, unprotects, deserializes and
 * validates again. Forget deletes the file. Both directions zero the plaintext bytes after use and
 * keep the same 32 KiB (32768 bytes) limit.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace EvvaDex.Android.Foundation;

public sealed class SavedProviderStore
{
    string file;
    IProviderProtection protection;

    public SavedProviderStore(string path, IProviderProtection protection)
    {
        file = path;
        this.protection = protection;
    }

    public bool Exists => File.Exists(file);

    public SavedProvider? Load()
    {
        if (!Exists) return null;
        // The size is checked before reading, so an oversized file is rejected without ever being
        // unprotected.
        if (new FileInfo(file).Length > 32 * 1024) throw new InvalidDataException("Saved provider is invalid.");
        var plain = protection.Unprotect(File.ReadAllBytes(file));
        try
        {
            var value = JsonSerializer.Deserialize<SavedProvider>(plain);
            if (value is null) throw new InvalidDataException();
            Validate(value);
            return value;
        }
        finally
        {
            // This runs even when deserializing or validation throws, so the decrypted JSON never
            // outlives the call.
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    public void Save(SavedProvider provider)
    {
        Validate(provider);
        var plain = JsonSerializer.SerializeToUtf8Bytes(provider);
        byte[] encrypted;
        try
        {
            encrypted = protection.Protect(plain);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }

        // This is the same bound Load enforces, so any file Save writes passes Load's size check.
        if (encrypted.Length == 0 || encrypted.Length > 32 * 1024) throw new InvalidDataException("Invalid protected provider.");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var temp = file + ".tmp";
        try
        {
            File.WriteAllBytes(temp, encrypted);
            // The move replaces the old file in one step, so a crash leaves either the old
            // provider or the new one.
            File.Move(temp, file, true);
        }
        finally
        {
            // The temporary file still exists only if writing or moving failed; removing it keeps
            // a partial copy off disk.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    public void Forget()
    {
        if (File.Exists(file)) File.Delete(file);
    }

    /// <summary>
    /// Any exception thrown while constructing the AndroidProvider propagates out of both Load and
    /// Save.
    /// </summary>
    static void Validate(SavedProvider provider)
    {
        if (provider.Server is null || provider.Server.Length > 4096) throw new InvalidDataException();
        using var _ = new AndroidProvider(provider.Server, provider.Username, provider.Password, null);
    }
}
