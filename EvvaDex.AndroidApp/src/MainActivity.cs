/*
 * Handles the activity's colour theme, hands audio playback to a background service, fills in
 * Now/Next guide text for live TV rows as they scroll into view, and saves the local library. The
 * theme is read from a preference at start, changed from a single-choice dialog through
 * SetAppearance, and then pushed over the whole view tree by ApplyAppearance and the recursive
 * RestyleControls. Guide rows are registered while a page token exists. UpdateVisibleChannelGuide
 * shows cached text or starts loads for rows on screen, and LoadChannelGuideRow writes a result
 * only if no reset has happened since it began.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.Media3.Common;
using AndroidX.Media3.ExoPlayer;
using AndroidX.Media3.UI;
using EvvaDex.Android.Foundation;
using EvvaDex.Core;
using AndroidUri = Android.Net.Uri;
using AndroidColor = Android.Graphics.Color;
using Path = System.IO.Path;

namespace EvvaDex.AndroidApp;

[Activity(Label = "EvvaDex", ConfigurationChanges = ConfigChanges.KeyboardHidden | ConfigChanges.Orientation | ConfigChanges.ScreenSize, Exported = false)]
public sealed partial class MainActivity : Activity
{
    /// <summary>
    /// Token source for the current guide page; while it is null AddChannelGuideRow declines rows,
    /// and cancelling it stops every guide load tied to that page.
    /// </summary>
    CancellationTokenSource channelGuidePage;
    /// <summary>
    /// The generation goes up on each cancel so loads already running can tell their results are
    /// stale; the request count tracks guide loads in flight and is kept below two.
    /// </summary>
    int channelGuideGeneration, channelGuideRequests;
    /// <summary>
    /// Guide loads start only while this is true, in addition to the other checks in
    /// UpdateVisibleChannelGuide.
    /// </summary>
    bool channelGuideForeground;
    IExoPlayer player;
    global::Android.Media.Session.MediaSession mediaSession;
    LicensedControlsPlayer controlsPlayer;
    PlayerView playerView;
    Button fullscreenExit;
    FrameLayout fullscreenHost;
    SystemBack systemBack;
    bool consumeBackKey;
    LinearLayout root, header, navigation, workspace, libraryPane, rows, providerControls, transport;
    FrameLayout screen;
    ScrollView liveCategoryScroll;
    LinearLayout liveCategoryList;
    IReadOnlyList<LibraryItem> liveCategorySource;
    LinearLayout mediaControls, mediaDeckControls;
    MediaFilter mediaFilter;
    bool mediaDescending;
    TextView status, nowPlaying, count;
    EditText search;
    Button appearanceButton;
    const int PickMedia = 100;
    LibraryMode mode = LibraryMode.Media;
    LibraryItem current;
    AndroidProvider provider;
    IptvProviderLibrary providerLibrary;
    Button categories;
    string category;
    int page;
    LinearLayout mediaPaging;
    ScrollView mediaScroll;
    Button mediaNext;
    ImageView mediaMiniCover;
    string mediaMiniLocation;
    bool phonePlayerExpanded, phoneBrowseExpanded, phoneKeyboardVisible, phoneControlsMoved;
    LinearLayout phoneHeader;
    HorizontalScrollView navigationScroll;
    ScrollView phoneBrowseScroll, phoneLandscapeScroll;
    LinearLayout phoneBrowseContent;
    Button phoneBrowseButton, phonePlayerButton, phoneQuickPlay;
    View phoneResults;
    ViewGroup.LayoutParams phoneResultsLayout;
    bool fullscreen, destroyed;
    CancellationTokenSource loading, folderLoading, providerReconnect, iptvRefresh, iptvGuideLoading, iptvCompatibilitySession;
    string mediaFolder, mediaTree;
    bool mediaAllFiles;
    const int PickFolder = 104;
    bool wasPlaying;
    LinearLayout landingActions;
    string guideChannel;
    long guideLoadedAt;
    Button iptvCompatibilityButton;
    bool playingCompatibility;
    LinearLayout iptvToolbar, iptvTabs, iptvDeck, iptvQueueActions, generalOpenActions, iptvVolume;
    TextView iptvConnection, iptvProgramme;
    View deckCaption;
    SeekBar iptvVolumeSlider;
    bool streamStageApplied;
    global::Android.Graphics.Drawables.Drawable originalCategoryBackground;
    LinearLayout jukeboxControls, jukeboxDisplay;
    FrameLayout jukeboxRecordBay;
    ImageView jukeboxCover;
    TextView jukeboxTitle, jukeboxArtist, jukeboxQueue, jukeboxPlaque;
    Button albumsButton, songsButton, tagsButton;
    bool readingTags;
    int jukeboxFinish;
    FrameLayout cabinetHost;
    LinearLayout cabinetContent, cabinetBody, cabinetLeft, cabinetRight, cabinetCentre;
    LinearLayout cabinetTop, cabinetPlayer, cabinetQueueRows, cabinetFilters, cabinetFilterTabs;
    LinearLayout podcastControls;
    LinearLayout radioControls;
    CancellationTokenSource radioLoading;
    CancellationTokenSource podcastLoading;
    AndroidPodcastDownloads podcastDownloads;
    CancellationTokenSource podcastDownloading;
    bool showingPodcastDownloads;
    string playingPodcastId;
    long lastPodcastSave;
    bool radioFavouritesView;
    PodcastShow podcastShow;
    IptvSeries openSeries;
    LinearLayout vodEpisodeBar;
    TextView vodStatus, vodSeriesTitle;
    Button vodSeason, vodCategories;
    bool vodLayoutApplied;
    TextView cabinetPlaying;
    LinearLayout karaokeControls;
    CdgSurface cdgSurface;
    CdgDecoder cdgDecoder;
    bool drawingCdg, karaokePlayback;
    int playGeneration;
    AndroidUri pendingPair;
    const int PickKaraokePair = 102;
    bool mainReady, licenceLeaving, licenceChecking;
    long lastLicenceCheck;

    void LoadAppearance()
    {
        // When no theme is saved, null is passed to Resolve; any exception while reading falls
        // back to the first listed theme.
        try { colourTheme = AndroidAppearance.Resolve(GetSharedPreferences("appearance-v1", FileCreationMode.Private)?.GetString("theme", null)); }
        catch { colourTheme = AndroidAppearance.Themes[0]; }
        // The accent colour is parsed from the theme's Highlight string and used by every tinted
        // surface below.
        accent = Color.ParseColor(colourTheme.Highlight);
    }

    void ChooseAppearance()
    {
        string[] labels = [.. AndroidAppearance.Themes.Select(t => t.Name)];
        // FindIndex gives -1 when the current theme is not in the list, and the dialog then opens
        // with no item checked.
        int selected = AndroidAppearance.Themes.ToList().FindIndex(t => t.Id == colourTheme.Id);
        // Each tap on a choice applies and saves that theme at once, so Done only closes the
        // dialog.
        AlertDialog dialog = new AlertDialog.Builder(this)
            .SetTitle("Appearance — all modules")
            .SetSingleChoiceItems(labels, selected, (_, e) => SetAppearance(AndroidAppearance.Themes[e.Which].Id, true))
            .SetPositiveButton("Done", (_, _) => { })
            .Create();
        dialog.Show();
        dialog.Window?.SetBackgroundDrawable(ThemeSurface());
    }

    bool SetAppearance(string id, bool save)
    {
        AndroidColourTheme next = AndroidAppearance.Resolve(id);
        if (save)
        {
            try
            {
                using ISharedPreferences saved = GetSharedPreferences("appearance-v1", FileCreationMode.Private);
                using ISharedPreferencesEditor edit = saved.Edit();
                // A null editor or a Commit that returns false becomes an IOException, so the
                // catch below reports the failure and returns before the theme changes.
                if (!(edit?.PutString("theme", next.Id)?.Commit() ?? false)) throw new IOException();
            }
            catch { status.Text = "Could not save appearance. Your current theme is unchanged."; return false; }
        }
        // State changes only after a requested save has succeeded; with save false, the theme is
        // applied without being stored.
        colourTheme = next; accent = Color.ParseColor(next.Highlight); ApplyAppearance(); return true;
    }

    global::Android.Graphics.Drawables.Drawable ThemeSurface(bool selected = false, bool focused = false, bool backdrop = false)
        => new GlossSurfaceDrawable(Color.ParseColor(colourTheme.Left), Color.ParseColor(colourTheme.Right), accent, Resources.DisplayMetrics.Density, selected, focused, backdrop);

    void ApplyAppearance()
    {
        // The root gets the backdrop variant and child controls are restyled afterwards, so every
        // surface reads the new theme and accent.
        root.Background = ThemeSurface(backdrop: true);
        RestyleControls(root);
        if (fullscreenExit != null) fullscreenExit.Background = FocusBackground();
        // The stored category background is rebuilt so that restoring it later uses the new theme
        // and not the old one.
        originalCategoryBackground = FocusBackground();
        ApplyStreamStage();
        if (iptvProgramme != null) iptvProgramme.Background = ThemeSurface();
        ApplyJukeboxFinish();
        RenderLibrary();
        if (cabinetHost != null) StyleJukeboxCabinet();
        appearanceButton.ContentDescription = "Appearance: " + colourTheme.Name;
    }

    void RestyleControls(View view)
    {
        // Recursion stops at the video screen, the player view and the cabinet host, so nothing
        // inside them is restyled here.
        if (view == screen || view == playerView || view == cabinetHost) return;
        if (view is Button button) { button.Background = TextActionBackground(); button.SetTextColor(Color.White); }
        else if (view is EditText entry) { entry.Background = FocusBackground(); entry.SetTextColor(Color.White); entry.SetHintTextColor(muted); }
        else if (view is SeekBar seek) { seek.ProgressTintList = global::Android.Content.Res.ColorStateList.ValueOf(accent); seek.ThumbTintList = global::Android.Content.Res.ColorStateList.ValueOf(accent); }
        else if (view is TextView label && label.CurrentTextColor != Color.White.ToArgb()) label.SetTextColor(muted);
        if (view is not ViewGroup group) return;
        // Children are visited depth first, so nested layouts of any depth are covered.
        for (int index = 0; index < group.ChildCount; index++) RestyleControls(group.GetChildAt(index));
    }

    // Buttons are transparent and selected tint so the window reads as one surface.
    global::Android.Graphics.Drawables.StateListDrawable TextActionBackground()
    {
        global::Android.Graphics.Drawables.Drawable Surface(int alpha)
        {
            // Each call makes a separate rounded drawable tinted with the accent at the given
            // alpha, so the four states do not share one drawable.
            global::Android.Graphics.Drawables.GradientDrawable surface = new();
            surface.SetColor(AndroidColor.Argb(alpha, accent.R, accent.G, accent.B));
            surface.SetCornerRadius(Dp(10));
            return surface;
        }

        global::Android.Graphics.Drawables.StateListDrawable state = new();
        // A StateListDrawable uses the first state that matches, so a focused button that is also
        // selected gets alpha 100. The empty state matches everything, so it must stay last and
        // leaves the button transparent at rest.
        state.AddState([global::Android.Resource.Attribute.StateFocused], Surface(100));
        state.AddState([global::Android.Resource.Attribute.StatePressed], Surface(85));
        state.AddState([global::Android.Resource.Attribute.StateSelected], Surface(60));
        state.AddState([], Surface(0));
        return state;
    }


    /// <summary>
    /// Background audio is offered only while the activity is alive and not leaving for the licence
    /// check, the licence allows playback, the current item is audio and karaoke is not playing.
    /// </summary>
    internal bool BackgroundAudioAvailable => !destroyed && !licenceLeaving && AndroidLicenceRuntime.Allowed && current?.IsAudio == true && !karaokePlayback;
    /// <summary>
    /// A finished track, in the ended state, does not count as playing.
    /// </summary>
    internal bool BackgroundAudioPlaying => (player?.PlayWhenReady ?? false) && player.PlayerError == null && player.PlaybackState != IPlayer.StateEnded;
    internal string BackgroundAudioTitle => current?.Title ?? "EvvaDex";
    internal global::Android.Media.Session.MediaSession.Token BackgroundAudioSession => mediaSession?.SessionToken;
    internal void StopBackgroundAudio() => StopPlayback();
    internal void PauseBackgroundAudio() => player?.Pause();

    bool BeginBackgroundAudio()
    {
        // When background audio is not allowed, any running service is stopped instead of started.
        if (!BackgroundAudioAvailable) { EndBackgroundAudio(); return false; }
        try
        {
            // A weak reference lets the service reach the activity without keeping it from being
            // collected.
            AudioPlaybackService.Owner = new WeakReference<MainActivity>(this);
            Intent intent = new(this, typeof(AudioPlaybackService));
            // From API 26, a service that must keep running in the background is started with
            // StartForegroundService.
            if (OperatingSystem.IsAndroidVersionAtLeast(26)) StartForegroundService(intent); else StartService(intent);
            return true;
        }
        catch
        {
            status.Text = "Background audio could not start. Keep EvvaDex open to listen.";
            return false;
        }
    }

    void EndBackgroundAudio()
    {
        StopService(new Intent(this, typeof(AudioPlaybackService)));
    }

    void CancelChannelGuideRows(bool clearCache = false)
    {
        // The generation is raised before the token is cancelled, so loads still finishing see the
        // mismatch and drop their results.
        channelGuideGeneration++;
        channelGuidePage?.Cancel(); channelGuidePage?.Dispose(); channelGuidePage = null;
        // Pending ids are cleared so the same channels can be requested again under the new
        // generation.
        channelGuidePending.Clear();
        if (clearCache) channelGuideCache = new AndroidChannelGuideCache();
    }

    void ResetChannelGuideRows()
    {
        CancelChannelGuideRows();
        channelGuideRows.Clear();
        // A new page token is made only for Live TV in IPTV mode with a connected provider and
        // library; otherwise guide rows stay off.
        if (mode == LibraryMode.Iptv && providerSection == "Live TV" && provider != null && providerLibrary != null)
            channelGuidePage = new();
    }

    bool AddChannelGuideRow(View row, LinearLayout text, LibraryItem item)
    {
        if (channelGuidePage == null) return false;
        // The channel is found by matching its stream URI to the item's location. When nothing
        // matches, the row gets no guide line and false is returned.
        IptvChannel channel = providerLibrary.Live.Channels.FirstOrDefault(c => c.Stream.AbsoluteUri == item.Location);
        if (channel == null) return false;
        TextView guide = Label("Now / Next: loading when visible…", 12f, muted);
        guide.SetMaxLines(2); guide.Ellipsize = TextUtils.TruncateAt.End;
        text.AddView(guide);
        channelGuideRows.Add((row, guide, channel));
        return true;
    }

    void UpdateVisibleChannelGuide()
    {
        if (!channelGuideForeground || destroyed || fullscreen || mode != LibraryMode.Iptv || channelGuidePage == null || provider == null) return;
        using Rect visible = new();
        foreach ((View row, TextView guide, IptvChannel channel) in channelGuideRows)
        {
            // Rows that are off screen or have zero visible height are skipped, so only what the
            // user can see is requested.
            if (!row.GetGlobalVisibleRect(visible) || visible.Height() <= 0) continue;
            string id = channel.ProviderStreamId;
            if (string.IsNullOrEmpty(id)) continue;
            // Cached data is shown at once. Otherwise a load starts only when fewer than two are
            // in flight and the id is not already pending. For example, with three visible
            // uncached rows, two loads start and the third waits for a later update call.
            if (channelGuideCache.TryGet(id, Environment.TickCount64, out IReadOnlyList<IptvProgramme> summary))
                guide.Text = AndroidChannelGuideCache.Summary(summary, DateTimeOffset.UtcNow);
            else if (channelGuideRequests < 2 && channelGuidePending.Add(id))
            {
                channelGuideRequests++;
                // The task is not awaited; its failures are caught inside, and it receives the
                // generation and provider current at this moment.
                _ = LoadChannelGuideRow(guide, channel, channelGuideGeneration, provider, channelGuidePage.Token);
            }
        }
    }

    async Task LoadChannelGuideRow(TextView label, IptvChannel channel, int generation, AndroidProvider session, CancellationToken token)
    {
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The 15-second deadline is linked to the page token, so either a timeout or a page reset
        // ends the request.
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        IReadOnlyList<IptvProgramme> programmes = null;
        // A timeout or any other failure leaves programmes null, and that null is still passed to
        // the cache and the summary below.
        try { programmes = await session.GuideAsync(channel, deadline.Token); }
        catch { }
        finally
        {
            // The in-flight count is lowered for stale loads too, otherwise old requests would
            // keep using up the limit of two.
            channelGuideRequests--;
            if (generation == channelGuideGeneration)
            {
                channelGuidePending.Remove(channel.ProviderStreamId);
                // Results are dropped when the activity is destroyed, the page was cancelled or
                // the provider has changed since the load began.
                if (!destroyed && !token.IsCancellationRequested && provider == session)
                {
                    channelGuideCache.Put(channel.ProviderStreamId, programmes, Environment.TickCount64, DateTimeOffset.UtcNow);
                    label.Text = AndroidChannelGuideCache.Summary(programmes, DateTimeOffset.UtcNow);
                    label.ContentDescription = label.Text;
                }
            }
        }
    }
    /// <summary>
    /// Provider data is kept in the no-backup directory and passed through ProviderProtection under
    /// a fixed name.
    /// </summary>
    SavedProviderStore ProviderStore => new(Path.Combine(NoBackupFilesDir.AbsolutePath, "provider-v1.bin"), new ProviderProtection("evvadex-provider-v1"));
    string LibraryPath => Path.Combine(FilesDir.AbsolutePath, "local-library-v1.json");
    /// <summary>
    /// Collects, with ordinal comparison, the URIs this app still holds a persisted read permission
    /// for, so the saved snapshot can take the current grants into account.
    /// </summary>
    HashSet<string> ReadGrants() => ContentResolver.PersistedUriPermissions.Where(p => p.IsReadPermission && p.Uri != null).Select(p => p.Uri.ToString()).ToHashSet(StringComparer.Ordinal);

    void SaveLibrary()
    {
        // No save is attempted while library saving is turned off.
        if (!canSaveLibrary) return;
        // A failed save is reported in the status line rather than thrown.
        try { SavedLibraryStore.Save(LibraryPath, SavedLibraryStore.Snapshot(local, queue, ReadGrants())); }
        catch { status.Text = "Could not save this library change. Existing saved data has been kept."; }
    }
}
