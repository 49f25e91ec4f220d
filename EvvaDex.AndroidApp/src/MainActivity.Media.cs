/*
 * Builds the listening side of the main activity: the section chooser, the dark styling for media,
 * radio and podcast modes, the list rows for those modes, importing saved playlists into the
 * queue, and the phone header with its collapsible panels. The render methods append views to the
 * shared rows container and read shared state such as mode, mediaTab, mediaVisible and current.
 * ChooseSection turns a section index into either the books activity or a LibraryMode.
 * BuildPhoneLayout moves the existing navigation view inside root, so navigation must already be a
 * child of root. Its layout listener calls ApplyPhoneLayout each time keyboard visibility changes.
 */
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Views;
using Android.Widget;
using EvvaDex.Android.Foundation;
using AAlertDialog = Android.App.AlertDialog;
using AColor = Android.Graphics.Color;

namespace EvvaDex.AndroidApp;

public sealed partial class MainActivity : Activity
{
    void ShowPlaylists()
    {
        LocalPlaylist[] lists;
        // Any exception from loading is caught and only reported in status, so a bad playlist file
        // never reaches the dialog code below.
        try { lists = LocalPlaylistStore.Load(PlaylistsPath).Playlists; }
        catch { status.Text = "Saved playlists could not be read; they have been left untouched."; return; }
        // An empty list gets a hint in status instead of a dialog with no entries.
        if (lists.Length == 0) { status.Text = "No saved playlists yet. Add local media to Queue, then Save queue as playlist."; return; }
        new AAlertDialog.Builder(this).SetTitle("Your local playlists").SetItems(
            lists.Select(p => $"{p.Name} · {p.Locations.Length} items").ToArray(),
            (_, e) =>
            {
                // e.Which is the tapped position, which matches the order of lists because the
                // labels were built from it with Select.
                var list = lists[e.Which];
                // Resolve keeps only the entries it can match in local, so the message can read "7
                // of 10 items available" when three files are gone.
                var available = LocalPlaylistStore.Resolve(list, local);
                new AAlertDialog.Builder(this).SetTitle(list.Name)
                    .SetMessage($"{available.Count} of {list.Locations.Length} items available. Add to the end of your queue without interrupting playback?")
                    .SetNegativeButton("Cancel", (_, _) => { })
                    .SetPositiveButton("Add to queue", (_, _) =>
                    {
                        // The 500 cap is checked against the whole addition. With 480 queued and
                        // 30 available, nothing is added at all, rather than the first 20.
                        if (queue.Count + available.Count > 500) { status.Text = "Not added: queue would exceed 500 items."; return; }
                        // The library is saved right after the queue changes so the added items
                        // persist.
                        queue.AddRange(available); SaveLibrary();
                        status.Text = $"Added {available.Count} items from {list.Name}.";
                    }).Show();
            }).SetNegativeButton("Close", (_, _) => { }).Show();
    }
    /// <summary>
    /// Near-black backdrop that ApplyModernMedia gives the root in the modern modes.
    /// </summary>
    static AColor MediaInk => AColor.Rgb(13, 13, 22);
    /// <summary>
    /// Media, radio and podcasts share the dark styling and compact player controls; every other
    /// mode keeps the themed surface.
    /// </summary>
    bool IsModernLibrary => mode is LibraryMode.Media or LibraryMode.Radio or LibraryMode.Podcasts;
    /// <summary>
    /// Rounded dark panel. alpha runs 0–255, and the default 255 makes it fully opaque.
    /// </summary>
    Drawable FlatMediaSurface(int alpha = 255)
    {
        var surface = new GradientDrawable();
        surface.SetColor(AColor.Argb(alpha, 27, 26, 40));
        surface.SetCornerRadius(Dp(12));
        return surface;
    }
    void ChooseAppSection()
    {
        new AAlertDialog.Builder(this).SetTitle("EvvaDex").SetItems(
            Sections, (_, e) => ChooseSection(e.Which))
            .SetNegativeButton("Close", (_, _) => { }).Show();
    }
    // The sections of the navigation row and both section lists. Books stands at 1, the value of
    // LibraryMode.Jukebox, and Jukebox comes last; every other section's index is its LibraryMode
    // value.
    static readonly string[] Sections = ["Media Player", "Books", "Karaoke", "StreamStage", "Radio", "Podcasts", "Jukebox"];
    const int JukeboxSection = 6;
    /// <summary>
    /// Inverse of ChooseSection: Jukebox maps to 6 and any other mode to its own enum value.
    /// </summary>
    static int SectionIndex(LibraryMode mode) => mode == LibraryMode.Jukebox ? JukeboxSection : (int)mode;
    void ChooseSection(int index)
    {
        // Index 1 is never cast, because it would give Jukebox; it opens Books instead. Index 6
        // selects Jukebox, and 4, for example, becomes (LibraryMode)4.
        if (index == 1) OpenBooks(); else SelectMode(index == JukeboxSection ? LibraryMode.Jukebox : (LibraryMode)index);
    }
    private void OpenBooks()
    {
        // If the licence check fails, the books activity is not started.
        if (!CheckPlaybackLicence()) { return; }
        StartActivity(new Intent(this, typeof(BooksActivity)));
    }
    void ApplyModernMedia()
    {
        // A null mediaPaging means the views this method touches have not been built yet.
        if (mediaPaging is null) { return; }
        var modern = IsModernLibrary;
        mediaPaging.Visibility = modern ? ViewStates.Gone : ViewStates.Visible;
        // The next button and mini cover only appear for media, radio and podcasts in the compact
        // phone player.
        mediaNext!.Visibility = modern && PhoneCompactPlayer ? ViewStates.Visible : ViewStates.Gone;
        mediaMiniCover!.Visibility = modern && PhoneCompactPlayer ? ViewStates.Visible : ViewStates.Gone;
        // Non-modern modes return right after the background swap, so the restyling below only
        // ever applies to media, radio and podcasts.
        root.Background = modern ? new ColorDrawable(MediaInk) : ThemeSurface(false, false, true);
        if (!modern) { return; }
        // UpdateMediaMiniCover does nothing when the current track has not changed, so calling it
        // on every apply is cheap.
        UpdateMediaMiniCover();
        libraryPane.Background = new ColorDrawable(AColor.Transparent);
        iptvDeck!.Background = FlatMediaSurface(); search.Background = FlatMediaSurface();
        count.SetPadding(Dp(8), Dp(8), Dp(8), Dp(8));
        if (IsPhoneLayout)
        {
            navigationScroll!.Visibility = ViewStates.Gone;
            // Header children are taken by position, in the order BuildPhoneLayout adds them: logo
            // at 0, title at 1, Menu button at 2. Reordering the header breaks these casts.
            var title = (TextView)phoneHeader!.GetChildAt(1)!;
            title.Text = mode == LibraryMode.Media ? "Media Player" : mode.ToString();
            title.TextSize = 20f; title.Background = null;
            phoneHeader!.GetChildAt(0)!.Clickable = true;
            phoneHeader!.GetChildAt(2)!.ContentDescription = "Settings and library options";
        }
    }
    void RenderModernListening(IReadOnlyList<LibraryItem> items)
    {
        // Radio shows the station count and its source. Podcasts show the open show's title, or a
        // count of downloads or shows when no show is open.
        count.Text = mode == LibraryMode.Radio ? $"{items.Count} stations · {(radioFavouritesView ? "Favourites" : "Radio Browser")}"
            : podcastShow is not null ? podcastShow.Title : $"{items.Count} {(showingPodcastDownloads ? "downloads" : "shows")}";
        if (mode == LibraryMode.Podcasts && podcastShow is not null)
        {
            // Going back cancels any pending podcast load, then clears the show and the downloads
            // flag before resetting the list.
            var controls = Row(); controls.AddView(Button("‹ Shows", () => { podcastLoading?.Cancel(); podcastShow = null; showingPodcastDownloads = false; ResetPodcastList(); }), new LinearLayout.LayoutParams(0, Dp(44), 1f));
            controls.AddView(Button("Follow / unfollow", TogglePodcastFollow), new LinearLayout.LayoutParams(0, Dp(44), 1f));
            controls.AddView(Button("Speed", ChoosePodcastSpeed), new LinearLayout.LayoutParams(0, Dp(44), 1f));
            rows.AddView(controls);
        }
        // Only the first mediaVisible items get rows; AddMediaTabs resets this to 80.
        foreach (var item in items.Take(mediaVisible)) ModernMediaRow(item, item.Group, () => SelectItem(item, false));
        // With nothing to list, a prompt to explore is shown instead of rows.
        if (items.Count == 0)
        {
            var title = Label(mode == LibraryMode.Radio ? "Find your next station" : "Find your next listen", 23, AColor.White); title.SetPadding(Dp(8), Dp(32), Dp(8), Dp(12)); rows.AddView(title);
            var copy = Label(mode == LibraryMode.Radio ? "Explore Popular or UK stations, search by name,\nor return to your favourites." : "Discover shows by topic, search any publisher,\nor open your followed shows and downloads.", 14, muted); copy.SetPadding(Dp(8), 0, Dp(8), Dp(16)); rows.AddView(copy);
        }
    }
    void UpdateMediaMiniCover()
    {
        // mediaMiniLocation holds the last location shown, so a repeat call for the same track, or
        // for no track when none was shown, returns early.
        if (mediaMiniCover is null || mediaMiniLocation == current?.Location) { return; }
        // The previous artwork load is cleared and the logo set first, so a track without artwork
        // never keeps the old cover.
        mediaMiniLocation = current?.Location; mediaMiniArtwork.Clear(); mediaMiniCover.SetImageResource(Resource.Drawable.logo);
        if (current is null) { return; }
        // content: URIs get their artwork from the file itself; other items load the Artwork
        // value.
        if (current.Location.StartsWith("content:", StringComparison.Ordinal)) mediaMiniArtwork.LoadLocal(this, mediaMiniCover, current.Location, current.IsAudio);
        else mediaMiniArtwork.Load(mediaMiniCover, current.Artwork);
    }
    void AddMediaTabs()
    {
        foreach (var name in new[] { "Songs", "Albums", "Folders", "Playlists" })
        {
            // Every tab resets paging, folder navigation, category and search. Only Folders starts
            // at the folder view, because mediaAllFiles is false just for it. Songs filters to
            // music, and the list scrolls back to the top.
            var tab = Button(name, () => { folderLoading?.Cancel(); mediaTab = name; mediaVisible = 80; mediaAllFiles = name != "Folders"; mediaFolder = mediaTree = null; childFolders.Clear(); folderMedia.Clear(); category = null; search.Text = ""; mediaFilter = name == "Songs" ? MediaFilter.Music : MediaFilter.All; RenderLibrary(); mediaScroll!.ScrollTo(0, 0); });
            // The active tab is marked both by the accent colour and by Selected.
            tab.TextSize = 13; tab.SetPadding(0, 0, 0, 0); tab.SetTextColor(name == mediaTab ? accent : muted); tab.Selected = name == mediaTab; landingActions!.AddView(tab, new LinearLayout.LayoutParams(0, Dp(48), 1));
        }
    }
    void RenderModernMedia(IReadOnlyList<LibraryItem> items)
    {
        // "YOUR LIBRARY" appears only at the folder root of the Folders tab; every other view
        // shows a count.
        count.Text = mediaTab == "Folders" && mediaFolder is null && !mediaAllFiles ? "YOUR LIBRARY" : $"{items.Count} items";
        var actions = Row(); actions.AddView(Button("＋ Add folder", PickMediaFolder), new LinearLayout.LayoutParams(0, Dp(44), 1f));
        actions.AddView(Button("＋ Add files", OpenMedia), new LinearLayout.LayoutParams(0, Dp(44), 1f)); rows.AddView(actions);
        // When RenderFolderCards reports that it drew the folder view, nothing else is rendered.
        if (mediaTab == "Folders" && RenderFolderCards()) { return; }
        // The Playlists tab shows just two action cards and no item rows.
        if (mediaTab == "Playlists") { FolderCard("Your playlists", "Open saved playlists and add them to your queue", ShowPlaylists); FolderCard("Save current queue", "Create a playlist from your queued local tracks", SaveQueuePlaylist); return; }
        else if (mediaTab == "Albums")
        {
            // Albums are grouped from local and filtered by the search text, with a null search
            // treated as empty.
            var albums = JukeboxLibrary.Albums(local, search.Text ?? ""); count.Text = $"{albums.Count} albums & singles";
            // Each album row reuses its first track with the title replaced, so the cover and
            // location come from that track and a tap opens the album.
            foreach (var album in albums.Take(mediaVisible)) ModernMediaRow(album.Tracks[0] with { Title = album.Title }, album.Artist + " · " + album.Tracks.Count + " tracks", () => OpenJukeboxAlbum(album));
            if (albums.Count == 0) MediaEmpty();
        }
        else
        {
            // ?? binds looser than +, so music items show their artist, and all others show "Audio
            // · " or "Video · " followed by their group.
            foreach (var item in items.Take(mediaVisible)) ModernMediaRow(item, item.Music?.Artist ?? (item.IsAudio ? "Audio · " : "Video · ") + item.Group, () => SelectItem(item, false));
            // The empty prompt appears only when there are neither items nor child folders to
            // show.
            if (items.Count == 0 && childFolders.Count == 0) MediaEmpty();
        }
    }
    void MediaEmpty()
    {
        var title = Label("Make room for your music", 23, AColor.White); title.SetPadding(Dp(8), Dp(32), Dp(8), Dp(12)); rows.AddView(title);
        var copy = Label("Add a folder or a few tracks to get started.\nYour files stay exactly where they are.", 14, muted); copy.SetPadding(Dp(8), 0, Dp(8), Dp(16)); rows.AddView(copy);
    }
    /// <summary>
    /// Tapping a row runs play; holding it or pressing ⋮ opens the options through SelectItem(item,
    /// true).
    /// </summary>
    void ModernMediaRow(LibraryItem item, string subtitle, Action play)
    {
        var row = Row(); row.SetGravity(GravityFlags.CenterVertical);
        row.ContentDescription = item.Title + ", " + subtitle + ". Tap to play; hold for options.";
        row.Clickable = row.Focusable = true;
        row.Background = TextActionBackground(); row.SetPadding(Dp(4), Dp(5), 0, Dp(5));
        var cover = new ImageView(this); cover.SetImageResource(Resource.Drawable.logo); cover.SetScaleType(ImageView.ScaleType.CenterCrop);
        row.AddView(cover, new LinearLayout.LayoutParams(Dp(48), Dp(48)) { RightMargin = Dp(12) });
        var text = Column(); var title = Label(item.Title, 15, AColor.White); title.SetSingleLine(true); title.Ellipsize = TextUtils.TruncateAt.End; text.AddView(title);
        var info = Label(subtitle, 12, muted); info.SetSingleLine(true); info.Ellipsize = TextUtils.TruncateAt.End; text.AddView(info);
        row.AddView(text, new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.WrapContent, 1)); var options = Button("⋮", () => SelectItem(item, true)); options.ContentDescription = "Options for " + item.Title; row.AddView(options, new LinearLayout.LayoutParams(Dp(48), Dp(48)));
        // Marking the long press handled consumes it, so it opens options without also counting as
        // a tap.
        row.Click += (_, _) => play(); row.LongClick += (_, e) => { e.Handled = true; SelectItem(item, true); };
        rows.AddView(row, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, Dp(66)));
        // Artwork loads after the row is added, so the logo set above shows until it arrives.
        if (item.Location.StartsWith("content:", StringComparison.Ordinal)) artwork.LoadLocal(this, cover, item.Location, item.IsAudio);
        else artwork.Load(cover, item.Artwork);
    }
    /// <summary>
    /// Either dimension can make a phone layout: a landscape screen 800dp wide and 400dp tall
    /// counts, because its height is under 480.
    /// </summary>
    bool IsPhoneLayout => Resources!.Configuration!.ScreenWidthDp < 600 || Resources.Configuration.ScreenHeightDp < 480;
    bool IsShortPhoneLayout => IsPhoneLayout && Resources!.Configuration!.ScreenHeightDp < 480;
    /// <summary>
    /// The compact player applies only on phones while the player panel is collapsed.
    /// </summary>
    bool PhoneCompactPlayer => IsPhoneLayout && !phonePlayerExpanded;
    void BuildPhoneLayout()
    {
        phoneHeader = Row(); phoneHeader.SetGravity(GravityFlags.CenterVertical);
        var logo = new ImageView(this); logo.SetImageResource(Resource.Drawable.logo); logo.Clickable = true; logo.ContentDescription = "Choose EvvaDex section"; logo.Click += (_, _) => ChooseAppSection(); phoneHeader.AddView(logo, new LinearLayout.LayoutParams(Dp(36), Dp(36)) { RightMargin = Dp(10) });
        var title = Label("EvvaDex", 22, AColor.White); title.SetSingleLine(true);
        // Same section list and index-to-mode mapping as ChooseAppSection.
        title.Clickable = true; title.ContentDescription = "Choose EvvaDex section"; title.Click += (_, _) => new AAlertDialog.Builder(this).SetTitle("Choose section").SetItems(Sections, (_, e) => ChooseSection(e.Which)).SetNegativeButton("Close", (_, _) => { }).Show();
        phoneHeader.AddView(title, new LinearLayout.LayoutParams(0, Dp(48), 1));
        // The Licence entry is only listed when a licence is required, so case 3 can only be
        // chosen then.
        phoneHeader.AddView(Button("Menu", () => new AAlertDialog.Builder(this).SetTitle("EvvaDex").SetItems(AndroidLicenceRuntime.Required ? new[] { "Browse options", "Categories", "Appearance", "Licence" } : new[] { "Browse options", "Categories", "Appearance" }, (_, e) => { switch (e.Which) { case 0: phoneBrowseExpanded = !phoneBrowseExpanded; ApplyPhoneLayout(); break; case 1: if (IsVodBrowser) vodCategories!.PerformClick(); else ChooseCategory(); break; case 2: ChooseAppearance(); break; case 3: OpenLicence(true); break; } }).SetNegativeButton("Close", (_, _) => { }).Show()), new LinearLayout.LayoutParams(Dp(94), Dp(48)));
        root.AddView(phoneHeader, 0);
        // navigation is removed and re-added inside a horizontal scroller at its old index, so its
        // place among root's children stays the same.
        var index = root.IndexOfChild(navigation); root.RemoveView(navigation);
        navigationScroll = new HorizontalScrollView(this){HorizontalScrollBarEnabled=false,FillViewport=true}; navigationScroll.AddView(navigation);
        root.AddView(navigationScroll, index, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent));
        phoneBrowseButton = Button("Browse options ▾", () => { phoneBrowseExpanded = !phoneBrowseExpanded; ApplyPhoneLayout(); });
        phoneBrowseScroll = new ScrollView(this){FillViewport=false}; phoneBrowseContent=Column(); phoneBrowseScroll.AddView(phoneBrowseContent);
        // The browse toggle sits at index 0 and its scroll area at index 1, capped at Dp(156)
        // tall.
        libraryPane.AddView(phoneBrowseButton,0,new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent,Dp(48))); libraryPane.AddView(phoneBrowseScroll,1,new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent,Dp(156)));
        // Short phones get a menu instead, because expanding the player panel would leave too
        // little height.
        phonePlayerButton=Button("Player options ▴",()=>{ if(IsShortPhoneLayout){ShowPhonePlayerMenu();return;} phonePlayerExpanded=!phonePlayerExpanded; ApplySize(); }); iptvDeck!.AddView(phonePlayerButton,0,new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent,Dp(44)));
        phoneQuickPlay = Button("Play", TogglePlayback); phoneQuickPlay.ContentDescription = "Play or pause"; iptvDeck.AddView(phoneQuickPlay, new LinearLayout.LayoutParams(Dp(68), Dp(44)));
        phoneLandscapeScroll=new ScrollView(this){FillViewport=true};
        // Status and errors remain reachable even after the player panel is collapsed.
        status.Clickable = true;
        status.ContentDescription = "Playback status. Tap for full details.";
        status.Click += (_, _) => new AAlertDialog.Builder(this)
            .SetTitle("Playback status").SetMessage(status.Text)
            .SetPositiveButton("Close", (_, _) => { }).Show();
        // Global layout fires on every layout pass. Keyboard state is worked out each time, but
        // the layout is only reapplied when it changes.
        root.ViewTreeObserver!.GlobalLayout += (_, _) => {
            bool keyboard;
            if (IsPhoneLayout)
            {
                // From API 30 the IME inset answers directly. Earlier versions fall back to
                // comparing the screen height with the root's height, and a gap above Dp(160)
                // counts as the keyboard. A root height of 0, before the first layout, never does.
                var insets = OperatingSystem.IsAndroidVersionAtLeast(30) ? root.RootWindowInsets : null;
                keyboard = insets is not null ? insets.IsVisible(WindowInsets.Type.Ime())
                    : root.Height > 0 && Dp(Resources!.Configuration!.ScreenHeightDp) - root.Height > Dp(160);
            }
            else keyboard = false;
            // Returning on an unchanged state avoids relayouts that would trigger this same
            // listener again.
            if (keyboard == phoneKeyboardVisible) { return; }
            phoneKeyboardVisible = keyboard; ApplyPhoneLayout();
        };
    }
}
