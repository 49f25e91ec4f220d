// Stand-in for the Android host: the AndroidKeyStore keeps its AES keys in the device folder, and
// Cipher "AES/GCM/NoPadding" hands the work on to System.Security.Cryptography.AesGcm.
using System.Security.Cryptography;
using Android.StandIn;

namespace Java.Security.Spec
{
    public interface IAlgorithmParameterSpec : IDisposable { }
}

namespace Java.Security
{
    public interface IKey : IDisposable { string? Algorithm { get; } }

    public sealed class KeyStore : Java.Lang.Object
    {
        public static KeyStore? GetInstance(string type) => type == "AndroidKeyStore" ? new() : throw new ArgumentException("Unknown key store " + type);
        internal static string PathOf(string alias) => System.IO.Path.Combine(Device.Current.Dir("keystore"), Convert.ToHexStringLower(System.Text.Encoding.UTF8.GetBytes(alias)));
        public void Load(ILoadStoreParameter? param) { }
        public bool ContainsAlias(string alias) => File.Exists(PathOf(alias));
        public IKey? GetKey(string alias, char[]? password) => ContainsAlias(alias) ? new Javax.Crypto.SecretKey(File.ReadAllBytes(PathOf(alias))) : null;
        public interface ILoadStoreParameter : IDisposable { }
    }
}

namespace Android.Security.Keystore
{
    [Flags] public enum KeyStorePurpose { Encrypt = 1, Decrypt = 2 }

    public sealed class KeyGenParameterSpec : Java.Lang.Object, Java.Security.Spec.IAlgorithmParameterSpec
    {
        KeyGenParameterSpec(string alias, int keySize) { KeystoreAlias = alias; KeySize = keySize; }
        public string KeystoreAlias { get; }
        public int KeySize { get; }

        public sealed class Builder(string keystoreAlias, KeyStorePurpose purposes) : Java.Lang.Object
        {
            int keySize = 256;
            public KeyStorePurpose Purposes { get; } = purposes;
            public Builder SetBlockModes(params string[] blockModes) => blockModes is ["GCM"] ? this : throw new ArgumentException("Only GCM is kept.");
            public Builder SetEncryptionPaddings(params string[] paddings) => paddings is ["NoPadding"] ? this : throw new ArgumentException("Only NoPadding is kept.");
            public Builder SetKeySize(int keySize) { this.keySize = keySize; return this; }
            public Builder SetRandomizedEncryptionRequired(bool required) => this;
            public KeyGenParameterSpec Build() => new(keystoreAlias, keySize);
        }
    }
}

namespace Javax.Crypto
{
    public interface ISecretKey : Java.Security.IKey { }

    sealed class SecretKey(byte[] material) : Java.Lang.Object, ISecretKey
    {
        public string? Algorithm => "AES";
        internal byte[] Material { get; } = material;
    }

    public enum CipherMode { EncryptMode = 1, DecryptMode = 2 }

    public sealed class KeyGenerator : Java.Lang.Object
    {
        Android.Security.Keystore.KeyGenParameterSpec? spec;
        public static KeyGenerator? GetInstance(string algorithm, string provider) =>
            algorithm == "AES" && provider == "AndroidKeyStore" ? new() : throw new ArgumentException("Unknown key generator " + algorithm);
        public void Init(Java.Security.Spec.IAlgorithmParameterSpec? @params) => spec = (Android.Security.Keystore.KeyGenParameterSpec)@params!;
        /// <summary>Makes a key and keeps it in the device folder under the spec's alias.</summary>
        public ISecretKey? GenerateKey()
        {
            var material = RandomNumberGenerator.GetBytes(spec!.KeySize / 8);
            File.WriteAllBytes(Java.Security.KeyStore.PathOf(spec.KeystoreAlias), material);
            return new SecretKey(material);
        }
    }

    public sealed class Cipher : Java.Lang.Object
    {
        CipherMode mode;
        byte[] key = [], iv = [];
        int tagBytes = 16;
        readonly MemoryStream aad = new();
        public static Cipher? GetInstance(string transformation) => transformation == "AES/GCM/NoPadding" ? new() : throw new ArgumentException("Unknown cipher " + transformation);

        /// <summary>Encryption picks a fresh 12-byte IV; decryption needs the IV in a GCMParameterSpec.</summary>
        public void Init(CipherMode opmode, Java.Security.IKey? key) =>
            Init(opmode, key, opmode == CipherMode.EncryptMode ? new Spec.GCMParameterSpec(128, RandomNumberGenerator.GetBytes(12)) : throw new CryptographicException("IV required."));
        public void Init(CipherMode opmode, Java.Security.IKey? key, Java.Security.Spec.IAlgorithmParameterSpec? @params)
        {
            var spec = (Spec.GCMParameterSpec)@params!;
            (mode, this.key, iv, tagBytes) = (opmode, ((SecretKey)key!).Material, spec.GetIV()!, spec.TLen / 8);
            aad.SetLength(0);
        }
        public void UpdateAAD(byte[]? src) => aad.Write(src);
        public byte[]? GetIV() => iv;
        /// <summary>Encrypting returns the ciphertext followed by the tag; decrypting expects the same layout.</summary>
        public byte[]? DoFinal(byte[]? input)
        {
            using var gcm = new AesGcm(key, tagBytes);
            var data = input ?? [];
            if (mode == CipherMode.EncryptMode)
            {
                var output = new byte[data.Length + tagBytes];
                gcm.Encrypt(iv, data, output.AsSpan(0, data.Length), output.AsSpan(data.Length), aad.ToArray());
                return output;
            }
            if (data.Length < tagBytes) throw new CryptographicException("Input too short.");
            var plain = new byte[data.Length - tagBytes];
            gcm.Decrypt(iv, data.AsSpan(0, plain.Length), data.AsSpan(plain.Length), plain, aad.ToArray());
            return plain;
        }
    }
}

namespace Javax.Crypto.Spec
{
    public sealed class GCMParameterSpec(int tLen, byte[]? src) : Java.Lang.Object, Java.Security.Spec.IAlgorithmParameterSpec
    {
        public int TLen { get; } = tLen;
        public byte[]? GetIV() => src;
    }
}
