// Stand-in for the Android host: contexts over the device folder the host chose (files,
// preferences kept in a file per name, assets, resources), intents and content providers.
using System.Text.Json;
using Android.App;
using Android.Content.Res;
using Android.StandIn;
using Uri = Android.Net.Uri;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string NotificationService = "notification";
        public Context? ApplicationContext => Device.Current.Application;
        public Java.IO.File? FilesDir => new(Device.Current.Dir("files"));
        public Java.IO.File? NoBackupFilesDir => new(Device.Current.Dir("no_backup"));
        public ContentResolver? ContentResolver { get; } = new();
        public AssetManager? Assets { get; } = new();
        public Resources? Resources { get; } = new();
        public string? PackageName => Device.Current.PackageName;
        public virtual void StartActivity(Intent intent) => Device.Current.Start(intent, null, -1);
        public void StartService(Intent service) => Device.Current.StartService(service);
        public void StartForegroundService(Intent service) => Device.Current.StartService(service);
        /// <summary>
        /// Always returns true, whereas Android returns whether a running service was stopped.
        /// </summary>
        public bool StopService(Intent service) { if (service.Component is { } type) Device.Current.StopService(type); return true; }
        /// <summary>
        /// Only the notification name gives a service, with a new manager on each call; Android
        /// returns other system services as well.
        /// </summary>
        public Java.Lang.Object? GetSystemService(string name) => name == NotificationService ? new NotificationManager() : null;
        public ISharedPreferences? GetSharedPreferences(string? name, FileCreationMode mode) =>
            new Preferences(System.IO.Path.Combine(Device.Current.Dir("shared_prefs"), name + ".json"));
        /// <summary>The app's art is blank placeholder images, so every drawable is transparent.</summary>
        public global::Android.Graphics.Drawables.Drawable? GetDrawable(int id) => new global::Android.Graphics.Drawables.ColorDrawable(global::Android.Graphics.Color.Transparent);
    }

    public enum FileCreationMode { Private = 0 }

    public interface ISharedPreferences : IDisposable
    {
        bool GetBoolean(string? key, bool defValue);
        int GetInt(string? key, int defValue);
        long GetLong(string? key, long defValue);
        string? GetString(string? key, string? defValue);
        bool Contains(string? key);
        ISharedPreferencesEditor? Edit();
    }

    public interface ISharedPreferencesEditor : IDisposable
    {
        ISharedPreferencesEditor? PutBoolean(string? key, bool value);
        ISharedPreferencesEditor? PutInt(string? key, int value);
        ISharedPreferencesEditor? PutLong(string? key, long value);
        ISharedPreferencesEditor? PutString(string? key, string? value);
        ISharedPreferencesEditor? Remove(string? key);
        bool Commit();
        void Apply();
    }

    /// <summary>One preferences file: a JSON object of the values saved under each key.</summary>
    sealed class Preferences(string file) : Java.Lang.Object, ISharedPreferences
    {
        Dictionary<string, JsonElement> Read() => File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(file)) ?? [] : [];
        public bool GetBoolean(string? key, bool defValue) => Read().TryGetValue(key!, out var v) ? v.GetBoolean() : defValue;
        public int GetInt(string? key, int defValue) => Read().TryGetValue(key!, out var v) ? v.GetInt32() : defValue;
        public long GetLong(string? key, long defValue) => Read().TryGetValue(key!, out var v) ? v.GetInt64() : defValue;
        public string? GetString(string? key, string? defValue) => Read().TryGetValue(key!, out var v) ? v.GetString() : defValue;
        public bool Contains(string? key) => Read().ContainsKey(key!);
        public ISharedPreferencesEditor? Edit() => new Editor(this);
        string Path => file;

        sealed class Editor(Preferences owner) : Java.Lang.Object, ISharedPreferencesEditor
        {
            readonly Dictionary<string, object?> changes = [];
            ISharedPreferencesEditor Put(string? key, object? value) { changes[key!] = value; return this; }
            public ISharedPreferencesEditor? PutBoolean(string? key, bool value) => Put(key, value);
            public ISharedPreferencesEditor? PutInt(string? key, int value) => Put(key, value);
            public ISharedPreferencesEditor? PutLong(string? key, long value) => Put(key, value);
            public ISharedPreferencesEditor? PutString(string? key, string? value) => Put(key, value);
            public ISharedPreferencesEditor? Remove(string? key) => Put(key, null);
            public bool Commit()
            {
                try
                {
                    var all = owner.Read().ToDictionary(p => p.Key, p => (object?)p.Value);
                    foreach (var (key, value) in changes) if (value is null) all.Remove(key); else all[key] = value;
                    File.WriteAllText(path + ".new", JsonSerializer.Serialize(all));
                    File.Move(path + ".new", path, true);
                    return true;
                }
                catch (IOException) { return false; }
            }
            /// <summary>
            /// Apply writes the file at once here; Android's apply changes memory at once and
            /// writes the file in the background.
            /// </summary>
            public void Apply() => Commit();
            string path => owner.Path;
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 0x1, GrantPersistableUriPermission = 0x40,
        ClearTop = 0x04000000, NewTask = 0x10000000, SingleTop = 0x20000000,
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionOpenDocument = "android.intent.action.OPEN_DOCUMENT";
        public const string ActionOpenDocumentTree = "android.intent.action.OPEN_DOCUMENT_TREE";
        public const string CategoryOpenable = "android.intent.category.OPENABLE";
        public const string ExtraMimeTypes = "android.intent.extra.MIME_TYPES";
        public const string ExtraAllowMultiple = "android.intent.extra.ALLOW_MULTIPLE";
        readonly Dictionary<string, object?> extras = [];
        public Intent() { }
        public Intent(string? action) => Action = action;
        public Intent(string? action, Uri? uri) { Action = action; Data = uri; }
        public Intent(Context packageContext, System.Type type) => Component = type;
        /// <summary>The class the intent names, if any.</summary>
        public System.Type? Component { get; }
        public string? Action { get; set; }
        public Uri? Data { get; set; }
        public ClipData? ClipData { get; set; }
        public string? Type { get; private set; }
        public ActivityFlags Flags { get; private set; }
        public List<string> Categories { get; } = [];
        public Intent AddCategory(string category) { Categories.Add(category); return this; }
        public Intent SetType(string? type) { Type = type; return this; }
        public Intent SetAction(string? action) { Action = action; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent PutExtra(string name, bool value) { extras[name] = value; return this; }
        public Intent PutExtra(string name, string? value) { extras[name] = value; return this; }
        public Intent PutExtra(string name, string[]? value) { extras[name] = value; return this; }
        public bool GetBooleanExtra(string name, bool defaultValue) => extras.GetValueOrDefault(name) is bool value ? value : defaultValue;
    }

    public class ClipData : Java.Lang.Object
    {
        readonly List<Item> items = [];
        public ClipData(Item item) => items.Add(item);
        public int ItemCount => items.Count;
        public void AddItem(Item item) => items.Add(item);
        public Item? GetItemAt(int index) => items[index];
        public class Item(Uri? uri) : Java.Lang.Object { public Uri? Uri { get; } = uri; }
    }

    public enum DialogButtonType { Positive = -1, Negative = -2, Neutral = -3 }

    public class DialogClickEventArgs(int which) : EventArgs { public int Which { get; } = which; }

    public class ActivityNotFoundException : Java.Lang.Exception { }

    public sealed class UriPermission(Uri uri) : Java.Lang.Object
    {
        public Uri? Uri { get; } = uri;
        /// <summary>
        /// IsReadPermission is fixed at true, and TakePersistableUriPermission ignores its flags;
        /// on Android, both follow the permissions actually taken.
        /// </summary>
        public bool IsReadPermission => true;
    }

    /// <summary>Reads the content:// documents the host placed in the device folder.</summary>
    public class ContentResolver : Java.Lang.Object
    {
        static string Grants => System.IO.Path.Combine(Device.Current.Folder, "uri-grants.txt");
        public Stream? OpenInputStream(Uri uri) => File.OpenRead(Android.Provider.DocumentsContract.PathOf(uri));
        public string? GetType(Uri uri) => Android.Provider.DocumentsContract.MimeOf(Android.Provider.DocumentsContract.PathOf(uri));
        public Android.Database.ICursor? Query(Uri uri, string[]? projection, string? selection, string[]? selectionArgs, string? sortOrder) =>
            Android.Provider.DocumentsContract.Query(uri, projection ?? ["_display_name", "mime_type", "_size"]);
        public void TakePersistableUriPermission(Uri uri, ActivityFlags modeFlags)
        {
            if (!PersistedUriPermissions.Any(p => p.Uri!.ToString() == uri.ToString())) File.AppendAllLines(Grants, [uri.ToString()]);
        }
        public IList<UriPermission> PersistedUriPermissions =>
            File.Exists(Grants) ? [.. File.ReadAllLines(Grants).Select(line => new UriPermission(Uri.Parse(line)))] : [];
    }

    public abstract class ContentProvider : Java.Lang.Object
    {
        public Context? Context => Device.Current.Application;
        public abstract bool OnCreate();
        public virtual global::Android.OS.ParcelFileDescriptor? OpenFile(Uri uri, string mode) => throw new Java.IO.FileNotFoundException();
        public abstract string? GetType(Uri uri);
        public abstract Android.Database.ICursor? Query(Uri uri, string[]? projection, string? selection, string[]? selectionArgs, string? sortOrder);
        public abstract Uri? Insert(Uri uri, ContentValues? values);
        public abstract int Delete(Uri uri, string? selection, string[]? selectionArgs);
        public abstract int Update(Uri uri, ContentValues? values, string? selection, string[]? selectionArgs);
    }

    public sealed class ContentValues : Java.Lang.Object { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentProviderAttribute(string[] authorities) : Attribute
    {
        public string[] Authorities { get; } = authorities;
        public bool Exported { get; set; }
        public bool GrantUriPermissions { get; set; }
    }
}

namespace Android.Content.PM
{
    [Flags] public enum ConfigChanges { KeyboardHidden = 0x20, Orientation = 0x80, ScreenSize = 0x400 }
    public enum ForegroundService { TypeMediaPlayback = 2 }
}

namespace Android.Content.Res
{
    public sealed class Resources : Java.Lang.Object
    {
        static readonly Dictionary<string, int> ids = [];
        public Android.Util.DisplayMetrics? DisplayMetrics => new() { Density = Device.Current.Density };
        public Configuration? Configuration => new() { ScreenWidthDp = Device.Current.WidthDp, ScreenHeightDp = Device.Current.HeightDp };
        /// <summary>The id of a named resource some part has declared, or 0.</summary>
        public int GetIdentifier(string? name, string? defType, string? defPackage) => ids.GetValueOrDefault(defType + "/" + name);
        internal static int Declare(string type, string name)
        {
            lock (ids) { if (!ids.TryGetValue(type + "/" + name, out var id)) ids[type + "/" + name] = id = 0x7f0b0000 + ids.Count; return id; }
        }
    }

    public sealed class Configuration : Java.Lang.Object
    {
        public int ScreenWidthDp { get; set; }
        public int ScreenHeightDp { get; set; }
    }

    public sealed class ColorStateList : Java.Lang.Object
    {
        ColorStateList(int color) => DefaultColor = color;
        public int DefaultColor { get; }
        public static ColorStateList ValueOf(global::Android.Graphics.Color color) => new(color.ToArgb());
    }

    /// <summary>Opens files from the app's Assets folder.</summary>
    public sealed class AssetManager : Java.Lang.Object
    {
        public Stream? Open(string fileName) => File.OpenRead(System.IO.Path.Combine(Device.Current.AssetsFolder, fileName));
    }
}

namespace Android.Util
{
    public sealed class DisplayMetrics : Java.Lang.Object { public float Density { get; set; } }
}
