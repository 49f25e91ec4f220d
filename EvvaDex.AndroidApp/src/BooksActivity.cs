/*
 * Shows a bookshelf and a reader for imported EPUB and plain-text books, building all views in
 * code. The activity closes itself unless the licence runtime allows use, checked on create and
 * then every two seconds while resumed. Picking a file copies it into a private books directory
 * under a size cap and parses it off the UI thread. The copy is named by the SHA-256 of its bytes,
 * and its title is stored in a sidecar ".title" file. Opening a book parses it again and restores
 * the chapter and scroll position kept in shared preferences. The shelf and the reader swap by
 * clearing and refilling the same controls and content containers.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Widget;
using Path = System.IO.Path;
using System.Security.Cryptography;
using EvvaDex.Android.Foundation;

namespace EvvaDex.AndroidApp;

[Activity(Label = "Books", Exported = false)]
public sealed class BooksActivity : Activity
{
    string DirectoryPath => Path.Combine(FilesDir!.AbsolutePath, "books-v1");
    /// <summary>
    /// Holds "font" and "theme", plus per-book keys formed from the book's file name: "-chapter",
    /// "-scroll", "-bookmark" and "-bookmark-y".
    /// </summary>
    ISharedPreferences Preferences => GetSharedPreferences("books-reading-v1", FileCreationMode.Private)!;
    LinearLayout? root, controls, content;
    readonly Handler guard = new(Looper.MainLooper!);
    TextView? heading, message;
    ScrollView? scroll;
    EpubBook? book;
    string? bookId;
    /// <summary>
    /// chapter indexes book.Chapters. font is a text size kept between 14 and 32. theme is 0 for
    /// dark, 1 for sepia and 2 for light.
    /// </summary>
    int chapter, font = 20, theme;
    /// <summary>
    /// Rounds to the nearest pixel. For example, 18 at density 2.75 gives 49.5 + 0.5 = 50.
    /// </summary>
    int Dp(int value) => (int)(value * Resources!.DisplayMetrics!.Density + 0.5f);
    protected override void OnCreate(Bundle? state)
    {
        base.OnCreate(state);
        // Finishes before any layout is built. Allowed is false until the licence runtime exists
        // and grants access.
        if (!AndroidLicenceRuntime.Allowed) { Finish(); return; }
        font = Preferences.GetInt("font", 20); theme = Preferences.GetInt("theme", 0);
        root = new LinearLayout(this) { Orientation = Orientation.Vertical };
        root.SetPadding(Dp(18), Dp(28), Dp(18), Dp(20));
        heading = new TextView(this) { Text = "Books", TextSize = 26 }; root.AddView(heading);
        controls = new LinearLayout(this); root.AddView(controls);
        message = new TextView(this) { TextSize = 12 }; root.AddView(message);
        scroll = new ScrollView(this); content = new LinearLayout(this) { Orientation = Orientation.Vertical }; scroll.AddView(content);
        // Width -1 matches the parent, and height 0 with weight 1 lets the scroll view take all
        // remaining height.
        root.AddView(scroll, new LinearLayout.LayoutParams(-1, 0, 1f));
        SetContentView(root);
        Directory.CreateDirectory(DirectoryPath);
        Shelf();
    }
    protected override void OnResume() { base.OnResume(); CheckAccess(); }
    /// <summary>
    /// Reschedules itself every 2000 ms. OnPause removes the pending callback, so polling runs only
    /// while the activity is resumed.
    /// </summary>
    void CheckAccess()
    {
        if (!AndroidLicenceRuntime.Allowed) Finish();
        else guard.PostDelayed(CheckAccess, 2000);
    }
    protected override void OnPause() { guard.RemoveCallbacksAndMessages(null); SavePosition(); base.OnPause(); }
    void SavePosition()
    {
        // Does nothing on the shelf. Shelf calls this first, so leaving the reader keeps the
        // chapter and scroll offset.
        if (bookId != null) Preferences.Edit()!.PutInt(bookId + "-chapter", chapter)!.PutInt(bookId + "-scroll", scroll!.ScrollY)!.Apply();
    }
    void Action(string title, Action action)
    {
        Button button = new(this) { Text = title, TextSize = 12 }; button.SetAllCaps(false);
        button.SetTextColor(Color.Rgb(201,173,255)); button.SetBackgroundColor(Color.Transparent);
        button.Click += (_, _) => action();
        // Zero width with weight 1 splits the row equally among the buttons.
        controls!.AddView(button, new LinearLayout.LayoutParams(0, Dp(48), 1));
    }
    void Colours()
    {
        Color background = theme == 0 ? Color.Rgb(13,13,22) : theme == 1 ? Color.Rgb(242,230,205) : Color.White;
        Color text = theme == 0 ? Color.Rgb(235,233,243) : Color.Rgb(38,34,29);
        root!.SetBackgroundColor(background);
        heading!.SetTextColor(text); message!.SetTextColor(text);
        // Button derives from TextView, so this recolours every control button.
        for (int index = 0; index < controls!.ChildCount; index++) if (controls.GetChildAt(index) is TextView buttonText) buttonText.SetTextColor(theme == 0 ? Color.Rgb(201,173,255) : Color.Rgb(82,46,125));
        for (int index = 0; index < content!.ChildCount; index++) if (content.GetChildAt(index) is TextView reading) reading.SetTextColor(text);
    }
    void Shelf()
    {
        SavePosition(); book = null; bookId = null;
        heading!.Text = "Books"; controls!.RemoveAllViews(); content!.RemoveAllViews();
        Action("‹ EvvaDex", Finish); Action("＋ Add book", Pick); Action("Theme", ChangeTheme);
        message!.Text = "EPUB & TXT preview · imports a private copy · originals unchanged\nMOBI, PDF and fixed-layout books are not yet supported.";
        // Only book files are listed, which skips the ".title" sidecars and any leftover ".import"
        // copies. At most 100 are shown, in enumeration order.
        foreach (string path in Directory.EnumerateFiles(DirectoryPath).Where(p => p.EndsWith(".epub") || p.EndsWith(".txt")).Take(100))
        {
            string title = File.Exists(path + ".title") ? File.ReadAllText(path + ".title") : "Book";
            TextView row = new(this) { Text = "▤  " + title + "\nContinue reading", TextSize = 18, Clickable = true, Focusable = true };
            row.SetPadding(Dp(12), Dp(20), Dp(12), Dp(20));
            // The task is discarded, but Open catches its own errors and reports them in the
            // message line.
            row.Click += (_, _) => _ = Open(path);
            content.AddView(row, new LinearLayout.LayoutParams(-1, -2));
        }
        if (content.ChildCount == 0) content.AddView(new TextView(this) { Text = "Your bookshelf starts here.\nAdd an EPUB or text file.", TextSize = 20 });
        Colours();
    }
    void Pick()
    {
        var intent = new Intent(Intent.ActionOpenDocument); intent.AddCategory(Intent.CategoryOpenable); intent.SetType("*/*");
        intent.PutExtra(Intent.ExtraMimeTypes, new[] { "application/epub+zip", "text/plain" }); StartActivityForResult(intent, 1);
    }
    /// <summary>
    /// This is async void, so every failure must be caught inside. The catch below handles that and
    /// leaves existing books untouched.
    /// </summary>
    protected override async void OnActivityResult(int requestCode, Result resultCode, Intent? data)
    {
        base.OnActivityResult(requestCode, resultCode, data);
        if (requestCode != 1 || resultCode != Result.Ok || data?.Data == null) return;
        message!.Text = "Importing book…";
        string? temporary = null;
        try
        {
            // The cap counts every file, including the sidecars. Each book uses two files, so 200
            // files is about 100 books, which matches the shelf's Take(100).
            if (Directory.EnumerateFiles(DirectoryPath).Count() >= 200) throw new IOException();
            global::Android.Net.Uri uri = data.Data; temporary = Path.Combine(DirectoryPath, Guid.NewGuid() + ".import");
            using (Stream input = ContentResolver!.OpenInputStream(uri)!) using (FileStream output = File.Create(temporary))
            {
                // Copies in 64 KiB chunks and throws as soon as the running total passes
                // 40,000,000 bytes. The finally block then deletes the partial copy.
                byte[] buffer = new byte[65536]; int total = 0, read;
                while ((read = await input.ReadAsync(buffer)) > 0)
                { total += read; if (total > 40_000_000) throw new IOException(); await output.WriteAsync((ReadOnlyMemory<byte>)buffer.AsMemory(0, read)); }
            }
            // Only a text/plain type reported by the resolver is read as text; any other type is
            // parsed as EPUB.
            bool text = ContentResolver!.GetType(uri) == "text/plain";
            EpubBook imported = await Task.Run(() => Read(temporary, text));
            // Identical bytes always produce the same name. On a re-import the existing file is
            // kept, the temporary copy is deleted in finally, and only the title sidecar is
            // rewritten.
            string id = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(temporary))); string final = Path.Combine(DirectoryPath, id + (text ? ".txt" : ".epub"));
            if (!File.Exists(final)) File.Move(temporary, final);
            // Shelf rewrites the message line, so the success text must be set after it.
            File.WriteAllText(final + ".title", imported.Title); Shelf(); message.Text = "Book added. Tap it to read.";
        }
        catch { message!.Text = "This file could not be imported. Supported: text-based EPUB (up to 40 MB) and UTF-8 TXT (up to 4 MB). Existing books are unchanged."; }
        finally { if (temporary != null && File.Exists(temporary)) File.Delete(temporary); }
    }
    static EpubBook Read(string path, bool text)
    {
        if (!text) { using FileStream stream = File.OpenRead(path); return EpubBook.Read(stream); }
        // The text is capped at 4,000,000 bytes. The decoder is created with throwOnInvalidBytes
        // set, so non-UTF-8 input fails instead of being silently replaced.
        if (new FileInfo(path).Length > 4_000_000) throw new InvalidDataException();
        string contents = File.ReadAllText(path, new System.Text.UTF8Encoding(false, true));
        // The title is the first non-blank line, trimmed, so "  \nMoby Dick\n…" gives "Moby Dick".
        // A file with no such line falls back to "Text book".
        string title = contents.Split('\n').FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))?.Trim() ?? "Text book";
        // The title is cut to 80 characters, and the whole file becomes a single chapter with an
        // empty author.
        return new EpubBook(title[..Math.Min(title.Length, 80)], "", [new BookChapter("Text", contents)]);
    }
    async Task Open(string path)
    {
        try
        {
            EpubBook next = await Task.Run(() => Read(path, path.EndsWith(".txt")));
            // The activity may have closed during the parse, so the views are left alone.
            if (IsFinishing || IsDestroyed) return;
            book = next; bookId = Path.GetFileName(path);
            // Clamping guards against a stale saved chapter. A book with zero chapters makes
            // Clamp(x, 0, -1) throw, which the catch reports.
            chapter = Math.Clamp(Preferences.GetInt(bookId + "-chapter", 0), 0, book.Chapters.Count - 1);
            ShowChapter(Preferences.GetInt(bookId + "-scroll", 0));
        }
        catch { message!.Text = "This book could not be opened. Other books are unchanged."; }
    }
    void ShowChapter(int y = 0)
    {
        if (book == null) return;
        heading!.Text = book.Title; heading.TextSize = 20;
        controls!.RemoveAllViews(); content!.RemoveAllViews(); Action("‹ Shelf", Shelf); Action("Chapters", Chapters); Action("Aa", Options);
        TextView reading = new(this) { Text = book.Chapters[chapter].Text, TextSize = font }; reading.SetTextIsSelectable(true); reading.SetLineSpacing(Dp(5), 1.2f);
        reading.SetPadding(Dp(4), Dp(18), Dp(4), Dp(32));
        content.AddView(reading);
        message!.Text = $"{book.Author} · Chapter {chapter + 1} of {book.Chapters.Count}\n{book.Chapters[chapter].Title}";
        // Posting delays the scroll until the new text has been laid out, so the saved offset is
        // not cut short.
        Colours(); scroll!.Post(() => scroll.ScrollTo(0, y));
    }
    /// <summary>
    /// Choosing a chapter opens it at the top, because ShowChapter defaults y to 0.
    /// </summary>
    void Chapters() => new AlertDialog.Builder(this)!.SetTitle("Chapters")!.SetItems(book!.Chapters.Select(c => c.Title).ToArray(), (_, e) => { chapter = e.Which; ShowChapter(); })!.Show();
    /// <summary>
    /// Cycles 0 → 1 → 2 → 0 and saves the choice immediately.
    /// </summary>
    void ChangeTheme() { theme = (theme + 1) % 3; Preferences.Edit()!.PutInt("theme", theme)!.Apply(); Colours(); }
    void Options() => new AlertDialog.Builder(this)!.SetTitle("Reading options")!.SetItems(new[] { "Larger text", "Smaller text", "Dark / sepia / light", "Save bookmark", "Go to bookmark" }, (_, e) =>
    {
        // The offset is captured before the view is rebuilt, so font and theme changes keep the
        // reading position.
        int y = scroll!.ScrollY;
        // Each step is 2 and the size stays within 14 to 32. For example, Larger at 32 stays at
        // 32.
        if (e.Which == 0) font = Math.Min(32, font + 2); if (e.Which == 1) font = Math.Max(14, font - 2); if (e.Which == 2) ChangeTheme();
        if (e.Which == 3) Preferences.Edit()!.PutInt(bookId + "-bookmark", chapter)!.PutInt(bookId + "-bookmark-y", y)!.Apply();
        // With no saved bookmark, this keeps the current chapter and scrolls to the top.
        if (e.Which == 4) { chapter = Math.Clamp(Preferences.GetInt(bookId + "-bookmark", chapter), 0, book!.Chapters.Count - 1); y = Preferences.GetInt(bookId + "-bookmark-y", 0); }
        // The font is saved and the chapter redrawn after every option, including the theme and
        // bookmark choices.
        Preferences.Edit()!.PutInt("font", font)!.Apply(); ShowChapter(y);
    })!.Show();
}
