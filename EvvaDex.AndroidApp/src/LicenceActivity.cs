/*
 * Builds a licence screen in code that checks the saved device licence on launch and lets the user
 * start a trial, activate a code, continue into the app or deactivate the device. Each button goes
 * through Check or Request. These set a shared busy flag, await the licence runtime, then rewrite
 * the status text with Present and recompute every control's enabled state with Controls.
 * OnDestroy cancels the lifetime token and sets ended, and ended stops calls that resume
 * afterwards from touching the views. The same file holds an AES-GCM wrapper over an Android
 * Keystore key for sealing bytes, and a player wrapper that drops start requests while a supplied
 * check returns false.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using EvvaDex.Core.Licensing;
using EvvaDex.Infrastructure.Licensing;

namespace EvvaDex.AndroidApp;

/// <summary>
/// The leanback launcher category lists the screen on TV launchers as well as being the main
/// launcher entry.
/// </summary>
[Activity(Label = "EvvaDex", MainLauncher = true, Exported = true)]
[IntentFilter(new[] { Intent.ActionMain }, Categories = new[] { "android.intent.category.LEANBACK_LAUNCHER" })]
public sealed class LicenceActivity : Activity
{
    // Its token is passed to every runtime call, so awaits still pending are cancelled when
    // OnDestroy cancels and disposes it.
    private readonly CancellationTokenSource lifetime = new();
    // Holds the code box, the consent box and every button; Controls walks it to make disabled
    // entries unfocusable and dimmed.
    private readonly List<View> navigation = [];
    private AndroidLicenceRuntime? runtime;
    private TextView? message;
    private EditText? code;
    private CheckBox? consent;
    private Button? trial, activate, proceed, refresh, transfer;
    // busy blocks overlapping Check and Request calls. ended is set in OnDestroy and is tested
    // after each await. managing stops the automatic move to the main screen.
    private bool busy, ended, managing;

    protected override void OnCreate(Bundle? saved)
    {
        base.OnCreate(saved);
        // The secure flag blocks screenshots of this window, where a licence code is typed.
        Window?.AddFlags(WindowManagerFlags.Secure);
        Window?.SetSoftInputMode(SoftInput.AdjustResize);
        // True only when the launching intent carries a manage extra set to true; a missing extra
        // or a null intent gives false.
        managing = Intent?.GetBooleanExtra("manage", false) == true;
        var panel = new LinearLayout(this) { Orientation = Orientation.Vertical };
        panel.SetPadding(Dp(28), Dp(28), Dp(28), Dp(28));
        panel.Background = new GlossSurfaceDrawable(Color.Rgb(48, 20, 85), Color.Rgb(9, 38, 77), Color.Rgb(210,170,255), Resources!.DisplayMetrics!.Density, false, false, false);
        var scroller = new ScrollView(this) { FillViewport = true };
        scroller.AddView(panel);
        SetContentView(scroller);

        var logo = new ImageView(this);
        logo.SetImageResource(Resource.Drawable.ic_launcher);
        panel.AddView(logo, new LinearLayout.LayoutParams(Dp(56), Dp(56)));
        panel.AddView(Text("EvvaDex · Android", 28));
        panel.AddView(Text(AndroidBuildIdentity.LicenceIntroduction, 14));
        message = Text("Checking this device’s saved licence…", 17);
        panel.AddView(message);
        panel.AddView(Text("One £19.99 licence covers one Windows OR Android device. An eligible existing owner can purchase an additional device licence for £9.99. No account is needed to enter an emailed licence code.", 14));
        // The password variation masks the code, and no-suggestions keeps it out of keyboard
        // suggestions. SaveEnabled false keeps the typed code out of saved view state.
        code = new EditText(this) { Hint = "Licence code from your email", TextSize = 17, SaveEnabled = false, InputType = InputTypes.ClassText | InputTypes.TextVariationPassword | InputTypes.TextFlagNoSuggestions };
        // Typing re-runs Controls because activate and transfer both need a code that Normalize
        // accepts.
        code.SetSingleLine(true); code.SetTextColor(Color.White); code.SetHintTextColor(Color.LightGray); code.Background = FocusBackground(); navigation.Add(code); code.TextChanged += (_,_) => Controls(); panel.AddView(code, new LinearLayout.LayoutParams(-1, Dp(58)));
        // Unchecking consent disables trial, activate and transfer in Controls, and Request checks
        // it again before sending.
        consent = new CheckBox(this) { Text = "I agree to send this device’s hashed identifier and, when activating, my licence code securely to EvvaDex for licensing.", SaveEnabled = false }; consent.SetTextColor(Color.White); consent.CheckedChange += (_,_) => Controls(); panel.AddView(consent); consent.Background = FocusBackground(); navigation.Add(consent);
        // The last three buttons are not kept in fields, so Controls never disables them.
        // Check(true) moves on to the main screen when use is allowed, while Check(false) only
        // refreshes the status.
        trial = Add(panel, "Start five-day trial", () => Request("trial")); activate = Add(panel, "Activate purchase", () => Request("activate")); proceed = Add(panel, "Continue to EvvaDex", () => Check(true)); refresh = Add(panel, "Check again", () => Check(false)); transfer = Add(panel, "Deactivate / transfer this device", ConfirmTransfer); Add(panel, "EvvaDex website & support", OpenWebsite); Add(panel, "Third-party notices", () => StartActivity(new Intent(this, typeof(ThirdPartyNoticesActivity)))); Add(panel, "Close", Finish);
        // If the runtime cannot be created it stays null, which keeps ready false in Controls and
        // makes Check and Request return at once.
        try { runtime = AndroidLicenceRuntime.Get(this); }
        catch { message.Text = "Licensing could not be initialised. Contact support@mediaplayer.example. Your media and settings have not been removed."; }
        // Controls runs first so the buttons start disabled. A normal launch continues straight
        // into the app when the licence allows use, but manage mode stays on this screen.
        Controls(); if (runtime != null) Check(!managing);
    }

    private async Task Check(bool continueWhenValid)
    {
        // A press while busy is dropped rather than queued.
        if (busy || runtime is null || ended) return;
        busy = true; Controls();
        // ended is rechecked after the await because the activity may have been destroyed while
        // waiting. Finish removes this screen so Back does not return to it.
        try { await runtime.CheckAsync(lifetime.Token); if (ended) return; Present(); if (continueWhenValid && runtime.CanUse) { StartActivity(new Intent(this, typeof(MainActivity))); Finish(); } }
        catch { if (!ended) message!.Text = "Could not check the saved licence. Check again or contact support@mediaplayer.example. Do not delete licence files."; }
        finally { busy = false; if (!ended) Controls(); }
    }

    private async Task Request(string operation)
    {
        if (runtime is null || busy || ended || consent is null || !consent.Checked) return;
        // && binds tighter than ||, so each operation is paired with its own button. A stale click
        // or a confirmed dialog cannot run an operation that Controls no longer allows.
        if (operation == "trial" && trial?.Enabled != true || operation == "activate" && activate?.Enabled != true || operation == "deactivate" && transfer?.Enabled != true) return;
        // The code is read once and the box cleared before the network call. A retry therefore
        // needs the code entered again.
        var submittedCode = code?.Text; if (code != null) code.Text = "";
        busy = true; Controls(); message!.Text = "Connecting securely…";
        try
        {
            var result = await runtime.RequestAsync(operation, submittedCode, lifetime.Token);
            if (ended) return;
            Present();
            var replyNotice = result.RequestStatus switch
            {
                ActivationReplyStatus.Rejected => "Check the code from your licence email.",
                ActivationReplyStatus.InvalidInput => "That licence could not be accepted. Check the code or contact support.",
                ActivationReplyStatus.Conflict => "This licence is already assigned or needs attention. Deactivate the old device first, or use your additional-device licence.",
                ActivationReplyStatus.Unavailable => "The licensing service is temporarily unavailable. Please try again later.",
                ActivationReplyStatus.InvalidResponse => "The reply could not be verified. No new access has been granted.",
                _ => null,
            };
            // The reply notice goes above the status text Present has just written, so the user
            // sees both the reason and the resulting state. Statuses not listed add nothing.
            if (replyNotice != null) message!.Text = replyNotice + "\n" + message!.Text;
        }
        catch { if (!ended) message.Text = "The request was not confirmed. Check again before retrying; your trial will not be silently restarted."; }
        finally { busy = false; if (!ended) Controls(); }
    }

    private void ConfirmTransfer()
    {
        // The dialog opens only while transfer is enabled, and Request checks again on confirm
        // because the state may change while the dialog is open.
        if (transfer?.Enabled != true) return;
        new AlertDialog.Builder(this).SetTitle("Deactivate this device?")
            .SetMessage("This stops licensed use here and releases this seat when the server confirms. Your library and settings remain. The existing four-transfer limit applies. If interrupted, enter the same code and retry the saved transfer.")
            .SetNegativeButton("Cancel", (_, _) => { })
            .SetPositiveButton("Deactivate", (_, _) => Request("deactivate")).Show();
    }

    private void Present()
    {
        // Present is called only after a runtime call has completed, so runtime is not null here.
        var state = runtime!.State;
        message!.Text = state.Status switch
        {
            LicenceSessionStatus.NotActivated => "Start your five-day trial or activate an emailed purchase/gift code.",
            LicenceSessionStatus.Trial => "Trial active until " + state.ExpiresAt?.ToLocalTime().ToString("dd MMM yyyy HH:mm") + ". All modules are included.",
            LicenceSessionStatus.Licensed => $"This device is activated. Paid access works offline.\n{state.Transfers.GetValueOrDefault()} of 4 transfers used.",
            LicenceSessionStatus.Expired => "Your trial has finished. Activate a purchase to continue; your media and settings are safe.",
            LicenceSessionStatus.DeactivationPending => "Transfer awaiting confirmation. This device remains locked. Re-enter the same code and retry deactivation.",
            LicenceSessionStatus.Deactivated => "This device is deactivated. You may activate your code on the other device.",
            LicenceSessionStatus.ClockChanged => "Check the device’s date and time, then Check again.",
            LicenceSessionStatus.Busy => "Another licence operation is in progress. Check again.",
            _ => "The saved licence could not be verified or saved. Check again or contact support@mediaplayer.example. Do not clear app data.",
        };
    }

    private void Controls()
    {
        // Returns until the buttons exist; transfer is the last of them created in OnCreate.
        if (transfer is null) return;
        var state = runtime?.State;
        // ready is false while a call runs or when no runtime was created. hasCode is true only
        // when Normalize returns a non-null code.
        var ready = !busy && runtime is not null; var hasCode = ActivationCode.Normalize(code!.Text) != null;
        code.Enabled = consent!.Enabled = ready;
        trial!.Enabled = ready && consent.Checked && state?.Status == LicenceSessionStatus.NotActivated;
        // Activation is offered from not-activated, trial, expired and deactivated states, but not
        // while licensed or while a deactivation is pending.
        activate!.Enabled = ready && consent.Checked && hasCode && state?.Status is LicenceSessionStatus.NotActivated or LicenceSessionStatus.Trial or LicenceSessionStatus.Expired or LicenceSessionStatus.Deactivated;
        proceed!.Enabled = ready && state?.CanUseApplication == true; refresh!.Enabled = ready;
        // Transfer needs the code again. It is allowed while pending, or while licensed with 0 to
        // 3 transfers used. A null count or 4 used leaves it disabled.
        transfer!.Enabled = ready && consent.Checked && hasCode && (state?.Status == LicenceSessionStatus.DeactivationPending || state?.Status == LicenceSessionStatus.Licensed && state.Transfers is >= 0 and < 4);
        transfer.Text = state?.Status == LicenceSessionStatus.DeactivationPending ? "Retry deactivation" : "Deactivate / transfer this device";
        // Disabled controls become unfocusable and are drawn at 40% opacity, so D-pad focus skips
        // them.
        foreach (var control in navigation) { control.Focusable = control.Enabled; control.Alpha = control.Enabled ? 1 : .4f; }
    }
    private TextView Text(string text, int size) { var v = new TextView(this) { Text = text, TextSize = size }; v.SetTextColor(Color.White); v.SetPadding(0,Dp(8),0,Dp(8)); return v; }
    // Each button joins navigation and runs its action on click; it is returned so OnCreate can
    // keep the ones Controls manages.
    private Button Add(LinearLayout panel, string title, Action action) { var b = new Button(this) { Text = title }; b.SetAllCaps(false); b.SetTextColor(Color.White); b.Background = FocusBackground(); navigation.Add(b); b.Click += (_,_) => action(); panel.AddView(b, new LinearLayout.LayoutParams(-1, Dp(52)) { TopMargin = Dp(8) }); return b; }
    private GlossSurfaceDrawable Glass(bool focused = false) => new(Color.Rgb(63, 27, 100), Color.Rgb(16, 51, 94), Color.Rgb(210,170,255), Resources!.DisplayMetrics!.Density, focused, focused, false);
    // A StateListDrawable uses the first matching entry. Disabled is therefore listed before
    // focused and pressed, and the empty set comes last as the fallback.
    private StateListDrawable FocusBackground() { var s = new StateListDrawable(); s.AddState(new[] { -global::Android.Resource.Attribute.StateEnabled }, Glass(false)); s.AddState(new[] { global::Android.Resource.Attribute.StateFocused }, Glass(true)); s.AddState(new[] { global::Android.Resource.Attribute.StatePressed }, Glass(true)); s.AddState(Array.Empty<int>(), Glass(false)); return s; }
    // Converts dp to pixels, rounding to nearest: 28 dp at density 2.625 is 73.5, plus 0.5 gives
    // 74.
    private int Dp(int value) { return (int)(value * Resources!.DisplayMetrics!.Density + .5f); }
    // When no app handles the view intent, StartActivity throws and the status text shows the
    // fallback contact instead.
    private void OpenWebsite() { try { StartActivity(new Intent(Intent.ActionView, global::Android.Net.Uri.Parse("https://mediaplayer.example/"))); } catch { message!.Text = "Visit mediaplayer.example on another device, or contact support@mediaplayer.example."; } }
    // ended is set first so awaits that resume later skip the views; the code is cleared and the
    // token cancelled before it is disposed.
    protected override void OnDestroy() { ended = true; if (code != null) code.Text = ""; lifetime.Cancel(); lifetime.Dispose(); base.OnDestroy(); }
}

/// <summary>
/// Seals bytes with a 256-bit AES-GCM key kept in the Android Keystore under one alias. The output
/// is a version byte of 1, then the 12-byte IV, then the ciphertext with its tag.
/// </summary>
internal sealed class LicenceProtection : EvvaDex.Android.Foundation.IAndroidLicenceProtection
{
    /// <summary>
    /// Added as associated data on both sides, so data sealed under a different context fails
    /// authentication.
    /// </summary>
    private static readonly byte[] Context = System.Text.Encoding.UTF8.GetBytes("EvvaDex Android licence v1");
    private readonly string alias;
    public LicenceProtection(string alias = "evvadex-licence-v1") => this.alias = alias;
    private Java.Security.IKey Key(bool create)
    {
        using var store = Java.Security.KeyStore.GetInstance("AndroidKeyStore")!;
        store.Load(null);
        // An existing key is reused. Protect creates one on first use, but Unprotect passes false
        // and throws when there is no key rather than generating a fresh one.
        if (store.ContainsAlias(alias)) return store.GetKey(alias, null)!;
        if (!create) throw new System.Security.Cryptography.CryptographicException();
        using var generator = Javax.Crypto.KeyGenerator.GetInstance("AES", "AndroidKeyStore")!;
        using var spec = new global::Android.Security.Keystore.KeyGenParameterSpec.Builder(alias, global::Android.Security.Keystore.KeyStorePurpose.Encrypt | global::Android.Security.Keystore.KeyStorePurpose.Decrypt)
            .SetBlockModes("GCM").SetEncryptionPaddings("NoPadding").SetKeySize(256).SetRandomizedEncryptionRequired(true).Build();
        generator.Init(spec);
        return generator.GenerateKey()!;
    }
    public byte[] Protect(byte[] plain)
    {
        using var cipher = Javax.Crypto.Cipher.GetInstance("AES/GCM/NoPadding")!;
        using var key = Key(true);
        cipher.Init(Javax.Crypto.CipherMode.EncryptMode, key);
        cipher.UpdateAAD(Context);
        var iv = cipher.GetIV()!;
        // Unprotect reads the IV from bytes 1 to 12, so any other IV length is refused here.
        if (iv.Length != 12) throw new System.Security.Cryptography.CryptographicException();
        return new[] { (byte)1 }.Concat(iv).Concat(cipher.DoFinal(plain)).ToArray();
    }
    public byte[] Unprotect(byte[] encrypted)
    {
        // The floor of 30 bytes covers the version byte, 12 IV bytes, the 16-byte tag and at least
        // one ciphertext byte.
        if (encrypted.Length < 30 || encrypted[0] != 1) throw new System.Security.Cryptography.CryptographicException();
        using var cipher = Javax.Crypto.Cipher.GetInstance("AES/GCM/NoPadding")!;
        using var key = Key(false);
        // 128 is the tag length in bits, matching the 16-byte tag counted in the length check.
        using var spec = new Javax.Crypto.Spec.GCMParameterSpec(128, encrypted[1..13]);
        cipher.Init(Javax.Crypto.CipherMode.DecryptMode, key, spec);
        cipher.UpdateAAD(Context);
        // DoFinal verifies the tag and throws if the IV, ciphertext or context differ from what
        // was sealed.
        return cipher.DoFinal(encrypted[13..]);
    }
}

/// <summary>
/// Wraps a Media3 player so that play, prepare, and setting play-when-ready to true are ignored
/// while allowed returns false; other calls pass straight through.
/// </summary>
internal sealed class LicensedControlsPlayer(AndroidX.Media3.Common.IPlayer player, Func<bool> allowed) : AndroidX.Media3.Common.ForwardingPlayer(player)
{
    private readonly Func<bool> isAllowed = allowed;
    public override void Play() { if (isAllowed()) base.Play(); }
    public override void Prepare() { if (isAllowed()) base.Prepare(); }
    /// <summary>
    /// Setting false always passes through, so playback can still be stopped when use is not
    /// allowed.
    /// </summary>
    public override bool PlayWhenReady { get => base.PlayWhenReady; set { if (!value || isAllowed()) base.PlayWhenReady = value; } }
}
