/*
 * Draws the CDG bitmap scaled into a centred 4:3 area on a black background, and shows provider
 * Now/Next programme information for the Live TV channel being played. The guide lookup allows
 * only one request at a time through iptvGuideLoading. It reuses results for the same stream for
 * one minute. It discards any result that arrives after the activity, provider, library mode or
 * playback generation has changed.
 */
using Android.App;
using Android.Graphics;
using Android.Views;
using AndroidColour = Android.Graphics.Color;
using EvvaDex.Android.Foundation;

namespace EvvaDex.AndroidApp;

public sealed partial class MainActivity : Activity
{
    private sealed partial class CdgSurface : View
    {
        protected override void OnDraw(Canvas canvas)
        {
            canvas.DrawColor(AndroidColour.Black);
            // This fits the largest 4:3 box in the view: on 1920×1080, Height*4/3 is 1440, so size
            // is 1440 and height 1080, giving a destination from x 240 to 1680 with bars at both
            // sides.
            var size = Math.Min(Width, Height * 4f / 3f);
            var height = size * 3f / 4f;
            using var destination = new RectF((Width - size) / 2f, (Height - height) / 2f,
                (Width + size) / 2f, (Height + height) / 2f);
            // A null source rectangle draws the whole bitmap, scaled into the destination box.
            canvas.DrawBitmap(bitmap, null, destination, paint);
        }

        public void Release()
        {
            // After Release the bitmap and paint are disposed, so OnDraw must not run again.
            bitmap.Dispose();
            paint.Dispose();
        }
    }

    private async Task ShowIptvProgrammeGuideAsync()
    {
        // Only a live channel whose stream URI equals the current playback location is matched.
        var channel = providerLibrary?.Live.Channels.FirstOrDefault(c => c.IsLive && c.Stream.AbsoluteUri == current?.Location);
        if (this.provider is null || channel is null) { status.Text = "Play a Live TV channel from Provider login, then choose Now / Next. M3U XMLTV guides are not supported yet."; return; }
        // A second request while one is loading is refused, not queued.
        if (iptvGuideLoading != null) { status.Text = "Programme information is loading. Cancel stops it."; return; }
        var provider = this.provider;
        // The playback generation is captured so a result arriving after playback changed can be
        // recognised as stale.
        var generation = playGeneration;
        // The source cancels itself after 30 seconds and is stored in the field so a Cancel action
        // can stop it.
        var cancellation = iptvGuideLoading = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try
        {
            status.Text = "Loading provider programme information…";
            // A cache hit needs the same stream id and fewer than 60,000 ms since the last fetch;
            // TickCount64 is not affected by wall-clock changes.
            var cached = guideChannel == channel.ProviderStreamId && Environment.TickCount64 - guideLoadedAt < 60_000;
            var guide = cached ? guideProgrammes : await provider.GuideAsync(channel, cancellation.Token);
            // After the await, any state change drops the result without showing it or caching it.
            if (destroyed || cancellation.IsCancellationRequested || this.provider != provider || mode != LibraryMode.Iptv || playGeneration != generation) return;
            if (!cached) { guideChannel = channel.ProviderStreamId; guideProgrammes = guide; guideLoadedAt = Environment.TickCount64; }
            new AlertDialog.Builder(this).SetTitle(AndroidLibrary.SafeTitle(channel.Name))!
                .SetMessage(AndroidIptvPresentation.ProgrammeSummary(guide, DateTimeOffset.UtcNow) + "\n\nTimes use this device's time zone. Programme data is supplied by your provider.")!
                .SetPositiveButton("Close", (_, _) => {})!.Show();
            status.Text = "Provider programme information loaded; playback unchanged.";
        }
        catch (OperationCanceledException)
        { if (!destroyed && mode == LibraryMode.Iptv && this.provider == provider) status.Text = "Programme request cancelled or timed out."; }
        catch { if (!destroyed && mode == LibraryMode.Iptv && this.provider == provider) status.Text = "Programme information unavailable. Playback is unchanged; retry later."; }
        finally { if (iptvGuideLoading == cancellation) iptvGuideLoading = null; cancellation.Dispose(); }
    }
}
