/*
 * Runs the online parts of the main activity: the IPTV provider login and its reconnect at
 * startup, the Movies and Series poster grid, the radio directory with favourites, and podcast
 * search, following, downloads and resume positions. Each network operation keeps its
 * CancellationTokenSource in a field. Before touching state, it compares that field with its own
 * local copy, so a result from a replaced, cancelled or abandoned operation is dropped. Radio
 * favourites and podcast follows load from JSON files when their controls are built and are saved
 * through SaveJson; a file that failed to load turns saving off for the session. Podcast positions
 * live in shared preferences: PlayPodcast reads them and CapturePodcastPosition writes them.
 */
using System.Text.Json;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.Media3.Common;
using EvvaDex.Android.Foundation;
using EvvaDex.Core;
using EvvaDex.Infrastructure;

namespace EvvaDex.AndroidApp;

public sealed partial class MainActivity : Activity
{
    /// <summary>
    /// Live channels of the connected provider; the connect message reports how many there are.
    /// </summary>
    IReadOnlyList<LibraryItem> channels = [];
    /// <summary>
    /// Name of the provider section on screen; "Movies" and "Series" make IsVodBrowser true and
    /// switch to the poster grid.
    /// </summary>
    string providerSection = "Live TV";
    /// <summary>
    /// Series keyed by item Location; a tile whose Location is a key is described as opening
    /// episodes rather than playing.
    /// </summary>
    readonly Dictionary<string, IptvSeries> seriesItems = [];
    readonly List<Button> sectionButtons = [];
    /// <summary>
    /// Replaced with a new cache on every connect or reconnect, so guide data from an earlier
    /// provider is not reused for the new one.
    /// </summary>
    AndroidChannelGuideCache channelGuideCache = new();
    readonly HashSet<string> channelGuidePending = [];
    readonly List<(View Row, TextView Guide, IptvChannel Channel)> channelGuideRows = [];
    IReadOnlyList<IptvProgramme> guideProgrammes = [];
    readonly List<(Button Button, string? Value)> liveCategoryButtons = [];
    /// <summary>
    /// The login of the provider that is connected now, so the form can tell whether the saved
    /// login is the live one.
    /// </summary>
    SavedProvider? connectedLogin;

    /// <summary>
    /// Directory client shared by LoadRadio and ChooseRadioCategory.
    /// </summary>
    readonly RadioBrowserDirectory radioDirectory = new();
    IReadOnlyList<RadioStation> radioResults = [];
    /// <summary>
    /// Holds at most 200 stations with distinct Locations; entries loaded from disk must be
    /// absolute HTTPS URLs, and SelectRadio enforces the limit when adding.
    /// </summary>
    readonly List<LibraryItem> radioFavourites = [];
    /// <summary>
    /// False once the favourites file existed but could not be read or was rejected; SaveJson then
    /// writes nothing, so that file stays as it was.
    /// </summary>
    bool canSaveRadioFavourites = true;
    /// <summary>
    /// Query text of the station list on screen; LoadRadio compares a new query with it to decide
    /// whether to ask for a refresh.
    /// </summary>
    string? radioShown;

    readonly ApplePodcastDirectory podcastDirectory = new();
    readonly PodcastHttp podcastHttp = new();
    /// <summary>
    /// SetPodcastFollow keeps one entry per feed URL and refuses additions once the list holds 200.
    /// </summary>
    readonly List<PodcastDiscovery> podcastFollows = [];
    // Search results, or podcastFollows itself while the Following list is shown.
    IReadOnlyList<PodcastDiscovery> podcastResults = [];
    /// <summary>
    /// Downloaded episodes as listed the last time ShowPodcastDownloads ran; empty if that listing
    /// failed.
    /// </summary>
    IReadOnlyList<PodcastEpisode> podcastDownloadList = [];
    bool canSavePodcastFollows = true;

    /// <summary>
    /// Both files sit in the app's private files directory, so no storage permission is involved.
    /// </summary>
    string RadioFavouritesPath => System.IO.Path.Combine(FilesDir!.AbsolutePath, "radio-favourites-v1.json");
    string PodcastFollowsPath => System.IO.Path.Combine(FilesDir!.AbsolutePath, "podcast-follows-v1.json");
    /// <summary>
    /// Name of the shared-preferences file that maps an episode Id to its position in milliseconds.
    /// </summary>
    const string PodcastPositions = "podcast-positions-v1";

    /// <summary>
    /// Cancelling before disposing lets a running RestoreProviderConnection see
    /// IsCancellationRequested and drop its result. Clearing the field makes that attempt's catch
    /// and finally treat it as no longer current.
    /// </summary>
    void CancelProviderReconnect()
    {
        providerReconnect?.Cancel();
        providerReconnect?.Dispose();
        providerReconnect = null;
    }

    /// <summary>
    /// Reconnects the remembered provider in the background. Nothing plays; the channels appear
    /// once loaded, and only in IPTV mode.
    /// </summary>
    async void RestoreProviderConnection()
    {
        // Does nothing while a provider is connected or a reconnect is already running, so there
        // is at most one reconnect at a time.
        if (provider is not null || providerReconnect is not null) return;
        SavedProvider? saved;
        // A load that throws means the stored login cannot be used. The message appears only in
        // IPTV mode, where the user can act on it.
        try { saved = ProviderStore.Load(); }
        catch
        {
            if (mode == LibraryMode.Iptv) status.Text = "Saved provider login could not be unlocked. Open Provider login to enter it again.";
            return;
        }
        if (saved is null) return;
        // The 90-second timeout cancels the token, so LoadAsync gives up on a provider that does
        // not answer. The local copy lets later steps tell whether this attempt is still the one
        // held in the field.
        var operation = providerReconnect = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        AndroidProvider? session = null;
        try
        {
            session = new AndroidProvider(saved.Server, saved.Username, saved.Password);
            if (mode == LibraryMode.Iptv) status.Text = "Loading your saved provider’s channels…";
            var library = await session.LoadAsync(operation.Token);
            // A cancel, a closed activity or a provider connected by hand in the meantime wins over
            // this result.
            if (destroyed || operation.IsCancellationRequested || provider is not null) return;
            // Ownership moves to the field; nulling session keeps the finally block from disposing
            // the provider now in use.
            provider = session; session = null;
            providerLibrary = library;
            connectedLogin = saved;
            channelGuideCache = new();
            if (mode == LibraryMode.Iptv)
            {
                ShowProviderSection("Live TV");
                status.Text = "Saved provider reconnected. " + library.Notice;
            }
        }
        catch (Exception failure)
        {
            // Only the attempt still held in the field reports a failure; a cancelled or replaced
            // one fails quietly.
            if (!destroyed && providerReconnect == operation && mode == LibraryMode.Iptv)
                status.Text = ProviderFailure.Message(failure);
        }
        finally
        {
            // Disposes the session only when it was not handed to provider, which covers both
            // failures and dropped results.
            session?.Dispose();
            // A newer reconnect may already own the field, so it is cleared only while it still
            // holds this attempt.
            if (providerReconnect == operation) providerReconnect = null;
            operation.Dispose();
        }
    }

    /// <summary>
    /// Saves the connected login for reconnecting on startup, or forgets the saved one. Throws when
    /// the choice cannot be stored.
    /// </summary>
    void RememberProviderConnection(bool remember)
    {
        // connectedLogin must be set before this call; ConnectClicked assigns it just before.
        if (remember) ProviderStore.Save(connectedLogin!);
        else ProviderStore.Forget();
    }

    /// <summary>
    /// Reads the stored login afresh each time, so the answer becomes false after Forget or after a
    /// different login is saved.
    /// </summary>
    bool RememberedProviderConnected() => provider is not null && connectedLogin is not null && connectedLogin == ProviderStore.Load();

    sealed partial class ProviderLoginForm
    {
        /// <summary>
        /// Edited puts this text back after any change, replacing an earlier success or failure
        /// message.
        /// </summary>
        internal const string Hint = "Details are saved only after a successful connection. Playback never starts automatically.";

        /// <summary>
        /// Adds a single-line field at full width and 52 dp height. Password fields hide their
        /// text; other fields turn off suggestions.
        /// </summary>
        public EditText Field(string hint, bool password)
        {
            var field = new EditText(activity) { Hint = hint, TextSize = 16f };
            field.SetSingleLine(true);
            field.InputType = InputTypes.ClassText | (password ? InputTypes.TextVariationPassword : InputTypes.TextFlagNoSuggestions);
            field.SetTextColor(Color.White);
            field.SetHintTextColor(activity.muted);
            form.AddView(field, new LinearLayout.LayoutParams(-1, activity.Dp(52)));
            return field;
        }

        // Consent was given for one service, so a new server address needs it again.
        public void ServerChanged(object? s, TextChangedEventArgs e) { consent.Checked = false; Edited(); }
        public void UserChanged(object? s, TextChangedEventArgs e) => Edited();
        public void PasswordChanged(object? s, TextChangedEventArgs e) => Edited();

        /// <summary>
        /// Edited details make a running attempt and its messages stale.
        /// </summary>
        void Edited()
        {
            // Cancelling lets ConnectClicked drop the late result. Nulling attempt here allows a
            // new Connect at once, and ConnectClicked's finally then leaves the button alone
            // because attempt no longer matches.
            if (attempt is not null) { attempt.Cancel(); attempt = null; connect!.Enabled = true; }
            feedback.Text = Hint;
        }

        public void Dismissed(object? s, EventArgs e)
        {
            // With closed set, ConnectClicked neither touches the dismissed form nor adopts a
            // session that finishes afterwards; its finally disposes that session.
            closed = true;
            attempt?.Cancel();
            // Opening the form cancelled the guide, so rows left with no page are drawn again, as OnStart does.
            if (activity.channelGuidePage is null && activity.channelGuideRows.Count > 0) activity.RenderLibrary();
        }

        public void ForgetClicked(object? s, EventArgs e)
        {
            // The fields are cleared only after the stored login was actually removed.
            try { activity.ProviderStore.Forget(); }
            catch { feedback.Text = "Saved login could not be removed. Please try again."; return; }
            server.Text = "";
            user.Text = "";
            password.Text = "";
            remember.Checked = false;
            feedback.Text = "Saved login forgotten. A provider that is connected now stays connected until you choose Disconnect.";
        }

        public async void ConnectClicked(object? s, EventArgs e)
        {
            // One attempt at a time; the button is also disabled while an attempt runs.
            if (attempt is not null) return;
            if (!consent.Checked) { feedback.Text = "Confirm that you are authorised to access this service and its content."; return; }
            // Server and user are trimmed, but the password is kept exactly as typed because
            // spaces can be part of it.
            var login = new SavedProvider((server.Text ?? "").Trim(), (user.Text ?? "").Trim(), password.Text ?? "");
            AndroidProvider? session;
            // Input the constructor rejects with ArgumentException shows its message before any
            // network work starts.
            try { session = new AndroidProvider(login.Server, login.Username, login.Password); }
            catch (ArgumentException ex) { feedback.Text = ex.Message; return; }
            var operation = attempt = new CancellationTokenSource(TimeSpan.FromSeconds(90));
            connect!.Enabled = false;
            feedback.Text = "Connecting… Loading your channels, movies and series.";
            try
            {
                var library = await session.LoadAsync(operation.Token);
                // A result that arrives after the form closed, the activity ended or the attempt
                // was cancelled is discarded, and finally disposes its session.
                if (closed || activity.destroyed || operation.IsCancellationRequested) return;
                var owner = activity;
                // Everything tied to the old provider stops before it is replaced: the background
                // reconnect, IPTV browsing and any loading. The previous provider is then
                // disposed.
                owner.CancelProviderReconnect();
                owner.CancelIptvBrowse(true);
                owner.loading?.Cancel();
                owner.loading = null;
                owner.provider?.Dispose();
                owner.provider = session; session = null;
                owner.providerLibrary = library;
                owner.connectedLogin = login;
                owner.channelGuideCache = new();
                owner.RestoreIptvCompatibilityChoice();
                var remembered = "";
                // Remembering runs after the switch, so a storage failure only adds a note to the
                // status and never undoes the connection.
                try { owner.RememberProviderConnection(remember.Checked); }
                catch { remembered = " Your login could not be remembered on this device; connect again next time."; }
                dialog.Dismiss();
                // In IPTV mode only the section is redrawn; from any other mode, SelectMode
                // switches to IPTV.
                if (owner.mode == LibraryMode.Iptv) owner.ShowProviderSection("Live TV");
                else owner.SelectMode(LibraryMode.Iptv);
                owner.status.Text = $"Provider connected. {owner.channels.Count} live channels. {library.Notice}{remembered}";
            }
            catch (Exception failure)
            {
                // Only the attempt still held in attempt reports its failure on the form.
                if (!closed && attempt == operation) feedback.Text = ProviderFailure.Message(failure);
            }
            finally
            {
                session?.Dispose();
                // Re-enables Connect only for the attempt that is still current; Edited already
                // did this for an attempt it cancelled.
                if (attempt == operation) { attempt = null; connect!.Enabled = true; }
                operation.Dispose();
            }
        }
    }

    /// <summary>
    /// Movies and Series are browsed as a poster grid across the whole window.
    /// </summary>
    bool IsVodBrowser => mode == LibraryMode.Iptv && providerSection is "Movies" or "Series";

    /// <summary>
    /// Built once. The bar holds the section or series title, the category chooser and the season
    /// chooser, and is placed with vodStatus above the categories button. Both stay hidden until
    /// ApplyVodLayout shows them.
    /// </summary>
    void BuildVodBrowser()
    {
        vodEpisodeBar = Row();
        vodEpisodeBar.SetGravity(GravityFlags.CenterVertical);
        vodSeriesTitle = Label("", 18, Color.White);
        vodSeriesTitle.SetSingleLine(true);
        vodSeriesTitle.Ellipsize = TextUtils.TruncateAt.End;
        // Inside a series the title leads back to all series, as Back does.
        vodSeriesTitle.Click += (_, _) => { if (openSeries is not null) ShowProviderSection("Series"); };
        vodEpisodeBar.AddView(vodSeriesTitle, new LinearLayout.LayoutParams(0, Dp(48), 1));
        // Both choosers call ChooseCategory. RenderVodGrid shows only one of them: categories
        // outside a series, seasons inside one.
        vodCategories = Button("All categories ▾", ChooseCategory);
        vodEpisodeBar.AddView(vodCategories, new LinearLayout.LayoutParams(Dp(200), Dp(44)) { LeftMargin = Dp(8) });
        vodSeason = Button("All seasons ▾", ChooseCategory);
        vodEpisodeBar.AddView(vodSeason, new LinearLayout.LayoutParams(Dp(200), Dp(44)) { LeftMargin = Dp(8) });
        vodStatus = Label("", 12, muted);
        vodStatus.SetMaxLines(2);
        vodStatus.Ellipsize = TextUtils.TruncateAt.End;
        vodEpisodeBar.Visibility = vodStatus.Visibility = ViewStates.Gone;
        // Inserting at the categories index pushes categories down, so vodStatus at index + 1
        // lands between the bar and the categories button.
        var index = libraryPane.IndexOfChild(categories);
        libraryPane.AddView(vodEpisodeBar, index, new LinearLayout.LayoutParams(-1, Dp(52)));
        libraryPane.AddView(vodStatus, index + 1, new LinearLayout.LayoutParams(-1, ViewGroup.LayoutParams.WrapContent));
    }

    /// <summary>
    /// Entering Movies or Series swaps the category button for the VOD bar, which also shows the
    /// status line of the hidden player pane; leaving brings the normal panes back.
    /// </summary>
    void ApplyVodLayout()
    {
        var vod = IsVodBrowser;
        // Before BuildVodBrowser has run there is nothing to swap.
        if (vodEpisodeBar is null) return;
        // UpdateLiveCategories hides the button again where the Live TV side list replaces it.
        categories.Visibility = vod ? ViewStates.Gone : ViewStates.Visible;
        // Pane visibility and size change only when switching into or out of VOD, not on every
        // render.
        if (vod == vodLayoutApplied) return;
        vodLayoutApplied = vod;
        vodEpisodeBar.Visibility = vodStatus.Visibility = vod ? ViewStates.Visible : ViewStates.Gone;
        // ApplySize widens the library pane, and the phone layout hides the player pane, for VOD;
        // RenderLibrary, the only caller, renders the library next.
        ApplySize(render: false);
    }

    void RenderVodGrid(IReadOnlyList<LibraryItem> items)
    {
        var inSeries = openSeries is not null;
        // Inside a series the title gains a back arrow and becomes clickable and focusable,
        // matching the click handler set in BuildVodBrowser.
        vodSeriesTitle.Text = inSeries ? "‹ " + AndroidLibrary.SafeTitle(openSeries!.Name) : providerSection;
        vodSeriesTitle.Clickable = vodSeriesTitle.Focusable = inSeries;
        // category holds either the VOD category or the season, depending on which chooser is
        // visible.
        vodCategories.Text = (category ?? "All categories") + " ▾";
        vodSeason.Text = (category ?? "All seasons") + " ▾";
        vodCategories.Visibility = inSeries ? ViewStates.Gone : ViewStates.Visible;
        vodSeason.Visibility = inSeries ? ViewStates.Visible : ViewStates.Gone;
        // The status text is copied here because the player pane that normally shows it is hidden
        // in this layout.
        vodStatus.Text = status.Text;
        if (items.Count == 0)
        {
            // Any search text or chosen category means the list was filtered, so that message
            // comes before the other explanations.
            var noSearch = string.IsNullOrWhiteSpace(search.Text) && category is null;
            var empty = Label(!noSearch ? "No matches\n\nClear your search or choose All categories."
                : inSeries ? "No episodes\n\nThis series has no playable episodes. Choose the series title to go back."
                : $"No {providerSection.ToLowerInvariant()} yet\n\nYour provider supplied none in this section.", 18f, muted);
            empty.SetPadding(Dp(8), Dp(32), Dp(8), Dp(20));
            rows.AddView(empty);
            return;
        }
        // Columns follow the screen width at 120 dp per tile on phones and 170 dp otherwise, kept
        // between 2 and 8. A 960 dp screen gives 960 / 170 = 5 columns; a 360 dp phone gives 360 /
        // 120 = 3.
        var columns = Math.Clamp(Resources!.Configuration!.ScreenWidthDp / (IsPhoneLayout ? 120 : 170), 2, 8);
        // Pages hold 50 items each; page 2 shows items 100 to 149.
        var shown = items.Skip(page * 50).Take(50).ToArray();
        LinearLayout? row = null;
        for (var index = 0; index < shown.Length; index++)
        {
            var item = shown[index];
            // A new row starts at every multiple of columns.
            if (index % columns == 0)
            {
                row = Row();
                rows.AddView(row, new LinearLayout.LayoutParams(-1, Dp(IsPhoneLayout ? 210 : 260)) { TopMargin = Dp(6) });
            }
            var tile = Column();
            tile.Focusable = tile.Clickable = true;
            // The tile takes focus as a single unit, so focus moves from tile to tile rather than
            // into the tile's children.
            tile.DescendantFocusability = DescendantFocusability.BlockDescendants;
            tile.Background = IptvSurfaceStates();
            tile.SetPadding(Dp(6), Dp(6), Dp(6), Dp(6));
            // Tag keeps the item Location on the view, and Selected marks the item that is playing
            // now.
            tile.Tag = item.Location;
            tile.Selected = current?.Location == item.Location;
            tile.ContentDescription = item.Title + ", " + item.Group + (seriesItems.ContainsKey(item.Location)
                ? ". Select to open episodes." : ". Select to play full screen. Hold for options.");
            var poster = new ImageView(this);
            // The logo shows until artwork.Load sets the poster.
            poster.SetImageResource(Resource.Drawable.logo);
            poster.SetScaleType(ImageView.ScaleType.CenterCrop);
            tile.AddView(poster, new LinearLayout.LayoutParams(-1, 0, 1));
            var title = Label(item.Title, 13, Color.White);
            title.SetMaxLines(2);
            title.Ellipsize = TextUtils.TruncateAt.End;
            tile.AddView(title);
            var group = Label(item.Group, 11, muted);
            group.SetSingleLine(true);
            group.Ellipsize = TextUtils.TruncateAt.End;
            tile.AddView(group);
            tile.Click += (_, _) => SelectItem(item, false);
            // Setting Handled stops the long press from also firing Click; the true argument asks
            // SelectItem for options.
            tile.LongClick += (_, e) => { e.Handled = true; SelectItem(item, true); };
            row!.AddView(tile, new LinearLayout.LayoutParams(0, -1, 1) { RightMargin = Dp(6) });
            artwork.Load(poster, item.Artwork);
        }
        // Empty weighted views keep the tiles of a short last row as wide as the others.
        for (var blank = shown.Length % columns; blank > 0 && blank < columns; blank++)
            row!.AddView(new View(this), new LinearLayout.LayoutParams(0, -1, 1) { RightMargin = Dp(6) });
    }

    async void PlayVodFullscreen(LibraryItem item)
    {
        // Goes full screen only when playback actually started.
        if (await PlayAsync(item, false)) SetFullscreen(true);
    }

    void BuildRadioControls()
    {
        radioControls = Row();
        // The returned tasks are discarded; outcomes and failures appear as status text through
        // RadioRequest.
        radioControls.AddView(Button("Genres ▾", () => _ = ChooseRadioCategory(false)), new LinearLayout.LayoutParams(0, Dp(44), 1));
        radioControls.AddView(Button("Countries ▾", () => _ = ChooseRadioCategory(true)), new LinearLayout.LayoutParams(0, Dp(44), 1));
        libraryPane.AddView(radioControls);
        // Unreadable favourites are left on disk untouched, and this session keeps its changes in
        // memory only.
        try
        {
            // A missing file simply means no favourites, and saving stays allowed.
            if (File.Exists(RadioFavouritesPath))
            {
                var saved = JsonSerializer.Deserialize<List<LibraryItem>>(File.ReadAllText(RadioFavouritesPath)) ?? throw new InvalidDataException();
                // The whole file is rejected if it has more than 200 entries or any entry is null
                // or not an absolute HTTPS URL. Saving is then turned off, so the file's other
                // entries are not overwritten.
                if (saved.Count > 200 || saved.Any(i => i is null || !Uri.TryCreate(i.Location, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps))
                    throw new InvalidDataException();
                // Titles pass through SafeTitle, missing groups become Radio, and when a Location
                // appears twice the first entry is kept.
                radioFavourites.AddRange(saved.Select(i => i with { Title = AndroidLibrary.SafeTitle(i.Title), Group = i.Group ?? "Radio" }).DistinctBy(i => i.Location));
            }
        }
        catch { canSaveRadioFavourites = false; }
    }

    void OpenRadioDefault()
    {
        // Shown on every visit, so the user is reminded each time that changes will not persist.
        if (!canSaveRadioFavourites) status.Text = "Saved favourites could not be read; they have been left untouched. Changes this session will not be saved.";
        // Stations from an earlier visit stay as they were.
        if (radioResults.Count > 0 || radioFavouritesView) return;
        // Saved favourites open first without any network request; with none saved, popular
        // stations load instead.
        if (radioFavourites.Count > 0)
        {
            radioFavouritesView = true;
            RenderLibrary();
            return;
        }
        _ = LoadRadio(null, false);
    }

    /// <summary>
    /// Popular stations, a country's stations, a genre's stations or a directory search for the
    /// typed text. Asking again for the list on screen fetches it afresh.
    /// </summary>
    async Task LoadRadio(string? countryCode, bool search, string? genre = null)
    {
        // term is non-null exactly when search is true, which the null-forgiving use on the next
        // line relies on.
        var term = search ? (this.search.Text ?? "").Trim() : null;
        if (search && term!.Length == 0) { status.Text = "Type a station name or genre above, then choose Search."; return; }
        var query = new RadioQuery { CountryCode = countryCode, Genre = genre, Search = term };
        // refresh is true only when the same query is asked for again while its list is on screen.
        // Asking for it from the Favourites view counts as a new request.
        var refresh = !radioFavouritesView && radioShown == query.ToString();
        status.Text = search ? $"Searching the radio directory for “{term}”…" : "Loading stations…";
        var stations = await RadioRequest(token => radioDirectory.StationsAsync(query, refresh, token));
        // Null means the request was cancelled, replaced or left behind, or it failed with its
        // message already shown; nothing on screen changes.
        if (stations is null) return;
        radioFavouritesView = false;
        // AndroidRadio.Supported filters the stations; the empty-list message below speaks of
        // HTTPS stations.
        radioResults = AndroidRadio.Supported(stations);
        radioShown = query.ToString();
        // A new list starts on its first page, with no category, and with mediaVisible back at 80.
        page = 0; category = null; mediaVisible = 80;
        // The typed text went to the directory, so it must not filter the stations it found.
        this.search.Text = "";
        RenderLibrary();
        status.Text = radioResults.Count == 0 ? "No HTTPS stations found. Try another search or list."
            : $"{radioResults.Count} stations. Select one to play; hold for favourites.";
    }

    async Task ChooseRadioCategory(bool countries)
    {
        status.Text = countries ? "Loading countries…" : "Loading genres…";
        var list = await RadioRequest(token => radioDirectory.CategoriesAsync(countries, false, token));
        if (list is null) return;
        if (list.Count == 0) { status.Text = "The radio directory returned no categories. Try again later."; return; }
        status.Text = countries ? "Choose a country." : "Choose a genre.";
        new AlertDialog.Builder(this)
            .SetTitle(countries ? "Stations by country" : "Stations by genre")
            .SetItems(list.Select(c => $"{c.Name} · {c.StationCount}").ToArray(), (_, e) =>
                _ = countries ? LoadRadio(list[e.Which].Code, false) : LoadRadio(null, false, list[e.Which].Code))
            .SetNegativeButton("Cancel", (_, _) => { })
            .Show();
    }

    /// <summary>
    /// Runs one directory request under radioLoading. A newer request, leaving Radio or choosing
    /// Favourites cancels it quietly; the result is null then or on failure.
    /// </summary>
    Task<T?> RadioRequest<T>(Func<CancellationToken, Task<T>> request) where T : class =>
        SectionRequest(LibraryMode.Radio, request, failure => failure is OperationCanceledException
            ? "The radio directory did not answer in time. Try again."
            : "Radio directory unavailable. Check your connection and try again.");

    /// <summary>
    /// Runs one request of the Radio or Podcasts section under that section's loading token
    /// (radioLoading or podcastLoading), cancelling the one before it, with a 30-second deadline.
    /// A cancelled request, or one that ends after the section was left, comes back null quietly; a
    /// failure comes back null with failed's message in the status.
    /// </summary>
    async Task<T?> SectionRequest<T>(LibraryMode section, Func<CancellationToken, Task<T>> request, Func<Exception, string> failed) where T : class
    {
        // Each request gets its own source. Cancelling the previous one in the same section makes
        // that request end quietly, because its own operation then reports cancelled.
        var operation = new CancellationTokenSource();
        if (section == LibraryMode.Radio) { radioLoading?.Cancel(); radioLoading = operation; }
        else { podcastLoading?.Cancel(); podcastLoading = operation; }
        // The linked source adds the 30-second deadline without cancelling operation. A timeout
        // therefore still reaches the catch with a message, while a replaced request does not.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(operation.Token);
        deadline.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            var result = await request(deadline.Token);
            // A result that arrives after the activity ended, after a newer request, or while
            // another mode is shown is dropped as null.
            return destroyed || operation.IsCancellationRequested || mode != section ? null : result;
        }
        catch (Exception failure)
        {
            if (!destroyed && !operation.IsCancellationRequested && mode == section) status.Text = failed(failure);
            return null;
        }
        finally
        {
            // Each field is cleared only while it still holds this request, since a newer one may
            // have replaced it.
            if (radioLoading == operation) radioLoading = null;
            if (podcastLoading == operation) podcastLoading = null;
            operation.Dispose();
        }
    }

    /// <summary>
    /// Favourites are already stored as LibraryItems; directory stations are converted on every
    /// call.
    /// </summary>
    IEnumerable<LibraryItem> RadioItems() => radioFavouritesView ? radioFavourites : radioResults.Select(AndroidRadio.Item);

    void SelectRadio(LibraryItem item)
    {
        // The index is taken when the dialog opens, and the chosen action works from that state.
        var saved = radioFavourites.FindIndex(f => f.Location == item.Location);
        new AlertDialog.Builder(this)
            .SetTitle(item.Title)
            .SetItems(new[] { "Play now", saved < 0 ? "Add to favourites" : "Remove from favourites" }, (_, e) =>
            {
                if (e.Which == 0) { Play(item); return; }
                // Removal matches by Location, so every entry with this station's Location goes.
                if (saved >= 0) radioFavourites.RemoveAll(f => f.Location == item.Location);
                else if (radioFavourites.Count >= 200) { status.Text = "Favourites are full (200 stations maximum)."; return; }
                else radioFavourites.Add(item);
                status.Text = saved >= 0 ? "Removed from favourites." : $"Added to favourites · {radioFavourites.Count} stations.";
                // A failed save replaces the message above with its own.
                SaveJson(RadioFavouritesPath, radioFavourites, canSaveRadioFavourites, "favourites");
                // Only the favourites view is redrawn here.
                if (radioFavouritesView) RenderLibrary();
            })
            .SetNegativeButton("Cancel", (_, _) => { })
            .Show();
    }

    /// <summary>
    /// Writes through a temporary file, so a failed write keeps the previous file. Nothing is
    /// written when the saved file could not be read at start.
    /// </summary>
    void SaveJson<T>(string path, T value, bool allowed, string name)
    {
        if (!allowed) return;
        // The temporary file sits beside the target, so Move with overwrite only renames it into
        // place.
        var temp = path + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(value));
            File.Move(temp, path, true);
        }
        catch
        {
            // The leftover temporary file is deleted, and the message replaces any status the
            // caller set.
            if (File.Exists(temp)) File.Delete(temp);
            status.Text = $"Could not save your {name}. Previous saved data has been kept.";
        }
    }

    void BuildPodcastControls()
    {
        podcastControls = Row();
        // Cancels the download token; DownloadPodcast catches the resulting
        // OperationCanceledException and reports that the download stopped.
        podcastControls.AddView(Button("Stop download", () => podcastDownloading?.Cancel()), new LinearLayout.LayoutParams(0, Dp(44), 1));
        libraryPane.AddView(podcastControls);
        // Limits for the download store: 512 MB per episode and 2 GB in total, the figures
        // DownloadPodcast's failure message names.
        podcastDownloads = new AndroidPodcastDownloads(PodcastDownloadProvider.Root(this), podcastHttp, 512L * 1024 * 1024, 2L * 1024 * 1024 * 1024);
        try
        {
            // A file that cannot be read or restored turns off saving follows for the session,
            // leaving the file as it was.
            if (File.Exists(PodcastFollowsPath)) podcastFollows.AddRange(AndroidPodcasts.RestoreFollows(File.ReadAllText(PodcastFollowsPath)));
        }
        catch { canSavePodcastFollows = false; }
    }

    void OpenPodcastDefault()
    {
        if (!canSavePodcastFollows) status.Text = "Followed shows could not be read; they have been left untouched. Changes this session will not be saved.";
        // A show, search or downloads list from an earlier visit stays as it was.
        if (podcastShow is not null || showingPodcastDownloads || podcastResults.Count > 0 || podcastFollows.Count == 0) return;
        // Sharing the list itself rather than a copy lets SetPodcastFollow detect the Following
        // view by reference and redraw it.
        podcastResults = podcastFollows;
        ResetPodcastList();
    }

    /// <summary>
    /// Three views in order of priority: downloads, then an open show's episodes whose media is
    /// supported, then shows from a search or follows. Show items use the feed URL as Location and
    /// keep artwork only when it is HTTPS.
    /// </summary>
    IEnumerable<LibraryItem> PodcastItems() =>
        showingPodcastDownloads ? podcastDownloadList.Select(AndroidPodcasts.Item)
        : podcastShow is not null ? podcastShow.Episodes.Where(e => AndroidPodcasts.Supported(e.MediaUrl)).Select(AndroidPodcasts.Item)
        : podcastResults.Select(s => new LibraryItem(AndroidLibrary.SafeTitle(s.Title), s.FeedUrl.AbsoluteUri,
            s.Author.Length > 0 ? AndroidLibrary.SafeTitle(s.Author) : "Podcast", true,
            s.Artwork?.Scheme == Uri.UriSchemeHttps ? s.Artwork.AbsoluteUri : null));

    void SelectPodcast(LibraryItem item, bool options)
    {
        // Episodes are matched back by media URL, since that URL is the item Location.
        if (showingPodcastDownloads || podcastShow is not null)
        {
            var episodes = showingPodcastDownloads ? podcastDownloadList : podcastShow!.Episodes;
            var episode = episodes.FirstOrDefault(e => e.MediaUrl.AbsoluteUri == item.Location);
            if (episode is null) return;
            // A tap plays. A hold offers play and download, or play and remove in the downloads
            // list.
            if (!options) { _ = PlayPodcast(item, episode); return; }
            new AlertDialog.Builder(this)
                .SetTitle(item.Title)
                .SetItems(new[] { "Play", showingPodcastDownloads ? "Remove download" : "Download for offline" }, (_, e) =>
                {
                    if (e.Which == 0) _ = PlayPodcast(item, episode);
                    else if (!showingPodcastDownloads) _ = DownloadPodcast(episode);
                    else
                    {
                        try { podcastDownloads.Remove(episode.Id); status.Text = "Download removed."; }
                        catch { status.Text = "This download could not be removed. Please try again."; }
                        // Downloads are relisted whether or not removal worked, so the list
                        // matches what is stored.
                        ShowPodcastDownloads();
                    }
                })
                .SetNegativeButton("Cancel", (_, _) => { })
                .Show();
            return;
        }
        // Shows are matched by feed URL, which is their item Location.
        var show = podcastResults.FirstOrDefault(s => s.FeedUrl.AbsoluteUri == item.Location);
        if (show is null) return;
        if (!options) { _ = OpenPodcastShow(show.FeedUrl); return; }
        var followed = podcastFollows.Any(f => f.FeedUrl == show.FeedUrl);
        new AlertDialog.Builder(this)
            .SetTitle(item.Title)
            .SetItems(new[] { "Open episodes", followed ? "Unfollow" : "Follow" }, (_, e) =>
            {
                if (e.Which == 0) _ = OpenPodcastShow(show.FeedUrl);
                else SetPodcastFollow(show, !followed);
            })
            .SetNegativeButton("Cancel", (_, _) => { })
            .Show();
    }

    async Task OpenPodcastShow(Uri feed)
    {
        status.Text = "Loading episodes…";
        var show = await PodcastRequest(token => PodcastFeed.LoadAsync(podcastHttp, feed, token));
        if (show is null) return;
        // The prepared show replaces any earlier one and leaves the downloads view.
        podcastShow = AndroidPodcasts.PrepareShow(show);
        showingPodcastDownloads = false;
        ResetPodcastList();
        // The count matches PodcastItems, which lists only episodes whose media
        // AndroidPodcasts.Supported accepts.
        status.Text = $"{podcastShow.Episodes.Count(e => AndroidPodcasts.Supported(e.MediaUrl))} episodes. Select one to play; hold to download for offline.";
    }

    void ChoosePodcastDiscovery()
    {
        string[] topics = ["News", "Comedy", "True crime", "History", "Science", "Technology", "Business", "Sport", "Health", "Arts", "Education", "Music", "Kids & family", "Society & culture", "TV & film"];
        new AlertDialog.Builder(this)
            .SetTitle("Discover podcasts")
            .SetItems(topics, (_, e) => _ = SearchPodcasts(topics[e.Which]))
            .SetNegativeButton("Cancel", (_, _) => { })
            .Show();
    }

    /// <summary>
    /// Searches the directory for the given topic, or for the typed text.
    /// </summary>
    async Task SearchPodcasts(string? topic = null)
    {
        // A topic chosen from Discover takes the place of the typed text.
        var term = (topic ?? search.Text ?? "").Trim();
        if (term.Length == 0) { status.Text = "Type a podcast name or topic above, then choose Search."; return; }
        status.Text = $"Searching Apple Podcasts for “{term}”…";
        var found = await PodcastRequest(token => podcastDirectory.SearchAsync(term, token));
        if (found is null) return;
        // Only a successful search leaves the open show or downloads list; a failed one keeps the
        // screen as it was.
        podcastShow = null;
        showingPodcastDownloads = false;
        podcastResults = found;
        // The typed text went to the directory, so it must not filter the shows it found.
        ResetPodcastList();
        status.Text = found.Count == 0 ? $"No shows with HTTPS feeds found for “{term}”."
            : $"{found.Count} shows for “{term}”. Select one to see its episodes; hold to follow.";
    }

    /// <summary>
    /// Runs one feed or directory request under podcastLoading. A newer request, Back to shows,
    /// Following or leaving Podcasts cancels it quietly; the result is null then or on failure.
    /// </summary>
    Task<T?> PodcastRequest<T>(Func<CancellationToken, Task<T>> request) where T : class =>
        SectionRequest(LibraryMode.Podcasts, request, failure => failure is OperationCanceledException
            ? "The podcast service did not answer in time. Try again."
            : failure is InvalidDataException ? "This feed could not be read. It may not be a podcast feed, or it is too large."
            : "Podcasts unavailable. Check your connection and try again.");

    /// <summary>
    /// Any podcast list starts on its first page, with no category or search filter and
    /// mediaVisible back at 80, then redraws.
    /// </summary>
    void ResetPodcastList()
    {
        page = 0;
        category = null;
        mediaVisible = 80;
        search.Text = "";
        RenderLibrary();
    }

    void ShowPodcastDownloads()
    {
        // Cancels a running feed load or search so its late result cannot replace the downloads
        // list.
        podcastLoading?.Cancel();
        podcastShow = null;
        showingPodcastDownloads = true;
        // A listing that throws shows an empty list instead of an error.
        try { podcastDownloadList = podcastDownloads.List(); }
        catch { podcastDownloadList = []; }
        ResetPodcastList();
        status.Text = $"{podcastDownloadList.Count} downloaded episodes. They play without a connection.";
    }

    void TogglePodcastFollow()
    {
        if (podcastShow is null) return;
        // Follows or unfollows the open show using its feed details, with the title passed through
        // SafeTitle.
        var followed = podcastFollows.Any(f => f.FeedUrl == podcastShow.FeedUrl);
        SetPodcastFollow(new PodcastDiscovery(podcastShow.FeedUrl, AndroidLibrary.SafeTitle(podcastShow.Title), podcastShow.Author, podcastShow.Artwork), !followed);
    }

    void SetPodcastFollow(PodcastDiscovery show, bool follow)
    {
        // Unfollowing always proceeds; both checks apply only when adding.
        if (follow && !AndroidPodcasts.Supported(show.FeedUrl)) { status.Text = "Only shows with an HTTPS feed can be followed."; return; }
        if (follow && podcastFollows.Count >= 200) { status.Text = "Following is full (200 shows maximum)."; return; }
        // Removing first keeps one entry per feed URL, so following again replaces the entry
        // instead of duplicating it.
        podcastFollows.RemoveAll(f => f.FeedUrl == show.FeedUrl);
        if (follow) podcastFollows.Add(show);
        status.Text = follow ? $"Following {show.Title}." : $"Unfollowed {show.Title}.";
        SaveJson(PodcastFollowsPath, podcastFollows, canSavePodcastFollows, "followed shows");
        // Reference equality, true only while the Following list is on screen.
        if (podcastResults == podcastFollows) RenderLibrary();
    }

    /// <summary>
    /// Plays the episode and continues from where it was last left.
    /// </summary>
    async Task PlayPodcast(LibraryItem item, PodcastEpisode episode)
    {
        // The episode id is recorded only when playback actually started.
        if (!await PlayAsync(item, false)) return;
        playingPodcastId = episode.Id;
        // The 15-second save interval counts from the start of playback.
        lastPodcastSave = SystemClock.ElapsedRealtime();
        using var positions = GetSharedPreferences(PodcastPositions, FileCreationMode.Private)!;
        var resume = positions.GetLong(episode.Id, 0);
        // Zero or a missing key means the episode starts from the beginning.
        if (resume <= 0) return;
        player.SeekTo(resume);
        // For example, 3 725 000 ms is shown as 1:02:05.
        status.Text = $"Resuming at {TimeSpan.FromMilliseconds(resume):h\\:mm\\:ss}.";
    }

    async Task DownloadPodcast(PodcastEpisode episode)
    {
        // One download at a time; a second request is refused, not queued.
        if (podcastDownloading is not null) { status.Text = "A download is already running. Wait for it, or choose Stop download."; return; }
        var operation = podcastDownloading = new CancellationTokenSource();
        status.Text = $"Downloading “{AndroidLibrary.SafeTitle(episode.Title)}”… Keep EvvaDex open until it finishes.";
        try
        {
            await podcastDownloads.DownloadAsync(episode, operation.Token);
            if (!destroyed) status.Text = "Downloaded for offline listening. Find it under Downloads.";
        }
        catch (Exception failure)
        {
            // Stop download, the size limits and other failures each get their own message;
            // nothing is shown once the activity has ended.
            if (!destroyed)
                status.Text = failure is OperationCanceledException ? "Download stopped. Nothing was kept."
                    : failure is InvalidDataException ? "Not downloaded: episodes are limited to 512 MB each and 2 GB in all."
                    : "Download failed. Check your connection and try again.";
        }
        finally
        {
            // The field is cleared only while it still holds this download.
            if (podcastDownloading == operation) podcastDownloading = null;
            operation.Dispose();
        }
    }

    void ChoosePodcastSpeed()
    {
        // Speed can be chosen only while a podcast episode has been started on an existing player.
        if (playingPodcastId is null || player is null) { status.Text = "Play an episode, then choose its speed."; return; }
        float[] speeds = [0.75f, 1f, 1.25f, 1.5f, 1.75f, 2f];
        string[] labels = [.. speeds.Select(s => s + "×")];
        // IndexOf returns -1 for a speed not in the list, which leaves no item checked.
        var selected = Array.IndexOf(speeds, player.PlaybackParameters.Speed);
        new AlertDialog.Builder(this)
            .SetTitle("Playback speed")
            .SetSingleChoiceItems(labels, selected, (_, e) =>
            {
                // The speed applies at once, and the dialog stays open until Done.
                player?.SetPlaybackSpeed(speeds[e.Which]);
                status.Text = $"Playback speed {labels[e.Which]} for this episode.";
            })
            .SetPositiveButton("Done", (_, _) => { })
            .Show();
    }

    /// <summary>
    /// Keeps the playing episode's position at most every 15 seconds, or at once when forced. A
    /// finished episode forgets it, so it starts from the beginning next time; a stopped player
    /// has already given its position before stopping.
    /// </summary>
    void CapturePodcastPosition(bool force)
    {
        // Nothing is saved without a playing podcast, or while the player is idle.
        if (playingPodcastId is null || player is null || player.PlaybackState == IPlayer.StateIdle) return;
        var now = SystemClock.ElapsedRealtime();
        // Unforced saves need the player to be playing and 15 000 ms since the last save: at 14 s
        // nothing is written, at 15 s the position is kept.
        if (!force && (!player.IsPlaying || now - lastPodcastSave < 15_000)) return;
        lastPodcastSave = now;
        long position = player.CurrentPosition, duration = player.Duration;
        // Finished means ended, or within 30 seconds of a known duration. An episode of 1 800 000
        // ms at 1 775 000 ms counts as finished, so its entry is removed. duration > 0 leaves out
        // an unknown duration.
        var finished = player.PlaybackState == IPlayer.StateEnded || duration > 0 && position >= duration - 30_000;
        try
        {
            using var positions = GetSharedPreferences(PodcastPositions, FileCreationMode.Private)!;
            using var edit = positions.Edit()!;
            (finished ? edit.Remove(playingPodcastId) : edit.PutLong(playingPodcastId, position))!.Commit();
        }
        catch
        {
            // Only forced saves report a failure; periodic saves fail quietly.
            if (force) status.Text = "Your listening position could not be saved.";
        }
    }
}
