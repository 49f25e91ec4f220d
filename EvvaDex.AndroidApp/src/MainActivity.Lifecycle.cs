/*
 * Loads online catalogues, runs the half-second playback tick, handles fullscreen, keys, Back and
 * the activity lifecycle, and builds the library's code-made views and folder cards. OpenEpisodes
 * and LoadPlaylist share the loading token source: each cancels the previous one, installs a new
 * timed one, and after awaiting reports or applies results only while that source is still current
 * and the activity is not destroyed. Tick reposts itself through ticker, derives the status line
 * from the player, advances the queue when an item ends and mirrors the state into the media
 * session. OnDestroy sets destroyed before releasing anything, so pending async continuations see
 * it and stop.
 */
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Provider;
using Android.Views;
using Android.Widget;
using AndroidX.Media3.Common;
using EvvaDex.Android.Foundation;
using EvvaDex.Core;
using Uri = Android.Net.Uri;

namespace EvvaDex.AndroidApp;

public sealed partial class MainActivity : Activity
{
    /// <summary>
    /// Flattens every season of the chosen series into one episode list, with a 30 second timeout.
    /// For example, seasons of 3 and 4 episodes give 7 items labelled "Season 1" or "Season 2".
    /// </summary>
    private async Task OpenEpisodes(IptvSeries show)
    {
        this.CancelIptvBrowse(false);
        // With no provider session there is nothing to query, so it returns before openSeries or
        // the loading token change.
        if (this.provider is not { } session)
        {
            return;
        }
        this.openSeries = show;
        // Cancels and disposes the previous load and cancels any folder scan before installing
        // this operation as the current one.
        this.loading?.Cancel();
        this.loading?.Dispose();
        this.folderLoading?.Cancel();
        // The timed source cancels itself after 30 seconds, so a stalled EpisodesAsync ends up in
        // the catch below.
        var operation = this.loading = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        this.status.Text = "Loading episodes…";
        try
        {
            var seasons = await session.EpisodesAsync(show, operation.Token);
            // While awaiting, the activity may have been destroyed or the provider, mode, section
            // or open series may have changed; any mismatch drops the result so stale episodes
            // never replace the current view.
            if (this.destroyed || operation.IsCancellationRequested || this.provider != session ||
                this.mode != LibraryMode.Iptv || this.providerSection != "Series" ||
                this.openSeries != show)
            {
                return;
            }
            // Each episode's artwork falls back to the series poster when it has no logo of its
            // own.
            this.channels = [.. seasons.SelectMany(s => s.Episodes.Select(e =>
                new LibraryItem(AndroidLibrary.SafeTitle(e.Name), e.Stream.AbsoluteUri,
                    $"Season {s.Number}", false, e.Logo?.AbsoluteUri ?? show.Poster?.AbsoluteUri)))];
            // Clears the category, series items and search text and goes back to page 0, so the
            // episode list starts unfiltered on its first page.
            this.category = null;
            this.seriesItems.Clear();
            this.search.Text = "";
            this.search.Hint = "Search episodes";
            this.page = 0;
            this.RenderLibrary();
            this.status.Text = $"{this.channels.Count} episodes. Select Series above to return to all series.";
        }
        catch
        {
            // A newer load replaces this.loading, and a section change, a new login or Disconnect
            // clears it, so only the operation that is still current may report failure; a
            // superseded one stays quiet.
            if (!this.destroyed && ReferenceEquals(this.loading, operation))
            {
                this.status.Text = "Episodes unavailable. Select the series again to retry.";
            }
        }
        finally
        {
            // Clears the field only if no newer load has replaced it, so a newer operation keeps
            // its own source.
            if (ReferenceEquals(this.loading, operation))
            {
                this.loading = null;
            }
            operation.Dispose();
        }
    }
    /// <summary>
    /// Stores the disconnect first; if that fails it returns before any state changes, so the
    /// screen still shows the connection and the user can retry.
    /// </summary>
    private void DisconnectProvider()
    {
        this.CancelProviderReconnect();
        try
        {
            this.RememberProviderConnection(false);
        }
        catch
        {
            this.status.Text = "Could not remember Disconnect. Please retry before closing the app.";
            return;
        }
        this.RestoreIptvCompatibilityChoice();
        this.CancelIptvBrowse(true);
        this.loading?.Cancel();
        this.loading = null;
        this.provider?.Dispose();
        this.provider = null;
        this.providerLibrary = null;
        this.seriesItems.Clear();
        this.channels = [];
        this.category = null;
        this.providerSection = "Live TV";
        // Items whose location starts with "content:" are kept; any other current item is stopped
        // and cleared, and the queue is filtered by the same rule.
        if (this.current is not null && !this.current.Location.StartsWith("content:", StringComparison.Ordinal))
        {
            this.StopPlayback();
            this.player?.ClearMediaItems();
            this.current = null;
            this.nowPlaying.Text = "Choose something to play";
        }
        this.queue.RemoveAll(i => !i.Location.StartsWith("content:", StringComparison.Ordinal));
        this.search.Text = "";
        this.RenderLibrary();
        // Saves only after the queue has been pruned, so the stored queue holds no online items.
        this.SaveLibrary();
        this.status.Text = "Disconnected. Online catalogue and waiting online items cleared.";
    }
    /// <summary>
    /// Loads an M3U-style playlist with a 25 second timeout; the previous provider is dropped only
    /// once the load has succeeded.
    /// </summary>
    private async Task LoadPlaylist(string address)
    {
        this.CancelProviderReconnect();
        this.CancelIptvBrowse(true);
        this.loading?.Cancel();
        this.loading?.Dispose();
        var operation = this.loading = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        this.status.Text = "Loading playlist…";
        try
        {
            using var loader = new AndroidPlaylistLoader();
            var playlist = await loader.LoadAsync(address, operation.Token);
            // A timeout that fires after the load finished is still treated as cancelled, so
            // nothing is applied.
            if (this.destroyed || operation.IsCancellationRequested)
            {
                return;
            }
            // RememberProviderConnection sits inside the try, so if it throws, the general catch
            // reports that the playlist cannot be loaded.
            this.RememberProviderConnection(false);
            this.provider?.Dispose();
            this.provider = null;
            this.providerLibrary = null;
            this.seriesItems.Clear();
            this.channels = AndroidLibrary.FromPlaylist(playlist);
            this.RestoreIptvCompatibilityChoice();
            this.providerSection = "Live TV";
            this.SelectMode(LibraryMode.Iptv);
            this.status.Text = $"{this.channels.Count} HTTPS entries loaded. Unsupported or insecure entries are omitted in this prototype.";
        }
        catch (OperationCanceledException)
        {
            if (!this.destroyed && ReferenceEquals(this.loading, operation))
            {
                this.status.Text = "Playlist load cancelled or timed out.";
            }
        }
        catch
        {
            if (!this.destroyed && ReferenceEquals(this.loading, operation))
            {
                this.status.Text = "Cannot load playlist. Check the HTTPS address, connection and access.";
            }
        }
    }
    /// <summary>
    /// Runs on the UI handler and reposts itself every 500 ms at the end; the early returns after
    /// the licence check and after destroyed skip that repost, so the loop stops there.
    /// </summary>
    private void Tick()
    {
        if (this.phoneQuickPlay is not null)
        {
            this.phoneQuickPlay.Text = this.player?.IsPlaying == true ? "Pause" : "Play";
        }
        this.UpdateMediaMiniCover();
        if (!this.CheckPlaybackLicence())
        {
            return;
        }
        this.RefreshLicencePeriodically();
        this.UpdateVisibleChannelGuide();
        if (this.destroyed)
        {
            return;
        }
        this.UpdateStreamStage();
        this.UpdateJukeboxQueue();
        this.CapturePodcastPosition(false);
        if (this.player is not null && this.current is not null)
        {
            // Picks the status by priority: error, then buffering, then playing, then paused; any
            // other state gives an empty string and leaves the status alone. Playing with 3 queued
            // shows "Playing • 3 queued".
            var s = this.player.PlayerError is not null ? "Playback failed. Check your source, network and supported format." :
                    this.player.PlaybackState == IPlayer.StateBuffering ? "Buffering…" :
                    this.player.IsPlaying ? $"Playing • {this.queue.Count} queued" :
                    this.player.PlaybackState == IPlayer.StateReady ? "Paused" : "";
            // Writes only when the derived text changes, so a message set elsewhere survives later
            // ticks until the playback state changes.
            if (s.Length > 0 && s != this.lastPlaybackStatus) { this.status.Text = s; this.lastPlaybackStatus = s; }
            // wasPlaying is set once playback has been seen and reset here, so a player that stays
            // Ended advances only once; karaoke waits for the user, otherwise the head of the
            // queue is removed, saved and played.
            if (this.wasPlaying && this.player.PlaybackState == IPlayer.StateEnded)
            {
                this.wasPlaying = false;
                if (this.karaokePlayback)
                {
                    this.status.Text = "Song finished • choose Start next singer when ready";
                }
                else if (this.queue.Count > 0) { var next = this.queue[0]; this.queue.RemoveAt(0); this.SaveLibrary(); this.Play(next); }
                else this.status.Text = "Playback finished";
            }
            if (this.player.IsPlaying) this.wasPlaying = true;
            // Keeps the screen awake only while the player is actually playing.
            if (this.player.IsPlaying) Window?.AddFlags(WindowManagerFlags.KeepScreenOn);
            else Window?.ClearFlags(WindowManagerFlags.KeepScreenOn);
            // Mirrors the player into the platform media session on every tick, with the position
            // clamped to be non-negative and speed 1 while playing or 0 otherwise.
            using var state = new global::Android.Media.Session.PlaybackState.Builder()
                .SetActions(global::Android.Media.Session.PlaybackState.ActionPlay | global::Android.Media.Session.PlaybackState.ActionPause |
                            global::Android.Media.Session.PlaybackState.ActionStop | global::Android.Media.Session.PlaybackState.ActionSkipToNext |
                            global::Android.Media.Session.PlaybackState.ActionPlayPause | global::Android.Media.Session.PlaybackState.ActionSeekTo)
                .SetState(this.player.IsPlaying ? global::Android.Media.Session.PlaybackStateCode.Playing :
                    global::Android.Media.Session.PlaybackStateCode.Paused, Math.Max(0, this.player.CurrentPosition),
                    this.player.IsPlaying ? 1f : 0f).Build();
            this.mediaSession?.SetPlaybackState(state);
        }
        this.ticker.PostDelayed(this.Tick, 500);
    }
    /// <summary>
    /// Entering fullscreen detaches the player view, hides root and places the view in
    /// fullscreenHost, which is added as extra content; leaving reverses each step. Asking for the
    /// current state only shows the controls again.
    /// </summary>
    private void SetFullscreen(bool value)
    {
        if (this.fullscreen == value) { this.playerView.ShowController(); return; }
        this.fullscreen = value;
        this.fullscreenExit.Visibility = value ? ViewStates.Visible : ViewStates.Gone;
        if (value)
        {
            ((ViewGroup)this.playerView.Parent!).RemoveView(this.playerView);
            this.root.Visibility = ViewStates.Gone;
            // Index 0 makes the player the host's first child, drawn beneath any children added
            // after it; -1 means match the parent in both directions.
            this.fullscreenHost.AddView(this.playerView, 0, new FrameLayout.LayoutParams(-1, -1));
            this.AddContentView(this.fullscreenHost, new ViewGroup.LayoutParams(-1, -1));
            this.Window?.AddFlags(WindowManagerFlags.Fullscreen);
        }
        else
        {
            ((ViewGroup)this.playerView.Parent!).RemoveView(this.playerView);
            ((ViewGroup)this.fullscreenHost.Parent!).RemoveView(this.fullscreenHost);
            this.screen.AddView(this.playerView, new FrameLayout.LayoutParams(-1, -1));
            this.root.Visibility = ViewStates.Visible;
            this.Window?.ClearFlags(WindowManagerFlags.Fullscreen);
        }
        this.playerView.RequestFocus();
        this.SetSystemBars(value);
        this.playerView.ShowController();
    }
    /// <summary>
    /// Bars are hidden or shown only on Android 11 (API 30) and later; earlier versions rely only
    /// on the Fullscreen window flag set by the caller.
    /// </summary>
    private void SetSystemBars(bool hide)
    {
        if (OperatingSystem.IsAndroidVersionAtLeast(30))
        {
            var controller = this.Window?.InsetsController;
            if (controller is null) return;
            // Swiping shows the bars only for a short time, after which they hide again.
            controller.SystemBarsBehavior = (int)WindowInsetsControllerBehavior.ShowTransientBarsBySwipe;
            if (hide) controller.Hide(WindowInsets.Type.SystemBars());
            else controller.Show(WindowInsets.Type.SystemBars());
        }
    }
    /// <summary>
    /// Regaining focus while fullscreen hides the system bars again.
    /// </summary>
    public override void OnWindowFocusChanged(bool hasFocus) { base.OnWindowFocusChanged(hasFocus); if (hasFocus && this.fullscreen) this.SetSystemBars(true); }
    /// <summary>
    /// Before the main screen is ready, or while the licence screen is leaving, keys go straight to
    /// the base handler.
    /// </summary>
    public override bool DispatchKeyEvent(KeyEvent? e)
    {
        if (!this.mainReady || this.licenceLeaving) return base.DispatchKeyEvent(e);
        if (e?.KeyCode is Keycode.Back or Keycode.Escape)
        {
            // Back or Escape pressed in fullscreen leaves fullscreen and sets consumeBackKey, so
            // the matching release and any repeats are swallowed and do not reach the normal Back
            // handling.
            if (e.Action == KeyEventActions.Down && this.fullscreen) { this.consumeBackKey = true; this.SetFullscreen(false); return true; }
            if (this.consumeBackKey) { if (e.Action == KeyEventActions.Up) this.consumeBackKey = false; return true; }
        }
        // Media keys act on key-down only, and the play/pause key toggles.
        if (e?.Action == KeyEventActions.Down && e.KeyCode is Keycode.MediaPlayPause or Keycode.MediaPlay or Keycode.MediaPause)
        {
            if (e.KeyCode == Keycode.MediaPlay) this.ResumePlayback();
            else if (e.KeyCode == Keycode.MediaPause) this.player?.Pause();
            else this.TogglePlayback();
            this.playerView.ShowController(); return true;
        }
        if (e?.Action == KeyEventActions.Down && e.KeyCode == Keycode.MediaNext) { this.PlayNext(); return true; }
        if (e?.Action == KeyEventActions.Down && e.KeyCode == Keycode.MediaStop) { this.StopPlayback(); this.playerView.ShowController(); return true; }
        return base.DispatchKeyEvent(e);
    }
    public override void OnBackPressed() => this.HandleBack();
    /// <summary>
    /// Back steps out one level at a time: fullscreen, then search text, then a media folder or
    /// all-files view, then a series' episodes, and last a confirmation before closing.
    /// </summary>
    private void HandleBack()
    {
        if (!this.mainReady || this.licenceLeaving) { this.Finish(); return; }
        if (this.fullscreen) { this.SetFullscreen(false); return; }
        if (!string.IsNullOrWhiteSpace(this.search.Text)) { this.search.Text = ""; return; }
        // Inside a folder or the all-files view, Back cancels any folder scan and returns to the
        // top-level folder cards on page 0.
        if (this.mode == LibraryMode.Media && (this.mediaFolder is not null || this.mediaAllFiles))
        {
            this.folderLoading?.Cancel();
            this.mediaFolder = this.mediaTree = null;
            this.mediaAllFiles = false;
            this.folderMedia.Clear();
            this.childFolders.Clear();
            this.page = 0;
            this.RenderLibrary();
            return;
        }
        if (this.IsVodBrowser && this.openSeries is not null) { this.ShowProviderSection("Series"); return; }
        new AlertDialog.Builder(this).SetTitle("Close EvvaDex?")
            .SetMessage("Playback will stop. Saved local items, their queue and any remembered provider login will remain. Online playback does not resume automatically.")
            .SetNegativeButton("Stay", delegate { })
            .SetPositiveButton("Close", delegate { this.Finish(); }).Show();
    }
    /// <summary>
    /// Re-renders when guide rows exist but no guide page has been built, and reactivates the media
    /// session.
    /// </summary>
    protected override void OnStart()
    {
        base.OnStart();
        if (!this.mainReady) return;
        this.RefreshPlaybackLicence();
        this.channelGuideForeground = true;
        if (this.channelGuidePage is null && this.channelGuideRows.Count > 0)
        {
            this.RenderLibrary();
        }
        if (this.mediaSession is not null) this.mediaSession.Active = true;
    }
    /// <summary>
    /// Stops guide loading and podcast downloads and saves the podcast position on every stop.
    /// Playback is paused and the session deactivated only when background audio is unavailable or
    /// the activity is finishing.
    /// </summary>
    protected override void OnStop()
    {
        if (this.mainReady)
        {
            this.channelGuideForeground = false;
            this.CancelChannelGuideRows(false);
            this.podcastDownloading?.Cancel();
            this.CapturePodcastPosition(true);
            if (!this.BackgroundAudioAvailable || this.IsFinishing)
            {
                // playGeneration is incremented before pausing, together with ending background
                // audio.
                ++this.playGeneration; this.player?.Pause(); this.EndBackgroundAudio();
                if (this.mediaSession is not null) this.mediaSession.Active = false;
            }
            // Library and karaoke state are saved on each stop, whether or not playback continues.
            this.SaveLibrary();
            this.SaveKaraoke();
        }
        base.OnStop();
    }
    /// <summary>
    /// destroyed is set first, before any early return, so pending async work sees it even when the
    /// main screen never finished building.
    /// </summary>
    protected override void OnDestroy()
    {
        this.destroyed = true;
        if (!this.mainReady) { base.OnDestroy(); return; }
        this.EndBackgroundAudio();
        this.mediaMiniArtwork.Dispose();
        this.CancelProviderReconnect();
        this.DisableIptvCompatibility();
        this.CancelIptvBrowse(true);
        // The back-invoked callback exists only on API 33 and later and is unregistered before it
        // is disposed.
        if (OperatingSystem.IsAndroidVersionAtLeast(33) && this.systemBack is not null)
        {
            OnBackInvokedDispatcher.UnregisterOnBackInvokedCallback(this.systemBack);
            this.systemBack.Dispose(); this.systemBack = null;
        }
        this.loading?.Cancel();
        this.loading?.Dispose();
        this.provider?.Dispose();
        this.provider = null;
        this.radioLoading?.Cancel();
        this.radioDirectory.Dispose();
        this.podcastLoading?.Cancel();
        this.podcastDirectory.Dispose();
        this.podcastHttp.Dispose();
        this.podcastDownloading?.Cancel();
        this.podcastDownloads.Dispose();
        // Removing all pending callbacks stops the Tick loop.
        this.ticker.RemoveCallbacksAndMessages(null);
        this.rows.RemoveAllViews();
        this.artwork.Dispose();
        this.jukeboxCover.SetImageDrawable(null);
        this.jukeboxArtwork.Dispose();
        this.cdgDecoder = null;
        this.cdgSurface.Release();
        // The view and the controls player are detached before the media session and the player
        // are released and disposed.
        this.playerView.Player = null;
        this.controlsPlayer?.Dispose();
        this.controlsPlayer = null;
        this.mediaSession?.Release();
        this.mediaSession?.Dispose();
        this.mediaSession = null;
        this.player?.Release();
        this.player?.Dispose();
        this.player = null;
        base.OnDestroy();
    }
    /// <summary>
    /// When the shape changes, the jukebox switches between the cabinet layout and the plain layout
    /// depending on whether the short phone layout applies.
    /// </summary>
    public override void OnConfigurationChanged(Configuration newConfig)
    {
        base.OnConfigurationChanged(newConfig);
        if (!this.mainReady) return;
        if (this.cabinetHost is not null && this.IsShortPhoneLayout) this.LeaveJukeboxCabinet();
        else if (this.mode == LibraryMode.Jukebox && this.cabinetHost is null && !this.IsShortPhoneLayout) this.EnterJukeboxCabinet();
        this.ApplySize(); this.RenderLibrary();
    }
    /// <summary>Lays out for the screen size; render is false when the caller renders the library itself.</summary>
    private void ApplySize(bool render = true)
    {
        this.ApplyPhoneLayout();
        if (this.cabinetHost is not null) { this.SizeJukeboxCabinet(); if (render) this.RenderLibrary(); return; }
        if (this.IsPhoneLayout) { this.UpdateLiveCategories(); return; }
        // Below 700dp wide the panes stack vertically; otherwise they sit side by side with
        // weights 1 and 1.35, so on 1000dp the library gets about 426dp before margins.
        bool narrow = this.Resources!.Configuration!.ScreenWidthDp < 700;
        this.workspace.Orientation = narrow ? Orientation.Vertical : Orientation.Horizontal;
        this.libraryPane.LayoutParameters = new LinearLayout.LayoutParams(narrow ? -1 : 0, narrow ? 0 : -1, 1) { RightMargin = narrow ? 0 : Dp(12), BottomMargin = narrow ? Dp(8) : 0 };
        this.workspace.GetChildAt(1)!.LayoutParameters = new LinearLayout.LayoutParams(narrow ? -1 : 0, narrow ? 0 : -1, 1.35f);
        // The VOD browser overrides this and lets the library pane fill the whole workspace.
        if (this.IsVodBrowser) { this.libraryPane.LayoutParameters = new LinearLayout.LayoutParams(-1, -1); if (render) this.RenderLibrary(); }
        this.UpdateLiveCategories();
        if (render && this.mode == LibraryMode.Jukebox) this.RenderLibrary();
    }
    /// <summary>
    /// Converts dp to pixels, rounding half up: 3dp at density 2.625 is 7.875 + 0.5, truncated to
    /// 8.
    /// </summary>
    private int Dp(int value) => (int)(value * this.Resources!.DisplayMetrics!.Density + 0.5f);
    private LinearLayout Column() => new(this) { Orientation = Orientation.Vertical };
    private LinearLayout Row() => new(this) { Orientation = Orientation.Horizontal };
    private TextView Label(string text, float size, Color colour)
    {
        var t = new TextView(this) { Text = text, TextSize = size, Gravity = GravityFlags.CenterVertical };
        t.SetTextColor(colour);
        return t;
    }
    private Button Button(string text, Action action)
    {
        var b = new Button(this) { Text = text, TextSize = 13, Focusable = true };
        b.SetAllCaps(false);
        b.SetTextColor(Color.White);
        b.Background = this.TextActionBackground();
        b.SetPadding(Dp(10), Dp(3), Dp(10), Dp(3));
        b.Click += (_, _) => action();
        return b;
    }
    private Drawable Panel(bool focus = false) => this.ThemeSurface(focus, false, false);
    /// <summary>
    /// A StateListDrawable uses the first state that matches, so focus wins over pressed or
    /// selected, and the empty state set is the fallback.
    /// </summary>
    private StateListDrawable FocusBackground()
    {
        var drawable = new StateListDrawable();
        var focused = this.ThemeSurface(true, true, false);
        drawable.AddState([global::Android.Resource.Attribute.StateFocused], focused);
        drawable.AddState([global::Android.Resource.Attribute.StatePressed], this.Panel(true));
        drawable.AddState([global::Android.Resource.Attribute.StateSelected], this.Panel(true));
        drawable.AddState([], this.Panel());
        return drawable;
    }
    /// <summary>
    /// Inserts the landing row just above the count label, 48dp tall.
    /// </summary>
    private void BuildLibraryLanding()
    {
        this.landingActions = this.Row();
        this.libraryPane.AddView(this.landingActions, this.libraryPane.IndexOfChild(this.count), new LinearLayout.LayoutParams(-1, this.Dp(48)));
    }

    /// <summary>
    /// Rebuilds the landing buttons on each call; they are visible only in the modern library.
    /// Media uses its own tabs, and the podcast and radio buttons share the width equally.
    /// </summary>
    private void UpdateLibraryLanding()
    {
        if (this.landingActions is null) return;
        this.landingActions.RemoveAllViews();
        this.landingActions.Visibility = this.IsModernLibrary ? ViewStates.Visible : ViewStates.Gone;
        void Add(string title, Action click)
        {
            var b = this.Button(title, click);
            b.TextSize = 12f;
            b.SetPadding(0, 0, 0, 0);
            this.landingActions.AddView(b, new LinearLayout.LayoutParams(0, this.Dp(48), 1f));
        }
        if (this.mode == LibraryMode.Media)
        {
            this.AddMediaTabs();
            return;
        }
        if (this.mode == LibraryMode.Podcasts)
        {
            Add("Discover", this.ChoosePodcastDiscovery);
            Add("Search", () => this.SearchPodcasts());
            // Following cancels any podcast load and shows the followed shows as the result list.
            Add("Following", () => { this.podcastLoading?.Cancel(); this.showingPodcastDownloads = false; this.podcastShow = null; this.podcastResults = this.podcastFollows; this.ResetPodcastList(); });
            Add("Downloads", this.ShowPodcastDownloads);
            return;
        }
        if (this.mode == LibraryMode.Radio)
        {
            // Each radio button starts a new load; Favourites instead cancels loading and renders
            // the saved stations from page 0 with no filter.
            Add("Popular", () => this.LoadRadio(null, false));
            Add("UK stations", () => this.LoadRadio("GB", false));
            Add("Search", () => this.LoadRadio(null, true));
            Add("Favourites", () => { this.radioLoading?.Cancel(); this.radioFavouritesView = true; this.page = 0; this.category = null; this.search.Text = ""; this.RenderLibrary(); });
        }
    }

    /// <summary>
    /// Asks the system picker for a folder, with read access that can persist; devices without a
    /// picker get a hint to add files instead.
    /// </summary>
    private void PickMediaFolder()
    {
        var intent = new Intent(Intent.ActionOpenDocumentTree); intent.AddFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantPersistableUriPermission);
        try { this.StartActivityForResult(intent, MainActivity.PickFolder); }
        catch (ActivityNotFoundException) { this.status.Text = "This device has no folder picker. Use Add files instead."; }
    }
    /// <summary>
    /// Only content tree URIs are accepted; anything else is ignored without a message.
    /// </summary>
    private void AcceptMediaFolder(Uri tree)
    {
        try
        {
            if (tree.Scheme != "content" || !DocumentsContract.IsTreeUri(tree)) return;
            // Persisting the read grant is what makes the folder appear later among the persisted
            // permissions that RenderFolderCards lists.
            this.ContentResolver!.TakePersistableUriPermission(tree, ActivityFlags.GrantReadUriPermission);
            this.mediaTab = "Folders";
            this.mediaAllFiles = false;
            this.mediaFolder = this.mediaTree = null;
            this.SelectMode(LibraryMode.Media);
            this.RenderLibrary();
            this.status.Text = "Folder added. Select its card to browse. Your original files remain unchanged.";
        }
        catch { this.status.Text = "Folder access could not be saved. Please select the folder again."; }
    }
    /// <summary>
    /// Returns true only when it drew the top-level folder list; in the all-files view it draws
    /// nothing, and inside a folder it adds subfolder cards and returns false.
    /// </summary>
    private bool RenderFolderCards()
    {
        if (this.mediaAllFiles) return false;
        if (this.mediaFolder is not null)
        {
            foreach (var folder in this.childFolders.Where(f => f.Name.Contains(this.search.Text ?? "", StringComparison.OrdinalIgnoreCase)))
                this.FolderCard(folder.Name, "Open subfolder", () => this.OpenMediaFolder(this.mediaTree!, folder.Document));
            return false;
        }
        this.count.Text = "Your media folders";
        // Lists at most 32 persisted read grants that point at document trees.
        var permissions = this.ContentResolver!.PersistedUriPermissions!.Where(p => p.IsReadPermission && p.Uri is not null && DocumentsContract.IsTreeUri(p.Uri!)).Take(32).ToArray();
        foreach (var permission in permissions)
        {
            var tree = permission.Uri!;
            var root = DocumentsContract.BuildDocumentUriUsingTree(tree, DocumentsContract.GetTreeDocumentId(tree));
            var key = tree.ToString()!;
            // Display names are cached per tree URI, so the query runs once per folder; a failed
            // query caches the retry label as well.
            if (!this.folderNames.TryGetValue(key, out var name))
            {
                try
                {
                    using var cursor = this.ContentResolver.Query(root, ["_display_name"], null, null, null);
                    name = cursor is not null && cursor.MoveToFirst() ? cursor.GetString(0) : "Media folder";
                }
                catch { name = "Unavailable folder · select to retry"; }
                this.folderNames[key] = name ?? "Media folder";
            }
            // Case-insensitive name filter; an empty search matches every folder.
            if ((name ?? "").Contains(this.search.Text ?? "", StringComparison.OrdinalIgnoreCase))
                this.FolderCard(name ?? "Media folder", "Music & video · tap to browse", () => this.OpenMediaFolder(key, root.ToString()));
        }
        // The "Individual files" card appears only when individual files exist, and the starter
        // card only when there are neither files nor folders.
        if (this.local.Count > 0) this.FolderCard("Individual files", $"{this.local.Count} items", () => { this.mediaAllFiles = true; this.page = 0; this.RenderLibrary(); });
        if (permissions.Length == 0 && this.local.Count == 0)
            this.FolderCard("Add your first media folder", "Choose a folder on your device or SD card", this.PickMediaFolder);
        return true;
    }
    /// <summary>
    /// Each card fills the row width, is 88dp tall with an 8dp gap below, and reads its title and
    /// subtitle aloud as its description.
    /// </summary>
    private void FolderCard(string title, string subtitle, Action open)
    {
        var card = this.Column(); card.Focusable = card.Clickable = true;
        card.Background = this.mode == LibraryMode.Media ?
            this.FlatMediaSurface(255) : this.Panel();
        card.SetPadding(Dp(18), Dp(10), Dp(18), Dp(10));
        card.ContentDescription = title + ". " + subtitle;
        var titleView = this.Label("▤  " + title, 18, Color.White);
        titleView.SetSingleLine(); titleView.Ellipsize = global::Android.Text.TextUtils.TruncateAt.End;
        card.AddView(titleView, new LinearLayout.LayoutParams(-1, this.Dp(32)));
        card.AddView(this.Label(subtitle, 12, this.muted));
        card.Click += (_, _) => open();
        rows.AddView(card, new LinearLayout.LayoutParams(-1, Dp(88)) { BottomMargin = Dp(8) });
    }
}
