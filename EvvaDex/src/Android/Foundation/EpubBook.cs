using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace EvvaDex.Android.Foundation;

/// <summary>One chapter of a book as plain text.</summary>
public sealed record BookChapter(string Title, string Text);

/// <summary>A book for the reader: its title, author and chapters in reading order.</summary>
public sealed record EpubBook(string Title, string Author, IReadOnlyList<BookChapter> Chapters)
{
    /// <summary>The largest EPUB file, and the most bytes unpacked from one.</summary>
    public const int MaximumBytes = 40_000_000;

    static readonly Regex Hidden = new(@"<(head|script|style)\b(?:[^>]*/>|.*?</\1\s*>)|<!--.*?-->", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
    static readonly Regex Break = new(@"<br\b[^>]*>|</?(p|div|h[1-6]|li|tr|t[dh]|blockquote|section|article|pre|hr|table|ul|ol|dt|dd)\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex Heading = new(@"<h([1-3])\b[^>]*>(?<text>.*?)</h\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
    static readonly Regex TitleTag = new(@"<title\b[^>]*>(?<text>.*?)</title\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
    static readonly Regex Tag = new(@"<[^>]*>", RegexOptions.Compiled);
    static readonly Regex Space = new(@"\s+", RegexOptions.Compiled);
    static readonly Regex Blank = new(@"\n{3,}", RegexOptions.Compiled);

    /// <summary>
    /// Reads a reflowable EPUB: META-INF/container.xml names the package, whose spine lists the
    /// XHTML chapters in reading order. MOBI, PDF, fixed-layout and protected books, files over
    /// 40 MB and books without text are refused with an exception.
    /// </summary>
    public static EpubBook Read(Stream epub)
    {
        using var archive = Open(epub);
        long budget = MaximumBytes;
        // Every unpacked byte counts against one budget, so a small archive that expands hugely is
        // refused rather than filling memory.
        byte[] Unpack(ZipArchiveEntry entry)
        {
            using var input = entry.Open();
            using var output = new MemoryStream();
            Copy(input, output, ref budget, "The book is too large to read.");
            return output.ToArray();
        }

        if (archive.GetEntry("mimetype") is { } mimetype && Encoding.ASCII.GetString(Unpack(mimetype)).Trim() != "application/epub+zip")
            throw new InvalidDataException("This file is not an EPUB book.");
        var container = Xml(Unpack(Find(archive, "META-INF/container.xml") ?? throw new InvalidDataException("This file is not an EPUB book.")));
        string package = container.Descendants().FirstOrDefault(e => e.Name.LocalName == "rootfile")?.Attribute("full-path")?.Value
            ?? throw new InvalidDataException("The book names no package.");
        var opf = Xml(Unpack(Find(archive, package) ?? throw new InvalidDataException("The book's package is missing.")));
        string folder = package.Contains('/') ? package[..(package.LastIndexOf('/') + 1)] : "";

        var metadata = opf.Descendants().FirstOrDefault(e => e.Name.LocalName == "metadata");
        string Meta(string name) => metadata?.Descendants().Where(e => e.Name.LocalName == name)
            .Select(e => e.Value.Trim()).FirstOrDefault(v => v.Length != 0) ?? "";
        bool fixedLayout = metadata?.Descendants().Any(e => e.Name.LocalName == "meta" &&
            ((string?)e.Attribute("property") == "rendition:layout" && e.Value.Trim() == "pre-paginated" ||
             (string?)e.Attribute("name") == "fixed-layout" && (string?)e.Attribute("content") == "true")) == true;
        if (Find(archive, "META-INF/com.apple.ibooks.display-options.xml") is { } options)
            fixedLayout |= Xml(Unpack(options)).Descendants().Any(e => e.Name.LocalName == "option" &&
                (string?)e.Attribute("name") == "fixed-layout" && e.Value.Trim() == "true");
        if (fixedLayout) throw new NotSupportedException("Fixed-layout books are not supported.");

        // Files listed in encryption.xml are protected (fonts may be, chapters must not be).
        var encrypted = Find(archive, "META-INF/encryption.xml") is { } encryption
            ? Xml(Unpack(encryption)).Descendants().Where(e => e.Name.LocalName == "CipherReference")
                .Select(e => Resolve("", (string?)e.Attribute("URI") ?? "")).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : [];

        var manifest = new Dictionary<string, (string Href, string Type)>(StringComparer.Ordinal);
        foreach (var item in opf.Descendants().Where(e => e.Name.LocalName == "item"))
            if ((string?)item.Attribute("id") is { } id && (string?)item.Attribute("href") is { } href)
                manifest.TryAdd(id, (href, ((string?)item.Attribute("media-type") ?? "").Trim()));

        string title = AndroidLibrary.SafeTitle(Meta("title")), author = Meta("creator");
        var chapters = new List<BookChapter>();
        foreach (var reference in opf.Descendants().Where(e => e.Name.LocalName == "itemref"))
        {
            // Only XHTML chapters are read; images and other spine documents carry no text.
            if ((string?)reference.Attribute("idref") is not { } id || !manifest.TryGetValue(id, out var item) ||
                item.Type is not ("application/xhtml+xml" or "text/html")) continue;
            string path = Resolve(folder, item.Href);
            if (encrypted.Contains(path)) throw new NotSupportedException("Protected books are not supported.");
            if (Find(archive, path) is not { } entry) continue;
            using var reader = new StreamReader(new MemoryStream(Unpack(entry)), Encoding.UTF8, true);
            // Hidden parts (the head, scripts and styles) are removed once for the text and the heading.
            string html = reader.ReadToEnd(), visible = Hidden.Replace(html, " "), text = PlainText(visible);
            if (text.Length != 0) chapters.Add(new BookChapter(ChapterTitle(html, visible, title, chapters.Count + 1), text));
        }
        if (chapters.Count == 0) throw new InvalidDataException("The book has no readable text.");
        return new EpubBook(title, author.Length == 0 ? "Unknown author" : AndroidLibrary.SafeTitle(author), chapters);
    }

    static ZipArchive Open(Stream epub)
    {
        if (epub.CanSeek && epub.Length - epub.Position > MaximumBytes) throw new InvalidDataException("Books over 40 MB are not supported.");
        if (!epub.CanSeek)
        {
            var copy = new MemoryStream();
            long room = MaximumBytes;
            Copy(epub, copy, ref room, "Books over 40 MB are not supported.");
            copy.Position = 0;
            epub = copy;
        }
        // PDF starts with "%PDF"; MOBI (and AZW) names "BOOKMOBI" at byte 60.
        long start = epub.Position;
        var head = new byte[68];
        int length = epub.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        epub.Position = start;
        if (length >= 4 && head.AsSpan(0, 4).SequenceEqual("%PDF"u8)) throw new NotSupportedException("PDF books are not supported.");
        if (length >= 68 && head.AsSpan(60, 8).SequenceEqual("BOOKMOBI"u8)) throw new NotSupportedException("MOBI books are not supported.");
        return new ZipArchive(epub, ZipArchiveMode.Read, leaveOpen: true);
    }

    /// <summary>Copies from into to, counting every byte against budget; past it, throws InvalidDataException with the message.</summary>
    static void Copy(Stream from, Stream to, ref long budget, string tooLarge)
    {
        var buffer = new byte[81920];
        int read;
        while ((read = from.Read(buffer)) > 0)
        {
            if ((budget -= read) < 0) throw new InvalidDataException(tooLarge);
            to.Write(buffer, 0, read);
        }
    }

    static ZipArchiveEntry? Find(ZipArchive archive, string path) =>
        archive.GetEntry(path) ?? archive.Entries.FirstOrDefault(e => e.FullName.Equals(path, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Joins a package-relative, URL-encoded href to the package folder, dropping any fragment and
    /// folding "." and ".." segments.
    /// </summary>
    static string Resolve(string folder, string href)
    {
        var parts = new List<string>();
        foreach (var part in (folder + Uri.UnescapeDataString(href.Split('#')[0])).Split('/'))
            if (part == "..") { if (parts.Count != 0) parts.RemoveAt(parts.Count - 1); }
            else if (part.Length != 0 && part != ".") parts.Add(part);
        return string.Join('/', parts);
    }

    static XDocument Xml(byte[] bytes)
    {
        // Document type declarations are skipped and nothing outside the book is ever loaded.
        using var reader = XmlReader.Create(new MemoryStream(bytes), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
        return XDocument.Load(reader);
    }

    /// <summary>
    /// The text of a chapter whose hidden parts are removed: blocks become paragraphs separated by
    /// a blank line, br a line break, and other runs of white space one space.
    /// </summary>
    static string PlainText(string visible)
    {
        var html = Space.Replace(visible, " ");
        html = Break.Replace(html, m => m.Value.StartsWith("<br", StringComparison.OrdinalIgnoreCase) ? "\n" : "\n\n");
        var lines = WebUtility.HtmlDecode(Tag.Replace(html, "")).Split('\n').Select(l => l.Trim());
        return Blank.Replace(string.Join('\n', lines), "\n\n").Trim();
    }

    /// <summary>
    /// The first h1–h3 heading, else the page title when it is not just the book's title, else
    /// "Chapter N".
    /// </summary>
    static string ChapterTitle(string html, string visible, string book, int number)
    {
        string Clean(Match match) => Space.Replace(WebUtility.HtmlDecode(Tag.Replace(match.Groups["text"].Value, " ")), " ").Trim();
        var heading = Heading.Match(visible);
        string title = heading.Success ? Clean(heading) : "";
        if (title.Length == 0 && TitleTag.Match(html) is { Success: true } page && Clean(page) is { Length: > 0 } text && text != book) title = text;
        return title.Length == 0 ? "Chapter " + number : AndroidLibrary.SafeTitle(title);
    }
}
