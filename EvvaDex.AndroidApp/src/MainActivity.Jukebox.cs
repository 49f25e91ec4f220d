/*
 * Builds and drives the jukebox mode of the main activity: a cabinet display for the current audio
 * item and the head of the queue, and a paged grid of album or song tiles. RenderJukebox shows the
 * library in pages of 50 and lays the tiles out in rows that are CabinetColumns() wide. Tapping an
 * album tile opens its track dialog, and tapping a song tile goes to SelectItem. The skin index
 * jukeboxFinish is saved to preferences and read by the panel drawables, the tile rendering and
 * ApplyJukeboxFinish, so changing it needs both a re-apply and a re-render.
 */
using Android.Content;
using Android.App;
using Android.Graphics.Drawables;
using Android.Media;
using Android.Text;
using Android.Views;
using Android.Widget;
using EvvaDex.Android.Foundation;
using Color = Android.Graphics.Color;
using Uri = Android.Net.Uri;
using View = Android.Views.View;
using ViewGroup = Android.Views.ViewGroup;

namespace EvvaDex.AndroidApp;

public sealed partial class MainActivity : Activity
{
    // The cabinet speaks only in music. No absolute paths, extensions, codecs or container details reach the screen.
    void BuildJukeboxDisplay()
    {
        jukeboxDisplay = Column(); jukeboxDisplay.SetPadding(Dp(18), Dp(12), Dp(18), Dp(12));
        jukeboxPlaque = Label("EVVADEX • CLASSIC", 15, Color.White); jukeboxPlaque.Gravity = GravityFlags.Center;
        jukeboxDisplay.AddView(jukeboxPlaque, new LinearLayout.LayoutParams(-1, Dp(32)));
        jukeboxCover = new ImageView(this); jukeboxCover.SetScaleType(ImageView.ScaleType.FitCenter);
        jukeboxCover.SetImageResource(Resource.Mipmap.ic_launcher_round);
        jukeboxRecordBay = new FrameLayout(this);
        jukeboxRecordBay.AddView(jukeboxCover, new FrameLayout.LayoutParams(-1, -1, GravityFlags.Center));
        // A height of 0 with weight 1 gives the record bay all the vertical space the plaque and
        // labels leave free.
        jukeboxDisplay.AddView(jukeboxRecordBay, new LinearLayout.LayoutParams(-1, 0, 1));
        jukeboxTitle = Label("Choose a record", 22, Color.White); jukeboxTitle.SetMaxLines(2);
        jukeboxArtist = Label("Your music. Your selections.", 14, muted);
        jukeboxDisplay.AddView(jukeboxTitle); jukeboxDisplay.AddView(jukeboxArtist);
        jukeboxQueue = Label(string.Empty, 13, muted); jukeboxQueue.SetMaxLines(3);
        jukeboxDisplay.AddView(jukeboxQueue); screen.AddView(jukeboxDisplay, new FrameLayout.LayoutParams(-1, -1));
    }

    /// <summary>
    /// In jukebox album view this repeats RenderJukebox's grouping of category and search, so the
    /// count matches the tiles that are drawn. Otherwise it counts Filtered().
    /// </summary>
    int BrowseCount() => mode == LibraryMode.Jukebox && showAlbums
        ? JukeboxLibrary.Albums(AndroidLibrary.InCategory(local, category), search.Text ?? string.Empty).Count
        : Filtered().Count;

    void RenderJukebox()
    {
        rows.RemoveAllViews(); artwork.Clear();
        categories.Text = (category ?? "All categories") + " ▾";
        albumsButton.Selected = showAlbums; songsButton.Selected = !showAlbums;
        var albums = JukeboxLibrary.Albums(AndroidLibrary.InCategory(local, category), search.Text ?? string.Empty);
        // Songs are ordered by title with case ignored, so "abba" and "ABBA" sort together.
        var songs = Filtered().OrderBy(i => i.Title, StringComparer.OrdinalIgnoreCase).ToArray();
        // The page is clamped to the last full or partial page. For total 120 the last index is
        // (119)/50 = 2. For total 0, (-1)/50 truncates to 0, so the page stays 0.
        var total = showAlbums ? albums.Count : songs.Length; page = Math.Clamp(page, 0, Math.Max(0, (total - 1) / 50));
        // The page count rounds up: 120 gives (169)/50 = 3. It is floored at 1 so an empty list
        // still reads "Page 1 of 1".
        count.Text = $"{total} {(showAlbums ? "albums / singles" : "songs")} • Page {page + 1} of {Math.Max(1, (total + 49) / 50)}";
        if (total == 0)
        {
            rows.AddView(Label("No matching music\nOpen media to add songs, or clear your search/category.", 17, muted));
            return;
        }
        LinearLayout? row = null;
        var columns = CabinetColumns();
        // This visits only the current page's slice, from page*50 up to page*50+49, capped at
        // total.
        for (var idx = page * 50; idx < Math.Min(total, page * 50 + 50); idx++)
        {
            // A new row starts whenever the offset within the page is a multiple of columns. With
            // 4 columns that happens at offsets 0, 4, 8 and so on.
            if ((idx - page * 50) % columns == 0)
            {
                row = Row();
                rows.AddView(row, new LinearLayout.LayoutParams(-1, Dp(172)));
            }
            var album = showAlbums ? albums[idx] : null;
            // songs[idx] is evaluated only when album is null. In album view idx counts albums and
            // may exceed the songs array. An album tile takes its artwork location from its first
            // track.
            var song = album?.Tracks[0] ?? songs[idx];
            var tile = Column();
            // Blocking descendant focus makes each tile a single focus stop for key navigation and
            // clicks.
            tile.Focusable = true; tile.Clickable = true; tile.DescendantFocusability = DescendantFocusability.BlockDescendants;
            tile.Background = JukeboxTileBackground(); tile.SetPadding(Dp(10), Dp(8), Dp(10), Dp(8));
            var title = album?.Title ?? song.Title; tile.ContentDescription = title + (album is null ? ", song options" : $", {album.Tracks.Count} tracks");
            var disc = new ImageView(this);
            // Skin 0 draws a record as the placeholder. Every other skin uses the launcher icon.
            if (jukeboxFinish == 0)
            {
                disc.SetImageDrawable(new JukeboxRecordDrawable());
            }
            else
            {
                disc.SetImageResource(Resource.Mipmap.ic_launcher_round);
            }
            disc.SetScaleType(ImageView.ScaleType.FitCenter);
            tile.AddView(disc, new LinearLayout.LayoutParams(-1, 0, 1));
            var titleView = Label(title, 13, jukeboxFinish == 0 ? Color.Rgb(43, 25, 12) : Color.White); titleView.SetMaxLines(2); titleView.Ellipsize=TextUtils.TruncateAt.End; tile.AddView(titleView);
            var by = Label(album is null ? song.Music?.Artist ?? "Single" : $"{album.Artist} · {album.Tracks.Count} tracks", 10, jukeboxFinish == 0 ? Color.Rgb(86, 54, 29) : muted); by.SetSingleLine(true); by.Ellipsize = TextUtils.TruncateAt.End; tile.AddView(by);
            tile.Click += delegate { if (album is not null) OpenJukeboxAlbum(album); else SelectItem(song, false); };
            // Marking the event handled keeps a long press from also firing Click. Albums open the
            // same dialog either way, while songs pass true instead of false to SelectItem.
            tile.LongClick += delegate(object? _, View.LongClickEventArgs e) { e.Handled = true; if (album is not null) OpenJukeboxAlbum(album); else SelectItem(song, true); };
            // A width of 0 with weight 1 splits each row evenly among its tiles.
            row!.AddView(tile, new LinearLayout.LayoutParams(0, -1, 1) { RightMargin = Dp(6), BottomMargin = Dp(8) });
            artwork.LoadLocal(this, disc, song.Location, audio: true);
        }
        // This pads a partial last row with empty views so its tiles keep the same width as full
        // rows. For 7 items in 4 columns, 7 % 4 = 3, so one blank is added. When the remainder is
        // 0 the loop adds nothing.
        for (var blank = Math.Min(50, total - page * 50) % columns; blank > 0 && blank < columns; blank++) row!.AddView(new View(this), new LinearLayout.LayoutParams(0, -1, 1) { RightMargin = Dp(6) });
    }

    /// <summary>
    /// Tracks are listed as zero-padded numbers, for example "01 · Title", and picking one selects
    /// that track. The positive button adds the whole album only if the queue stays at 500 or
    /// below: 490 queued plus 12 tracks gives 502, which is refused with nothing added.
    /// </summary>
    AlertDialog OpenJukeboxAlbum(JukeboxAlbum album) => new AlertDialog.Builder(this).SetTitle(album.Title).SetItems(album.Tracks.Select((t, i) => $"{i + 1:00} · {t.Title}").ToArray(), (_, e) => SelectItem(album.Tracks[e.Which], false))
        .SetPositiveButton("Add album to queue", (_, _) => { if (queue.Count + album.Tracks.Count > 500) { status.Text = "Not added: queue would exceed 500 items."; return; } queue.AddRange(album.Tracks); SaveLibrary(); UpdateJukeboxQueue(); status.Text = $"Added {album.Tracks.Count} tracks. Playback unchanged."; })
        .SetNegativeButton("Back to albums", (_, _) => { }).Show();

    /// <summary>
    /// The new index is stored and written to the activity's private preferences before the skin is
    /// applied and the library re-rendered. Then the sender, cast to the dialog, is dismissed.
    /// </summary>
    void ChooseJukeboxFinish() => new AlertDialog.Builder(this).SetTitle("Jukebox skins").SetSingleChoiceItems(JukeboxFinishes, jukeboxFinish, (s, e) =>
    {
        jukeboxFinish = e.Which;
        GetPreferences(FileCreationMode.Private)!.Edit()!.PutInt("jukebox-finish", jukeboxFinish)!.Apply();
        ApplyJukeboxFinish(); RenderLibrary(); ((AlertDialog)s!).Dismiss();
    }).SetNegativeButton("Cancel", (_, _) => { }).Show();

    GradientDrawable JukeboxPanel(bool focused = false)
    {
        // Skins 0 and 1 have their own color pairs. Any other index falls through to the brown and
        // gold pair.
        var (top, edge) = jukeboxFinish switch { 0 => (Color.Rgb(65, 14, 20), Color.Rgb(226, 190, 118)), 1 => (Color.Rgb(25, 15, 46), Color.Rgb(128, 198, 245)), _ => (Color.Rgb(57, 35, 19), Color.Rgb(200, 157, 77)) };
        var drawable = new GradientDrawable(GradientDrawable.Orientation.TopBottom, [top.ToArgb(), Color.Rgb(10, 10, 13).ToArgb()]);
        // A focused panel gets a thicker white border in place of the skin's edge color.
        drawable.SetCornerRadius(Dp(6)); drawable.SetStroke(Dp(focused ? 3 : 1), focused ? Color.White : edge); return drawable;
    }

    StateListDrawable JukeboxTileBackground()
    {
        var drawable = new StateListDrawable();
        // A StateListDrawable uses the first state set that matches. The focused and pressed
        // entries must therefore come before the empty set, which matches every state.
        drawable.AddState([global::Android.Resource.Attribute.StateFocused], CabinetPaper(true));
        drawable.AddState([global::Android.Resource.Attribute.StatePressed], CabinetPaper(true));
        drawable.AddState([], CabinetPaper(false));
        return drawable;
    }

    void ApplyJukeboxFinish()
    {
        libraryPane.Background = mode == LibraryMode.Jukebox ? JukeboxPanel() : Panel();
        jukeboxDisplay.Background = jukeboxFinish == 0 ? new JukeboxCabinetDrawable(null) : JukeboxPanel();
        // Skin 0 uses wider padding so the content sits inside the cabinet drawable's frame.
        jukeboxDisplay.SetPadding(Dp(jukeboxFinish == 0 ? 44 : 18), Dp(jukeboxFinish == 0 ? 35 : 12), Dp(jukeboxFinish == 0 ? 44 : 18), Dp(18));
        jukeboxRecordBay.Background = jukeboxFinish == 0 ? new JukeboxRecordDrawable() : (Drawable?)null;
        jukeboxCover.SetPadding(Dp(jukeboxFinish == 0 ? 28 : 0), Dp(jukeboxFinish == 0 ? 12 : 0), Dp(jukeboxFinish == 0 ? 28 : 0), Dp(jukeboxFinish == 0 ? 12 : 0));
        jukeboxPlaque.Text = jukeboxFinish == 0 ? "EvvaDex  •  THE CLASSIC COLLECTION" : "EVVADEX • " + JukeboxFinishes[jukeboxFinish].ToUpperInvariant();
        jukeboxPlaque.SetTextColor(jukeboxFinish == 0 ? Color.Rgb(255, 228, 175) : Color.White);
        // Every skin change ends by refreshing the display contents and restyling the cabinet.
        UpdateJukeboxDisplay();
        StyleJukeboxCabinet();
    }

    void UpdateJukeboxDisplay()
    {
        // The cabinet is visible only in jukebox mode, when no cdgDecoder is active, and when
        // nothing is current or the current item is audio.
        jukeboxDisplay.Visibility = mode == LibraryMode.Jukebox && cdgDecoder is null && (current is null || current.IsAudio) ? ViewStates.Visible : ViewStates.Gone;
        // The old cover and artwork state are cleared first. Skin 0 then leaves the cover empty
        // over the record bay until new artwork loads.
        jukeboxCover.SetImageDrawable(null); jukeboxArtwork.Clear();
        if (jukeboxFinish != 0) jukeboxCover.SetImageResource(Resource.Mipmap.ic_launcher_round);
        jukeboxTitle.Text = current?.IsAudio == true ? current.Title : "Choose a record";
        jukeboxArtist.Text = current?.IsAudio == true ? current.Music?.Artist ?? "Your music" : "Your music. Your selections.";
        if (mode == LibraryMode.Jukebox && current?.IsAudio == true)
        {
            jukeboxArtwork.LoadLocal(this, jukeboxCover, current.Location, audio: true);
        }
        UpdateJukeboxQueue();
    }

    void UpdateJukeboxQueue()
    {
        if (mode != LibraryMode.Jukebox) return;
        // An empty queue gets a prompt. Otherwise the text shows the count and the first two
        // titles, numbered from 1.
        var next = queue.Count == 0 ? "YOUR SELECTIONS • Empty — choose a song or album" : $"YOUR SELECTIONS • {queue.Count} waiting\n" + string.Join("\n", queue.Take(2).Select((t, i) => $"{i + 1}. {t.Title}"));
        // The text is reassigned only when it differs, but UpdateCabinetQueue below still runs on
        // every call.
        if (jukeboxQueue.Text != next)
        {
            jukeboxQueue.Text = next;
        }
        UpdateCabinetQueue();
    }

    // A background read supplies optional music tags. Missing or unreadable tags fall back
    // to the existing filename entry; the retriever is released for every outcome.
    async Task ReadMusicTags()
    {
        // readingTags blocks a second run while one is in progress. The finally block resets it on
        // every exit.
        if (readingTags) return;
        readingTags = true; tagsButton.Enabled = false; tagsButton.Text = "Reading tags…";
        var changed = 0;
        try
        {
            // A snapshot is taken because entries of local are replaced during the loop. Only
            // audio items with content: locations are read.
            foreach (var item in local.Where(i => i.IsAudio && i.Location.StartsWith("content:", StringComparison.Ordinal)).ToArray())
            {
                // The activity can be destroyed during each background read, so this is checked
                // both before and after the await.
                if (destroyed) break;
                var tagged = await Task.Run(() =>
                {
                    try
                    {
                        using var reader = new MediaMetadataRetriever();
                        reader.SetDataSource(this, Uri.Parse(item.Location));
                        // A missing tag becomes an empty string, which makes the title fall back
                        // to the existing one.
                        string Tag(MetadataKey key) => reader.ExtractMetadata(key) ?? string.Empty;
                        var title = Tag(MetadataKey.Title);
                        return item with
                        {
                            Title = title.Length > 0 ? title : item.Title,
                            Music = new MusicTags(Tag(MetadataKey.Artist), Tag(MetadataKey.Album), Tag(MetadataKey.Albumartist), JukeboxLibrary.Number(Tag(MetadataKey.DiscNumber)), JukeboxLibrary.Number(Tag(MetadataKey.CdTrackNumber)))
                        };
                    }
                    catch
                    {
                        // Any failure while reading returns the item unchanged, so it is not
                        // counted as updated.
                        return item;
                    }
                });
                if (destroyed) break;
                // The item is found again by Location after the await. A missing entry (-1) or an
                // unchanged record is skipped.
                var index = local.FindIndex(i => i.Location == item.Location);
                if (index >= 0 && tagged != item)
                {
                    local[index] = tagged; changed++;
                }
            }
            // After destruction, saving, re-rendering and status updates are all skipped.
            if (destroyed) return;
            SaveLibrary(); RenderLibrary();
            status.Text = $"Music tags read: {changed} items updated. Untagged files remain separate singles.";
        }
        finally
        {
            readingTags = false;
            // The flag is always cleared, but the button is touched only while the activity is
            // alive.
            if (!destroyed)
            {
                tagsButton.Enabled = true;
                tagsButton.Text = "Read music tags";
            }
        }
    }

    /// <summary>
    /// The view must already have a parent, or the cast throws. Its parent, index and layout are
    /// recorded in cabinetSlots before removal, because the index is lost once the view is removed.
    /// </summary>
    void CabinetMove(View view, ViewGroup target, ViewGroup.LayoutParams layout)
    {
        var source = (ViewGroup)view.Parent!;
        cabinetSlots.Add((view, source, source.IndexOfChild(view), view.LayoutParameters!));
        source.RemoveView(view);
        target.AddView(view, layout);
    }
}
