/*
 * Turns the activity's normal screen into a "jukebox cabinet" layout by moving existing views into
 * a new three-column frame, and puts them back when the cabinet is left. EnterJukeboxCabinet
 * builds the frame once and hides the normal header and workspace. SizeJukeboxCabinet and
 * CabinetColumns then fit it to the screen width, and StyleJukeboxCabinet repaints it for the
 * current finish. LeaveJukeboxCabinet undoes all of this using the saved button styles, navigation
 * layouts and cabinetSlots. The last members set up the karaoke file path and item list, the
 * karaoke buttons and the CDG overlay inside the player.
 */
using Android.App;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Views;
using Android.Widget;
using EvvaDex.Android.Foundation;

namespace EvvaDex.AndroidApp;

public sealed partial class MainActivity : Activity
{
    void EnterJukeboxCabinet()
    {
        // A non-null host means the cabinet is already built, so only the styling is refreshed;
        // building it again would try to move views that already sit inside the cabinet.
        if (cabinetHost is not null)
        {
            StyleJukeboxCabinet();
            return;
        }
        cabinetHost = new FrameLayout(this);
        cabinetContent = Column();
        cabinetHost.AddView(cabinetContent, new FrameLayout.LayoutParams(-1, -1));
        cabinetTop = Column();
        cabinetTop.SetPadding(Dp(8), Dp(5), Dp(8), Dp(5));
        CabinetMove(navigationScroll, cabinetTop, new LinearLayout.LayoutParams(-1, -2));
        // Each navigation child's original layout is kept in order, so LeaveJukeboxCabinet can
        // give it back by the same index; in the cabinet all items share the width equally at 44dp
        // high.
        for (int i = 0; i < navigation.ChildCount; i++)
        {
            View item = navigation.GetChildAt(i);
            cabinetNavigationLayouts.Add(item.LayoutParameters);
            item.LayoutParameters = new LinearLayout.LayoutParams(0, Dp(44), 1) { RightMargin = Dp(4) };
        }
        LinearLayout row = Row();
        ImageView mark = new(this);
        mark.SetImageResource(Resource.Drawable.evvadex_mark);
        row.AddView(mark, new LinearLayout.LayoutParams(Dp(38), Dp(42)));
        row.AddView(Label("EvvaDex", 23, Color.White), new LinearLayout.LayoutParams(0, Dp(42), 1));
        row.AddView(Button("Browse", ShowCabinetBrowse), new LinearLayout.LayoutParams(Dp(88), Dp(44)));
        row.AddView(Button("Queue", ShowQueue), new LinearLayout.LayoutParams(Dp(88), Dp(44)));
        row.AddView(Button("Skins", ChooseJukeboxFinish), new LinearLayout.LayoutParams(Dp(88), Dp(44)));
        cabinetTop.AddView(row);
        cabinetContent.AddView(cabinetTop);
        cabinetBody = Row();
        cabinetLeft = Column();
        cabinetLeft.SetPadding(Dp(7), Dp(7), Dp(7), Dp(7));
        cabinetLeft.AddView(CabinetPlaque("PICK AN ALBUM"), new LinearLayout.LayoutParams(-1, Dp(34)));
        LinearLayout categoryRows = Column();
        ScrollView categoryScroll = new(this);
        categoryScroll.AddView(categoryRows);
        // Clearing the category and the search text and then re-rendering shows the whole library;
        // case 0 of the Browse dialog does the same.
        categoryRows.AddView(Button("All music", () => { category = null; search.Text = ""; RenderLibrary(); }), new LinearLayout.LayoutParams(-1, Dp(44)));
        CabinetMove(categories, categoryRows, new LinearLayout.LayoutParams(-1, Dp(44)));
        categoryRows.AddView(Button("Playlists", ShowPlaylists), new LinearLayout.LayoutParams(-1, Dp(44)));
        CabinetMove(tagsButton, categoryRows, new LinearLayout.LayoutParams(-1, Dp(44)));
        cabinetLeft.AddView(categoryScroll, new LinearLayout.LayoutParams(-1, 0, 1));
        cabinetLeft.AddView(Button("Add music", OpenMedia), new LinearLayout.LayoutParams(-1, Dp(44)));
        cabinetLeft.AddView(Button("Open URL", OpenAddress), new LinearLayout.LayoutParams(-1, Dp(44)));
        cabinetCentre = Column();
        cabinetCentre.SetPadding(Dp(8), Dp(6), Dp(8), Dp(6));
        cabinetFilters = Column();
        LinearLayout tabs = cabinetFilterTabs = Row();
        CabinetMove(albumsButton, tabs, new LinearLayout.LayoutParams(Dp(80), Dp(44)));
        CabinetMove(songsButton, tabs, new LinearLayout.LayoutParams(Dp(80), Dp(44)));
        CabinetMove(search, tabs, new LinearLayout.LayoutParams(0, Dp(44), 1));
        cabinetFilters.AddView(tabs);
        cabinetCentre.AddView(cabinetFilters);
        CabinetMove(count, cabinetCentre, new LinearLayout.LayoutParams(-1, Dp(22)));
        // The library browser is found as the parent of the rows view, so the whole browser moves,
        // not only the list inside it.
        View libraryBrowser = (View)rows.Parent!;
        CabinetMove(libraryBrowser, cabinetCentre, new LinearLayout.LayoutParams(-1, 0, 1));
        // The last child of libraryPane is taken as the karaoke action; BuildKaraokeControls adds
        // its row at the end of that pane.
        View karaokeAction = libraryPane.GetChildAt(libraryPane.ChildCount - 1);
        CabinetMove(karaokeAction, cabinetCentre, new LinearLayout.LayoutParams(-1, Dp(44)));
        cabinetPlayer = Column();
        cabinetPlayer.SetPadding(Dp(7), Dp(4), Dp(7), Dp(4));
        cabinetPlaying = Label("", 14, Color.White);
        cabinetPlaying.SetSingleLine(true);
        cabinetPlaying.Ellipsize = TextUtils.TruncateAt.End;
        cabinetPlayer.AddView(cabinetPlaying, new LinearLayout.LayoutParams(-1, Dp(26)));
        CabinetMove(transport, cabinetPlayer, new LinearLayout.LayoutParams(-1, Dp(50)));
        // An Android view can have only one parent, so moving this control detaches it from
        // mediaDeckControls. The call in the right column then picks up whichever control has
        // become child 0.
        CabinetMove(mediaDeckControls.GetChildAt(0)!, cabinetPlayer, new LinearLayout.LayoutParams(-1, Dp(44)));
        cabinetCentre.AddView(cabinetPlayer);
        CabinetMove(status, cabinetCentre, new LinearLayout.LayoutParams(-1, Dp(28)));
        cabinetRight = Column();
        cabinetRight.SetPadding(Dp(7), Dp(7), Dp(7), Dp(7));
        cabinetRight.AddView(CabinetPlaque("YOUR QUEUE"), new LinearLayout.LayoutParams(-1, Dp(34)));
        ScrollView queueScroll = new(this);
        cabinetQueueRows = Column();
        queueScroll.AddView(cabinetQueueRows);
        cabinetRight.AddView(queueScroll, new LinearLayout.LayoutParams(-1, 0, 1));
        cabinetRight.AddView(Button("Play next", PlayNext), new LinearLayout.LayoutParams(-1, Dp(44)));
        cabinetRight.AddView(Button("Edit queue", ShowEditableQueue), new LinearLayout.LayoutParams(-1, Dp(44)));
        CabinetMove(mediaDeckControls.GetChildAt(0)!, cabinetRight, new LinearLayout.LayoutParams(-1, Dp(52)));
        cabinetBody.AddView(cabinetLeft);
        cabinetBody.AddView(cabinetCentre);
        cabinetBody.AddView(cabinetRight);
        cabinetContent.AddView(cabinetBody, new LinearLayout.LayoutParams(-1, 0, 1) { TopMargin = Dp(8) });
        // The normal header and workspace are hidden rather than removed, so leaving the cabinet
        // only has to make them visible again.
        header.Visibility = workspace.Visibility = ViewStates.Gone;
        root.AddView(cabinetHost, new LinearLayout.LayoutParams(-1, 0, 1f));
        // StyleJukeboxCabinet resets the queue identity to null and rebuilds the queue, so the
        // UpdateCabinetQueue call at the end finds the same identity and a filled list, and only
        // refreshes the now-playing text.
        cabinetQueueIdentity = "";
        StyleJukeboxCabinet();
        ApplyPhoneLayout();
        SizeJukeboxCabinet();
        RenderLibrary();
        UpdateCabinetQueue();
    }
    /// <summary>
    /// Undoes EnterJukeboxCabinet: it puts back the button styles, then the navigation layouts,
    /// then every moved view, and finally removes and disposes the host.
    /// </summary>
    void LeaveJukeboxCabinet()
    {
        if (cabinetHost is null) return;
        foreach (KeyValuePair<Button, (Drawable Background, ColorStateList TextColors)> style in cabinetButtonStyles)
        {
            style.Key.Background = style.Value.Background;
            style.Key.SetTextColor(style.Value.TextColors);
        }
        cabinetButtonStyles.Clear();
        for (int i = 0; i < cabinetNavigationLayouts.Count; i++) navigation.GetChildAt(i)!.LayoutParameters = cabinetNavigationLayouts[i];
        cabinetNavigationLayouts.Clear();
        // Slots are put back in reverse order so that each view returns to a parent that is again
        // in its pre-cabinet state. Math.Min keeps the insert index within the parent's current
        // child count.
        foreach (var slot in cabinetSlots.AsEnumerable().Reverse())
        {
            ((ViewGroup)slot.View.Parent!).RemoveView(slot.View);
            slot.Parent.AddView(slot.View, Math.Min(slot.Index, slot.Parent.ChildCount), slot.Layout);
        }
        cabinetSlots.Clear();
        root.RemoveView(cabinetHost);
        cabinetHost.Dispose();
        cabinetHost = null;
        header.Visibility = workspace.Visibility = ViewStates.Visible;
        ApplySize();
    }
    /// <summary>
    /// Fits the cabinet to the screen in dp. For example, at 1280 wide and 800 high, the side
    /// margins are 1280/10 = 128 and the top margin is 800/6 = 133, clamped to 130. The left column
    /// is 1280/8 = 160 and the right is 1280/7 = 182. Below 900 wide, the side columns are hidden
    /// and the margin is 18; on a phone it is 2, with a top margin of 28.
    /// </summary>
    void SizeJukeboxCabinet()
    {
        if (cabinetHost is null) return;
        int width = Resources!.Configuration!.ScreenWidthDp, height = Resources.Configuration.ScreenHeightDp;
        bool wide = width >= 900, phone = IsPhoneLayout;
        transport.Visibility = ViewStates.Visible;
        int cabinetMargin = wide ? Math.Clamp(width / 10, 70, 155) : 18;
        cabinetContent.LayoutParameters = new FrameLayout.LayoutParams(-1, -1) { LeftMargin = Dp(phone ? 2 : cabinetMargin), RightMargin = Dp(phone ? 2 : cabinetMargin), TopMargin = Dp(phone ? 28 : Math.Clamp(height / 6, 50, 130)), BottomMargin = Dp(4) };
        // Child 1 of cabinetTop is taken as the brand row, with child 0 being the moved navigation
        // scroll. Its children 0 and 1 are the mark and title.
        LinearLayout top = (LinearLayout)cabinetTop.GetChildAt(1)!;
        View mark = top.GetChildAt(0)!, title = top.GetChildAt(1)!;
        mark.Visibility = title.Visibility = phone ? ViewStates.Gone : ViewStates.Visible;
        // Children from index 2 on are the Browse, Queue and Skins buttons. On a phone they share
        // the row equally because the mark and title are hidden.
        for (int i = 2; i < top.ChildCount; i++) top.GetChildAt(i)!.LayoutParameters = phone ? new LinearLayout.LayoutParams(0, Dp(48), 1) : new LinearLayout.LayoutParams(Dp(88), Dp(44));
        LinearLayout tabs = cabinetFilterTabs!;
        if (phone)
        {
            // On a phone, search moves out of the tab row onto its own full-width line under the
            // tabs. The else branch moves it back, and the parent checks make repeated calls
            // harmless.
            if (search.Parent == tabs) { tabs.RemoveView(search); cabinetFilters!.AddView(search); }
            tabs.GetChildAt(0)!.LayoutParameters = new LinearLayout.LayoutParams(0, Dp(44), 1);
            tabs.GetChildAt(1)!.LayoutParameters = new LinearLayout.LayoutParams(0, Dp(44), 1);
            search.LayoutParameters = new LinearLayout.LayoutParams(-1, Dp(44));
        }
        else
        {
            if (search.Parent == cabinetFilters) { cabinetFilters!.RemoveView(search); tabs.AddView(search); }
            tabs.GetChildAt(0)!.LayoutParameters = new LinearLayout.LayoutParams(Dp(80), Dp(44));
            tabs.GetChildAt(1)!.LayoutParameters = new LinearLayout.LayoutParams(Dp(80), Dp(44));
            search.LayoutParameters = new LinearLayout.LayoutParams(0, Dp(44), 1);
        }
        status.Visibility = phone ? ViewStates.Gone : ViewStates.Visible;
        // Child 2 of cabinetPlayer is the media deck control moved there on entry, after the
        // now-playing label and the transport.
        cabinetPlayer!.GetChildAt(2)!.Visibility = phone ? ViewStates.Gone : ViewStates.Visible;
        cabinetLeft!.Visibility = cabinetRight!.Visibility = wide ? ViewStates.Visible : ViewStates.Gone;
        cabinetLeft.LayoutParameters = new LinearLayout.LayoutParams(Dp(Math.Clamp(width / 8, 130, 170)), -1) { RightMargin = Dp(8) };
        cabinetRight.LayoutParameters = new LinearLayout.LayoutParams(Dp(Math.Clamp(width / 7, 140, 190)), -1) { LeftMargin = Dp(8) };
        cabinetCentre.LayoutParameters = new LinearLayout.LayoutParams(0, -1, 1f);
    }
    /// <summary>
    /// Repeats SizeJukeboxCabinet's width arithmetic to get the dp left for the centre, then allows
    /// one column per 135dp, from 1 to 6. At 1280 wide: 1280 − 256 − 160 − 182 − 90 = 592, so 4
    /// columns. On a phone 400 wide: 330 / 135 gives 2.
    /// </summary>
    int CabinetColumns()
    {
        int width = Resources!.Configuration!.ScreenWidthDp;
        int available = IsPhoneLayout
            ? width - 70
            : width >= 900
                ? width - 2 * Math.Clamp(width / 10, 70, 155)
                    - Math.Clamp(width / 8, 130, 170) - Math.Clamp(width / 7, 140, 190) - 90
                : width - 2 * 18 - 90;
        return Math.Clamp(available / 135, 1, 6);
    }
    GradientDrawable CabinetPaper(bool focused = false)
    {
        // Any finish other than 0 uses the shared panel look; only finish 0 gets this paper
        // gradient. The focused state uses a 3dp stroke instead of 1dp.
        if (jukeboxFinish != 0) return JukeboxPanel(focused);
        var paper = new GradientDrawable(GradientDrawable.Orientation.TopBottom, [Color.Rgb(254, 239, 197).ToArgb(), Color.Rgb(222, 193, 138).ToArgb()]);
        paper.SetCornerRadius(Dp(5));
        paper.SetStroke(Dp(focused ? 3 : 1), focused ? Color.Rgb(0, 155, 171) : Color.Rgb(121, 91, 49));
        return paper;
    }
    TextView CabinetPlaque(string text)
    {
        TextView label = Label(text, 12, Color.White);
        label.Gravity = GravityFlags.Center;
        var plaque = new GradientDrawable(GradientDrawable.Orientation.TopBottom, [Color.Rgb(5, 41, 43).ToArgb(), Color.Rgb(37, 134, 139).ToArgb(), Color.Rgb(3, 32, 35).ToArgb()]);
        plaque.SetCornerRadius(Dp(3));
        plaque.SetStroke(Dp(2), Color.Rgb(206, 215, 202));
        label.Background = plaque;
        return label;
    }
    /// <summary>
    /// Can run many times, each time a finish is chosen. It replaces the backgrounds and nulls the
    /// queue identity so the queue tiles are rebuilt in the new colours.
    /// </summary>
    void StyleJukeboxCabinet()
    {
        if (cabinetHost is null) return;
        cabinetHost.Background = new JukeboxCabinetDrawable(jukeboxFinish == 0 ? GetDrawable(Resource.Drawable.wood) : null, jukeboxFinish);
        cabinetTop!.Background = JukeboxPanel();
        cabinetPlayer!.Background = JukeboxPanel();
        cabinetCentre!.Background = JukeboxPanel();
        cabinetLeft!.Background = CabinetPaper();
        cabinetRight!.Background = CabinetPaper();
        StyleCabinetButtons(cabinetLeft); StyleCabinetButtons(cabinetRight);
        cabinetQueueIdentity = null;
        UpdateCabinetQueue();
    }
    void StyleCabinetButtons(ViewGroup container)
    {
        for (int i = 0; i < container.ChildCount; i++)
        {
            View view = container.GetChildAt(i)!;
            if (view is Button button)
            {
                // Only the first styling of a button records its look. Later restyles would
                // otherwise save the cabinet tile as the "original" that LeaveJukeboxCabinet puts
                // back.
                if (!cabinetButtonStyles.ContainsKey(button)) cabinetButtonStyles.Add(button, (button.Background, button.TextColors));
                button.Background = JukeboxTileBackground();
                button.SetTextColor(jukeboxFinish == 0 ? Color.Rgb(49, 27, 13) : Color.White);
            }
            else if (view is ViewGroup group) StyleCabinetButtons(group);
        }
    }
    void UpdateCabinetQueue()
    {
        if (cabinetHost is null) return;
        // The now-playing text updates on every call, even when the queue list below is left as it
        // is.
        cabinetPlaying.Text = current?.IsAudio == true ? "NOW PLAYING  •  " + current.Title : "NOW PLAYING  •  Choose a record";
        // The queue identity is each item's location and title joined by newlines. The list is
        // rebuilt only when this changes or the list is empty, so repeated updates with an
        // unchanged queue don't recreate the buttons.
        string identity = string.Join("\n", queue.Select(i => i.Location + "|" + i.Title));
        if (cabinetQueueIdentity == identity && cabinetQueueRows.ChildCount > 0) return;
        cabinetQueueIdentity = identity;
        cabinetQueueRows.RemoveAllViews();
        if (queue.Count == 0)
        {
            cabinetQueueRows.AddView(Label("Your selections appear here.\n\nChoose an album or song to add to your queue.", 12,
                jukeboxFinish == 0 ? Color.Rgb(75, 48, 24) : Color.White));
            return;
        }
        foreach (LibraryItem item in queue)
        {
            // Every queue tile opens the editable queue, whichever item is tapped; tiles hold up
            // to two lines of title at 12sp.
            Button button = Button(item.Title, ShowEditableQueue);
            button.SetTextColor(jukeboxFinish == 0 ? Color.Rgb(42, 23, 10) : Color.White);
            button.Background = JukeboxTileBackground();
            button.SetMaxLines(2); button.TextSize = 12;
            cabinetQueueRows.AddView(button, new LinearLayout.LayoutParams(-1, Dp(54)) { TopMargin = Dp(5) });
        }
    }
    void ShowCabinetBrowse()
    {
        // e.Which is the position in the item array, so the order of these labels must match the
        // case numbers in the switch.
        new AlertDialog.Builder(this).SetTitle("Browse your music").SetItems(["All music", "Categories", "Playlists", "Read music tags", "Add music", "Open URL", "Save queue as playlist"],
            (_, e) => { switch (e.Which) { case 0: category = null; search.Text = ""; RenderLibrary(); break; case 1: ChooseCategory(); break; case 2: ShowPlaylists(); break; case 3: ReadMusicTags(); break; case 4: OpenMedia(); break; case 5: OpenAddress(); break; case 6: SaveQueuePlaylist(); break; } })
            .SetNegativeButton("Back", (_, _) => { }).Show();
    }
    string KaraokePath => System.IO.Path.Combine(FilesDir!.AbsolutePath, "karaoke-v1.json");
    /// <summary>
    /// Karaoke entries are the loaded MP3 + CDG songs followed by every local item that is not
    /// audio.
    /// </summary>
    IEnumerable<LibraryItem> KaraokeItems() => karaokeSongs.Select(s => new LibraryItem(s.Title, s.Audio, "MP3 + CDG", true)).Concat(local.Where(i => !i.IsAudio));
    void BuildKaraokeControls()
    {
        karaokeControls = Row();
        karaokeControls.AddView(Button("Add MP3 + CDG", OpenKaraokePair), new LinearLayout.LayoutParams(0, Dp(46), 1));
        karaokeControls.AddView(Button("Singer rotation", ShowRotation), new LinearLayout.LayoutParams(0, Dp(46), 1));
        libraryPane.AddView(karaokeControls);
    }
    void BuildCdgSurface()
    {
        // The CDG overlay starts hidden and does not take clicks or focus, so the player
        // underneath still receives them.
        cdgSurface = new CdgSurface(this) { Visibility = ViewStates.Gone, Clickable = false, Focusable = false };
        // The player's content frame is looked up by resource name at run time. If the player
        // layout has no such frame, setup fails with an exception instead of leaving the overlay
        // unattached.
        int frameId = Resources!.GetIdentifier("exo_content_frame", "id", PackageName);
        (playerView.FindViewById<FrameLayout>(frameId) ?? throw new InvalidOperationException("Missing player content frame.")).AddView(cdgSurface, new FrameLayout.LayoutParams(-1, -1));
    }
}
