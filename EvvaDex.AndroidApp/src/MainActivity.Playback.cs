/*
 * Drives library browsing and playback for the activity. Mode-specific item sources are filtered,
 * sliced into pages of 50 and either rendered as rows or handed to a mode's own renderer. Taps and
 * long presses pass through SelectItem to playback, queueing or mode handlers. PlayAsync and
 * StopPlayback share the playGeneration counter so that a slow lyrics load cannot start playback
 * after a newer request or a stop. Picked files and HTTPS addresses become LibraryItem entries,
 * and the provider login dialog and section switch rebuild the channel list.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.Media3.Common;
using EvvaDex.Android.Foundation;
using AndroidUri = Android.Net.Uri;

namespace EvvaDex.AndroidApp;

public sealed partial class MainActivity : Activity
{
    /// <summary>
    /// Builds categories from the same source the current mode lists, so the dialog only offers
    /// groups that exist there; IPTV replaces them with its own grouping, flagged for the Live TV
    /// section.
    /// </summary>
    void ChooseCategory()
    {
        // Modes without their own source filter the IPTV channels or the local files with an empty
        // search, so every category is counted whatever is typed.
        IEnumerable<LibraryItem> source = mode switch
        {
            LibraryMode.Podcasts => PodcastItems(),
            LibraryMode.Radio => RadioItems(),
            LibraryMode.Karaoke => KaraokeItems(),
            _ => AndroidLibrary.Filter(mode == LibraryMode.Iptv ? channels : local, mode, "")
        };
        var groups = AndroidLibrary.Categories(source);
        if (mode == LibraryMode.Iptv)
            groups = AndroidIptvPresentation.Categories(channels, providerSection == "Live TV");

        new AlertDialog.Builder(this)
            .SetTitle("Browse categories")
            .SetItems(new[] { "All categories" }.Concat(groups).ToArray(), (_, e) =>
            {
                // The dialog prepends "All categories", so index 0 clears the filter and index n
                // maps to groups[n - 1]; tapping the third entry picks groups[1]. The page resets
                // because the old page may lie past the new filtered count.
                category = e.Which == 0 ? null : groups[e.Which - 1];
                page = 0;
                RenderLibrary();
            })
            .SetNegativeButton("Cancel", (_, _) => { })
            .Show();
    }

    /// <summary>
    /// Returns early until the row container exists. Shared header updates run before the mode
    /// dispatch, and Jukebox, Media, Radio, Podcasts and VOD browsing each take their own renderer;
    /// the remaining modes build a page of rows here.
    /// </summary>
    void RenderLibrary()
    {
        if (rows is null) return;
        UpdateLibraryLanding();
        ResetChannelGuideRows();
        ApplyVodLayout();
        UpdateLiveCategories();
        if (mode == LibraryMode.Jukebox)
        {
            RenderJukebox();
            return;
        }

        var filtered = Filtered();
        // Pages hold 50 items. With 120 items the last page index is 119 / 50 = 2 and the label
        // shows (120 + 49) / 50 = 3 pages; with 0 items both sides fall back to page 1 of 1.
        page = Math.Clamp(page, 0, Math.Max(0, (filtered.Count - 1) / 50));
        count.Text = $"{filtered.Count} items  •  Page {page + 1} of {Math.Max(1, (filtered.Count + 49) / 50)}";
        rows.RemoveAllViews();
        artwork.Clear();
        categories.Text = (category ?? "All categories") + " ▾";
        UpdateMediaFilterButtons();
        ApplyModernMedia();
        if (mode == LibraryMode.Media)
        {
            RenderModernMedia(filtered);
            return;
        }
        if (mode is LibraryMode.Radio or LibraryMode.Podcasts)
        {
            RenderModernListening(filtered);
            return;
        }

        // A section button is highlighted only when its text equals the current provider section.
        for (var i = 0; i < sectionButtons.Count; i++)
            sectionButtons[i].Selected = sectionButtons[i].Text == providerSection;

        if (IsVodBrowser)
        {
            RenderVodGrid(filtered);
            return;
        }

        // The empty message depends on whether a search or category is active. For podcasts it
        // also depends on the downloads view and on whether a show is open.
        if (filtered.Count == 0)
        {
            var noSearch = string.IsNullOrWhiteSpace(search.Text) && category is null;
            var empty = Label(
                mode == LibraryMode.Podcasts && noSearch
                    ? showingPodcastDownloads
                        ? "No downloaded episodes\n\nOpen a show's episode and choose Download for offline."
                        : podcastShow is null
                            ? "Find your next podcast\n\nSearch by name or topic, or open Following."
                            : "No supported episodes\n\nThis feed has no playable HTTPS episodes. Use Back to shows to choose another."
                    : noSearch
                        ? "Your media belongs here\n\nOpen a file or an HTTPS source to begin."
                        : "No matches\n\nClear your search or choose All categories.",
                18f, muted);
            empty.SetPadding(Dp(8), Dp(32), Dp(8), Dp(20));
            rows.AddView(empty);
        }

        // Only the current page is built; page 2 shows items 100 to 149.
        foreach (var item in filtered.Skip(page * 50).Take(50))
        {
            var row = Row();
            row.Focusable = true;
            row.Clickable = true;
            // Blocking descendant focus makes the whole row one focus target, so D-pad navigation
            // moves row by row.
            row.DescendantFocusability = DescendantFocusability.BlockDescendants;
            row.Background = mode == LibraryMode.Iptv ? IptvSurfaceStates() : FocusBackground();
            if (mode == LibraryMode.Iptv)
            {
                // In IPTV mode the tag carries the location, and Selected marks the channel now
                // playing.
                row.Tag = item.Location;
                row.Selected = current?.Location == item.Location;
            }
            row.SetPadding(Dp(8), Dp(6), Dp(10), Dp(6));
            row.ContentDescription = item.Title + ", " + item.Group + ". Select to play or browse. Hold for options.";

            var thumbnail = new ImageView(this);
            thumbnail.SetImageResource(Resource.Drawable.logo);
            thumbnail.SetScaleType(ImageView.ScaleType.FitCenter);
            var thumbnailLayout = new LinearLayout.LayoutParams(Dp(IsPhoneLayout ? 44 : 60), Dp(IsPhoneLayout ? 48 : 72));
            thumbnailLayout.RightMargin = Dp(10);
            row.AddView(thumbnail, thumbnailLayout);

            var text = Column();
            var title = Label(item.Title, mode == LibraryMode.Iptv ? 18 : 16, Color.White);
            if (mode == LibraryMode.Iptv) title.SetTypeface(null, TypefaceStyle.Bold);
            title.SetMaxLines(2);
            title.Ellipsize = TextUtils.TruncateAt.End;
            // Zero height with weight 1 lets the title take the column's remaining height above
            // the group line.
            text.AddView(title, new LinearLayout.LayoutParams(-1, 0, 1f));
            var group = Label(item.Group, 12f, muted);
            group.SetSingleLine(true);
            group.Ellipsize = TextUtils.TruncateAt.End;
            text.AddView(group);
            // The return value tells whether a guide line was added, which decides the row height
            // below.
            var withGuide = AddChannelGuideRow(row, text, item);
            row.AddView(text, new LinearLayout.LayoutParams(0, -1, 1f));

            row.Click += (_, _) => SelectItem(item, false);
            row.LongClick += (_, e) =>
            {
                // Marking the long press handled stops it from also firing a click, so only the
                // options path runs.
                e.Handled = true;
                SelectItem(item, true);
            };

            // Rows with a guide are 100 dp on phones and 124 dp otherwise; rows without one are 68
            // dp and 88 dp.
            var rowLayout = new LinearLayout.LayoutParams(-1, Dp(withGuide ? IsPhoneLayout ? 100 : 124 : IsPhoneLayout ? 68 : 88));
            rowLayout.TopMargin = Dp(IsPhoneLayout ? 3 : 6);
            rows.AddView(row, rowLayout);

            // Content URIs are local picks, so artwork is read from the file with the audio flag;
            // other items load their artwork reference.
            if (item.Location.StartsWith("content:", StringComparison.Ordinal))
                artwork.LoadLocal(this, thumbnail, item.Location, item.IsAudio);
            else
                artwork.Load(thumbnail, item.Artwork);
        }
    }

    /// <summary>
    /// The options flag comes from a long press. Radio, Podcasts and Karaoke have their own
    /// handlers. Series entries open episodes whether tapped or held. Any other tap plays at once,
    /// fullscreen in the VOD browser, and a long press offers to play or queue.
    /// </summary>
    void SelectItem(LibraryItem item, bool options = false)
    {
        if (mode == LibraryMode.Radio)
        {
            if (options) SelectRadio(item);
            else Play(item);
            return;
        }
        if (mode == LibraryMode.Podcasts)
        {
            SelectPodcast(item, options);
            return;
        }
        if (mode == LibraryMode.Karaoke)
        {
            if (options) SelectKaraoke(item);
            else StartSinger(new SingerRequest(Guid.NewGuid(), item, ""), false);
            return;
        }
        if (seriesItems.TryGetValue(item.Location, out var series))
        {
            OpenEpisodes(series);
            return;
        }
        if (!options)
        {
            if (IsVodBrowser) PlayVodFullscreen(item);
            else Play(item);
            return;
        }

        new AlertDialog.Builder(this)
            .SetTitle(item.Title)
            .SetItems(new[] { "Play now", "Add to queue" }, (_, e) =>
            {
                if (e.Which == 0)
                {
                    Play(item);
                    return;
                }
                // The queue is capped at 500 entries, and each accepted addition is saved
                // immediately.
                if (queue.Count < 500)
                {
                    queue.Add(item);
                    status.Text = $"{queue.Count} waiting in your queue";
                    SaveLibrary();
                    return;
                }
                status.Text = "Queue is full (500 items maximum).";
            })
            .SetNegativeButton("Cancel", (_, _) => { })
            .Show();
    }

    /// <summary>
    /// Starts playback without awaiting; the success result is discarded.
    /// </summary>
    void Play(LibraryItem item) => _ = PlayAsync(item, false);

    /// <summary>
    /// Returns true only once the player has been told to play. The generation number is taken
    /// after the licence and playability checks. It is compared again after the lyrics await, so a
    /// newer PlayAsync or a StopPlayback in the meantime makes this call give up.
    /// </summary>
    async Task<bool> PlayAsync(LibraryItem item, bool karaoke)
    {
        if (!CheckPlaybackLicence()) return false;
        if (!AndroidLibrary.IsPlayable(item.Location))
        {
            status.Text = "This prototype supports HTTPS and selected local files only.";
            return false;
        }
        // The podcast position is captured before the podcast id is cleared and speed reset, so
        // the outgoing episode keeps its place.
        CapturePodcastPosition(true);
        playingPodcastId = null;
        player?.SetPlaybackSpeed(1f);
        var generation = ++playGeneration;
        try
        {
            CdgDecoder? decoder = null;
            if (karaoke)
            {
                // Karaoke songs are matched by audio location; without a match the track plays
                // with no lyrics surface.
                var song = karaokeSongs.FirstOrDefault(s => s.Audio == item.Location);
                if (song is not null)
                {
                    status.Text = "Loading lyrics…";
                    decoder = await ReadCdg(song.Cdg);
                }
            }
            // Rechecked after the await because the activity may have been destroyed, a newer play
            // started, or the licence state changed while lyrics loaded.
            if (destroyed || generation != playGeneration || !CheckPlaybackLicence()) return false;

            cdgDecoder = decoder;
            if (decoder is not null)
            {
                // The first visible lyrics frame is drawn into a fresh buffer so the surface shows
                // content before audio starts.
                var frame = new int[55296];
                decoder.CopyVisible(frame);
                cdgSurface.SetFrame(frame);
            }
            cdgSurface.Visibility = decoder is null ? ViewStates.Gone : ViewStates.Visible;
            karaokePlayback = karaoke;
            current = item;
            UpdateJukeboxDisplay();
            nowPlaying.Text = item.Title;
            SetPlaybackItem(item);
            player.Prepare();
            player.Play();
            BeginBackgroundAudio();
            wasPlaying = false;
            lastPlaybackStatus = "";
            status.Text = "Opening media…";
            playerView.ShowController();
            return true;
        }
        catch
        {
            // A failure only updates the status if this call is still the latest and the activity
            // is alive, so stale errors never overwrite newer messages.
            if (!destroyed && generation == playGeneration)
                status.Text = "Unable to open this media or lyrics. Check file access and format.";
            return false;
        }
    }

    /// <summary>
    /// PlayWhenReady is used rather than the actual playing state, so a buffering player counts as
    /// playing and the toggle pauses it.
    /// </summary>
    void TogglePlayback()
    {
        if (player is null || current is null) return;
        if (player.PlayWhenReady)
        {
            player.Pause();
            return;
        }
        ResumePlayback();
    }

    void ResumePlayback()
    {
        if (!CheckPlaybackLicence()) return;
        if (player is null || current is null) return;
        // An ended item restarts from the beginning, and an idle player, as left by StopPlayback,
        // must be prepared again before Play has anything to play.
        if (player.PlaybackState == IPlayer.StateEnded) player.SeekTo(0L);
        if (player.PlaybackState == IPlayer.StateIdle) player.Prepare();
        player.Play();
        BeginBackgroundAudio();
    }

    void StopPlayback()
    {
        CapturePodcastPosition(true);
        // Bumping the generation cancels any PlayAsync still waiting on lyrics.
        playGeneration++;
        player?.Pause();
        player?.Stop();
        player?.SeekTo(0L);
        EndBackgroundAudio();
        status.Text = "Stopped";
        lastPlaybackStatus = "";
        wasPlaying = false;
    }

    /// <summary>
    /// Karaoke advances the singer rotation instead. Otherwise the queue head is removed and saved
    /// before playing, so the removal persists even if opening the item fails.
    /// </summary>
    void PlayNext()
    {
        if (!CheckPlaybackLicence()) return;
        if (mode == LibraryMode.Karaoke)
        {
            StartNextSinger();
            return;
        }
        if (queue.Count == 0)
        {
            status.Text = "Your queue is empty.";
            return;
        }
        var next = queue[0];
        queue.RemoveAt(0);
        SaveLibrary();
        Play(next);
    }

    void ShowQueue()
    {
        if (mode == LibraryMode.Karaoke)
        {
            ShowRotation();
            return;
        }
        if (mode is LibraryMode.Media or LibraryMode.Jukebox)
        {
            ShowEditableQueue();
            return;
        }
        // Entries are numbered from 1, and only the first 30 are listed, although the title shows
        // the full count.
        var lines = queue.Select((i, n) => $"{n + 1}. {i.Title}").ToArray();
        new AlertDialog.Builder(this)
            .SetTitle($"Up next · {queue.Count}")
            .SetMessage(lines.Length == 0 ? "Your queue is empty." : string.Join("\n", lines.Take(30)))
            .SetPositiveButton("Close", (_, _) => { })
            .Show();
    }

    /// <summary>
    /// Asks the system document picker for audio or video, allowing several files. The persistable
    /// grant flag lets OnActivityResult keep read access across restarts.
    /// </summary>
    void OpenMedia()
    {
        var intent = new Intent(Intent.ActionOpenDocument);
        intent.AddCategory(Intent.CategoryOpenable);
        intent.SetType("*/*");
        intent.PutExtra(Intent.ExtraMimeTypes, new[] { "audio/*", "video/*" });
        intent.PutExtra(Intent.ExtraAllowMultiple, true);
        intent.AddFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantPersistableUriPermission);
        try
        {
            StartActivityForResult(intent, PickMedia);
        }
        catch (ActivityNotFoundException)
        {
            status.Text = "No file picker is installed on this device. Use an HTTPS source instead.";
        }
    }

    protected override void OnActivityResult(int requestCode, Result resultCode, Intent? data)
    {
        base.OnActivityResult(requestCode, resultCode, data);
        // Folder and karaoke-pair results are routed first; a cancelled karaoke pick clears the
        // pending pair.
        if (requestCode == PickFolder)
        {
            if (resultCode == Result.Ok && data?.Data is { } folder)
                AcceptMediaFolder(folder);
            return;
        }
        if (requestCode == PickKaraokePair)
        {
            if (resultCode == Result.Ok && data is not null)
            {
                ImportKaraokePair(data);
                return;
            }
            pendingPair = null;
            return;
        }
        if (requestCode != PickMedia || resultCode != Result.Ok || data is null) return;

        var picked = new List<AndroidUri>();
        var clip = data.ClipData;
        if (clip is not null)
        {
            // At most 200 entries of a multi-selection are read.
            for (var i = 0; i < Math.Min(clip.ItemCount, 200); i++)
            {
                var uri = clip.GetItemAt(i)?.Uri;
                if (uri is not null) picked.Add(uri);
            }
        }
        else if (data.Data is { } single)
        {
            picked.Add(single);
        }

        foreach (var uri in picked)
        {
            // Only content URIs are imported. A refused persistable grant still leaves this
            // session's temporary access, so the file is imported with a warning.
            if (uri.Scheme != "content") continue;
            try
            {
                try
                {
                    ContentResolver!.TakePersistableUriPermission(uri, ActivityFlags.GrantReadUriPermission);
                }
                catch
                {
                    status.Text = "This source allows temporary access only; select it again next time.";
                }
                var type = ContentResolver!.GetType(uri) ?? "";
                // Files are skipped unless the resolver reports an audio or video MIME type.
                if (!type.StartsWith("audio/") && !type.StartsWith("video/")) continue;
                using var cursor = ContentResolver.Query(uri, new[] { "_display_name" }, null, null, null);
                // The display name column supplies the title, and "Selected media" is used when
                // the query returns no row.
                var name = cursor is not null && cursor.MoveToFirst() ? cursor.GetString(0) : "Selected media";
                var item = new LibraryItem(AndroidLibrary.SafeTitle(name), uri.ToString(), "On this device", type.StartsWith("audio/"), null);
                // Duplicates by location are ignored and the local library stops growing at 2000
                // items.
                if (!local.Any(i => i.Location == item.Location) && local.Count < 2000)
                    local.Add(item);
            }
            catch
            {
                status.Text = "A selected file is unavailable. Please choose it again.";
            }
        }

        // Leaving IPTV mode makes the new local files visible; Jukebox then reads their tags.
        if (mode == LibraryMode.Iptv) SelectMode(LibraryMode.Media);
        RenderLibrary();
        SaveLibrary();
        if (mode == LibraryMode.Jukebox) ReadMusicTags();
    }

    /// <summary>
    /// Offers two actions on one address field: loading a playlist, or playing it directly as a
    /// stream. Any exception from ValidateRemote or Play becomes a single HTTPS error message.
    /// </summary>
    void OpenAddress()
    {
        var input = new EditText(this) { Hint = "https://…", TextSize = 16f };
        input.SetSingleLine(true);
        input.InputType = InputTypes.ClassText | InputTypes.TextVariationUri;
        new AlertDialog.Builder(this)
            .SetTitle("Your authorised HTTPS source")
            .SetMessage("Only connect to content you are authorised to access. Addresses are not saved. Use Provider login for account access. HTTPS only in this development build.")
            .SetView(input)
            .SetNegativeButton("Cancel", (_, _) => { })
            .SetPositiveButton("Load playlist", async (_, _) => await LoadPlaylist(input.Text ?? ""))
            .SetNeutralButton("Play stream", (_, _) =>
            {
                try
                {
                    Play(new LibraryItem("Network stream", AndroidLibrary.ValidateRemote(input.Text ?? "").AbsoluteUri, "Your source", false, null));
                }
                catch
                {
                    status.Text = "Enter a valid HTTPS source address.";
                }
            })
            .Create()
            .Show();
    }

    /// <summary>
    /// Cancels reconnecting and IPTV browsing before building the form. The builder buttons get
    /// empty handlers, and real Click handlers are attached to the buttons after Show, since
    /// GetButton only returns them once the dialog is shown. This keeps the dialog open while a
    /// connection is validated.
    /// </summary>
    void OpenProviderLogin()
    {
        var login = new ProviderLoginForm();
        login.activity = this;
        CancelProviderReconnect();
        CancelIptvBrowse(true);
        login.form = Column();
        login.form.SetPadding(Dp(20), Dp(8), Dp(20), Dp(8));
        login.server = login.Field("Provider server — https://…", false);
        login.user = login.Field("Username", false);
        login.password = login.Field("Password", true);
        login.consent = new CheckBox(this) { Text = "I am authorised to access this service and its content." };
        login.consent.SetTextColor(Color.White);
        login.form.AddView(login.consent);
        login.remember = new CheckBox(this) { Text = "Remember and reconnect this provider on startup (encrypted)" };
        login.remember.SetTextColor(Color.White);
        login.form.AddView(login.remember);
        login.feedback = Label(ProviderLoginForm.Hint, 14f, muted);
        login.form.AddView(login.feedback);

        try
        {
            var saved = ProviderStore.Load();
            if (saved is not null)
            {
                login.server.Text = saved.Server;
                login.user.Text = saved.Username;
                login.password.Text = saved.Password;
                login.remember.Checked = true;
                // Consent is pre-ticked only when the remembered provider is currently connected.
                login.consent.Checked = RememberedProviderConnected();
            }
        }
        catch
        {
            // A saved login that cannot be read leaves the fields blank and explains that nothing
            // was removed.
            login.feedback.Text = "Saved login could not be unlocked. Enter it again, or choose Forget saved login. Nothing has been deleted.";
        }

        login.server.TextChanged += login.ServerChanged;
        login.user.TextChanged += login.UserChanged;
        login.password.TextChanged += login.PasswordChanged;

        var scroll = new ScrollView(this);
        scroll.AddView(login.form);
        login.dialog = new AlertDialog.Builder(this)
            .SetTitle("Connect your IPTV provider")
            .SetMessage("Your own subscription is required. No channels or subscription are supplied.")
            .SetView(scroll)
            .SetNegativeButton("Cancel", (_, _) => { })
            .SetNeutralButton("Forget saved login", (_, _) => { })
            .SetPositiveButton("Connect", (_, _) => { })
            .Create();
        // The secure flag keeps the password dialog out of screenshots and screen recordings.
        login.dialog.Window?.AddFlags(WindowManagerFlags.Secure);
        login.dialog.Show();
        login.connect = login.dialog.GetButton((int)DialogButtonType.Positive);
        login.forget = login.dialog.GetButton((int)DialogButtonType.Neutral);
        // The attempt and closed state are reset each time the dialog opens.
        login.attempt = null;
        login.closed = false;
        login.dialog.DismissEvent += login.Dismissed;
        login.forget!.Click += login.ForgetClicked;
        login.connect!.Click += login.ConnectClicked;
    }

    /// <summary>
    /// Rebuilds the channel list for a provider section. Series become entries keyed "series:" plus
    /// the id, which SelectItem finds in seriesItems to open episodes. Movies and Live TV come from
    /// the provider playlists.
    /// </summary>
    void ShowProviderSection(string section)
    {
        CancelIptvBrowse(false);
        if (providerLibrary is null)
        {
            status.Text = "Connect a provider to browse Live TV, Movies and Series. M3U entries stay in the channel list.";
            return;
        }
        // Pending loads and the open series are dropped so results from the previous section
        // cannot land in the new list.
        loading?.Cancel();
        loading = null;
        openSeries = null;
        seriesItems.Clear();
        providerSection = section;
        category = null;
        if (section == "Series")
        {
            foreach (var series in providerLibrary.Series)
                seriesItems["series:" + series.Id] = series;
            channels = seriesItems
                .Select(pair => new LibraryItem(
                    AndroidLibrary.SafeTitle(pair.Value.Name),
                    pair.Key,
                    AndroidLibrary.SafeTitle(pair.Value.Group),
                    false,
                    pair.Value.Poster?.AbsoluteUri))
                .ToArray();
        }
        else
        {
            channels = AndroidLibrary.FromPlaylist(section == "Movies" ? providerLibrary.Movies : providerLibrary.Live);
        }
        // The search text is cleared along with category and page so the new section starts
        // unfiltered on its first page.
        search.Hint = "Search " + section.ToLowerInvariant();
        search.Text = "";
        page = 0;
        RenderLibrary();
        status.Text = $"{channels.Count} {section.ToLowerInvariant()} entries. " +
            (section == "Series" ? "Select a series to load episodes." : "Choose an item to play.");
    }

    sealed partial class ProviderLoginForm
    {
        /// <summary>
        /// These fields are set in OpenProviderLogin before the dialog is shown. The connect and
        /// forget buttons exist only after Show, and attempt holds the cancellation source of a
        /// connection in progress.
        /// </summary>
        public MainActivity activity = null!;
        public LinearLayout form = null!;
        public EditText server = null!;
        public EditText user = null!;
        public EditText password = null!;
        public CheckBox consent = null!;
        public CheckBox remember = null!;
        public TextView feedback = null!;
        public AlertDialog dialog = null!;
        public Button? connect;
        public Button? forget;
        public CancellationTokenSource? attempt;
        public bool closed;
    }
}
