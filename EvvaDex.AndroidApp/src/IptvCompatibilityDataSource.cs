/*
 * Adapts IptvCompatibilityStream to Media3's data source contract, blocking on its asynchronous
 * open and read calls and turning any failure into a Java IOException, the type Media3's
 * DataSource methods declare. It tracks the bytes still expected so reads stop at the stream's
 * reported length, and the factory gives every new instance the same session token, so cancelling
 * it ends all of them.
 */
using EvvaDex.Android.Foundation;

namespace EvvaDex.AndroidApp;

public sealed class IptvCompatibilityDataSource(CancellationToken session)
    : AndroidX.Media3.DataSource.BaseDataSource(true)
{
    CancellationToken session = session;
    IptvCompatibilityStream? transport;
    bool opened;
    long remaining;

    public override global::Android.Net.Uri? Uri
    {
        get
        {
            var uri = transport?.FinalUri;
            return uri is null ? null : global::Android.Net.Uri.Parse(uri.AbsoluteUri);
        }
    }

    public override long Open(AndroidX.Media3.DataSource.DataSpec spec)
    {
        try
        {
            session.ThrowIfCancellationRequested();
            if (spec is null) throw new InvalidOperationException();
            TransferInitializing(spec);
            transport = new();
            transport.OpenAsync(new(spec.Uri.ToString()!), spec.Position, spec.Length,
                session).GetAwaiter().GetResult();
            remaining = transport.Length;
            opened = true;
            TransferStarted(spec);
            return remaining;
        }
        catch
        {
            // Close disposes a half-opened transport; TransferEnded is skipped because opened is
            // still false.
            Close();
            throw new Java.IO.IOException("IPTV compatibility stream unavailable.");
        }
    }

    public override int Read(byte[] buffer, int offset, int length)
    {
        if (length == 0) return 0;
        // remaining starts at zero, so a read before a successful Open reports end of input; a
        // negative remaining reads without limit, and a positive one caps the request, so 100
        // bytes left with a 4096-byte buffer asks for 100.
        if (remaining == 0) return AndroidX.Media3.Common.C.ResultEndOfInput;
        try
        {
            var count = transport!.ReadAsync(buffer, offset,
                remaining < 0 ? length : (int)Math.Min(length, remaining),
                session).GetAwaiter().GetResult();
            if (count == 0) return AndroidX.Media3.Common.C.ResultEndOfInput;
            if (remaining > 0) remaining -= count;
            BytesTransferred(count);
            return count;
        }
        catch
        {
            throw new Java.IO.IOException("IPTV compatibility stream interrupted.");
        }
    }

    public override void Close()
    {
        transport?.Dispose();
        transport = null;
        if (opened)
        {
            opened = false;
            TransferEnded();
        }
    }

    public sealed class Factory(CancellationToken session) : Java.Lang.Object,
        AndroidX.Media3.DataSource.IDataSourceFactory
    {
        CancellationToken session = session;
        public AndroidX.Media3.DataSource.IDataSource CreateDataSource() =>
            new IptvCompatibilityDataSource(session);
    }
}
