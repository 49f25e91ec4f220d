using System.IO.Compression;
using System.Text;
using EvvaDex.Android.Foundation;
using Xunit;

namespace EvvaDex.Tests;

public sealed class MediaTests : IDisposable
{
    const string Tree = "content://com.android.externalstorage.documents/tree/primary%3AMusic";
    readonly string folder = Directory.CreateTempSubdirectory("media-tests").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    static string Doc(string name) => Tree + "/document/primary%3AMusic%2F" + name;

    static LibraryItem Song(string title, string album, int disc, int track, string artist = "Band") =>
        new(title, Doc(title + ".mp3"), "On this device", true) { Music = new MusicTags(artist, album, "", disc, track) };

    [Fact]
    public void MediaLibraryFiltersMusicOrVideoAndSortsByTitle()
    {
        LibraryItem[] items = [new("beta", Doc("b.mp3"), "g", true), new("Alpha", Doc("a.mp4"), "g", false), new("gamma", Doc("c.mp3"), "g", true)];

        Assert.Equal(["Alpha", "beta", "gamma"], MediaLibrary.Browse(items, MediaFilter.All, false).Select(i => i.Title));
        Assert.Equal(["gamma", "beta"], MediaLibrary.Browse(items, MediaFilter.Music, true).Select(i => i.Title));
        Assert.Equal(["Alpha"], MediaLibrary.Browse(items, MediaFilter.Video, false).Select(i => i.Title));
    }

    [Fact]
    public void SavedLibraryRestoresGrantedLocalItemsWithTheirTags()
    {
        var path = Path.Combine(folder, "library.json");
        var tagged = Song("Song\u0007 one", "Album", 1, 2) with { Artwork = "content://art/1", Group = "Elsewhere" };
        var video = new LibraryItem("Clip", "content://media/external/video/7", "On this device", false);
        var stream = new LibraryItem("Radio", "https://radio.example/live", "Web", true);
        var ungranted = new LibraryItem("Other", "content://media/external/audio/9", "On this device", true);
        var grants = new HashSet<string> { Tree, video.Location };

        SavedLibraryStore.Save(path, SavedLibraryStore.Snapshot([tagged, video, stream, ungranted, tagged], [stream, video, ungranted], grants));
        var restored = SavedLibraryStore.Load(path, grants);

        Assert.Equal([tagged with { Title = "Song one", Artwork = null, Group = "On this device" }, video], restored.Library);
        Assert.Equal([video], restored.Queue);
        Assert.Equal(new MusicTags("Band", "Album", "", 1, 2), restored.Library[0].Music);
        // A grant given up since the save drops the item from the library and the queue.
        var later = SavedLibraryStore.Load(path, new HashSet<string> { Tree });
        Assert.Single(later.Library);
        Assert.Empty(later.Queue);
    }

    [Fact]
    public void ReadGrantsCoverOnlyDocumentsOfAWholeTree()
    {
        var grants = new HashSet<string> { Tree + "/", "content://p/tree/a/document/a%2Fb", "content://x/single" };

        Assert.True(SavedLibraryStore.HasReadGrant(Doc("x.mp3"), grants));
        Assert.True(SavedLibraryStore.HasReadGrant("content://x/single", grants));
        Assert.False(SavedLibraryStore.HasReadGrant(Tree + "2/document/primary%3AMusic2%2Fx.mp3", grants));
        Assert.False(SavedLibraryStore.HasReadGrant(Doc("x.mp3").Replace("primary", "PRIMARY"), grants));
        Assert.False(SavedLibraryStore.HasReadGrant("content://p/tree/a/document/a%2Fb/document/c", grants));
        Assert.False(SavedLibraryStore.HasReadGrant("file:///sdcard/x.mp3", new HashSet<string> { "file:///sdcard/x.mp3" }));
    }

    [Fact]
    public void SavedLibraryCapsItemsAndRefusesFilesItCannotTrust()
    {
        var grants = new HashSet<string> { Tree };
        var many = Enumerable.Range(0, 2_100).Select(i => new LibraryItem("t" + i, Doc(i + ".mp3"), "", true)).ToArray();
        var snapshot = SavedLibraryStore.Snapshot(many, many, grants);
        Assert.Equal(2_000, snapshot.Library.Length);
        Assert.Equal(500, snapshot.Queue.Length);

        var path = Path.Combine(folder, "library.json");
        File.WriteAllText(path, """{"Version":2,"Library":[],"Queue":[]}""");
        Assert.Throws<InvalidDataException>(() => SavedLibraryStore.Load(path, grants));
        File.WriteAllText(path, """{"Version":1,"Library":[]}""");
        Assert.Throws<InvalidDataException>(() => SavedLibraryStore.Load(path, grants));
        File.WriteAllText(path, new string(' ', 4 * 1024 * 1024 + 1));
        Assert.Throws<InvalidDataException>(() => SavedLibraryStore.Load(path, grants));
        Assert.Empty(SavedLibraryStore.Load(Path.Combine(folder, "none.json"), grants).Library);

        var huge = many.Select(i => i with { Title = new string('x', 3_000) }).ToArray();
        Assert.Throws<InvalidDataException>(() => SavedLibraryStore.Save(path, new SavedLibrary(1, huge, [])));
    }

    [Fact]
    public void QueueSavedAsPlaylistComesBackInOrder()
    {
        var path = Path.Combine(folder, "playlists.json");
        LibraryItem[] library = [Song("a", "X", 1, 1), Song("b", "X", 1, 2), Song("c", "X", 1, 3)];
        var grants = new HashSet<string> { Tree };

        var list = LocalPlaylistStore.FromQueue("  Party  ", [library[2], library[0]], grants);
        LocalPlaylistStore.Save(path, [list]);
        var loaded = LocalPlaylistStore.Load(path).Playlists.Single();

        Assert.Equal("Party", loaded.Name);
        Assert.Equal([library[2], library[0]], LocalPlaylistStore.Resolve(loaded, library));
        // Entries no longer in the library are skipped.
        Assert.Equal([library[0]], LocalPlaylistStore.Resolve(loaded, library[..2]));
    }

    [Fact]
    public void PlaylistsRefuseOnlineOrUngrantedItemsAndBadFiles()
    {
        var grants = new HashSet<string> { Tree };
        var local = Song("a", "X", 1, 1);
        var online = new LibraryItem("web", "https://x.example/a.mp3", "", true);
        var ungranted = new LibraryItem("b", "content://media/external/audio/1", "", true);
        Assert.Throws<ArgumentException>(() => LocalPlaylistStore.FromQueue("p", [local, online], grants));
        Assert.Throws<ArgumentException>(() => LocalPlaylistStore.FromQueue("p", [ungranted], grants));
        Assert.Throws<ArgumentException>(() => LocalPlaylistStore.FromQueue("p", [], grants));
        Assert.Throws<ArgumentException>(() => LocalPlaylistStore.FromQueue("p", Enumerable.Repeat(local, 501), grants));
        Assert.Throws<ArgumentException>(() => LocalPlaylistStore.FromQueue(new string('n', 61), [local], grants));
        Assert.Throws<ArgumentException>(() => LocalPlaylistStore.FromQueue("a\tb", [local], grants));

        var path = Path.Combine(folder, "playlists.json");
        var one = new LocalPlaylist("Mix", [local.Location]);
        Assert.Throws<InvalidDataException>(() => LocalPlaylistStore.Save(path, [one, one with { Name = "MIX" }]));
        Assert.Throws<InvalidDataException>(() => LocalPlaylistStore.Save(path, Enumerable.Range(0, 51).Select(i => one with { Name = "L" + i })));
        Assert.False(File.Exists(path));
        File.WriteAllText(path, """{"Version":1,"Playlists":[{"Name":"Web","Locations":["https://x.example/a.mp3"]}]}""");
        Assert.Throws<InvalidDataException>(() => LocalPlaylistStore.Load(path));
        File.WriteAllText(path, "null");
        Assert.Throws<InvalidDataException>(() => LocalPlaylistStore.Load(path));
    }

    [Fact]
    public void JukeboxGroupsAlbumsAndOrdersTracks()
    {
        LibraryItem[] items =
        [
            Song("Last", "Road", 2, 1),
            Song("No number", "Road", 0, 0),
            Song("Second", "road ", 1, 2, "BAND"),
            Song("First", "Road", 0, 1),
            Song("Other artist", "Road", 1, 1, "Someone"),
            new("Loose tune", Doc("loose.mp3"), "", true),
            new("A video", Doc("v.mp4"), "", false),
        ];

        var albums = JukeboxLibrary.Albums(items);

        Assert.Equal([("Loose tune", "Unknown artist"), ("Road", "Band"), ("Road", "Someone")], albums.Select(a => (a.Title, a.Artist)));
        Assert.Equal(["First", "Second", "No number", "Last"], albums[1].Tracks.Select(t => t.Title));
        Assert.Equal(["Road"], JukeboxLibrary.Albums(items, " second ").Select(a => a.Title));
        Assert.Equal([3, 0, 0, 9999], new[] { "3/12", null, "x", "123456" }.Select(JukeboxLibrary.Number));
    }

    [Fact]
    public void KaraokePairsRotateFairlyAndAreKept()
    {
        Assert.True(KaraokeLibrary.IsPair("Song.MP3", "song.cdg"));
        Assert.False(KaraokeLibrary.IsPair("Song.mp3", "Song 2.cdg"));
        Assert.False(KaraokeLibrary.IsPair("Song.wav", "Song.cdg"));

        var song = new KaraokeSong("Song", "content://k/1", "content://k/2");
        var item = new LibraryItem(song.Title, song.Audio, "MP3 + CDG", true) { Music = new MusicTags("a", "b", "", 1, 1) };
        SingerRequest Request(string singer) => new(Guid.NewGuid(), item, singer);
        SingerRequest[] requests = [Request("Ann"), Request("Bob"), Request(" ann"), Request(""), Request("Cy"), Request("ANN"), Request("Cy")];

        var fair = KaraokeLibrary.Arrange(requests);
        Assert.Equal([0, 1, 4, 2, 6, 5, 3], fair.Select(r => Array.IndexOf(requests, r)));

        var path = Path.Combine(folder, "karaoke.json");
        var grants = new HashSet<string> { song.Audio, song.Cdg };
        KaraokeLibrary.Save(path, KaraokeLibrary.Snapshot([song], fair, grants));
        var loaded = KaraokeLibrary.Load(path, grants);
        Assert.Equal([song], loaded.Songs);
        Assert.Equal(fair.Select(r => (r.Id, r.Singer.Trim())), loaded.Rotation.Select(r => (r.Id, r.Singer)));
        Assert.Equal(item with { Music = null, Group = "Karaoke" }, loaded.Rotation[0].Song);
    }

    [Fact]
    public void KaraokeKeepsOnlyExactlyGrantedSongsAndRefusesBadFiles()
    {
        var kept = new KaraokeSong("Kept\u0001", "content://k/a", "content://k/a.cdg");
        var noCdg = new KaraokeSong("No lyrics grant", "content://k/b", "content://k/b.cdg");
        var tree = new KaraokeSong("Tree", Tree + "/document/c", Tree + "/document/c.cdg");
        var video = new LibraryItem("Video", "content://v/1", "On this device", false);
        var grants = new HashSet<string> { kept.Audio, kept.Cdg, noCdg.Audio, Tree, video.Location };
        SingerRequest[] rotation =
        [
            new(Guid.NewGuid(), new LibraryItem("x", noCdg.Audio, "", true), "Ann"),
            new(Guid.NewGuid(), video, "Bob\u0007" + new string('b', 70)),
            new(Guid.NewGuid(), new LibraryItem("x", kept.Audio, "", true), "Cy"),
        ];

        var file = KaraokeLibrary.Snapshot([kept, noCdg, tree, kept with { Title = "Again" }], rotation, grants);

        Assert.Equal([kept with { Title = "Kept" }], file.Songs);
        Assert.Equal(["Bob" + new string('b', 57), "Cy"], file.Rotation.Select(r => r.Singer));
        Assert.Equal(500, KaraokeLibrary.Snapshot([kept], Enumerable.Repeat(rotation[2], 600), grants).Rotation.Length);

        var path = Path.Combine(folder, "karaoke.json");
        File.WriteAllText(path, """{"Version":1,"Songs":[]}""");
        Assert.Throws<InvalidDataException>(() => KaraokeLibrary.Load(path, grants));
        File.WriteAllText(path, new string(' ', 4 * 1024 * 1024 + 1));
        Assert.Throws<InvalidDataException>(() => KaraokeLibrary.Load(path, grants));
    }

    static byte[] Packet(int instruction, params byte[] data)
    {
        var packet = new byte[24];
        packet[0] = 9;
        packet[1] = (byte)instruction;
        data.CopyTo(packet, 4);
        return packet;
    }

    static byte[] Tile(int instruction, int colour0, int colour1, int row, int column, byte bits, int channel = 0) =>
        Packet(instruction, [(byte)(colour0 | (channel & 12) << 2), (byte)(colour1 | (channel & 3) << 4), (byte)row, (byte)column, .. Enumerable.Repeat(bits, 12)]);

    const int Black = unchecked((int)0xff000000), White = -1, Red = unchecked((int)0xffff0000), Blue = unchecked((int)0xff0000ff);

    // Palette: 0 black, 1 white, 2 red, 3 blue (each colour as 4-bit red, green, blue).
    static readonly byte[] Palette = Packet(30, 0, 0, 63, 63, 60, 0, 0, 15);

    [Fact]
    public void CdgLyricsAreDrawnAtThePlaybackTime()
    {
        // Packets 0-2 play in the first 10 ms; the XOR tile is the fourth.
        byte[] cdg = [.. Palette, .. Packet(1, 0, 0), .. Tile(6, 0, 1, 1, 1, 0b100000), .. Tile(38, 0, 3, 1, 1, 0b110000)];
        var decoder = new CdgDecoder(cdg);
        var frame = new int[288 * 192];

        decoder.Advance(10);
        decoder.CopyVisible(frame);
        Assert.Equal([White, Black], frame[..2]);
        Assert.Equal(White, frame[11 * 288]);
        Assert.Equal(Black, frame[12 * 288]);

        decoder.Advance(1_000);
        decoder.CopyVisible(frame);
        Assert.Equal([Red, Blue, Black], frame[..3]);

        // Seeking back replays from the start.
        decoder.Advance(0);
        decoder.CopyVisible(frame);
        Assert.All(frame, p => Assert.Equal(Black, p));
    }

    [Fact]
    public void CdgScrollsAndSkipsPacketsItMustIgnore()
    {
        var otherCommand = Packet(1, 2);
        otherCommand[0] = 8;
        foreach (var (instruction, edge) in new[] { (20, Blue), (24, Red) })
        {
            byte[] cdg =
            [
                .. Palette, .. Packet(2, 2), .. Tile(6, 0, 1, 1, 2, 0b000001),
                .. Tile(6, 0, 2, 1, 2, 0b111111, channel: 1), .. Packet(1, 2, 1), .. otherCommand,
                // Left by 6 with a horizontal offset of 5: preset fills the new edge with blue,
                // copy wraps the red border round.
                .. Packet(instruction, 3, 0x20 | 5, 0),
            ];
            var decoder = new CdgDecoder(cdg);
            var frame = new int[288 * 192];
            decoder.Advance(1_000);
            decoder.CopyVisible(frame);
            Assert.Equal([White, Black], frame[..2]);
            Assert.Equal(edge, frame[287]);
        }
    }

    [Fact]
    public void CdgRefusesIncompleteOrOversizedFiles()
    {
        Assert.Throws<InvalidDataException>(() => new CdgDecoder([]));
        Assert.Throws<InvalidDataException>(() => new CdgDecoder(new byte[25]));
        Assert.Throws<InvalidDataException>(() => new CdgDecoder(new byte[CdgDecoder.MaximumBytes + 24]));
        Assert.Throws<ArgumentException>(() => new CdgDecoder(new byte[24]).CopyVisible(new int[300 * 216]));
    }

    static MemoryStream Epub(string metadata, params (string Name, string Text)[] files)
    {
        var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
        {
            void Add(string name, string text) { using var writer = new StreamWriter(zip.CreateEntry(name).Open()); writer.Write(text); }
            Add("mimetype", "application/epub+zip");
            Add("META-INF/container.xml", """<container xmlns="urn:oasis:names:tc:opendocument:xmlns:container" version="1.0"><rootfiles><rootfile full-path="OEBPS/content.opf" media-type="application/oebps-package+xml"/></rootfiles></container>""");
            Add("OEBPS/content.opf", $"""
                <package xmlns="http://www.idpf.org/2007/opf" version="3.0"><metadata xmlns:dc="http://purl.org/dc/elements/1.1/">{metadata}</metadata>
                <manifest><item id="one" href="Text/ch%201.xhtml" media-type="application/xhtml+xml"/><item id="two" href="Text/two.xhtml" media-type="application/xhtml+xml"/>
                <item id="cover" href="cover.xhtml" media-type="application/xhtml+xml"/><item id="pic" href="p.png" media-type="image/png"/></manifest>
                <spine><itemref idref="cover"/><itemref idref="two"/><itemref idref="pic"/><itemref idref="one"/></spine></package>
                """);
            foreach (var (name, text) in files) Add(name, text);
        }
        memory.Position = 0;
        return memory;
    }

    static readonly (string, string)[] Chapters =
    [
        ("OEBPS/cover.xhtml", """<html><head><title>Tale</title></head><body><img src="p.png"/></body></html>"""),
        ("OEBPS/Text/two.xhtml", """<?xml version="1.0"?><!DOCTYPE html><html><head><title>Tale</title><style>p{}</style></head><body><h2>The <i>Start</i></h2><p>Once   upon	a time&nbsp;&amp; more.</p><script>alert(1)</script><p>Line one<br/>line two</p></body></html>"""),
        ("OEBPS/Text/ch 1.xhtml", """<html><head><title>Ending</title></head><body><script src="a.js"/><div>The end.</div><table><tr><td>one</td><td>two</td></tr></table><script>done()</script></body></html>"""),
    ];

    [Fact]
    public void EpubChaptersAreReadInSpineOrder()
    {
        using var stream = Epub("<dc:title>A Tale</dc:title><dc:creator>Ann Writer</dc:creator>", Chapters);

        var book = EpubBook.Read(stream);

        Assert.Equal(("A Tale", "Ann Writer"), (book.Title, book.Author));
        Assert.Equal(
            [new BookChapter("The Start", "The Start\n\nOnce upon a time\u00a0& more.\n\nLine one\nline two"), new BookChapter("Ending", "The end.\n\none\n\ntwo")],
            book.Chapters);
    }

    [Fact]
    public void EpubRefusesBooksItCannotShowAsText()
    {
        byte[] mobi = new byte[100];
        "BOOKMOBI"u8.CopyTo(mobi.AsSpan(60));

        Assert.Throws<NotSupportedException>(() => EpubBook.Read(new MemoryStream("%PDF-1.7\n"u8.ToArray())));
        Assert.Throws<NotSupportedException>(() => EpubBook.Read(new MemoryStream(mobi)));
        Assert.Throws<NotSupportedException>(() => EpubBook.Read(Epub("""<meta property="rendition:layout">pre-paginated</meta>""", Chapters)));
        Assert.Throws<NotSupportedException>(() => EpubBook.Read(Epub("", [.. Chapters, ("META-INF/encryption.xml",
            """<encryption><EncryptedData><CipherData><CipherReference URI="OEBPS/Text/two.xhtml"/></CipherData></EncryptedData></encryption>""")])));
        Assert.Throws<InvalidDataException>(() => EpubBook.Read(Epub("", Chapters[..1])));
        Assert.Throws<InvalidDataException>(() => EpubBook.Read(new MemoryStream(Encoding.UTF8.GetBytes("plain text, not a book"))));
        // Over 40 MB as a file, or unpacking past 40 MB from a small one.
        var big = new byte[EpubBook.MaximumBytes + 1];
        Epub("", Chapters).ToArray().CopyTo(big, 0);
        Assert.Throws<InvalidDataException>(() => EpubBook.Read(new MemoryStream(big)));
        var bomb = Epub("", [Chapters[0], Chapters[1], ("OEBPS/Text/ch 1.xhtml", new string('a', EpubBook.MaximumBytes))]);
        Assert.True(bomb.Length < 1_000_000);
        Assert.Throws<InvalidDataException>(() => EpubBook.Read(bomb));
    }

    [Fact]
    public void LibrarySearchAndCategories()
    {
        LibraryItem[] items =
        [
            Song("Sunrise", "Morning", 1, 1, "Dawn Choir"),
            new("BBC News", "https://tv.example/1", "News", false),
            new("Weather", "https://tv.example/2", "news", false),
            new("Film", "https://tv.example/3", " ", false),
        ];

        Assert.Equal(["Sunrise"], AndroidLibrary.Filter(items, LibraryMode.Media, " choir ").Select(i => i.Title));
        Assert.Empty(AndroidLibrary.Filter(items, LibraryMode.Media, "device"));
        Assert.Equal(["BBC News", "Weather"], AndroidLibrary.Filter(items, LibraryMode.Iptv, "NEWS").Select(i => i.Title));
        Assert.Equal(4, AndroidLibrary.Filter(items, LibraryMode.Radio, "").Count());
        Assert.Equal(["News", "news", "On this device"], AndroidLibrary.Categories(items));
        Assert.Equal(["BBC News"], AndroidLibrary.InCategory(items, "News").Select(i => i.Title));
        Assert.Equal(4, AndroidLibrary.InCategory(items, null).Count);
    }

    [Fact]
    public void LibraryAcceptsOnlySecureOrGrantedLocationsAndCleanTitles()
    {
        Assert.True(AndroidLibrary.IsPlayable("https://tv.example/live.m3u8"));
        Assert.True(AndroidLibrary.IsPlayable("content://media/external/audio/1"));
        Assert.False(AndroidLibrary.IsPlayable("http://tv.example/live.m3u8"));
        Assert.False(AndroidLibrary.IsPlayable("file:///sdcard/a.mp3"));
        Assert.False(AndroidLibrary.IsPlayable(null));

        Assert.Equal("https://tv.example/a", AndroidLibrary.ValidateRemote(" https://tv.example/a ").AbsoluteUri);
        Assert.Throws<ArgumentException>(() => AndroidLibrary.ValidateRemote("http://tv.example/a"));
        Assert.Throws<ArgumentException>(() => AndroidLibrary.ValidateRemote("https://user:pass@tv.example/a"));
        Assert.Throws<ArgumentException>(() => AndroidLibrary.ValidateRemote("tv.example/a"));

        Assert.Equal("Untitled", AndroidLibrary.SafeTitle(" \u0000 "));
        Assert.Equal("ab", AndroidLibrary.SafeTitle("a\u0007b"));
        Assert.Equal(200, AndroidLibrary.SafeTitle(new string('x', 300)).Length);
    }
}
