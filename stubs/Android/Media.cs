// Stand-in for the Android host: media parts that decode nothing. The player keeps its media item
// and play state and advances its position with the clock while playing; the metadata reader reads
// ID3v2 text frames through TagLib#; the media session holds what it is given.
using Android.Content;
using AndroidX.Media3.Common;
using AndroidX.Media3.DataSource;
using AndroidX.Media3.ExoPlayer.Source;
using Uri = Android.Net.Uri;

namespace Android.Media
{
    public enum MetadataKey { CdTrackNumber = 0, Album = 1, Artist = 2, Title = 7, Albumartist = 13, DiscNumber = 14 }
    public enum Option { PreviousSync = 0, NextSync = 1, ClosestSync = 2, Closest = 3 }

    /// <summary>Opens the document and reads its ID3v2 text frames (through TagLib#); no pictures or frames.</summary>
    public sealed class MediaMetadataRetriever : Java.Lang.Object
    {
        static readonly Dictionary<MetadataKey, string> Frames = new()
        {
            [MetadataKey.Title] = "TIT2", [MetadataKey.Artist] = "TPE1", [MetadataKey.Album] = "TALB",
            [MetadataKey.Albumartist] = "TPE2", [MetadataKey.DiscNumber] = "TPOS", [MetadataKey.CdTrackNumber] = "TRCK",
        };
        TagLib.Id3v2.Tag? tag;

        public void SetDataSource(Context? context, Uri? uri)
        {
            var path = Android.Provider.DocumentsContract.PathOf(uri!);
            if (!File.Exists(path)) throw new ArgumentException("Cannot open " + uri);
            try
            {
                using var file = TagLib.File.Create(path, TagLib.ReadStyle.None);
                tag = file.GetTag(TagLib.TagTypes.Id3v2) as TagLib.Id3v2.Tag;
            }
            catch (Exception e) when (e is TagLib.UnsupportedFormatException or TagLib.CorruptFileException) { tag = null; }
        }
        public string? ExtractMetadata(MetadataKey keyCode) =>
            tag is null ? null : TagLib.Id3v2.TextInformationFrame.Get(tag, Frames[keyCode], false)?.ToString();
        public byte[]? GetEmbeddedPicture() => null;
        public Android.Graphics.Bitmap? GetScaledFrameAtTime(long timeUs, Option option, int dstWidth, int dstHeight) => null;
    }
}

namespace Android.Media.Session
{
    public enum PlaybackStateCode { None = 0, Stopped = 1, Paused = 2, Playing = 3 }

    public sealed class PlaybackState : Java.Lang.Object
    {
        public const long ActionStop = 1, ActionPause = 2, ActionPlay = 4, ActionSkipToNext = 32, ActionSeekTo = 256, ActionPlayPause = 512;
        public long Actions { get; private set; }
        public PlaybackStateCode State { get; private set; }
        public long Position { get; private set; }
        public float PlaybackSpeed { get; private set; }

        public sealed class Builder : Java.Lang.Object
        {
            readonly PlaybackState state = new();
            public Builder SetActions(long actions) { state.Actions = actions; return this; }
            public Builder SetState(PlaybackStateCode code, long position, float playbackSpeed) { (state.State, state.Position, state.PlaybackSpeed) = (code, position, playbackSpeed); return this; }
            public PlaybackState Build() => state;
        }
    }

    public sealed class MediaSession(Context? context, string tag) : Java.Lang.Object
    {
        public Context? Context { get; } = context;
        public string Tag { get; } = tag;
        public bool Active { get; set; }
        public Token SessionToken { get; } = new();
        public Callback? CurrentCallback { get; private set; }
        public PlaybackState? State { get; private set; }
        public bool Released { get; private set; }
        public void SetCallback(Callback? callback) => CurrentCallback = callback;
        public void SetPlaybackState(PlaybackState? state) => State = state;
        public void Release() { Released = true; Active = false; }

        public sealed class Token : Java.Lang.Object { }

        public abstract class Callback : Java.Lang.Object
        {
            public virtual void OnPlay() { }
            public virtual void OnPause() { }
            public virtual void OnStop() { }
            public virtual void OnSkipToNext() { }
            public virtual void OnSeekTo(long pos) { }
        }
    }
}

namespace AndroidX.Media3.Common
{
    public static class C
    {
        public const int ResultEndOfInput = -1, UsageMedia = 1, AudioContentTypeMusic = 2, WakeModeNetwork = 2;
        public const long TimeUnset = long.MinValue + 1;
    }

    public sealed class MediaItem : Java.Lang.Object
    {
        MediaItem(Uri uri) => Uri = uri;
        public Uri Uri { get; }
        public static MediaItem FromUri(Uri uri) => new(uri);
    }

    public sealed class AudioAttributes : Java.Lang.Object
    {
        public int Usage { get; private set; }
        public int ContentType { get; private set; }
        public sealed class Builder : Java.Lang.Object
        {
            readonly AudioAttributes attributes = new();
            public Builder SetUsage(int usage) { attributes.Usage = usage; return this; }
            public Builder SetContentType(int contentType) { attributes.ContentType = contentType; return this; }
            public AudioAttributes Build() => attributes;
        }
    }

    public class PlaybackException(string? message) : Java.Lang.Exception(message) { }

    public sealed class PlaybackParameters(float speed) : Java.Lang.Object { public float Speed { get; } = speed; }

    public interface IPlayer : IDisposable
    {
        const int StateIdle = 1, StateBuffering = 2, StateReady = 3, StateEnded = 4;
        bool PlayWhenReady { get; set; }
        bool IsPlaying { get; }
        int PlaybackState { get; }
        PlaybackException? PlayerError { get; }
        long CurrentPosition { get; }
        long Duration { get; }
        PlaybackParameters PlaybackParameters { get; }
        float Volume { get; set; }
        MediaItem? CurrentMediaItem { get; }
        void Play();
        void Pause();
        void Prepare();
        void Stop();
        void SeekTo(long positionMs);
        void SetMediaItem(MediaItem? mediaItem);
        void ClearMediaItems();
        void SetPlaybackSpeed(float speed);
        void Release();
    }

    public class ForwardingPlayer(IPlayer player) : Java.Lang.Object, IPlayer
    {
        public IPlayer WrappedPlayer { get; } = player;
        public virtual bool PlayWhenReady { get => WrappedPlayer.PlayWhenReady; set => WrappedPlayer.PlayWhenReady = value; }
        public virtual bool IsPlaying => WrappedPlayer.IsPlaying;
        public virtual int PlaybackState => WrappedPlayer.PlaybackState;
        public virtual PlaybackException? PlayerError => WrappedPlayer.PlayerError;
        public virtual long CurrentPosition => WrappedPlayer.CurrentPosition;
        public virtual long Duration => WrappedPlayer.Duration;
        public virtual PlaybackParameters PlaybackParameters => WrappedPlayer.PlaybackParameters;
        public virtual float Volume { get => WrappedPlayer.Volume; set => WrappedPlayer.Volume = value; }
        public virtual MediaItem? CurrentMediaItem => WrappedPlayer.CurrentMediaItem;
        public virtual void Play() => WrappedPlayer.Play();
        public virtual void Pause() => WrappedPlayer.Pause();
        public virtual void Prepare() => WrappedPlayer.Prepare();
        public virtual void Stop() => WrappedPlayer.Stop();
        public virtual void SeekTo(long positionMs) => WrappedPlayer.SeekTo(positionMs);
        public virtual void SetMediaItem(MediaItem? mediaItem) => WrappedPlayer.SetMediaItem(mediaItem);
        public virtual void ClearMediaItems() => WrappedPlayer.ClearMediaItems();
        public virtual void SetPlaybackSpeed(float speed) => WrappedPlayer.SetPlaybackSpeed(speed);
        public virtual void Release() => WrappedPlayer.Release();
    }
}

namespace AndroidX.Media3.DataSource
{
    public sealed class DataSpec(Uri uri, long position = 0, long length = -1) : Java.Lang.Object
    {
        public Uri Uri { get; } = uri;
        public long Position { get; } = position;
        public long Length { get; } = length;
    }

    public interface IDataSource : IDisposable
    {
        Uri? Uri { get; }
        long Open(DataSpec dataSpec);
        int Read(byte[] buffer, int offset, int length);
        void Close();
    }

    public interface IDataSourceFactory : IDisposable { IDataSource CreateDataSource(); }

    /// <summary>Keeps count of the transfer its subclass reports.</summary>
    public abstract class BaseDataSource(bool isNetwork) : Java.Lang.Object, IDataSource
    {
        public bool IsNetwork { get; } = isNetwork;
        public DataSpec? Transfer { get; private set; }
        public long BytesSoFar { get; private set; }
        public abstract Uri? Uri { get; }
        public abstract long Open(DataSpec dataSpec);
        public abstract int Read(byte[] buffer, int offset, int length);
        public abstract void Close();
        protected void TransferInitializing(DataSpec dataSpec) { Transfer = null; BytesSoFar = 0; }
        protected void TransferStarted(DataSpec dataSpec) => Transfer = dataSpec;
        protected void BytesTransferred(int bytesTransferred) => BytesSoFar += bytesTransferred;
        protected void TransferEnded() => Transfer = null;
    }
}

namespace AndroidX.Media3.ExoPlayer.Source
{
    public interface IMediaSource : IDisposable { MediaItem MediaItem { get; } }

    public sealed class DefaultMediaSourceFactory(IDataSourceFactory dataSourceFactory) : Java.Lang.Object
    {
        public IMediaSource? CreateMediaSource(MediaItem mediaItem) => new Source(mediaItem, dataSourceFactory);
        /// <summary>A media item to be read through the factory's data sources.</summary>
        public sealed class Source(MediaItem mediaItem, IDataSourceFactory factory) : Java.Lang.Object, IMediaSource
        {
            public MediaItem MediaItem { get; } = mediaItem;
            public IDataSourceFactory Factory { get; } = factory;
        }
    }
}

namespace AndroidX.Media3.ExoPlayer
{
    public interface IExoPlayer : IPlayer
    {
        void SetWakeMode(int wakeMode);
        void SetAudioAttributes(AudioAttributes? audioAttributes, bool handleAudioFocus);
        void SetMediaSource(IMediaSource? mediaSource);
    }

    public sealed class ExoPlayerBuilder(Context? context) : Java.Lang.Object
    {
        public Context? Context { get; } = context;
        public IExoPlayer? Build() => new Player();
    }

    /// <summary>
    /// Keeps the media item and play state; nothing is decoded, so it never fails and the length of
    /// the media is never known, but while it plays its position advances with the clock at its speed.
    /// </summary>
    sealed class Player : Java.Lang.Object, IExoPlayer
    {
        bool playWhenReady;
        int playbackState = IPlayer.StateIdle;
        long position, since;
        public bool PlayWhenReady { get => playWhenReady; set { Settle(); playWhenReady = value; } }
        public int PlaybackState { get => playbackState; private set { Settle(); playbackState = value; } }
        public bool IsPlaying => PlayWhenReady && PlaybackState == IPlayer.StateReady;
        public PlaybackException? PlayerError => null;
        public long CurrentPosition => position + (IsPlaying ? (long)((Environment.TickCount64 - since) * PlaybackParameters.Speed) : 0);
        public float Volume { get; set; } = 1;
        public long Duration => C.TimeUnset;
        public PlaybackParameters PlaybackParameters { get; private set; } = new(1);
        public MediaItem? CurrentMediaItem { get; private set; }
        public int WakeMode { get; private set; }
        public AudioAttributes? Attributes { get; private set; }
        /// <summary>Fixes the position reached so far, from which the clock counts again.</summary>
        void Settle() => (position, since) = (CurrentPosition, Environment.TickCount64);
        public void Play() => PlayWhenReady = true;
        public void Pause() => PlayWhenReady = false;
        public void Prepare() { if (PlaybackState == IPlayer.StateIdle) PlaybackState = CurrentMediaItem is null ? IPlayer.StateEnded : IPlayer.StateReady; }
        public void Stop() => PlaybackState = IPlayer.StateIdle;
        public void SeekTo(long positionMs) { Settle(); position = Math.Max(0, positionMs); if (PlaybackState == IPlayer.StateEnded && CurrentMediaItem is not null) PlaybackState = IPlayer.StateReady; }
        public void SetMediaItem(MediaItem? mediaItem) { Settle(); CurrentMediaItem = mediaItem; position = 0; if (PlaybackState != IPlayer.StateIdle) PlaybackState = mediaItem is null ? IPlayer.StateEnded : IPlayer.StateReady; }
        public void SetMediaSource(IMediaSource? mediaSource) => SetMediaItem(mediaSource?.MediaItem);
        public void ClearMediaItems() => SetMediaItem(null);
        public void SetPlaybackSpeed(float speed) { Settle(); PlaybackParameters = new(speed); }
        public void SetWakeMode(int wakeMode) => WakeMode = wakeMode;
        public void SetAudioAttributes(AudioAttributes? audioAttributes, bool handleAudioFocus) => Attributes = audioAttributes;
        public void Release() { PlayWhenReady = false; PlaybackState = IPlayer.StateIdle; CurrentMediaItem = null; }
    }
}

namespace AndroidX.Media3.UI
{
    public class PlayerView : Android.Widget.FrameLayout
    {
        static readonly int ContentFrameId = Android.Content.Res.Resources.Declare("id", "exo_content_frame");
        IControllerVisibilityListener? listener;
        public PlayerView(Context? context) : base(context) => AddView(new Android.Widget.FrameLayout(context) { Id = ContentFrameId });
        public IPlayer? Player { get; set; }
        public int ControllerShowTimeoutMs { get; set; }
        public bool ControllerVisible { get; private set; }
        public void SetControllerVisibilityListener(IControllerVisibilityListener? listener) => this.listener = listener;
        public void ShowController() { if (ControllerVisible) return; ControllerVisible = true; listener?.OnVisibilityChanged((int)Android.Views.ViewStates.Visible); }
        public interface IControllerVisibilityListener : IDisposable { void OnVisibilityChanged(int visibility); }
    }
}
