using Android.App;
using Android.StandIn;
using Android.Views;
using Android.Widget;
using EvvaDex.AndroidApp;
using Xunit;

namespace EvvaDex.Tests;

/// <summary>
/// The app's own activities on the Android stand-in, launched as the example launches them, on one
/// new device whose licence service (the maker's server) cannot be reached.
/// </summary>
public sealed class AppTests
{
    static readonly Lazy<Device> Phone = new(() =>
    {
        var folder = Path.Combine(Path.GetTempPath(), "evvadex-app-" + Guid.NewGuid().ToString("N"));
        var assets = Directory.CreateDirectory(Path.Combine(folder, "assets")).FullName;
        // 25,000 characters make three notice pages: 12,000, 12,000 and 1,000.
        File.WriteAllText(Path.Combine(assets, "ThirdPartyNotices.txt"), new string('n', 25_000));
        return new Device(Path.Combine(folder, "device"), assets);
    });
    static Device Device => Phone.Value;

    static LicenceActivity OpenLicence()
    {
        Device.Launch(typeof(LicenceActivity));
        var screen = (LicenceActivity)Device.Top!;
        Assert.True(Device.PumpUntil(() => !Message(screen).StartsWith("Checking")));
        return screen;
    }

    static IEnumerable<View> Views(View? view) => view is ViewGroup group
        ? Enumerable.Range(0, group.ChildCount).SelectMany(i => Views(group.GetChildAt(i))).Prepend(view)
        : view is null ? [] : [view];
    static T Find<T>(Activity screen, string text) where T : TextView =>
        Views(screen.ContentFrame).OfType<T>().Single(v => v.Text!.StartsWith(text) || v.Hint == text);
    // The licence message is the third plain text on the screen, after the title and the introduction.
    static string Message(Activity screen) => Views(screen.ContentFrame).OfType<TextView>()
        .Where(v => v is not Button and not EditText).ElementAt(2).Text!;
    static void Tap(Button button) => Device.Run(() => button.PerformClick());

    [Fact]
    public void NewDeviceOffersTheTrialAndConsentGatesTheButtons()
    {
        var screen = OpenLicence();
        Assert.Equal("Start your five-day trial or activate an emailed purchase/gift code.", Message(screen));
        var trial = Find<Button>(screen, "Start five-day trial");
        Assert.False(trial.Enabled);
        Assert.False(Find<Button>(screen, "Continue to EvvaDex").Enabled);
        Assert.True(Find<Button>(screen, "Check again").Enabled);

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

        Assert.True(Device.PumpUntil(() => Message(screen).StartsWith("The licensing service"), 30_000));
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

        Device.Run(() => code.Text = "ABCD-EFGH-JKL!");
        Assert.False(activate.Enabled);
        Device.Run(() => code.Text = "ABCD-EFGH");
        Assert.False(activate.Enabled);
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
        TextView Page() => Views(notices.ContentFrame).OfType<TextView>().Single(v => v.Text!.StartsWith("nnn"));

        Assert.Equal("Page 1 of 3", position.Text);
        Assert.False(previous.Enabled);
        Assert.Equal(12_000, Page().Text!.Length);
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

    [Fact]
    public void BooksClosesAtOnceWithoutALicence()
    {
        var below = Device.Top;
        Device.Launch(typeof(BooksActivity));
        Assert.Same(below, Device.Top);
        Assert.DoesNotContain(Device.Activities, a => a is BooksActivity);
    }
}
