/*
 * Opens a single GET media stream over HTTP, following redirects by hand so that each hop is
 * validated and loops or long chains are refused. It can request a byte range for seeking.
 * OpenAsync must complete before ReadAsync, and Dispose releases the stream, the response and the
 * client. Eligible is a separate static gate that decides whether a library item may use this
 * path.
 */
namespace EvvaDex.Android.Foundation;
using System.Net;
public sealed class IptvCompatibilityStream:IDisposable
{
    readonly HttpClient client; HttpResponseMessage? response; Stream? stream;
    /// <summary>
    /// Automatic redirects are off so OpenAsync can check every hop. The client timeout is infinite
    /// because each call applies its own linked 30-second deadline.
    /// </summary>
    public IptvCompatibilityStream(HttpMessageHandler? fixture=null)
    { var handler = fixture ?? new SocketsHttpHandler{AllowAutoRedirect=false,UseCookies=false,Credentials=null,ConnectTimeout=TimeSpan.FromSeconds(15),AutomaticDecompression=DecompressionMethods.None}; client=new(handler){Timeout=Timeout.InfiniteTimeSpan}; }
    public Uri FinalUri { get; private set; } = default!;
    /// <summary>
    /// A value of -1 means the length is unknown.
    /// </summary>
    public long Length { get; private set; } = -1;
    /// <summary>
    /// The location must be absolute https and must appear, as an exact string, in the catalogue.
    /// </summary>
    public static bool Eligible(bool enabled,LibraryMode mode,string? location,IEnumerable<LibraryItem> catalogue) => enabled && mode==LibraryMode.Iptv && AndroidLibrary.IsPlayable(location) && Uri.TryCreate(location,UriKind.Absolute,out var uri) && uri.Scheme=="https" && catalogue.Any(i=>i.Location==location);
    /// <summary>
    /// Plain http is accepted for hops. URIs with user info or a fragment are rejected.
    /// </summary>
    static void Validate(Uri uri){if(!uri.IsAbsoluteUri||uri.Scheme is not ("https"or"http")||uri.UserInfo.Length!=0||uri.Fragment.Length!=0)throw new IOException("Unsupported IPTV stream destination.");}
    public async Task OpenAsync(Uri uri,long position,long length,CancellationToken token)
    {
        // A length of -1 means read to the end. The single 30-second deadline covers the whole
        // open, including all redirects.
        if(position<0||length==0||length<-1)throw new IOException("Invalid media range.");using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(30));var seen=new HashSet<string>(StringComparer.Ordinal);
        // At most nine requests are sent. A redirect on the ninth falls through to the error.
        for(int i=0;i<=8;i++)
        {
            deadline.Token.ThrowIfCancellationRequested();Validate(uri); if(!seen.Add(uri.AbsoluteUri))throw new IOException("IPTV redirect loop.");
            using var request=new HttpRequestMessage(HttpMethod.Get,uri);request.Headers.UserAgent.ParseAdd("EvvaDex-Android/0.1");request.Headers.AcceptEncoding.ParseAdd("identity");
            // Position 100 with length 50 sends bytes=100-149, and length -1 sends bytes=100-. The
            // checked addition throws on overflow.
            if(position!=0||length!=-1)request.Headers.Range=new(position,length>=0?checked(position+length-1):null);
            var candidate=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,deadline.Token);
            if(candidate.StatusCode is HttpStatusCode.MovedPermanently or HttpStatusCode.Found or HttpStatusCode.SeeOther or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect)
            {
                // A relative Location is resolved against the current URI.
                var redirect=candidate.Headers.Location;candidate.Dispose();if(redirect==null||!Uri.TryCreate(uri,redirect,out var next))throw new IOException("Invalid IPTV redirect.");uri=next;continue;
            }
            if(!candidate.IsSuccessStatusCode){candidate.Dispose();throw new IOException("IPTV stream server refused playback.");}response=candidate;FinalUri=uri;
            // The response is stored first so that Dispose releases it even when this check
            // throws. The check requires a 206 whose Content-Range starts at the requested
            // position.
            if(position>0&&(candidate.StatusCode!=HttpStatusCode.PartialContent||candidate.Content.Headers.ContentRange?.From!=position))throw new IOException("IPTV server does not support this seek.");
            Length=length<0?candidate.Content.Headers.ContentLength??-1:length;stream=await candidate.Content.ReadAsStreamAsync(deadline.Token);return;
        }
        throw new IOException("Too many IPTV redirects.");
    }
    /// <summary>
    /// Each read gets a fresh 30-second deadline, and the stream is assumed open.
    /// </summary>
    public async Task<int> ReadAsync(byte[] buffer,int offset,int count,CancellationToken token){using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);deadline.CancelAfter(TimeSpan.FromSeconds(30));return await stream!.ReadAsync(buffer.AsMemory(offset,count),deadline.Token);}
    public void Dispose(){stream?.Dispose();response?.Dispose();client.Dispose();}
}
