/*
 * Adds karaoke, playback-licence, live-category and media-browser behaviour to the main activity.
 * An MP3 and CDG pair is picked through the system document picker, either both at once or one
 * after the other, with pendingPair holding the first half. The CDG is decoded before the song is
 * stored, and each change to songs or rotation is written through SaveKaraoke. DrawCdg reschedules
 * itself on ticker to paint lyrics from the player position. The licence helpers route to
 * LicenceActivity and finish this activity, and the remaining methods build filter, sort, volume,
 * queue and playlist controls that reset page and call RenderLibrary.
 */
using Android.App; using Android.Content; using Android.OS; using Android.Views; using Android.Widget; using EvvaDex.Android.Foundation; namespace EvvaDex.AndroidApp; public sealed partial class MainActivity:Activity{
/// <summary>
/// If loading fails, canSaveKaraoke is cleared so later SaveKaraoke calls do nothing and the
/// unreadable file keeps its contents.
/// </summary>
void RestoreKaraoke(){try{var value=KaraokeLibrary.Load(KaraokePath,ReadGrants());karaokeSongs.AddRange(value.Songs);rotation.AddRange(value.Rotation);}catch{canSaveKaraoke=false;status.Text="Saved karaoke data could not be read and will not be overwritten.";}}
/// <summary>
/// The snapshot is rebuilt from the current in-memory lists on every save. A failed write only
/// changes the status text, and the lists stay as they are.
/// </summary>
void SaveKaraoke(){if(!canSaveKaraoke)return;try{KaraokeLibrary.Save(KaraokePath,KaraokeLibrary.Snapshot(karaokeSongs,rotation,ReadGrants()));}catch{status.Text="Could not save karaoke changes. Previous saved data has been kept.";}}
void OpenKaraokePair(){new AlertDialog.Builder(this).SetTitle("Select the matching pair").SetMessage("Choose the MP3 and matching CDG (same name). Select them together, or pick one and then the other. Files stay read-only. For karaoke videos, use Open media.").SetNegativeButton("Cancel",(_,_)=>{}).SetPositiveButton("Choose files",(_,_)=>{pendingPair=null;PickPairFiles();}).Show();}
/// <summary>
/// The persistable-grant flag is what allows TakePersistableUriPermission later, so the chosen
/// files stay readable. The result comes back under the PickKaraokePair request code.
/// </summary>
void PickPairFiles(){var intent=new Intent(Intent.ActionOpenDocument).AddCategory(Intent.CategoryOpenable).SetType("*/*");intent.PutExtra(Intent.ExtraAllowMultiple,true);intent.AddFlags(ActivityFlags.GrantReadUriPermission|ActivityFlags.GrantPersistableUriPermission);
try{StartActivityForResult(intent,PickKaraokePair);}catch(ActivityNotFoundException){pendingPair=null;status.Text="A document picker is required to select MP3 + CDG files.";}}
/// <summary>
/// ClipData is used only when it holds exactly two items. Any other multi-selection falls back to
/// data.Data, so picking three files yields at most one URI and is then rejected.
/// </summary>
async void ImportKaraokePair(Intent data){var uris=new List<global::Android.Net.Uri>();var clip=data.ClipData;if(clip is{ItemCount:2})for(int i=0;i<2;i++){var u=clip.GetItemAt(i)?.Uri;if(u is not null)uris.Add(u);}else if(data.Data is{}u)uris.Add(u);
// A single new file completes a half-finished pair remembered from an earlier pick.
if(uris.Count==1&&pendingPair is not null){uris.Add(pendingPair);pendingPair=null;}
// First half of a two-step pick. Read access is persisted now so the URI is still usable after the
// picker reopens for the partner. Cancel forgets the remembered file.
if(uris.Count==1&&uris[0].Scheme=="content"){try{ContentResolver.TakePersistableUriPermission(uris[0],ActivityFlags.GrantReadUriPermission);pendingPair=uris[0];new AlertDialog.Builder(this).SetTitle("Choose the matching file").SetMessage("One file selected. Now choose its matching MP3 or CDG partner.").SetNegativeButton("Cancel",(_,_)=>pendingPair=null).SetPositiveButton("Choose partner",(_,_)=>PickPairFiles()).Show();}catch{pendingPair=null;status.Text="Could not retain read access to that file. Please choose it again.";}return;}
// Every path from here on uses up the remembered half.
pendingPair=null;
if(uris.Count!=2||uris.Any(u=>u.Scheme!="content")){status.Text="Select exactly two files together: the matching MP3 and CDG.";return;}
// If the first name does not end in .mp3, names and URIs are swapped together so index 0 stays the
// audio and index 1 the CDG.
try{string first=Name(uris[0]),second=Name(uris[1]);if(!first.EndsWith(".mp3",StringComparison.OrdinalIgnoreCase)){(first,second)=(second,first);uris.Reverse();}if(!KaraokeLibrary.IsPair(first,second)){status.Text="Choose an MP3 and CDG with exactly matching names before the extension.";return;}
// Permissions are kept only after the names have passed IsPair.
foreach(var u in uris)ContentResolver.TakePersistableUriPermission(u,ActivityFlags.GrantReadUriPermission);
// The CDG is fully decoded as a check before anything is saved. destroyed is rechecked because the
// activity may have ended during the await.
status.Text="Checking the selected CDG…";await ReadCdg(uris[1].ToString());if(destroyed)return;
// Songs are keyed by audio URI, so re-importing an MP3 replaces its entry. The 2000-song cap
// applies only to new audio: with 2000 songs stored, re-adding a known MP3 still succeeds.
var song=new KaraokeSong(AndroidLibrary.SafeTitle(System.IO.Path.GetFileNameWithoutExtension(first)),uris[0].ToString(),uris[1].ToString());int alreadySaved=karaokeSongs.Count(s=>s.Audio==song.Audio);if(alreadySaved==0&&karaokeSongs.Count>=2000){status.Text="Karaoke library is full.";return;}karaokeSongs.RemoveAll(s=>s.Audio==song.Audio);karaokeSongs.Add(song);SaveKaraoke();SelectMode(LibraryMode.Karaoke);status.Text="MP3 + CDG added. Select it to play or add a singer.";}
catch{if(!destroyed)status.Text="Could not retain or read this pair. Select complete, matching files; CDG limit is 16 MB.";}}
/// <summary>
/// Reading runs on the thread pool in 16 KB chunks. A chunk that would push the total past
/// CdgDecoder.MaximumBytes throws before it is buffered, and a null stream becomes an IOException.
/// Both surface through the awaited task into ImportKaraokePair's catch.
/// </summary>
Task<CdgDecoder>ReadCdg(string location)=>Task.Run(()=>{using var stream=ContentResolver.OpenInputStream(global::Android.Net.Uri.Parse(location))??throw new System.IO.IOException();using var memory=new MemoryStream();var buffer=new byte[16*1024];int read;while((read=stream.Read(buffer,0,buffer.Length))>0){if(memory.Length+read>CdgDecoder.MaximumBytes)throw new InvalidDataException();memory.Write(buffer,0,read);}return new CdgDecoder(memory.ToArray());});
/// <summary>
/// Play now leaves the rotation untouched. Add to rotation refuses at 500 entries and saves after
/// each add.
/// </summary>
void SelectKaraoke(LibraryItem item){var singer=new EditText(this){Hint="Singer name (optional)",TextSize=16};singer.SetSingleLine(true);new AlertDialog.Builder(this).SetTitle(item.Title).SetView(singer).SetNegativeButton("Cancel",(_,_)=>{}).SetNeutralButton("Play now",(_,_)=>StartSinger(new SingerRequest(Guid.NewGuid(),item,KaraokeLibrary.Singer(singer.Text)),false)).SetPositiveButton("Add to rotation",(_,_)=>{if(rotation.Count>=500){status.Text="Singer rotation is full.";return;}rotation.Add(new SingerRequest(Guid.NewGuid(),item,KaraokeLibrary.Singer(singer.Text)));SaveKaraoke();status.Text=$"{rotation.Count} waiting in singer rotation";}).Show();}
/// <summary>
/// The request is removed by Id only after PlayAsync reports success, so a singer whose start fails
/// stays queued. An empty singer name shows just the title.
/// </summary>
async Task StartSinger(SingerRequest request,bool remove){if(!await PlayAsync(request.Song,true))return;if(remove){rotation.RemoveAll(r=>r.Id==request.Id);SaveKaraoke();}nowPlaying.Text=(request.Singer.Length==0?"":request.Singer+" • ")+request.Song.Title;}
void StartNextSinger(){var next=rotation.FirstOrDefault();if(next==null){status.Text="Singer rotation is empty.";return;}StartSinger(next,true);}
/// <summary>
/// Each action looks the entry up again by Id because the rotation may have changed since the
/// snapshot was taken, and a missing entry does nothing. Action indexes are 0 start, 1 up, 2 down,
/// 3 remove. Clamping makes moving the first entry up a swap with itself. After each edit the
/// rotation is saved and the dialog reopened.
/// </summary>
void ShowRotation(){var snapshot=rotation.ToArray();new AlertDialog.Builder(this).SetTitle($"Singer rotation · {snapshot.Length}").SetItems(snapshot.Select((r,i)=>$"{i+1}. {(r.Singer.Length==0?"Guest":r.Singer)} — {r.Song.Title}").ToArray(),(_,e)=>{var selected=snapshot[e.Which];new AlertDialog.Builder(this).SetTitle(selected.Song.Title).SetItems(new[]{"Start singer","Move up","Move down","Remove"},(_,action)=>{int index=rotation.FindIndex(r=>r.Id==selected.Id);if(index<0)return;if(action.Which==0){StartSinger(selected,true);return;}else if(action.Which==3)rotation.RemoveAt(index);else{int target=Math.Clamp(index+(action.Which==1?-1:1),0,rotation.Count-1);(rotation[index],rotation[target])=(rotation[target],rotation[index]);}SaveKaraoke();ShowRotation();}).SetNegativeButton("Back",(_,_)=>ShowRotation()).Show();}).SetNegativeButton("Close",(_,_)=>{}).SetNeutralButton("Fair rotation",(_,_)=>{var fair=KaraokeLibrary.Arrange(rotation);rotation.Clear();rotation.AddRange(fair);SaveKaraoke();ShowRotation();}).SetPositiveButton("Start next singer",(_,_)=>StartNextSinger()).Show();}
/// <summary>
/// drawingCdg stops frames from overlapping, and the position is read on the UI thread before the
/// background decode. The frame is shown, or lyrics are disabled on error, only if cdgDecoder is
/// still the same decoder, so output from a replaced file is dropped.
/// </summary>
async void DrawCdg(){if(destroyed)return;var decoder=cdgDecoder;if(decoder!=null&&!drawingCdg&&player!=null){drawingCdg=true;long position=player.CurrentPosition;try{var frame=await Task.Run(()=>{decoder.Advance(position);var pixels=new int[55296];decoder.CopyVisible(pixels);return pixels;});if(!destroyed&&cdgDecoder==decoder)cdgSurface.SetFrame(frame);}catch{if(!destroyed&&cdgDecoder==decoder){cdgDecoder=null;status.Text="Lyrics could not be drawn. Stop playback and reselect the CDG file.";}}finally{drawingCdg=false;}}
// The loop reschedules every 33 ms even when nothing is drawn, and stops only once destroyed is
// set.
if(!destroyed)ticker.PostDelayed(DrawCdg,33);}
/// <summary>
/// Returns false while the licence screen is opening. When not allowed, it starts that screen.
/// </summary>
bool CheckPlaybackLicence(){if(licenceLeaving)return false;if(AndroidLicenceRuntime.Allowed)return true;OpenLicence();return false;}
/// <summary>
/// licenceLeaving makes this run at most once per activity.
/// </summary>
void OpenLicence(bool manage=false){if(licenceLeaving||destroyed)return;licenceLeaving=true;
// Playback, fullscreen and the media session are torn down only once the main UI is ready.
if(mainReady){StopPlayback();if(fullscreen)SetFullscreen(false);if(mediaSession!=null)mediaSession.Active=false;}
StartActivity(new Intent(this,typeof(LicenceActivity)).PutExtra("manage",manage));Finish();}
/// <summary>
/// Elapsed realtime keeps the 5000 ms throttle independent of wall-clock changes. The refresh task
/// is started without being awaited.
/// </summary>
void RefreshLicencePeriodically(){if(AndroidLicenceRuntime.Required&&SystemClock.ElapsedRealtime()-lastLicenceCheck>=5000)RefreshPlaybackLicence();}
/// <summary>
/// licenceChecking blocks overlapping checks, and any exception leads to the licence screen.
/// lastLicenceCheck is set in finally, so failed checks also restart the 5-second interval.
/// </summary>
async Task RefreshPlaybackLicence(){if(!AndroidLicenceRuntime.Required||licenceChecking||licenceLeaving||destroyed)return;licenceChecking=true;try{await AndroidLicenceRuntime.Get(this).CheckAsync();if(!destroyed&&!AndroidLicenceRuntime.Allowed)OpenLicence();}catch{if(!destroyed)OpenLicence();}finally{lastLicenceCheck=SystemClock.ElapsedRealtime();licenceChecking=false;}}
/// <summary>
/// The picker that holds rows is moved into a horizontal row beside a category scroll. That row is
/// inserted at the picker's old index with its old layout params. The scroll starts hidden.
/// </summary>
void BuildLiveCategories(){var picker=(View)rows.Parent!;int collectionIndex=libraryPane.IndexOfChild(picker);var collectionLayout=picker.LayoutParameters;libraryPane.RemoveView(picker);var layout=Row();liveCategoryScroll=new ScrollView(this);liveCategoryList=Column();liveCategoryScroll.AddView(liveCategoryList);layout.AddView(liveCategoryScroll,new LinearLayout.LayoutParams(Dp(150),-1){RightMargin=Dp(10)});layout.AddView(picker,new LinearLayout.LayoutParams(0,-1,1));libraryPane.AddView(layout,collectionIndex,collectionLayout);liveCategoryScroll.Visibility=ViewStates.Gone;}
/// <summary>
/// Shown only for IPTV Live TV on non-phone layouts. Sidebar width is 31% of an estimated browser
/// width, clamped to 100–180 dp. Example: 1000 dp gives 930/2.35 ≈ 395.7, times .31 ≈ 122 dp.
/// </summary>
void UpdateLiveCategories(){if(liveCategoryScroll is null)return;bool visible=mode==LibraryMode.Iptv&&providerSection=="Live TV"&&!IsPhoneLayout;liveCategoryScroll.Visibility=visible?ViewStates.Visible:ViewStates.Gone;if(!visible)return;categories.Visibility=ViewStates.Gone;int width=Resources!.Configuration!.ScreenWidthDp;double browser=width<700?width-70:(width-70)/2.35;liveCategoryScroll.LayoutParameters=new LinearLayout.LayoutParams(Dp((int)Math.Clamp(browser*.31,100,180)),-1){RightMargin=Dp(10)};
// Buttons are rebuilt only when the channels reference changes. A leading null entry stands for
// all channels, and each button captures its own copy of value.
if(liveCategorySource!=channels){liveCategorySource=channels;liveCategoryList!.RemoveAllViews();liveCategoryButtons.Clear();var groups=new[]{(string?)null}.Concat(AndroidIptvPresentation.Categories(channels,true));foreach(var group in groups){string? value=group;var button=Button(value??"All channels",()=>{category=value;page=0;RenderLibrary();});button.Gravity=GravityFlags.Start|GravityFlags.CenterVertical;button.TextSize=12;button.SetMaxLines(2);button.Ellipsize=global::Android.Text.TextUtils.TruncateAt.End;button.ContentDescription=value??"All channels";liveCategoryList!.AddView(button,new LinearLayout.LayoutParams(-1,Dp(52)){BottomMargin=Dp(5)});liveCategoryButtons.Add((button,value));}}
// Selection highlighting is refreshed on every call, even when the buttons were not rebuilt.
foreach(var(button,value)in liveCategoryButtons){button.Selected=value==category;button.Background=IptvSurfaceStates();}}
string PlaylistsPath=>System.IO.Path.Combine(FilesDir!.AbsolutePath,"local-playlists-v1.json");
/// <summary>
/// Buttons are added in Enum.GetValues order, so each button's position matches its value's place
/// in that order.
/// </summary>
void BuildMediaBrowserControls(){mediaControls=Column();var filters=Row();foreach(MediaFilter chosen in Enum.GetValues<MediaFilter>()){var filter=chosen;var button=Button(chosen.ToString(),()=>{mediaFilter=filter;page=0;RenderLibrary();});mediaFilterButtons.Add(button);filters.AddView(button,new LinearLayout.LayoutParams(0,Dp(44),1));}mediaControls.AddView(filters);
// The button is created with an empty action so the handler added afterwards can refer to sort and
// flip its own text.
var sortRow=Row();var sort=Button("Title A–Z",()=>{});sort.Click+=(_,_)=>{mediaDescending=!mediaDescending;sort.Text=mediaDescending?"Title Z–A":"Title A–Z";page=0;RenderLibrary();};
sortRow.AddView(sort,new LinearLayout.LayoutParams(0,Dp(44),1));sortRow.AddView(Button("Playlists",ShowPlaylists),new LinearLayout.LayoutParams(0,Dp(44),1));mediaControls.AddView(sortRow);libraryPane.AddView(mediaControls);}
/// <summary>
/// A button is marked selected when its position equals the filter's integer value, which lines up
/// when the values run 0, 1, 2….
/// </summary>
void UpdateMediaFilterButtons(){for(int i=0;i<mediaFilterButtons.Count;i++)mediaFilterButtons[i].Selected=i==(int)mediaFilter;}
/// <summary>
/// Progress 0–100 becomes volume 0–1, so 45 gives 0.45f. Only user drags change the player, and the
/// label always follows the bar.
/// </summary>
void BuildMediaDeckControls(LinearLayout deck){mediaDeckControls=Column();var volumeRow=Row();var volumeLabel=Label("Volume 100%",12,muted);volumeRow.AddView(volumeLabel,new LinearLayout.LayoutParams(Dp(105),Dp(44)));var seek=new SeekBar(this){Max=100,Progress=100};seek.ContentDescription="Player volume";seek.ProgressChanged+=(_,e)=>{if(e.FromUser&&player!=null)player.Volume=e.Progress/100f;volumeLabel.Text=$"Volume {e.Progress}%";};volumeRow.AddView(seek,new LinearLayout.LayoutParams(0,Dp(44),1));mediaDeckControls.AddView(volumeRow);
mediaDeckControls.AddView(Button("Save queue as playlist",SaveQueuePlaylist),new LinearLayout.LayoutParams(-1,Dp(44)));deck.AddView(mediaDeckControls);}
/// <summary>
/// The chosen index refers to the snapshot, so edits are refused if the live queue no longer equals
/// it. A move past either end is ignored.
/// </summary>
void ShowEditableQueue(){var snapshot=queue.ToArray();if(snapshot.Length==0){status.Text="Your queue is empty. Hold a media item and choose Add to queue.";return;}new AlertDialog.Builder(this).SetTitle($"Up next · {snapshot.Length}").SetItems(snapshot.Select((item,index)=>$"{index+1}. {item.Title}").ToArray(),(_,selected)=>{int index=selected.Which;new AlertDialog.Builder(this).SetTitle(snapshot[index].Title).SetItems(new[]{"Move up","Move down","Remove from queue"},(_,action)=>{if(!queue.SequenceEqual(snapshot)){status.Text="The queue changed during playback. Open it again to edit.";return;}if(action.Which==2)queue.RemoveAt(index);else{int target=index+(action.Which==0?-1:1);if(target>=0&&target<queue.Count)(queue[index],queue[target])=(queue[target],queue[index]);}SaveLibrary();ShowEditableQueue();}).SetNegativeButton("Cancel",(_,_)=>{}).Show();}).SetNegativeButton("Close",(_,_)=>{}).Show();}
/// <summary>
/// FromQueue is first called with a fixed name and its result discarded, so problems in the queue
/// contents are reported before the name dialog opens.
/// </summary>
void SaveQueuePlaylist(){var snapshot=queue.ToArray();try{LocalPlaylistStore.FromQueue("Check",snapshot,ReadGrants());}catch(ArgumentException ex){status.Text=ex.Message;return;}var input=new EditText(this){Hint="Playlist name (1–60 characters)"};input.SetSingleLine(true);
// The Click handler is attached after Show, so the dialog stays open on an invalid name and closes
// only when SaveLocalPlaylist succeeds. The count text uses "item" for 1 and "items" otherwise.
var dialog=new AlertDialog.Builder(this).SetTitle("Save local queue as playlist").SetView(input).SetNegativeButton("Cancel",(_,_)=>{}).SetPositiveButton("Save",(_,_)=>{}).Create();dialog.Show();dialog.GetButton((int)DialogButtonType.Positive)!.Click+=(_,_)=>{try{int added=SaveLocalPlaylist(input.Text??"",snapshot);dialog.Dismiss();status.Text=$"Playlist saved with {added} item{(added==1?"":"s")}.";}catch(ArgumentException ex){status.Text=ex.Message;}};}
}
