// Stand-in for the Android host: content addresses, the documents the host placed in the device
// folder (read through DocumentsContract addresses), cursors and the secure settings.
using Android.StandIn;

namespace Android.Net
{
    public sealed class Uri : Java.Lang.Object
    {
        readonly string text;
        readonly System.Uri? parsed;
        Uri(string text) { this.text = text; System.Uri.TryCreate(text, UriKind.Absolute, out parsed); }
        /// <summary>
        /// A null string gives an address with empty text in this stub, whereas Android's Uri.parse
        /// throws on null.
        /// </summary>
        public static Uri Parse(string? uriString) => new(uriString ?? "");
        public string? Scheme => parsed?.Scheme;
        public string? Authority => parsed?.Authority;
        public string? Query => parsed is { Query.Length: > 1 } ? parsed.Query[1..] : null;
        public IList<string> PathSegments => parsed is null ? [] : [.. parsed.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(System.Uri.UnescapeDataString)];
        public string? LastPathSegment => PathSegments.LastOrDefault();
        public override string ToString() => text;
        public override bool Equals(object? other) => other is Uri uri && uri.text == text;
        public override int GetHashCode() => text.GetHashCode();
    }
}

namespace Android.Database
{
    public interface ICursor : IDisposable
    {
        int Count { get; }
        bool MoveToFirst();
        bool MoveToNext();
        string? GetString(int columnIndex);
    }

    sealed class Rows(List<object?[]> rows) : Java.Lang.Object, ICursor
    {
        int position = -1;
        public int Count => rows.Count;
        public bool MoveToFirst() { position = 0; return rows.Count > 0; }
        public bool MoveToNext() => ++position < rows.Count;
        public string? GetString(int columnIndex) => rows[position][columnIndex]?.ToString();
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";
            /// <summary>The android_id is made once per device folder and kept there.</summary>
            public static string? GetString(Android.Content.ContentResolver? resolver, string name)
            {
                // Only android_id is answered here and the resolver is ignored; every other name
                // gives null in this stub, while Android returns the stored value of any secure
                // setting that is set.
                if (name != AndroidId) return null;
                var path = System.IO.Path.Combine(Device.Current.Folder, "android_id");
                if (!File.Exists(path)) File.WriteAllText(path, Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8)));
                return File.ReadAllText(path);
            }
        }
    }

    /// <summary>
    /// Documents live under the device folder's "documents" folder. A document id is its path
    /// there; addresses read content://…/document/id, …/tree/id, …/tree/id/document/id and
    /// …/tree/id/document/id/children.
    /// </summary>
    public static class DocumentsContract
    {
        const string Authority = "com.android.externalstorage.documents";
        public static class Document { public const string MimeTypeDir = "vnd.android.document/directory"; }

        internal static Android.Net.Uri Address(params string[] parts) =>
            Android.Net.Uri.Parse("content://" + Authority + "/" + string.Join('/', parts.Select((p, i) => i % 2 == 1 ? System.Uri.EscapeDataString(p) : p)));
        public static bool IsTreeUri(Android.Net.Uri uri) => uri.PathSegments is ["tree", ..];
        public static string GetTreeDocumentId(Android.Net.Uri uri) => uri.PathSegments is ["tree", var id, ..] ? id : throw new ArgumentException("Not a tree address.");
        public static string GetDocumentId(Android.Net.Uri uri) => uri.PathSegments switch
        {
            ["document", var id, ..] => id,
            ["tree", _, "document", var id, ..] => id,
            _ => throw new ArgumentException("Not a document address."),
        };
        public static Android.Net.Uri BuildDocumentUriUsingTree(Android.Net.Uri treeUri, string? documentId) => Address("tree", GetTreeDocumentId(treeUri), "document", documentId!);
        public static Android.Net.Uri BuildChildDocumentsUriUsingTree(Android.Net.Uri treeUri, string? parentDocumentId) =>
            Android.Net.Uri.Parse(BuildDocumentUriUsingTree(treeUri, parentDocumentId) + "/children");

        static string Root => System.IO.Path.Combine(Device.Current.Folder, "documents");
        internal static string PathOf(Android.Net.Uri uri)
        {
            var id = uri.Authority == Authority && uri.PathSegments is ["tree", var tree, ..] && !uri.PathSegments.Contains("document") ? tree : GetDocumentId(uri);
            var path = System.IO.Path.GetFullPath(System.IO.Path.Combine(Root, id));
            return uri.Authority == Authority && path.StartsWith(Root + System.IO.Path.DirectorySeparatorChar) ? path : throw new Java.IO.FileNotFoundException(uri.ToString());
        }

        internal static string MimeOf(string path) => Directory.Exists(path) ? Document.MimeTypeDir : System.IO.Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".mp3" => "audio/mpeg", ".m4a" => "audio/mp4", ".ogg" => "audio/ogg", ".flac" => "audio/flac", ".wav" => "audio/wav",
            ".mp4" => "video/mp4", ".mkv" => "video/x-matroska", ".webm" => "video/webm",
            ".txt" => "text/plain", ".epub" => "application/epub+zip", _ => "application/octet-stream",
        };

        /// <summary>One row for a document, or a row per entry for a …/children address.</summary>
        internal static Android.Database.ICursor Query(Android.Net.Uri uri, string[] columns)
        {
            var path = PathOf(uri);
            IEnumerable<string> entries = uri.LastPathSegment == "children" ? Directory.EnumerateFileSystemEntries(path).Order() : [path];
            object? Column(string entry, string column) => column switch
            {
                "document_id" => System.IO.Path.GetRelativePath(Root, entry).Replace('\\', '/'),
                "_display_name" => System.IO.Path.GetFileName(entry),
                "mime_type" => MimeOf(entry),
                "_size" => File.Exists(entry) ? new FileInfo(entry).Length : null,
                _ => null,
            };
            return new Android.Database.Rows([.. entries.Select(entry => columns.Select(c => Column(entry, c)).ToArray())]);
        }
    }
}
