using Android.Content;
using Android.Database;
using Android.OS;
using AndroidUri = Android.Net.Uri;
using EvvaDex.Android.Foundation;

namespace EvvaDex.AndroidApp;

[ContentProvider(new[] { Authority }, Exported = false, GrantUriPermissions = false)]
public sealed class PodcastDownloadProvider : ContentProvider
{
    public const string Authority = AndroidBuildIdentity.PodcastAuthority;

    public static string Root(Context context) =>
        new Java.IO.File(context.NoBackupFilesDir, "podcast-downloads-v1").CanonicalPath;

    public static string Location(string id) => "content://" + Authority + "/" + id;

    public override bool OnCreate() => true;

    public override ParcelFileDescriptor? OpenFile(AndroidUri uri, string mode)
    {
        // Anything but read mode, another authority, a path that is not exactly one segment, or a
        // query string is rejected, so only URIs shaped like Location's output can be opened.
        if (mode != "r" || uri.Authority != Authority || uri.PathSegments?.Count != 1 || !string.IsNullOrEmpty(uri.Query))
            throw new Java.IO.FileNotFoundException();
        try
        {
            // Each open creates a short-lived store over the same root; it is disposed once the
            // descriptor has been opened.
            using var downloads = new AndroidPodcastDownloads(Root(Context!), null, 512L * 1024 * 1024, 2L * 1024 * 1024 * 1024);
            return ParcelFileDescriptor.Open(new Java.IO.File(downloads.PlaybackPath(uri.LastPathSegment)), ParcelFileMode.ReadOnly);
        }
        catch
        {
            // Every failure, including an id that PlaybackPath rejects, is reported as the same
            // FileNotFoundException.
            throw new Java.IO.FileNotFoundException("Download unavailable.");
        }
    }

    // The same generic type is reported for every URI, whatever the episode's format.
    public override string? GetType(AndroidUri uri) => "application/octet-stream";

    public override ICursor? Query(AndroidUri uri, string[]? projection, string? selection, string[]? selectionArgs, string? sortOrder) => null;

    public override AndroidUri? Insert(AndroidUri uri, ContentValues? values) =>
        throw new Java.Lang.UnsupportedOperationException();

    public override int Delete(AndroidUri uri, string? selection, string[]? selectionArgs) =>
        throw new Java.Lang.UnsupportedOperationException();

    public override int Update(AndroidUri uri, ContentValues? values, string? selection, string[]? selectionArgs) =>
        throw new Java.Lang.UnsupportedOperationException();
}
