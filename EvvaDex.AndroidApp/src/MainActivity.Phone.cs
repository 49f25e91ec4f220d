using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Media.Session;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Window;
using AndroidX.Media3.UI;
using EvvaDex.Android.Foundation;

namespace EvvaDex.AndroidApp;

public sealed partial class MainActivity : Activity
{
    Color accent;
    Color muted = Color.Rgb(178, 172, 196);
    AndroidColourTheme colourTheme;
    readonly Handler ticker = new(Looper.MainLooper!);
    string lastPlaybackStatus = "";
    readonly List<LibraryItem> local = [];
    readonly List<LibraryItem> queue = [];
    readonly List<LibraryItem> folderMedia = [];
    readonly List<(string Name, string Document)> childFolders = [];
    /// <summary>
    /// Display names of granted folders, keyed by tree URI.
    /// </summary>
    readonly Dictionary<string, string> folderNames = [];
    string mediaTab = "Folders";
    int mediaVisible = 80;
    readonly List<Button> mediaFilterButtons = [];
    readonly BrowserArtwork artwork = new(), mediaMiniArtwork = new(), jukeboxArtwork = new();
    bool canSaveLibrary = true;
    bool showAlbums = true;
    static readonly string[] JukeboxFinishes = ["Classic", "Neon", "Walnut"];
    readonly List<(View View, ViewGroup Parent, int Index, ViewGroup.LayoutParams Layout)> cabinetSlots = [];
    readonly List<ViewGroup.LayoutParams> cabinetNavigationLayouts = [];
    readonly Dictionary<Button, (Drawable Background, ColorStateList TextColors)> cabinetButtonStyles = [];
    string? cabinetQueueIdentity = "";
    readonly List<KaraokeSong> karaokeSongs = [];
    readonly List<SingerRequest> rotation = [];
    bool canSaveKaraoke = true;

    /// <summary>
    /// Adds the queue as a playlist, replacing one with the same name ignoring case. Every failure
    /// comes back as an ArgumentException whose message the caller shows.
    /// </summary>
    int SaveLocalPlaylist(string name, LibraryItem[] items)
    {
        LocalPlaylist playlist = LocalPlaylistStore.FromQueue(name, items, ReadGrants());
        List<LocalPlaylist> lists;
        // A file that cannot be read is never replaced, so its playlists are not lost.
        try { lists = [.. LocalPlaylistStore.Load(PlaylistsPath).Playlists]; }
        catch (Exception failure) { throw new ArgumentException("Saved playlists could not be read; they have been left untouched.", failure); }
        lists.RemoveAll(p => string.Equals(p.Name, playlist.Name, StringComparison.OrdinalIgnoreCase));
        if (lists.Count >= 50) throw new ArgumentException("You can keep up to 50 playlists. Save under an existing name to replace it.");
        lists.Add(playlist);
        try { LocalPlaylistStore.Save(PlaylistsPath, lists); }
        catch (Exception failure) { throw new ArgumentException("Could not save this playlist. Existing saved playlists have been kept.", failure); }
        return playlist.Locations.Length;
    }

    /// <summary>
    /// The display name the document provider reports, which keeps the file extension.
    /// </summary>
    string Name(global::Android.Net.Uri uri)
    {
        using var cursor = ContentResolver!.Query(uri, ["_display_name"], null, null, null);
        return (cursor is not null && cursor.MoveToFirst() ? cursor.GetString(0) : null) ?? uri.LastPathSegment ?? "";
    }

    /// <summary>
    /// Phones get a compact header, a collapsible "Browse options" pane holding the source, filter
    /// and section controls, and a player that is compact until expanded. Short phones scroll the
    /// whole workspace instead, and while the keyboard is open the player and options step aside
    /// for the search box and results. Wider screens get the normal layout back; ApplySize then
    /// sizes the panes.
    /// </summary>
    void ApplyPhoneLayout()
    {
        bool phone = IsPhoneLayout, compact = PhoneCompactPlayer, keyboard = phone && phoneKeyboardVisible;
        phoneHeader.Visibility = phone ? ViewStates.Visible : ViewStates.Gone;
        // ApplyModernMedia names the modern sections in the title; other sections show the brand.
        if (!IsModernLibrary) { var title = (TextView)phoneHeader.GetChildAt(1)!; title.Text = "EvvaDex"; title.TextSize = 22; }
        navigationScroll.Visibility = phone && IsModernLibrary ? ViewStates.Gone : ViewStates.Visible;
        phoneBrowseButton.Visibility = phone && !keyboard ? ViewStates.Visible : ViewStates.Gone;
        phoneBrowseButton.Text = phoneBrowseExpanded ? "Browse options ▴" : "Browse options ▾";
        phoneBrowseScroll.Visibility = phone && phoneBrowseExpanded && !keyboard ? ViewStates.Visible : ViewStates.Gone;
        phonePlayerButton.Visibility = phone ? ViewStates.Visible : ViewStates.Gone;
        phonePlayerButton.Text = compact ? "Player options ▴" : "Player options ▾";
        phoneQuickPlay.Visibility = compact ? ViewStates.Visible : ViewStates.Gone;
        // The jukebox cabinet holds many of these views while it is open and sizes them itself;
        // leaving it applies the size again.
        if (cabinetHost is not null) return;
        header.Visibility = phone ? ViewStates.Gone : ViewStates.Visible;
        MovePhoneControls(phone);

        // The compact player keeps the title, status and quick controls; the rest of the deck
        // returns when the player is expanded or the screen is wide.
        bool iptv = mode == LibraryMode.Iptv, full = !compact;
        deckCaption.Visibility = screen.Visibility = transport.Visibility = full ? ViewStates.Visible : ViewStates.Gone;
        iptvQueueActions.Visibility = full && !iptv ? ViewStates.Visible : ViewStates.Gone;
        mediaDeckControls.Visibility = full && mode is LibraryMode.Media or LibraryMode.Jukebox or LibraryMode.Radio or LibraryMode.Podcasts ? ViewStates.Visible : ViewStates.Gone;
        iptvVolume.Visibility = full && iptv ? ViewStates.Visible : ViewStates.Gone;
        iptvProgramme.Visibility = full && iptv && providerSection == "Live TV" ? ViewStates.Visible : ViewStates.Gone;
        if (!phone)
        {
            SetLandscapeScroll(false);
            libraryPane.Visibility = ViewStates.Visible;
            // The movie and series browser keeps the library full width, without the player.
            iptvDeck.Visibility = IsVodBrowser ? ViewStates.Gone : ViewStates.Visible;
            return;
        }

        bool scroll = IsShortPhoneLayout;
        SetLandscapeScroll(scroll);
        workspace.Orientation = Orientation.Vertical;
        // An expanded player takes the whole workspace; the library returns when it collapses, and
        // stays in the movie and series browser, which hides the player.
        libraryPane.Visibility = phonePlayerExpanded && !IsVodBrowser ? ViewStates.Gone : ViewStates.Visible;
        libraryPane.LayoutParameters = new LinearLayout.LayoutParams(-1, scroll ? -2 : 0, scroll ? 0 : 1);
        iptvDeck.Visibility = keyboard || IsVodBrowser ? ViewStates.Gone : ViewStates.Visible;
        iptvDeck.LayoutParameters = phonePlayerExpanded ? new LinearLayout.LayoutParams(-1, 0, 1) : new LinearLayout.LayoutParams(-1, -2) { TopMargin = Dp(8) };
    }

    /// <summary>
    /// Moves the source, section and filter controls and the category button into the "Browse
    /// options" pane on phones, and back in front of the search box, in their order, otherwise.
    /// </summary>
    void MovePhoneControls(bool phone)
    {
        if (phone == phoneControlsMoved) return;
        View?[] controls = [generalOpenActions, providerControls, mediaControls, jukeboxControls, karaokeControls, radioControls, podcastControls];
        foreach (var control in controls)
        {
            if (control is null) continue;
            if (phone && control.Parent == libraryPane) { libraryPane.RemoveView(control); phoneBrowseContent.AddView(control); }
            else if (!phone && control.Parent == phoneBrowseContent) { phoneBrowseContent.RemoveView(control); libraryPane.AddView(control, libraryPane.IndexOfChild(search)); }
        }
        if (phone && categories.Parent == libraryPane)
        {
            libraryPane.RemoveView(categories);
            phoneBrowseContent.AddView(categories, new LinearLayout.LayoutParams(-1, Dp(44)));
        }
        else if (!phone && categories.Parent == phoneBrowseContent)
        {
            phoneBrowseContent.RemoveView(categories);
            libraryPane.AddView(categories, libraryPane.IndexOfChild(search) + 1, new LinearLayout.LayoutParams(-1, Dp(44)));
        }
        phoneControlsMoved = phone;
    }

    /// <summary>
    /// Short phones put the workspace inside phoneLandscapeScroll, with the results given a fixed
    /// height so they stay usable while the page above them scrolls.
    /// </summary>
    void SetLandscapeScroll(bool scroll)
    {
        if (phoneResults is null)
        {
            // The results are the pane child that holds the rows, however they are wrapped.
            View results = rows;
            while (results.Parent is View parent && parent != libraryPane) results = parent;
            phoneResults = results;
        }
        if (scroll && workspace.Parent == root)
        {
            int index = root.IndexOfChild(workspace);
            root.RemoveView(workspace);
            phoneLandscapeScroll.AddView(workspace, new FrameLayout.LayoutParams(-1, -2));
            root.AddView(phoneLandscapeScroll, index, new LinearLayout.LayoutParams(-1, 0, 1));
            phoneResultsLayout = phoneResults.LayoutParameters!;
        }
        else if (!scroll && workspace.Parent == phoneLandscapeScroll)
        {
            int index = root.IndexOfChild(phoneLandscapeScroll);
            phoneLandscapeScroll.RemoveView(workspace);
            root.RemoveView(phoneLandscapeScroll);
            root.AddView(workspace, index, new LinearLayout.LayoutParams(-1, 0, 1));
            phoneResults.LayoutParameters = phoneResultsLayout;
        }
        if (scroll) phoneResults.LayoutParameters = new LinearLayout.LayoutParams(-1, Dp(Math.Max(200, Resources!.Configuration!.ScreenHeightDp - 120)));
    }

    /// <summary>
    /// Short phones have no room to expand the player, so its controls are offered as a menu.
    /// </summary>
    void ShowPhonePlayerMenu()
    {
        new AlertDialog.Builder(this).SetTitle(current?.Title ?? "Player options")
            .SetItems(["Play / Pause", "Stop", "Full screen", "Queue", "Play next", "Save queue as playlist", "Playback status"], (_, e) =>
            {
                // The indices must match the order of the SetItems array above.
                switch (e.Which)
                {
                    case 0: TogglePlayback(); break;
                    case 1: StopPlayback(); break;
                    case 2: SetFullscreen(true); break;
                    case 3: ShowQueue(); break;
                    case 4: PlayNext(); break;
                    case 5: SaveQueuePlaylist(); break;
                    case 6: status.PerformClick(); break;
                }
            })
            .SetNegativeButton("Close", (_, _) => { }).Show();
    }

    /// <summary>
    /// Pads the root by its base padding plus the system bars, so content never sits under them.
    /// </summary>
    sealed class SafeInsets(int horizontal, int vertical) : Java.Lang.Object, View.IOnApplyWindowInsetsListener
    {
        public WindowInsets OnApplyWindowInsets(View view, WindowInsets insets)
        {
            if (OperatingSystem.IsAndroidVersionAtLeast(30))
            {
                var bars = insets.GetInsets(WindowInsets.Type.SystemBars());
                view.SetPadding(horizontal + bars.Left, vertical + bars.Top, horizontal + bars.Right, vertical + bars.Bottom);
            }
            else view.SetPadding(horizontal + insets.SystemWindowInsetLeft, vertical + insets.SystemWindowInsetTop,
                horizontal + insets.SystemWindowInsetRight, vertical + insets.SystemWindowInsetBottom);
            return insets;
        }
    }

    /// <summary>
    /// In fullscreen the "Exit fullscreen" button comes and goes with the player's controller.
    /// </summary>
    sealed class FullscreenControls(MainActivity owner) : Java.Lang.Object, PlayerView.IControllerVisibilityListener
    {
        public void OnVisibilityChanged(int visibility) =>
            owner.fullscreenExit.Visibility = owner.fullscreen && visibility == (int)ViewStates.Visible ? ViewStates.Visible : ViewStates.Gone;
    }

    /// <summary>
    /// The system back gesture from API 33, handled like the Back key.
    /// </summary>
    sealed class SystemBack(MainActivity owner) : Java.Lang.Object, IOnBackInvokedCallback
    {
        public void OnBackInvoked() => owner.HandleBack();
    }

    /// <summary>
    /// The media session's buttons: the notification, headsets and the lock screen act on the same
    /// player as the on-screen controls, with the same licence checks.
    /// </summary>
    sealed class SessionCommands(MainActivity owner) : MediaSession.Callback
    {
        public override void OnPlay() => owner.ResumePlayback();
        public override void OnPause() => owner.player?.Pause();
        public override void OnStop() => owner.StopPlayback();
        public override void OnSkipToNext() => owner.PlayNext();
        public override void OnSeekTo(long pos) => owner.player?.SeekTo(pos);
    }

    private sealed partial class CdgSurface : View
    {
        /// <summary>
        /// The visible CD+G area is 288 by 192 pixels.
        /// </summary>
        readonly Bitmap bitmap = Bitmap.CreateBitmap(288, 192, Bitmap.Config.Argb8888!)!;
        readonly Paint paint = new(PaintFlags.FilterBitmap);

        public CdgSurface(Context context) : base(context) { }

        /// <summary>
        /// Takes one frame of ARGB pixels from CdgDecoder.CopyVisible and redraws.
        /// </summary>
        public void SetFrame(int[] argb)
        {
            bitmap.SetPixels(argb, 0, 288, 0, 0, 288, 192);
            Invalidate();
        }
    }
}
