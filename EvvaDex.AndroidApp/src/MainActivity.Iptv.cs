/*
 * Lets the user browse a storage-access folder for audio and video, refresh an IPTV provider
 * catalogue without stopping playback, opt in to HTTP playback for IPTV streams, and restyle the
 * screen into the IPTV "StreamStage" layout. OpenMediaFolder lists documents on a background
 * thread and applies the result on the UI thread only if it is still the current load. RefreshIptv
 * merges a fresh catalogue into the previous one and puts back the user's place. The compatibility
 * choice is stored as a preference, and while it is on a live session token feeds the data source
 * that SetPlaybackItem builds. BuildStreamStage moves views once, ApplyStreamStage switches layout
 * and styling when the mode changes, and UpdateStreamStage refreshes the live labels. Shared
 * fields such as folderLoading, iptvRefresh, iptvCompatibilitySession and streamStageApplied tie
 * these methods together.
 */
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Provider;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.Media3.Common;
using AndroidX.Media3.ExoPlayer.Source;
using EvvaDex.Android.Foundation;
using Uri = global::Android.Net.Uri;

namespace EvvaDex.AndroidApp;

public sealed partial class MainActivity : Activity
{
    async Task OpenMediaFolder(string tree, string directory)
    {
        // A newer folder request cancels the older one; the older one then sees its own token
        // cancelled or folderLoading replaced, and drops its results.
        folderLoading?.Cancel();
        // The 20-second timeout covers the whole listing, because the loop below checks this token
        // on every row.
        using var operation = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        folderLoading = operation;
        status!.Text = "Reading folder…";
        try
        {
            var entries = await Task.Run(() =>
            {
            var media = new List<LibraryItem>();
            var children = new List<(string Name, string DocumentUri)>();
            var treeUri = Uri.Parse(tree);
            // Children are addressed through the granted tree URI, so any folder inside the tree
            // can be listed with only the tree permission.
            var childrenUri = DocumentsContract.BuildChildDocumentsUriUsingTree(
                treeUri, DocumentsContract.GetDocumentId(Uri.Parse(directory)));
            using var cursor = ContentResolver!.Query(
                childrenUri, ["document_id", "_display_name", "mime_type"], null, null, null);
            var inspected = 0;
            // The check runs before the post-increment, so at most 2,000 rows are read: row 2,000
            // is read when inspected is 1999, and the next test 2000 < 2000 fails.
            while (inspected++ < 2000 && cursor?.MoveToNext() == true)
            {
                // A timeout or a newer request throws here and ends in the general catch below.
                operation.Token.ThrowIfCancellationRequested();
                var childUri = DocumentsContract
                    .BuildDocumentUriUsingTree(treeUri, cursor.GetString(0)!)
                    .ToString()!;
                var displayName = AndroidLibrary.SafeTitle(cursor.GetString(1));
                var mime = cursor.GetString(2) ?? "";
                // Only directories and audio/video MIME types are kept; other documents are
                // skipped but still count toward the 2,000-row limit.
                if (mime == DocumentsContract.Document.MimeTypeDir)
                    children.Add((displayName, childUri));
                else if (mime.StartsWith("audio/") || mime.StartsWith("video/"))
                    media.Add(new(displayName, childUri, "Media folder",
                        mime.StartsWith("audio/"), null));
            }
            return (Media: media, Children: children);
            }, operation.Token);
            // Results are dropped if the activity is gone, the load timed out, a newer load
            // replaced this one, or the user left Media mode.
            if (destroyed || operation.IsCancellationRequested
                || folderLoading != operation || mode != LibraryMode.Media) return;
            mediaFolder = directory;
            mediaTree = tree;
            mediaAllFiles = false;
            folderMedia.Clear();
            folderMedia.AddRange(entries.Media);
            childFolders.Clear();
            // Subfolders are sorted by name without regard to case; media files keep the order the
            // provider returned them in.
            childFolders.AddRange(entries.Children.OrderBy(
                folder => folder.Name, StringComparer.OrdinalIgnoreCase));
            foreach (var file in folderMedia)
            {
                // Each file joins the saved local library unless its Location is already there or
                // the library holds 2,000 items, so browsing the same folder twice adds no
                // duplicates.
                if (local.Count < 2000 && !local.Any(item => item.Location == file.Location))
                    local.Add(file);
            }
            SaveLibrary();
            // Paging and the search filter are reset so the new folder's listing starts on its
            // first page, unfiltered.
            page = 0;
            search!.Text = "";
            RenderLibrary();
            status.Text = $"{folderMedia.Count} media files · {childFolders.Count} subfolders. Browse limit: 2,000 entries per folder.";
        }
        catch
        {
            // Only the current load reports a failure; a superseded load fails without touching
            // the status text.
            if (!destroyed && folderLoading == operation)
                status!.Text = "Folder unavailable. Reconnect storage or choose Add folder to grant access again.";
        }
        finally
        {
            // The field is cleared only if no newer load has replaced it since this one started.
            if (folderLoading == operation) folderLoading = null;
        }
    }

    /// <summary>
    /// Cancelling does not null iptvRefresh; RefreshIptv's finally block does that once its await
    /// returns. Only clearGuide forgets the guide channel and its programmes.
    /// </summary>
    void CancelIptvBrowse(bool clearGuide = false)
    {
        CancelChannelGuideRows(clearGuide);
        iptvRefresh?.Cancel();
        iptvGuideLoading?.Cancel();
        if (clearGuide)
        {
            guideChannel = null;
            guideProgrammes = [];
        }
    }

    async Task RefreshIptv()
    {
        // Refresh needs a connected provider session with a loaded catalogue, runs at most once at
        // a time, and never overlaps an unfinished provider request in loading.
        if (provider is null || providerLibrary is null)
        {
            status!.Text = "Connect your provider first. For M3U, reopen its HTTPS address to reload the playlist.";
            return;
        }
        if (iptvRefresh is not null)
        {
            status!.Text = "Refresh is already running. Cancel stops it.";
            return;
        }
        if (loading is not null && !loading.IsCancellationRequested)
        {
            status!.Text = "Finish or cancel the current provider request before refreshing.";
            return;
        }
        // The session and catalogue are captured before the await, so a disconnect or reconnect
        // during the load is detected below, and the old catalogue is kept to merge with the new
        // one.
        var session = provider;
        var previous = providerLibrary;
        // The field is set so CancelIptvBrowse can stop this request; the 90-second timeout ends
        // it otherwise.
        var operation = iptvRefresh = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        status!.Text = "Refreshing provider catalogue… Playback continues. Cancel stops this request.";
        try
        {
            var fresh = await session.LoadAsync(operation.Token);
            // If the provider changed, the mode switched or the request was cancelled, the fresh
            // data is discarded and the old catalogue stays.
            if (destroyed || operation.IsCancellationRequested
                || provider != session || mode != LibraryMode.Iptv) return;
            // Section, category, search text and page are captured before ShowProviderSection runs
            // and written back after it, so the user stays where they were.
            var section = providerSection;
            var selectedCategory = category;
            var query = search!.Text ?? "";
            var selectedPage = page;
            providerLibrary = AndroidIptvPresentation.MergeRefresh(previous, fresh);
            // The guide cache is replaced so programme data from the old catalogue is not reused.
            channelGuideCache = new();
            ShowProviderSection(section);
            // Preserve the same group only if it survived the fresh catalogue.
            category = selectedCategory is not null
                && channels.Any(item => item.Group == selectedCategory)
                    ? selectedCategory : null;
            search.Text = query;
            // The page is restored without checking it against the new catalogue size.
            page = selectedPage;
            RenderLibrary();
            status.Text = "Catalogue refreshed; playback unchanged. " + fresh.Notice;
        }
        catch (OperationCanceledException)
        {
            if (!destroyed && mode == LibraryMode.Iptv && provider == session)
                status!.Text = "Refresh cancelled or timed out. Previous catalogue retained.";
        }
        catch (Exception failure)
        {
            if (!destroyed && mode == LibraryMode.Iptv && provider == session)
                status!.Text = ProviderFailure.Message(failure) + " Previous catalogue retained.";
        }
        finally
        {
            // The field is cleared only if it still refers to this request; the token source is
            // disposed either way.
            if (iptvRefresh == operation) iptvRefresh = null;
            operation.Dispose();
        }
    }

    void BuildIptvCompatibility()
    {
        // Turning the option off takes one tap, but turning it on needs the confirmation dialog,
        // and only its positive button enables it.
        iptvCompatibilityButton = Button("Stream compatibility: OFF", () =>
        {
            if (iptvCompatibilitySession is not null)
            {
                SaveIptvCompatibilityChoice(false);
                return;
            }
            new AlertDialog.Builder(this)!
                .SetTitle("Allow unencrypted IPTV streams?")
                .SetMessage("Some providers redirect video to HTTP. This allows HTTP video and related media requests for IPTV only. Stream addresses may contain your provider credentials or tokens, which could be visible to others on the network.\n\nLogin, licensing and other modules remain HTTPS-only. Certificate checks remain enabled. Your choice will be remembered on this device until you turn it off, including after reconnecting or restarting.")
                .SetNegativeButton("Cancel", (_, _) => {})
                .SetPositiveButton("Enable and remember",
                    (_, _) => SaveIptvCompatibilityChoice(true))
                .Show();
        });
        providerControls!.AddView(iptvCompatibilityButton);
        // The button's starting text and session come from the stored preference.
        RestoreIptvCompatibilityChoice();
    }

    void SaveIptvCompatibilityChoice(bool enabled)
    {
        // Disabling tears down the session before saving, so compatibility playback stops even if
        // the save fails.
        if (!enabled) DisableIptvCompatibility();
        try
        {
            new IptvCompatibilityPreference(this, "iptv-compatibility-v1").Save(enabled);
            // After saving, the state is rebuilt from the stored preference, so the button shows
            // what was actually persisted.
            RestoreIptvCompatibilityChoice();
            status!.Text = enabled
                ? "IPTV compatibility enabled and remembered. Select a channel to play."
                : "IPTV compatibility OFF and remembered.";
        }
        catch
        {
            status!.Text = "Could not save compatibility choice. Compatibility is OFF for now; check the setting after restarting.";
            DisableIptvCompatibility();
        }
    }

    void RestoreIptvCompatibilityChoice()
    {
        // Disabling first cancels and disposes any old session and stops compatibility playback,
        // so every enable starts with a new token.
        DisableIptvCompatibility();
        if (new IptvCompatibilityPreference(this, "iptv-compatibility-v1").Load())
        {
            iptvCompatibilitySession = new();
            iptvCompatibilityButton!.Text = "Stream compatibility: ON (HTTP allowed)";
        }
    }

    void DisableIptvCompatibility()
    {
        // Cancelling the token ends data sources built with it in SetPlaybackItem; the player is
        // then stopped and cleared so it does not keep a source bound to that dead token.
        iptvCompatibilitySession?.Cancel();
        iptvCompatibilitySession?.Dispose();
        iptvCompatibilitySession = null;
        if (playingCompatibility)
        {
            StopPlayback();
            player?.ClearMediaItems();
            playingCompatibility = false;
        }
        if (iptvCompatibilityButton is not null)
            iptvCompatibilityButton.Text = "Stream compatibility: OFF";
    }

    void SetPlaybackItem(LibraryItem item)
    {
        var mediaItem = MediaItem.FromUri(Uri.Parse(item.Location)!)!;
        // The flag records which path was taken, so DisableIptvCompatibility knows whether the
        // current playback must be stopped.
        playingCompatibility = IptvCompatibilityStream.Eligible(
            iptvCompatibilitySession is not null, mode, item.Location, channels);
        if (playingCompatibility)
        {
            // Eligible items play through the compatibility data source factory, which gets the
            // session token; all other items use the player's default loading.
            player!.SetMediaSource(new DefaultMediaSourceFactory(
                new IptvCompatibilityDataSource.Factory(iptvCompatibilitySession!.Token))
                .CreateMediaSource(mediaItem)!);
        }
        else player!.SetMediaItem(mediaItem);
    }

    void BuildStreamStage(LinearLayout actions, LinearLayout connectionActions,
        LinearLayout tabs, LinearLayout browseActions, LinearLayout deck,
        LinearLayout queueActions)
    {
        // The layouts are kept for ApplyStreamStage, which toggles or restyles them when the mode
        // changes.
        generalOpenActions = actions;
        iptvTabs = tabs;
        iptvDeck = deck;
        iptvQueueActions = queueActions;
        originalCategoryBackground = categories!.Background;
        deckCaption = deck.GetChildAt(0);
        // Connection actions, browse actions and the compatibility button leave providerControls.
        // The button stays alive, because OpenIptvSettings reads its text and triggers its click.
        providerControls!.RemoveView(connectionActions);
        providerControls.RemoveView(browseActions);
        providerControls.RemoveView(iptvCompatibilityButton);
        providerControls.RemoveView(tabs);

        iptvToolbar = Row();
        iptvToolbar.SetGravity(GravityFlags.CenterVertical);
        var brand = Label("StreamStage", 20, global::Android.Graphics.Color.White);
        brand.SetTypeface(null, global::Android.Graphics.TypefaceStyle.Bold);
        iptvToolbar.AddView(brand, new LinearLayout.LayoutParams(Dp(140), Dp(52)));
        iptvToolbar.AddView(tabs, new LinearLayout.LayoutParams(0, Dp(48), 1));
        var menu = Button("⚙", OpenIptvSettings);
        menu.ContentDescription = "IPTV settings and options";
        iptvToolbar.AddView(menu, new LinearLayout.LayoutParams(Dp(52), Dp(48)) { LeftMargin = Dp(10) });
        // The toolbar goes just above the workspace; -1 and -2 in layout params are Android's
        // MATCH_PARENT and WRAP_CONTENT.
        root!.AddView(iptvToolbar, root.IndexOfChild(workspace), new LinearLayout.LayoutParams(-1, Dp(62)));

        iptvConnection = Label("Not connected", 12, muted);
        header!.AddView(iptvConnection, new LinearLayout.LayoutParams(-2, Dp(44)) { LeftMargin = Dp(12) });
        iptvVolume = Row();
        iptvVolume.SetGravity(GravityFlags.CenterVertical);
        iptvVolume.AddView(Label("Volume", 12, muted), new LinearLayout.LayoutParams(Dp(64), Dp(44)));
        iptvVolumeSlider = new(this) { Max = 100, Progress = 100 };
        iptvVolumeSlider.ContentDescription = "IPTV playback volume";
        iptvVolumeSlider.ProgressChanged += (_, e) =>
        {
            // Only user drags set the volume. Programmatic updates in UpdateStreamStage also raise
            // this event and must not feed back. Example: progress 40 gives a volume of 0.4.
            if (e.FromUser && player is not null) player.Volume = e.Progress / 100f;
        };
        iptvVolume.AddView(iptvVolumeSlider, new LinearLayout.LayoutParams(0, Dp(44), 1));
        // Both views are inserted at the index status has at that moment, so the final order is
        // volume, programme, status.
        deck.AddView(iptvVolume, deck.IndexOfChild(status));
        iptvProgramme = Label("Select a channel to see programme information", 14, muted);
        iptvProgramme.SetPadding(Dp(14), Dp(10), Dp(14), Dp(10));
        iptvProgramme.SetMaxLines(3);
        iptvProgramme.Ellipsize = TextUtils.TruncateAt.End;
        iptvProgramme.Background = IptvSurface();
        deck.AddView(iptvProgramme, deck.IndexOfChild(status),
            new LinearLayout.LayoutParams(-1, Dp(78)));
        BuildVodBrowser();
        BuildLiveCategories();
        ApplyStreamStage();
    }

    void OpenIptvSettings()
    {
        new AlertDialog.Builder(this)!
            .SetTitle("StreamStage settings")
            .SetItems(["Provider login", "Refresh channels", "Now / Next", iptvCompatibilityButton!.Text ?? "Stream compatibility", "Open playlist / stream", "Queue", "Play next queued item", "Cancel loading", "Disconnect"], (_, choice) =>
            {
                switch (choice.Which)
                {
                    case 0: OpenProviderLogin(); break;
                    case 1: _ = RefreshIptv(); break;
                    case 2: _ = ShowIptvProgrammeGuideAsync(); break;
                    // Choice 3 goes through the button's own handler, so the confirmation and off
                    // logic are the same as tapping it.
                    case 3: iptvCompatibilityButton.PerformClick(); break;
                    case 4: OpenAddress(); break;
                    case 5: ShowQueue(); break;
                    case 6: PlayNext(); break;
                    // Loading is cancelled without clearing the guide that is currently shown.
                    case 7: CancelProviderReconnect(); CancelIptvBrowse(); break;
                    case 8: DisconnectProvider(); break;
                }
            })
            .SetNegativeButton("Close", (_, _) => {})
            .Show();
    }

    void ApplyStreamStage()
    {
        // Nothing happens until BuildStreamStage has created the IPTV views.
        if (iptvToolbar is null) return;
        var active = mode == LibraryMode.Iptv;
        iptvToolbar!.Visibility = active ? ViewStates.Visible : ViewStates.Gone;
        iptvConnection!.Visibility = active ? ViewStates.Visible : ViewStates.Gone;
        iptvVolume!.Visibility = iptvProgramme!.Visibility = active ? ViewStates.Visible : ViewStates.Gone;
        generalOpenActions!.Visibility = active ? ViewStates.Gone : ViewStates.Visible;
        iptvQueueActions!.Visibility = active ? ViewStates.Gone : ViewStates.Visible;

        // The screen view moves only when the mode changes. It goes to the top of the deck in IPTV
        // mode, or back after nowPlaying otherwise; it is removed first because Android does not
        // let a view with a parent be added again.
        if (active != streamStageApplied)
        {
            iptvDeck!.RemoveView(screen);
            iptvDeck!.AddView(screen, active ? 0 : iptvDeck.IndexOfChild(nowPlaying!) + 1,
                new LinearLayout.LayoutParams(-1, 0, 1));
            streamStageApplied = active;
        }
        libraryPane!.Background = active ? IptvSurface() : Panel();
        iptvDeck!.Background = active ? IptvSurface() : Panel();
        search!.Background = active ? IptvSurfaceStates() : FocusBackground();
        categories!.Background = active ? IptvSurfaceStates() : originalCategoryBackground;
        nowPlaying!.TextSize = active ? 23 : 18;
        nowPlaying.SetTypeface(null, active
            ? global::Android.Graphics.TypefaceStyle.Bold : global::Android.Graphics.TypefaceStyle.Normal);
        status!.LayoutParameters = new LinearLayout.LayoutParams(-1, Dp(active ? 36 : 56));
        for (var index = 0; index < navigation!.ChildCount; index++)
            navigation.GetChildAt(index)!.Background = active ? IptvSurfaceStates() : FocusBackground();
        foreach (var navigationButton in sectionButtons)
            navigationButton.Background = IptvSurfaceStates();
        // Labels are picked by child index, so transport must hold at most three buttons in play,
        // stop, full-screen order.
        var compactLabels = active ? new[] { "▶ / Ⅱ", "■ Stop", "⛶ Full screen" }
            : new[] { "Play / Pause", "Stop", "Full screen" };
        for (var index = 0; index < transport!.ChildCount; index++)
        {
            var control = (Button)transport.GetChildAt(index)!;
            control.Text = compactLabels[index];
            control.ContentDescription = new[] { "Play or pause", "Stop playback",
                "Full screen" }[index];
            control.Background = active ? IptvSurfaceStates() : FocusBackground();
        }
        if (active) UpdateStreamStage();
    }

    void UpdateStreamStage()
    {
        // The method does nothing outside IPTV mode or before the stage is built.
        if (iptvToolbar is null || mode != LibraryMode.Iptv) return;
        vodStatus!.Text = status!.Text;
        // Precedence is live provider, then a pending reconnect, then playlist channels; for
        // example, no provider with a reconnect running shows "● Connecting…". Only a live
        // provider gets the green colour.
        iptvConnection!.Text = provider is not null ? "● Connected"
            : providerReconnect is not null ? "● Connecting…"
            : channels.Count > 0 ? "● Playlist" : "Not connected";
        iptvConnection.SetTextColor(provider is not null
            ? global::Android.Graphics.Color.Rgb(92, 216, 151) : muted);
        // The slider follows the player's volume unless the user is holding it; for example, a
        // volume of 0.4 shows as 40.
        if (player is not null && !iptvVolumeSlider!.Pressed)
            iptvVolumeSlider.Progress = (int)(player.Volume * 100);
        for (var index = 0; index < rows!.ChildCount; index++)
        {
            var child = rows.GetChildAt(index)!;
            // A row is highlighted when its Tag string equals the Location of the item now
            // playing.
            child.Selected = current is not null && child.Tag?.ToString() == current.Location;
        }
        // The playing channel is found by comparing each channel's stream URI with the current
        // Location. Its guide text comes only from the cache, looked up with the monotonic tick
        // count; this method starts no guide load.
        var playingChannel = providerLibrary?.Live.Channels.FirstOrDefault(channel =>
            channel.Stream.AbsoluteUri == current?.Location);
        iptvProgramme!.Text = playingChannel?.ProviderStreamId is { } streamId
            && channelGuideCache.TryGet(streamId, System.Environment.TickCount64,
                out var cachedProgrammes)
            ? AndroidChannelGuideCache.Summary(cachedProgrammes, DateTimeOffset.UtcNow)
            : playingChannel is not null
                ? "Programme information unavailable"
                : "Select a live channel for Now / Next";
        // The programme label shows only in the Live TV section and never in the compact phone
        // player.
        iptvProgramme.Visibility = providerSection == "Live TV" && !PhoneCompactPlayer
            ? ViewStates.Visible : ViewStates.Gone;
    }

    Drawable IptvSurface(bool selected = false, bool focused = false)
        => ThemeSurface(selected, focused);
    /// <summary>
    /// StateListDrawable uses the first state that matches, so focus wins over pressed and
    /// selected, and the empty state set must stay last as the default.
    /// </summary>
    global::Android.Graphics.Drawables.StateListDrawable IptvSurfaceStates()
    {
        var drawable = new global::Android.Graphics.Drawables.StateListDrawable();
        drawable.AddState([global::Android.Resource.Attribute.StateFocused], IptvSurface(true, true));
        drawable.AddState([global::Android.Resource.Attribute.StatePressed], IptvSurface(true));
        drawable.AddState([global::Android.Resource.Attribute.StateSelected], IptvSurface(true));
        drawable.AddState([], IptvSurface());
        return drawable;
    }

    void BuildJukeboxControls()
    {
        // The stored skin index is clamped to 0–2, so a stored 5 becomes 2 and a missing value
        // becomes 0.
        jukeboxFinish = Math.Clamp(GetPreferences(
            FileCreationMode.Private)!.GetInt("jukebox-finish", 0), 0, 2);
        jukeboxControls = Column();
        var modeRow = Row();
        // Switching between albums and songs resets to page 0 before rendering, because the two
        // listings have different lengths.
        albumsButton = Button("Albums", () => { showAlbums = true; page = 0; RenderLibrary(); });
        songsButton = Button("Songs", () => { showAlbums = false; page = 0; RenderLibrary(); });
        modeRow.AddView(albumsButton, new LinearLayout.LayoutParams(0, Dp(46), 1));
        modeRow.AddView(songsButton, new LinearLayout.LayoutParams(0, Dp(46), 1));
        modeRow.AddView(Button("Skins", ChooseJukeboxFinish), new LinearLayout.LayoutParams(0, Dp(46), 1));
        jukeboxControls.AddView(modeRow);
        var tagRow = Row();
        // Tag reading is started without being awaited; the button returns at once.
        tagsButton = Button("Read music tags", () => _ = ReadMusicTags());
        tagRow.AddView(tagsButton, new LinearLayout.LayoutParams(0, Dp(44), 1));
        tagRow.AddView(Button("Playlists", ShowPlaylists), new LinearLayout.LayoutParams(0, Dp(44), 1));
        jukeboxControls.AddView(tagRow);
        libraryPane!.AddView(jukeboxControls);
    }
}
