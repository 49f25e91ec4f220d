/*
 * Persists one on/off choice as the boolean "enabled" in a private shared-preferences file. Load
 * treats a missing file, missing key or any exception as off; Save writes synchronously with
 * Commit and throws IOException when the write reports failure.
 */
namespace EvvaDex.AndroidApp;

sealed class IptvCompatibilityPreference(global::Android.Content.Context context,
    string name = "iptv-compatibility-v1")
{
    global::Android.Content.Context context = context;
    string name = name;

    public bool Load()
    {
        try
        {
            return context.GetSharedPreferences(name, global::Android.Content.FileCreationMode.Private)
                ?.GetBoolean("enabled", false) == true;
        }
        catch
        {
            return false;
        }
    }

    public void Save(bool enabled)
    {
        using var editor = context.GetSharedPreferences(name,
            global::Android.Content.FileCreationMode.Private)!.Edit()!;
        if (!editor.PutBoolean("enabled", enabled).Commit())
            throw new IOException("Could not save IPTV compatibility choice.");
    }
}
