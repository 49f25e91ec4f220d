/*
 * Encrypts and decrypts byte arrays with an AES-256 GCM key kept in the Android keystore under one
 * alias. Protect creates the key on first use, but Unprotect only loads it, so decryption fails
 * instead of making a fresh key. The output is version byte 1, then the 12-byte IV, then the
 * ciphertext with its tag. Both directions bind the same fixed associated-data string.
 */
using System.Text;
using EvvaDex.Android.Foundation;
using Java.Security;

namespace EvvaDex.AndroidApp;

internal sealed class ProviderProtection(string alias = "evvadex-provider-v1") : IProviderProtection
{
    private readonly string secureAlias = alias;

    /// <summary>
    /// Returns the key already stored for the alias. When create is false, a missing key throws
    /// instead of being generated.
    /// </summary>
    private Java.Security.IKey Key(bool create)

    {

        using var store = KeyStore.GetInstance("AndroidKeyStore")!;

        store.Load(null);

        if (store.ContainsAlias(secureAlias)) return store.GetKey(secureAlias, null)!;

        if (!create) throw new System.Security.Cryptography.CryptographicException("Saved provider key unavailable.");

        using var generator = Javax.Crypto.KeyGenerator.GetInstance("AES", "AndroidKeyStore")!;

        using var specification = new global::Android.Security.Keystore.KeyGenParameterSpec.Builder(secureAlias, global::Android.Security.Keystore.KeyStorePurpose.Encrypt | global::Android.Security.Keystore.KeyStorePurpose.Decrypt)!
            .SetBlockModes("GCM")!
            .SetEncryptionPaddings("NoPadding")!
            .SetKeySize(256)!
            .SetRandomizedEncryptionRequired(true)!
            .Build()!;

        generator.Init(specification);

        return generator.GenerateKey()!;

    }



    public byte[] Protect(byte[] plain)

    {

        using var cipher = Javax.Crypto.Cipher.GetInstance("AES/GCM/NoPadding")!;

        using var key = Key(true);

        cipher.Init(Javax.Crypto.CipherMode.EncryptMode, key);

        cipher.UpdateAAD(Encoding.UTF8.GetBytes("EvvaDex provider v1"));

        // The key requires randomized encryption, so the keystore picks the IV during Init and it
        // is read back here.
        var iv = cipher.GetIV()!;

        if (iv.Length != 12) throw new System.Security.Cryptography.CryptographicException();

        return new byte[] { 1 }.Concat(iv).Concat(cipher.DoFinal(plain)).ToArray();

    }



    public byte[] Unprotect(byte[] encrypted)

    {

        // The minimum of 30 bytes covers 1 version byte, the 12-byte IV, the 16-byte tag and
        // ciphertext. The slice [1..13] is the IV and [13..] is the ciphertext plus tag.
        if (encrypted.Length < 30 || encrypted[0] != 1) throw new System.Security.Cryptography.CryptographicException();

        using var cipher = Javax.Crypto.Cipher.GetInstance("AES/GCM/NoPadding")!;

        using var key = Key(false);

        using var specification = new Javax.Crypto.Spec.GCMParameterSpec(128, encrypted[1..13]);

        cipher.Init(Javax.Crypto.CipherMode.DecryptMode, key, specification);

        cipher.UpdateAAD(Encoding.UTF8.GetBytes("EvvaDex provider v1"));

        return cipher.DoFinal(encrypted[13..]);

    }

}
