using System.Buffers.Binary;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Android.App;
using Android.Content;
using Android.StandIn;
using Android.Views;
using Android.Widget;
using EvvaDex.AndroidApp;
using EvvaDex.Core.Licensing;
using EvvaDex.Infrastructure.Licensing;
using Xunit;

namespace EvvaDex.Tests;

/// <summary>
/// The app's own activities on the Android stand-in, launched as the example launches them, each
/// test on a new device whose licence service (the maker's server) cannot be reached.
/// </summary>
public sealed class AppTests : IDisposable
{
    /// <summary>
    /// These flags reach both the private static field current and the private instance field
    /// activation of the licence runtime.
    /// </summary>
    const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    static readonly Assembly App = typeof(MainActivity).Assembly;
    /// <summary>
    /// The runtime type is looked up by name in the app's assembly and is reached only through
    /// reflection.
    /// </summary>
    static readonly Type Runtime = App.GetType("EvvaDex.AndroidApp.AndroidLicenceRuntime")!;
    readonly Device Device;

    public AppTests()
    {
        // A GUID in the folder name keeps each test's device files apart from those of every other
        // test and run.
        var folder = Path.Combine(Path.GetTempPath(), "evvadex-app-" + Guid.NewGuid().ToString("N"));
        var assets = Directory.CreateDirectory(Path.Combine(folder, "assets")).FullName;
        // 25,000 characters make three notice pages: 12,000, 12,000 and 1,000.
        File.WriteAllText(Path.Combine(assets, "ThirdPartyNotices.txt"), new string('n', 25_000));
        Device = new Device(Path.Combine(folder, "device"), assets);
        // The licence runtime is one a process; the next Get makes it anew for this device.
        Runtime.GetField("current", Hidden)!.SetValue(null, null);
    }

    /// <summary>
    /// Activities are finished from the last in Activities to the first. They are finished over a
    /// copy made by ToArray, so the loop does not walk the collection while finishing may change
    /// it.
    /// </summary>
    public void Dispose() =>
        Device.Run(() => { foreach (var activity in Device.Activities.Reverse().ToArray()) activity.Finish(); });

    /// <summary>
    /// Puts a licence key the test made, and an issuer that signs trials with it, behind the app's
    /// licence runtime, as the licence tests join them; the app's own licence check stays in force.
    /// </summary>
    void GrantTrialsSignedBy(RSA key)
    {
        // Get is called first so that a runtime exists for this device; the constructor cleared
        // the previous one.
        var runtime = Runtime.GetMethod("Get")!.Invoke(null, [Device.Application]);
        var device = App.GetType("EvvaDex.AndroidApp.AndroidLicenceDevice")!;
        var id = (string)device.GetMethod("Read")!.Invoke(null, [Device.Application])!;
        var store = (ILicenceStateStore)device.GetMethod("Store")!.Invoke(null, [Device.Application])!;
        // The session checks licences against the public half of the test key, so licences that
        // TrialIssuer signs with that key pass the app's own check.
        var session = new LicenceSession(new SignedLicenceVerifier(key.ExportSubjectPublicKeyInfoPem()), store, id);
        // Replacing the private activation field sends trial requests to TrialIssuer instead of
        // the unreachable service.
        Runtime.GetField("activation", Hidden)!.SetValue(runtime, new LicenceActivation(session, new TrialIssuer(key), id));
    }

    LicenceActivity OpenLicence()
    {
        Device.Launch(typeof(LicenceActivity));
        var screen = (LicenceActivity)Device.Top!;
        // This waits for the screen's first licence check to finish, which shows as the message no
        // longer starting with Checking; the assert fails if PumpUntil gives up.
        Assert.True(Device.PumpUntil(() => !Message(screen).StartsWith("Checking")));
        return screen;
    }

    /// <summary>
    /// Single throws when no view or more than one view matches, so a label that becomes ambiguous
    /// fails the test rather than picking a view at random.
    /// </summary>
    static T Find<T>(Activity screen, string text) where T : TextView =>
        Device.Shown(screen.ContentFrame).OfType<T>().Single(v => v.Text!.StartsWith(text) || v.Hint == text);
    // The licence message is the third plain text on the screen, after the title and the introduction.
    static string Message(Activity screen) => Device.Shown(screen.ContentFrame).OfType<TextView>()
        .Where(v => v is not Button and not EditText).ElementAt(2).Text!;
    /// <summary>
    /// Clicks go through Device.Run, as does every other change the tests make to a view.
    /// </summary>
    void Tap(View button) => Device.Run(() => button.PerformClick());

    [Fact]
    public void NewDeviceOffersTheTrialAndConsentGatesTheButtons()
    {
        var screen = OpenLicence();
        Assert.Equal("Start your five-day trial or activate an emailed purchase/gift code.", Message(screen));
        var trial = Find<Button>(screen, "Start five-day trial");
        Assert.False(trial.Enabled);
        Assert.False(Find<Button>(screen, "Continue to EvvaDex").Enabled);
        Assert.True(Find<Button>(screen, "Check again").Enabled);

        // Tapping the box toggles it to checked, and that alone enables the trial button.
        Tap(Find<CheckBox>(screen, "I agree"));
        Assert.True(trial.Enabled);
        // Without a code there is nothing to activate or transfer.
        Assert.False(Find<Button>(screen, "Activate purchase").Enabled);
        Assert.False(Find<Button>(screen, "Deactivate / transfer").Enabled);
        Assert.False(Find<Button>(screen, "Continue to EvvaDex").Enabled);
    }

    [Fact]
    public void StartingTheTrialWithTheServiceUnreachableShowsTheNoticeAndStaysLocked()
    {
        var screen = OpenLicence();
        Tap(Find<CheckBox>(screen, "I agree"));
        Tap(Find<Button>(screen, "Start five-day trial"));

        // PumpUntil is given a limit of 30,000 here, because the trial request must first fail
        // against the unreachable service.
        Assert.True(Device.PumpUntil(() => Message(screen).StartsWith("The licensing service"), 30_000));
        // The failure notice comes first, then a line break, then the usual prompt again.
        Assert.Equal("The licensing service is temporarily unavailable. Please try again later.\n" +
            "Start your five-day trial or activate an emailed purchase/gift code.", Message(screen));
        Assert.False(Find<Button>(screen, "Continue to EvvaDex").Enabled);
        Assert.True(Find<Button>(screen, "Start five-day trial").Enabled);
        Assert.Same(screen, Device.Top);
        // The main screen still sends the user back to the licence screen.
        Device.Launch(typeof(MainActivity));
        Assert.IsType<LicenceActivity>(Device.Top);
        Assert.NotSame(screen, Device.Top);
        Assert.DoesNotContain(Device.Activities, a => a is MainActivity);
    }

    [Fact]
    public void OnlyAWellFormedCodeTurnsActivateOn()
    {
        var screen = OpenLicence();
        Tap(Find<CheckBox>(screen, "I agree"));
        var code = Find<EditText>(screen, "Licence code from your email");
        var activate = Find<Button>(screen, "Activate purchase");

        // The ! makes this code invalid, so Activate stays off.
        Device.Run(() => code.Text = "ABCD-EFGH-JKL!");
        Assert.False(activate.Enabled);
        // Two groups of four are not enough to enable Activate.
        Device.Run(() => code.Text = "ABCD-EFGH");
        Assert.False(activate.Enabled);
        // Lower case and a space between groups are accepted, and four groups of four turn
        // Activate on.
        Device.Run(() => code.Text = "abcd-efgh jklm-npqr");
        Assert.True(activate.Enabled);
    }

    [Fact]
    public void NoticesPageThroughTheTextAndGoBack()
    {
        var licence = OpenLicence();
        Tap(Find<Button>(licence, "Third-party notices"));
        var notices = Assert.IsType<ThirdPartyNoticesActivity>(Device.Top);
        var previous = Find<Button>(notices, "Previous");
        var next = Find<Button>(notices, "Next");
        var position = Find<TextView>(notices, "Page ");
        // The page text is the only view whose text starts with nnn, since the notices asset is
        // all n.
        TextView Page() => Device.Shown(notices.ContentFrame).OfType<TextView>().Single(v => v.Text!.StartsWith("nnn"));

        Assert.Equal("Page 1 of 3", position.Text);
        Assert.False(previous.Enabled);
        Assert.Equal(12_000, Page().Text!.Length);
        // Two taps move from page 1 to page 3, the last page, so Next turns off there.
        Tap(next);
        Tap(next);
        Assert.Equal("Page 3 of 3", position.Text);
        Assert.Equal(1_000, Page().Text!.Length);
        Assert.False(next.Enabled);
        Tap(previous);
        Assert.Equal("Page 2 of 3", position.Text);
        Assert.True(next.Enabled && previous.Enabled);

        Tap(Find<Button>(notices, "Back to EvvaDex"));
        Assert.Same(licence, Device.Top);
        Assert.True(notices.IsDestroyed);
    }

    /// <summary>
    /// Starts the trial on the licence screen, continues to the main screen, adds a Music folder
    /// holding the songs through the picker and opens it.
    /// </summary>
    MainActivity MainScreenOnTrialWithFolder(params (string Name, byte[] Data)[] songs)
    {
        // A new 2048-bit key signs this call's trial. It is disposed when the helper returns,
        // after the trial has been granted.
        using var key = RSA.Create(2048);
        // This must come before OpenLicence so that the licence screen's trial request reaches
        // TrialIssuer.
        GrantTrialsSignedBy(key);
        var music = Directory.CreateDirectory(Path.Combine(Device.Folder, "documents", "Music")).FullName;
        foreach (var (name, data) in songs) File.WriteAllBytes(Path.Combine(music, name), data);
        var licence = OpenLicence();
        Tap(Find<CheckBox>(licence, "I agree"));
        Tap(Find<Button>(licence, "Start five-day trial"));
        var go = Find<Button>(licence, "Continue to EvvaDex");
        Assert.True(Device.PumpUntil(() => go.Enabled));

        Tap(go);
        Assert.True(Device.PumpUntil(() => Device.Top is MainActivity));
        var main = (MainActivity)Device.Top!;
        // The picker answers any request with the Music tree address, as if the user had chosen
        // that folder.
        Device.Picker = _ => new Intent { Data = global::Android.Net.Uri.Parse("content://com.android.externalstorage.documents/tree/Music") };
        Tap(Find<Button>(main, "＋ Add folder"));
        Tap(Row(main, label => label.EndsWith("Music")));
        // The count in the summary must equal the number of songs; for example, two songs must
        // give 2 media files.
        Assert.True(Device.PumpUntil(() => Texts(main).Any(t => t!.StartsWith($"{songs.Length} media files"))));
        return main;
    }

    // A clickable row or card (not a button) holding a label that matches.
    static View Row(Activity screen, Func<string, bool> label) => Device.Shown(screen.ContentFrame)
        .First(v => v.Clickable && v is not Button && Device.Shown(v).OfType<TextView>().Any(t => label(t.Text!)));

    static List<string?> Texts(Activity screen) => Device.Shown(screen.ContentFrame).OfType<TextView>().Select(t => t.Text).ToList();

    /// <summary>An MP3 file that holds only an ID3v2.3 tag with these text frames.</summary>
    static byte[] Tagged(params (string Id, string Text)[] frames)
    {
        // Each frame is its 4-letter id, then a 4-byte big-endian size, then three zero bytes,
        // then the Latin-1 text. The three zero bytes are two flag bytes and one encoding byte
        // meaning Latin-1, which is why the size is the text length plus one: TIT2 with Opening
        // gives size 8. ReverseEndianness makes BitConverter's bytes big-endian on a little-endian
        // host.
        var body = frames.SelectMany(f => Encoding.ASCII.GetBytes(f.Id)
            .Concat(BitConverter.GetBytes(BinaryPrimitives.ReverseEndianness(f.Text.Length + 1)))
            .Concat(new byte[3]).Concat(Encoding.Latin1.GetBytes(f.Text))).ToArray();
        // The header is ID3, version 3.0, no flags and a size split into 7-bit groups. Only the
        // low two groups are filled, so the size is right only for bodies under 16,384 bytes. For
        // example, a 200-byte body gives 1 and 72.
        return [.. "ID3"u8, 3, 0, 0, 0, 0, (byte)(body.Length >> 7), (byte)(body.Length & 127), .. body];
    }

    [Fact]
    public void TrialOpensTheMainScreenWhereAnAddedFolderListsItsMedia()
    {
        var main = MainScreenOnTrialWithFolder(("First song.mp3", []), ("Second song.mp3", []));

        Assert.Contains("First song.mp3", Texts(main));
        Assert.Contains("Second song.mp3", Texts(main));
    }

    [Fact]
    public void PlayPauseAfterStopPlaysAndSaysSoAgain()
    {
        var main = MainScreenOnTrialWithFolder(("First song.mp3", []));
        Tap(Row(main, label => label == "First song.mp3"));
        Assert.True(Device.PumpUntil(() => Texts(main).Contains("Playing • 0 queued")));

        Tap(Find<Button>(main, "Stop"));
        Assert.Contains("Stopped", Texts(main));
        Tap(Find<Button>(main, "Play / Pause"));

        Assert.True(Device.PumpUntil(() => Texts(main).Contains("Playing • 0 queued")));
    }

    [Fact]
    public void JukeboxReadsMusicTagsIntoOneAlbum()
    {
        static byte[] Song(string title, string track) =>
            Tagged(("TIT2", title), ("TPE1", "The Band"), ("TALB", "Great Album"), ("TRCK", track));
        var main = MainScreenOnTrialWithFolder(("01.mp3", Song("Opening", "1/2")), ("02.mp3", Song("Closing", "2/2")));
        var jukebox = Find<Button>(main, "Jukebox");

        Tap(jukebox);
        Assert.True(jukebox.Selected);
        Tap(Find<Button>(main, "Read music tags"));

        Assert.True(Device.PumpUntil(() => Texts(main).Contains("Music tags read: 2 items updated. Untagged files remain separate singles.")));
        // The two tagged tracks share one album, so a single album entry fits on one page.
        Assert.Contains("1 albums / singles • Page 1 of 1", Texts(main));
        Assert.Contains("Great Album", Texts(main));
    }

    [Fact]
    public void BooksClosesAtOnceWithoutALicence()
    {
        // Top may be null on a new device. Either way, Launch must leave it unchanged, because
        // BooksActivity closes at once.
        var below = Device.Top;
        Device.Launch(typeof(BooksActivity));
        Assert.Same(below, Device.Top);
        Assert.DoesNotContain(Device.Activities, a => a is BooksActivity);
    }

    /// <summary>
    /// StartTrialAsync answers Success at once with a trial licence signed by the test key for this
    /// device and the current time, while ActivateAsync always rejects.
    /// </summary>
    sealed class TrialIssuer(RSA key) : ILicenceIssuer
    {
        public Task<ActivationReply> StartTrialAsync(string deviceId, CancellationToken cancellationToken = default) =>
            Task.FromResult(new ActivationReply(ActivationReplyStatus.Success, LicensingTests.Sign(key, "trial", DateTimeOffset.UtcNow, deviceId)));

        public Task<ActivationReply> ActivateAsync(string deviceId, string code, CancellationToken cancellationToken = default) =>
            Task.FromResult(new ActivationReply(ActivationReplyStatus.Rejected, null));
    }
}
