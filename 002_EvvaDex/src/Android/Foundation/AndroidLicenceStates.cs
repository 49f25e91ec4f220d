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
