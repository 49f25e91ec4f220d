/*
 * Loads small thumbnails into image views, either from a local content location (a video frame or
 * an audio file's embedded picture) or from an https address, decoding each downsampled so neither
 * side exceeds 256 pixels. Every decoded bitmap is kept in a list so that Clear can cancel loads
 * in flight through the shared page token and dispose the bitmaps together, leaving a fresh token
 * for the next page. Network loads run at most three at a time and local loads one at a time, and
 * every failure, cancellation included, is swallowed, so the caller just sees no image.
 */
namespace EvvaDex.AndroidApp;

sealed class BrowserArtwork : IDisposable
{
    /// <summary>
    /// Redirects and cookies are off, so a request reaches only the address that passed the https
    /// check in Load; the 8-second timeout equals the per-load deadline.
    /// </summary>
    readonly HttpClient client;
    readonly SemaphoreSlim slots = new(3);
    /// <summary>
    /// Each load captures the token current when it starts, so after Clear swaps in a new source,
    /// loads from the earlier page see cancellation.
    /// </summary>
    CancellationTokenSource page = new();
    readonly List<global::Android.Graphics.Bitmap> images = [];
    readonly SemaphoreSlim localSlot = new(1);

    public BrowserArtwork()
    {
        client = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        { Timeout = TimeSpan.FromSeconds(8) };
    }

    public async Task LoadLocal(global::Android.Content.Context context, global::Android.Widget.ImageView target,
        string location, bool audio)
    {
        if (!location.StartsWith("content:", StringComparison.Ordinal))
            return;
        var token = page.Token;
        var acquired = false;
        try
        {
            // acquired guards the Release in finally: if this wait is cancelled no slot was taken,
            // and releasing anyway would add a slot that was never held.
            await localSlot.WaitAsync(token);
            acquired = true;
            var bitmap = await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                using var retriever = new global::Android.Media.MediaMetadataRetriever();
                retriever.SetDataSource(context, global::Android.Net.Uri.Parse(location));
                // Video frames come from the scaled-frame call, available from API 27; audio, and
                // video on older systems, fall back to the embedded picture.
                if (!audio && OperatingSystem.IsAndroidVersionAtLeast(27))
                {
                    return retriever.GetScaledFrameAtTime(
                        0, global::Android.Media.Option.ClosestSync, 256, 144);
                }
                var embedded = retriever.GetEmbeddedPicture();
                if (embedded is null || embedded.Length > 4 * 1024 * 1024) return null;
                using var bounds = new global::Android.Graphics.BitmapFactory.Options { InJustDecodeBounds = true };
                global::Android.Graphics.BitmapFactory.DecodeByteArray(embedded, 0, embedded.Length, bounds);
                if (bounds.OutWidth <= 0 || bounds.OutHeight <= 0 ||
                    bounds.OutWidth > 16384 || bounds.OutHeight > 16384) return null;
                var sample = 1;
                // Each step doubles the sample size; a 1000 by 600 picture goes 1, 2, 4 and stops
                // at 4 because 250 and 150 both fit within 256.
                while (bounds.OutWidth / sample > 256 || bounds.OutHeight / sample > 256)
                    sample *= 2;
                using var sampled = new global::Android.Graphics.BitmapFactory.Options { InSampleSize = sample };
                return global::Android.Graphics.BitmapFactory.DecodeByteArray(
                    embedded, 0, embedded.Length, sampled);
            }, token);
            if (bitmap is null) return;
            // Clear may have run during decoding and already disposed and emptied the list, so a
            // late bitmap is disposed here instead of being stored.
            if (token.IsCancellationRequested)
            {
                bitmap.Dispose();
                return;
            }
            images.Add(bitmap);
            target.SetImageBitmap(bitmap);
        }
        catch { }
        finally
        {
            if (acquired) localSlot.Release();
        }
    }

    public void Clear()
    {
        page.Cancel();
        page.Dispose();
        page = new();
        foreach (var image in images)
            image.Dispose();
        images.Clear();
    }

    public async Task Load(global::Android.Widget.ImageView target, string address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0)
            return;
        using var deadline =
            CancellationTokenSource.CreateLinkedTokenSource(page.Token);
        deadline.CancelAfter(TimeSpan.FromSeconds(8));
        var token = deadline.Token;
        var acquired = false;
        try
        {
            await slots.WaitAsync(token);
            acquired = true;
            using var response =
                await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
            if (!response.IsSuccessStatusCode ||
                response.Content.Headers.ContentLength > 2 * 1024 * 1024) return;
            await using var input = await response.Content.ReadAsStreamAsync(token);
            using var data = new MemoryStream();
            var buffer = new byte[16 * 1024];
            int count;
            while ((count = await input.ReadAsync(buffer, token)) > 0)
            {
                if (data.Length + count > 2 * 1024 * 1024) return;
                data.Write(buffer, 0, count);
            }
            var bytes = data.ToArray();
            var bitmap = await Task.Run(() =>
            {
                using var bounds = new global::Android.Graphics.BitmapFactory.Options { InJustDecodeBounds = true };
                global::Android.Graphics.BitmapFactory.DecodeByteArray(bytes, 0, bytes.Length, bounds);
                if (bounds.OutWidth <= 0 || bounds.OutHeight <= 0 ||
                    bounds.OutWidth > 16384 || bounds.OutHeight > 16384) return null;
                var sample = 1;
                while (bounds.OutWidth / sample > 256 || bounds.OutHeight / sample > 256)
                    sample *= 2;
                using var options = new global::Android.Graphics.BitmapFactory.Options { InSampleSize = sample };
                return global::Android.Graphics.BitmapFactory.DecodeByteArray(
                    bytes, 0, bytes.Length, options);
            }, token);
            if (bitmap is null) return;
            if (token.IsCancellationRequested)
            {
                bitmap.Dispose();
                return;
            }
            images.Add(bitmap);
            target.SetImageBitmap(bitmap);
        }
        catch { }
        finally
        {
            if (acquired) slots.Release();
        }
    }

    public void Dispose()
    {
        // Clear leaves a fresh token behind, which is then cancelled and disposed along with the
        // client.
        Clear();
        page.Cancel();
        page.Dispose();
        client.Dispose();
    }
}
