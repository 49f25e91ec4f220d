/*
 * Sets up device-bound licensing for the Android app and tracks whether the app may be used right
 * now. AndroidLicenceDevice derives the device identity from the Android ID and opens a protected
 * licence store in the no-backup files directory. AndroidLicenceRuntime loads a PEM public key
 * embedded in the assembly and combines a verifier, that store and an HTTP issuer into a
 * LicenceActivation. Get creates one process-wide runtime the first time it is called. Access is
 * granted only from the session state each check or request returns, and it is cleared when a
 * check fails or a request begins.
 */
using System.Net.Http;
using Android.Content;
using EvvaDex.Android.Foundation;
using EvvaDex.Core.Licensing;
using EvvaDex.Infrastructure.Licensing;
using Path = System.IO.Path;

namespace EvvaDex.AndroidApp;

internal static class AndroidLicenceDevice
{
    public static string Read(Context context) => AndroidLicenceIdentity.FromAndroidId(
        global::Android.Provider.Settings.Secure.GetString(context.ContentResolver, global::Android.Provider.Settings.Secure.AndroidId));

    public static AndroidLicenceStateStore Store(Context context)
    {
        // NoBackupFilesDir is excluded from Android auto backup. If it is null, an IOException is
        // thrown, so no store is ever opened at a fallback path.
        string? folder = context.NoBackupFilesDir?.AbsolutePath ?? throw new System.IO.IOException("Private licence storage unavailable.");
        return new(Path.Combine(folder, "licence-v1.bin"), new LicenceProtection("evvadex-licence-v1"));
    }
}

internal sealed class AndroidLicenceRuntime
{
    /// <summary>
    /// Because this is always true, Allowed depends only on whether a runtime exists and grants
    /// access.
    /// </summary>
    public static bool Required => true;
    static AndroidLicenceRuntime? current;
    readonly LicenceActivation activation;
    readonly HttpLicenceIssuer issuer = new();
    readonly AndroidLicenceAccess access = new();
    /// <summary>
    /// Reports NotActivated until CheckAsync or RequestAsync replaces it.
    /// </summary>
    public LicenceSessionResult State { get; private set; } = new(LicenceSessionStatus.NotActivated, null, null);
    /// <summary>
    /// If the embedded key is missing, this throws. Get then leaves current null, so Allowed stays
    /// false.
    /// </summary>
    AndroidLicenceRuntime(Context context)
    {
        using Stream? stream = typeof(AndroidLicenceRuntime).Assembly.GetManifestResourceStream("EvvaDex.LicencePublicKey.pem") ?? throw new InvalidOperationException("Licence verification key missing.");
        using var reader = new StreamReader(stream);
        SignedLicenceVerifier verifier = AndroidLicenceAccess.PublicVerifier(reader.ReadToEnd());
        string device = AndroidLicenceDevice.Read(context);
        activation = new(new(verifier, AndroidLicenceDevice.Store(context), device), issuer, device);
    }
    /// <summary>
    /// The instance captures the application context, not the caller's activity, because it lives
    /// in a static field.
    /// </summary>
    public static AndroidLicenceRuntime Get(Context context) => current ??= new(context.ApplicationContext!);
    /// <summary>
    /// This is false until Get has created a runtime and a check or request has granted access.
    /// </summary>
    public static bool Allowed => !Required || current?.CanUse == true;
    public bool CanUse => access.CanUse;
    public void Lock() => access.Clear();
    /// <summary>
    /// If the check throws, access is cleared and the exception is rethrown, but State keeps its
    /// previous value.
    /// </summary>
    public async Task<LicenceSessionResult> CheckAsync(CancellationToken token = default)
    {
        try { State = await activation.CheckAsync(token); access.Accept(State); return State; }
        catch { access.Clear(); throw; }
    }
    /// <summary>
    /// Access is cleared before the operation runs. If the operation throws, or the name is
    /// unknown, access stays cleared and State is unchanged.
    /// </summary>
    public async Task<LicenceActivationResult> RequestAsync(string operation, string? code, CancellationToken token)
    {
        access.Clear();
        LicenceActivationResult result = operation switch
        {
            "trial" => await activation.StartTrialAsync(token),
            "activate" => await activation.ActivateAsync(code!, token),
            "deactivate" => await activation.DeactivateAsync(code!, token),
            _ => throw new InvalidOperationException("Unknown licence operation.")
        };
        State = result.Licence; access.Accept(State); return result;
    }
}
