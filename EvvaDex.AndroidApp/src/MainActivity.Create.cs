/*
 * Builds the activity's entire view tree in code: a header, a navigation row with one button per
 * section, and a workspace that holds a library pane and a player pane. It then creates the
 * ExoPlayer (wrapped in a licence-checking player when licensing is required), starts a media
 * session, selects Media mode, restores the saved library and queue, and starts the ticker loops.
 * SelectMode switches which control groups are visible, cancels loads that belong to other modes,
 * resets the search, category and page, and redraws. Filtered picks the item source for the
 * current mode and applies the search text and category to it; RenderLibrary and the paging
 * buttons read the shared mode, page, category and search fields.
 */
using Android.App;
using Android.OS;
using Android.Media.Session;
using Android.Views;
using Android.Widget;
using Android.Window;
using AndroidX.Media3.Common;
using AndroidX.Media3.ExoPlayer;
using AndroidX.Media3.UI;
using EvvaDex.Android.Foundation;

namespace EvvaDex.AndroidApp;

public sealed partial class MainActivity : Activity
{
    protected override void OnCreate(Bundle? state)
    {
        base.OnCreate(state);
        // When the licence check fails, the licence screen opens and the method returns before
        // root, the player or the media session is created, so none of the later fields are set on
        // this path.
        if (!AndroidLicenceRuntime.Allowed) { OpenLicence(manage: false); return; }
        LoadAppearance();
        Window?.SetSoftInputMode(SoftInput.AdjustResize);
        root = Column();
        root.SetPadding(Dp(20), Dp(12), Dp(20), Dp(12));
        // The inset listener receives the same horizontal and vertical padding values that
        // SetPadding uses on the line above.
        root.SetOnApplyWindowInsetsListener(new SafeInsets(Dp(20), Dp(12)));
        root.Background = ThemeSurface();

        header = Row();
        var brand = new ImageView(this);
        brand.SetImageResource(Resource.Mipmap.ic_launcher);
        header.AddView(brand, new LinearLayout.LayoutParams(Dp(48), Dp(48)));
        var titles = Column();
        titles.AddView(Label(AndroidBuildIdentity.Title, 27, global::Android.Graphics.Color.White));
        titles.AddView(Label("YOUR MEDIA. YOUR WAY.", 10, accent));
        // A width of 0 with weight 1 lets the titles column take all the spare header width, which
        // pushes the badge and the buttons to the end of the row.
        header.AddView(titles, new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.WrapContent, 1));
        var buildLabel = Label(AndroidBuildIdentity.Badge, 10, muted);
        buildLabel.Gravity = GravityFlags.CenterVertical;
        header.AddView(buildLabel);
        appearanceButton = Button("Appearance", ChooseAppearance);
        header.AddView(appearanceButton, new LinearLayout.LayoutParams(Dp(118), Dp(44))
        {
            LeftMargin = Dp(10)
        });
        // The Licence button exists only when licensing is required, and it opens the licence
        // screen with manage: true, unlike the startup gate.
        if (AndroidLicenceRuntime.Required)
            header.AddView(Button("Licence", () => OpenLicence(manage: true)), new LinearLayout.LayoutParams(Dp(100), Dp(44)));
        root.AddView(header);

        navigation = Row();
        foreach (var section in Sections)
        {
            // Each button's index in the row is its section index, which ChooseSection and the
            // selection highlight in SelectMode rely on.
            var index = navigation.ChildCount;
            // index is a fresh local in each iteration, so each lambda captures its own section
            // number rather than the final child count.
            var button = Button(section, () => ChooseSection(index));
            navigation.AddView(button, new LinearLayout.LayoutParams(0, Dp(52), 1) { RightMargin = Dp(6), TopMargin = Dp(12), BottomMargin = Dp(12) });
        }
        root.AddView(navigation);

        workspace = Row();
        libraryPane = Column();
        libraryPane.SetPadding(Dp(14), Dp(12), Dp(14), Dp(12));
        libraryPane.Background = Panel();
        var sourceButtons = Row();
        sourceButtons.AddView(Button("Open media", OpenMedia), new LinearLayout.LayoutParams(0, Dp(48), 1));
        sourceButtons.AddView(Button("Open URL", OpenAddress), new LinearLayout.LayoutParams(0, Dp(48), 1) { LeftMargin = Dp(6) });
        libraryPane.AddView(sourceButtons);
        providerControls = Column();
        var loginRow = Row();
        loginRow.AddView(Button("Provider login", OpenProviderLogin), new LinearLayout.LayoutParams(0, Dp(44), 1));
        loginRow.AddView(Button("Disconnect", DisconnectProvider), new LinearLayout.LayoutParams(0, Dp(44), 1));
        providerControls.AddView(loginRow);
        var sectionRow = Row();
        foreach (var section in new[] { "Live TV", "Movies", "Series" })
        {
            // The foreach variable is scoped to each iteration, so each button passes its own
            // label, such as "Movies", to ShowProviderSection.
            var button = Button(section, () => ShowProviderSection(section));
            sectionButtons.Add(button);
            sectionRow.AddView(button, new LinearLayout.LayoutParams(0, Dp(44), 1));
        }
        providerControls.AddView(sectionRow);
        var providerActions = Row();
        providerActions.AddView(Button("Refresh", () => RefreshIptv()), new LinearLayout.LayoutParams(0, Dp(44), 1));
        providerActions.AddView(Button("Now / Next", () => ShowIptvProgrammeGuideAsync()), new LinearLayout.LayoutParams(0, Dp(44), 1));
        // One Cancel button stops both a pending provider reconnect and any running IPTV browse.
        providerActions.AddView(Button("Cancel", () => { CancelProviderReconnect(); CancelIptvBrowse(); }), new LinearLayout.LayoutParams(0, Dp(44), 1));
        providerControls.AddView(providerActions);
        BuildIptvCompatibility();
        libraryPane.AddView(providerControls);
        BuildMediaBrowserControls();
        BuildJukeboxControls();
        BuildKaraokeControls();
        BuildRadioControls();
        BuildPodcastControls();

        search = new EditText(this) { TextSize = 16 };
        search.SetSingleLine();
        search.SetTextColor(global::Android.Graphics.Color.White);
        search.SetHintTextColor(muted);
        search.SetPadding(Dp(12), Dp(6), Dp(12), Dp(6));
        search.Background = FocusBackground();
        // Every text edit resets page to 0 before redrawing. Without the reset, a later page could
        // lie past the end of the shorter filtered list.
        search.TextChanged += (_, _) => { page = 0; RenderLibrary(); };
        libraryPane.AddView(search, new LinearLayout.LayoutParams(-1, Dp(48)) { TopMargin = Dp(10), BottomMargin = Dp(8) });
        categories = Button("All categories ▾", ChooseCategory);
        libraryPane.AddView(categories, new LinearLayout.LayoutParams(-1, Dp(44)));
        count = Label("", 12, muted);
        libraryPane.AddView(count);
        var rowsScroll = new ScrollView(this) { FillViewport = true };
        mediaScroll = rowsScroll;
        // Infinite scroll for the modern library: once the viewport bottom comes within 160 dp of
        // the rows' end, 80 more items are shown. For example, with rows 3000 px tall, a viewport
        // 800 px tall and Dp(160) = 480, a ScrollY of 1800 gives 2600 >= 2520 and triggers the
        // step. ScrollY > 0 stops it from firing at the top when the content is short.
        rowsScroll.ScrollChange += (_, _) =>
        {
            if (IsModernLibrary && rowsScroll.ScrollY > 0 &&
                rowsScroll.ScrollY + rowsScroll.Height >= rows.Height - Dp(160) &&
                mediaVisible < 2000)
            {
                mediaVisible += 80;
                RenderLibrary();
            }
        };
        rows = Column();
        rowsScroll.AddView(rows);
        // A height of 0 with weight 1 makes the list fill whatever space is left between the count
        // label and the paging row.
        libraryPane.AddView(rowsScroll, new LinearLayout.LayoutParams(-1, 0, 1));
        var paging = Row();
        mediaPaging = paging;
        // Previous clamps at page 0 but still redraws.
        paging.AddView(Button("Previous", () => { page = Math.Max(0, page - 1); RenderLibrary(); }), new LinearLayout.LayoutParams(0, Dp(44), 1));
        // A page holds 50 items, and Next advances only if another page exists. With BrowseCount()
        // = 120, page 1 goes to 2 because 100 < 120. On page 2 it stays, because 150 is not below
        // 120.
        paging.AddView(Button("Next page", () => { if ((page + 1) * 50 < BrowseCount()) page++; RenderLibrary(); }), new LinearLayout.LayoutParams(0, Dp(44), 1));
        libraryPane.AddView(paging);

        workspace.AddView(libraryPane, new LinearLayout.LayoutParams(0, -1, 1) { RightMargin = Dp(12) });

        var playerPane = Column();
        playerPane.SetPadding(Dp(12), Dp(10), Dp(12), Dp(10));
        playerPane.Background = Panel();
        nowPlaying = Label("Choose something to play", 18, global::Android.Graphics.Color.White);
        playerPane.AddView(Label("NOW PLAYING", 11, accent));
        playerPane.AddView(nowPlaying, new LinearLayout.LayoutParams(-1, Dp(44)));
        screen = new FrameLayout(this);
        // The playback controller hides itself after 4000 ms without interaction.
        playerView = new PlayerView(this) { ControllerShowTimeoutMs = 4000 };
        // The exit button starts hidden. It sits at the top right of fullscreenHost, which is not
        // attached to screen here.
        fullscreenExit = Button("Exit fullscreen", () => SetFullscreen(false));
        fullscreenExit.ContentDescription = "Exit fullscreen and return to browsing";
        fullscreenExit.Visibility = ViewStates.Gone;
        fullscreenHost = new FrameLayout(this);
        fullscreenHost.AddView(fullscreenExit, new FrameLayout.LayoutParams(Dp(180), Dp(48), GravityFlags.End | GravityFlags.Top)
        {
            TopMargin = Dp(24),
            RightMargin = Dp(24)
        });
        playerView.SetControllerVisibilityListener(new FullscreenControls(this));
        screen.AddView(playerView, new FrameLayout.LayoutParams(-1, -1));
        BuildCdgSurface();
        BuildJukeboxDisplay();
        playerPane.AddView(screen, new LinearLayout.LayoutParams(-1, 0, 1));
        transport = Row();
        transport.AddView(Button("Play / Pause", TogglePlayback), new LinearLayout.LayoutParams(0, Dp(50), 1));
        transport.AddView(Button("Stop", StopPlayback), new LinearLayout.LayoutParams(0, Dp(50), 1));
        transport.AddView(Button("Full screen", () => SetFullscreen(true)), new LinearLayout.LayoutParams(0, Dp(50), 1));
        playerPane.AddView(transport);
        var queueRow = Row();
        queueRow.AddView(Button("Queue", ShowQueue), new LinearLayout.LayoutParams(0, Dp(46), 1));
        queueRow.AddView(Button("Play next", PlayNext), new LinearLayout.LayoutParams(0, Dp(46), 1));
        playerPane.AddView(queueRow);
        BuildMediaDeckControls(playerPane);
        status = Label("Private prototype • no media or subscriptions included", 12, muted);
        playerPane.AddView(status, new LinearLayout.LayoutParams(-1, Dp(56)));
        // Weights of 1 and 1.35 give the player pane about 57% of the workspace width (1.35 /
        // 2.35).
        workspace.AddView(playerPane, new LinearLayout.LayoutParams(0, -1, 1.35f));

        root.AddView(workspace, new LinearLayout.LayoutParams(-1, 0, 1));
        // BuildStreamStage receives rows that were built above, so it has to run after they exist.
        BuildStreamStage(sourceButtons, loginRow, sectionRow, providerActions, playerPane, queueRow);
        BuildPhoneLayout();
        BuildLibraryLanding();
        mediaNext = Button("▸▸", PlayNext);
        mediaNext.ContentDescription = "Play next track";
        // Relies on iptvDeck having been set by the build steps above.
        iptvDeck.AddView(mediaNext, new LinearLayout.LayoutParams(Dp(44), Dp(44)));
        mediaMiniCover = new ImageView(this);
        mediaMiniCover.SetImageResource(Resource.Mipmap.ic_launcher);
        mediaMiniCover.SetScaleType(ImageView.ScaleType.CenterCrop);
        // Inserting at index 1 makes the cover the deck's second child, ahead of mediaNext, which
        // was appended on the line before.
        iptvDeck.AddView(mediaMiniCover, 1, new LinearLayout.LayoutParams(Dp(40), Dp(40)) { RightMargin = Dp(8) });
        SetContentView(root);
        // The back-invoked callback is registered only on API 33 and newer. On older versions
        // nothing is registered here.
        if (OperatingSystem.IsAndroidVersionAtLeast(33))
        {
            systemBack = new SystemBack(this);
            OnBackInvokedDispatcher.RegisterOnBackInvokedCallback(IOnBackInvokedDispatcher.PriorityDefault, systemBack);
        }

        // A null result from Build throws at once, so the rest of the method can treat player as
        // non-null.
        player = new ExoPlayerBuilder(ApplicationContext).Build()
            ?? throw new InvalidOperationException("Player could not be created.");
        // Network wake mode keeps the CPU and Wi-Fi awake while media plays.
        player.SetWakeMode(C.WakeModeNetwork);
        // Passing true lets ExoPlayer manage audio focus for media usage.
        player.SetAudioAttributes(new AudioAttributes.Builder().SetUsage(C.UsageMedia)
            .SetContentType(C.AudioContentTypeMusic).Build(), true);
        if (AndroidLicenceRuntime.Required)
        {
            // The predicate is evaluated each time it is called, so the controls stop working once
            // the licence lapses or licenceLeaving is set. The raw player is never given to the
            // view on this path.
            controlsPlayer = new LicensedControlsPlayer(player, () => AndroidLicenceRuntime.Allowed && !licenceLeaving);
            playerView.Player = controlsPlayer;
        }
        else playerView.Player = player;
        mediaSession = new MediaSession(this, "EvvaDex");
        mediaSession.SetCallback(new SessionCommands(this));
        mediaSession.Active = true;

        // Selecting Media sets mode, visibility and the search hint before the saved items arrive.
        // The RenderLibrary call below then redraws with the restored items.
        SelectMode(LibraryMode.Media);
        try
        {
            // Load receives the current grants from ReadGrants.
            var saved = SavedLibraryStore.Load(LibraryPath, ReadGrants());
            local.AddRange(saved.Library);
            queue.AddRange(saved.Queue);
            RenderLibrary();
            // The status message changes only when at least one local item was restored. Otherwise
            // the Media mode text set by SelectMode stays.
            if (local.Count > 0) status.Text = $"Restored {local.Count} local items and {queue.Count} queued. Playback stays stopped.";
        }
        catch { canSaveLibrary = false; status.Text = "Saved library could not be read; it has been left untouched. This session will not overwrite it."; }
        RestoreKaraoke();
        ApplySize();
        ApplyAppearance();
        // mainReady is set only after every view, the player and the session exist.
        mainReady = true;
        // Tick and DrawCdg are posted to the same ticker.
        ticker.Post(Tick);
        ticker.Post(DrawCdg);
        RestoreProviderConnection();
    }

    void SelectMode(LibraryMode next)
    {
        // An IPTV browse is cancelled on every mode change, including a reselect of Iptv.
        CancelIptvBrowse();
        // Radio and podcast loads are cancelled only when switching away from their modes.
        if (next != LibraryMode.Radio) radioLoading?.Cancel();
        if (next != LibraryMode.Podcasts) podcastLoading?.Cancel();
        // The cabinet is left only on a transition out of Jukebox, not when Jukebox is reselected.
        if (mode == LibraryMode.Jukebox && next != LibraryMode.Jukebox) LeaveJukeboxCabinet();
        mode = next; phoneBrowseExpanded = phonePlayerExpanded = false;
        ApplyStreamStage();
        category = null;
        providerControls.Visibility = next == LibraryMode.Iptv ? ViewStates.Visible : ViewStates.Gone;
        radioControls.Visibility = next == LibraryMode.Radio ? ViewStates.Visible : ViewStates.Gone;
        podcastControls.Visibility = next == LibraryMode.Podcasts ? ViewStates.Visible : ViewStates.Gone;
        // The media deck controls are shown for Media, Jukebox, Radio and Podcasts, and hidden for
        // Iptv and Karaoke. mediaControls appears only in Media.
        mediaControls.Visibility = mediaDeckControls.Visibility = next == LibraryMode.Media ? ViewStates.Visible : ViewStates.Gone;
        if (next == LibraryMode.Jukebox || next == LibraryMode.Radio ||
            next == LibraryMode.Podcasts) mediaDeckControls.Visibility = ViewStates.Visible;
        jukeboxControls.Visibility = next == LibraryMode.Jukebox ? ViewStates.Visible : ViewStates.Gone;
        karaokeControls.Visibility = next == LibraryMode.Karaoke ? ViewStates.Visible : ViewStates.Gone;
        ApplyJukeboxFinish(); UpdateJukeboxDisplay();
        // In Iptv mode the hint uses the current provider section in lower case, so "Movies" gives
        // "Search movies".
        page = 0; search.Hint = next == LibraryMode.Iptv ? "Search " + providerSection.ToLowerInvariant() :
            next == LibraryMode.Jukebox ? "Search your music" :
            next == LibraryMode.Karaoke ? "Search karaoke songs" :
            next == LibraryMode.Podcasts ? "Podcast name or topic" :
            next == LibraryMode.Radio ? "Station name or genre" : "Search music and video";
        // The highlight matches a navigation child's index to the mode's section index.
        for (var index = 0; index < navigation.ChildCount; index++) navigation.GetChildAt(index)!.Selected = index == SectionIndex(next);
        // Clearing the text can also run the TextChanged handler from OnCreate, which resets page
        // and redraws.
        search.Text = "";
        status.Text = next == LibraryMode.Iptv
            ? (provider == null
                ? "Connect your authorised HTTPS provider or open an M3U playlist. Remembered connections restore on startup."
                : "Provider connected. Choose a channel, movie or series.")
            : next == LibraryMode.Radio
                ? "Choose Popular, UK stations, Search directory or Favourites. HTTPS stations only; no automatic playback."
                : next == LibraryMode.Podcasts
                    ? "Search Apple Podcasts or open Following. HTTPS publisher feeds and episodes only."
                : next == LibraryMode.Karaoke
                    ? "MP3 + CDG and video karaoke • optional singer names • start each singer manually. Microphone/pitch controls are not included yet."
                    : next == LibraryMode.Jukebox
                        ? "Browse albums or songs. Read music tags to group existing files into albums. Select a song for queue/play options."
                        : "Local files and their queue are remembered when access can be retained. Online sources remain session-only.";
        // Redraws after the category and search are cleared and the page is reset, so the new mode
        // starts unfiltered on its first page.
        RenderLibrary();
        // The jukebox cabinet opens only outside the short phone layout.
        if (next == LibraryMode.Jukebox && !IsShortPhoneLayout)
        {
            EnterJukeboxCabinet();
        }
        if (next == LibraryMode.Radio) OpenRadioDefault();
        if (next == LibraryMode.Podcasts) OpenPodcastDefault();
        // A loaded provider library shows Live TV. A pending reconnect only updates the status.
        // Otherwise a saved connection is restored.
        if (next == LibraryMode.Iptv)
        {
            if (providerLibrary != null) ShowProviderSection("Live TV");
            else if (providerReconnect != null) status.Text = "Loading your saved provider’s channels…";
            else RestoreProviderConnection();
        }
        // Sizing runs last, after every visibility change above.
        ApplySize();
    }

    IReadOnlyList<LibraryItem> Filtered()
    {
        // Podcasts, Radio and Karaoke build their lists on demand, then apply the search text and
        // the category.
        if (mode == LibraryMode.Podcasts)
        {
            var podcasts = PodcastItems().ToList();
            return AndroidLibrary.InCategory(AndroidLibrary.Filter(podcasts,
                mode, search.Text ?? ""), category);
        }
        if (mode == LibraryMode.Radio)
        {
            var stations = RadioItems().ToList();
            return AndroidLibrary.InCategory(AndroidLibrary.Filter(stations,
                mode, search.Text ?? ""), category);
        }
        if (mode == LibraryMode.Karaoke)
        {
            var karaoke = KaraokeItems().ToList();
            // Karaoke items are filtered with Media mode rules, not Karaoke rules.
            return AndroidLibrary.InCategory(AndroidLibrary.Filter(karaoke,
                LibraryMode.Media, search.Text ?? ""), category);
        }
        // Iptv reads channels, and every other mode reaches this point with local items. In Media
        // mode, an open media folder replaces them with folderMedia.
        IEnumerable<LibraryItem> source = mode == LibraryMode.Iptv ? channels : local;
        if (mode == LibraryMode.Media && mediaFolder != null) source = folderMedia;
        var filtered = AndroidLibrary.InCategory(AndroidLibrary.Filter(source,
            mode, search.Text ?? ""), category);
        // Only Media results go through MediaLibrary.Browse with mediaFilter and mediaDescending.
        // Iptv and Jukebox results are returned as filtered.
        return mode == LibraryMode.Media ? MediaLibrary.Browse(filtered, mediaFilter, mediaDescending) :
            filtered;
    }
}
