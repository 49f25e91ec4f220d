/*
 * Runs a foreground media-playback service that keeps an ongoing notification while MainActivity
 * plays audio in the background. The service has no player of its own: it reaches the activity
 * through the static weak Owner reference and stops itself once the owner is gone, has no
 * background audio, or is no longer playing. Each start command handles the notification's stop
 * and pause actions and re-posts the foreground notification. It then restarts a one-second
 * polling loop on the main thread, which rebuilds the notification only when the title changes.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Graphics.Drawables;
using Android.Media.Session;

namespace EvvaDex.AndroidApp;

[Service(ForegroundServiceType = global::Android.Content.PM.ForegroundService.TypeMediaPlayback, Exported = false)]
public sealed class AudioPlaybackService : Service
{
    /// <summary>
    /// This is a weak reference, so the service never keeps a destroyed activity alive. It must be
    /// assigned before the service is started, or the first command stops the service.
    /// </summary>
    internal static WeakReference<MainActivity>? Owner;
    /// <summary>
    /// The value 71 is also the request code of the content intent. Stop and pause use 73 and 72,
    /// so the three PendingIntents stay distinct.
    /// </summary>
    const int NotificationId = 71;
    const string Channel = "audio-playback";
    readonly Handler handler = new(Looper.MainLooper!);
    string? lastLabel;
    public override IBinder? OnBind(Intent? intent) => null;
    public override void OnCreate()
    {
        base.OnCreate();
        // Notification channels exist only from API 26. Earlier versions build the notification
        // without a channel.
        if (OperatingSystem.IsAndroidVersionAtLeast(26)) ((NotificationManager)GetSystemService(NotificationService)!).CreateNotificationChannel(new(Channel, "Music playback", NotificationImportance.Low));
    }
    public override StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId)
    {
        // These checks run before StartForeground, so a missing owner stops the service without
        // posting anything.
        if (Owner == null || !Owner.TryGetTarget(out MainActivity? owner) || !owner.BackgroundAudioAvailable) { StopSelf(); return StartCommandResult.NotSticky; }
        if (intent?.Action == "stop") { owner.StopBackgroundAudio(); StopSelf(); return StartCommandResult.NotSticky; }
        // Pause falls through to re-post the notification and restart Check. Once the owner
        // reports it is no longer playing, Check stops the service on its first run.
        if (intent?.Action == "pause") owner.PauseBackgroundAudio();
        StartForeground(NotificationId, BuildNotification(owner));
        // Clearing pending callbacks keeps repeated start commands from stacking several polling
        // loops.
        handler.RemoveCallbacksAndMessages(null);
        handler.Post(Check);
        return StartCommandResult.NotSticky;
    }
    Notification BuildNotification(MainActivity owner)
    {
        // ClearTop and SingleTop bring the existing MainActivity forward instead of stacking a new
        // copy.
        PendingIntent content = PendingIntent.GetActivity(this, NotificationId, new Intent(this, typeof(MainActivity)).AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop)!, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable)!;
        PendingIntent stop = PendingIntent.GetService(this, 73, new Intent(this, typeof(AudioPlaybackService)).SetAction("stop"), PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable)!;
        PendingIntent pause = PendingIntent.GetService(this, 72, new Intent(this, typeof(AudioPlaybackService)).SetAction("pause"), PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable)!;
        Notification.Builder builder = OperatingSystem.IsAndroidVersionAtLeast(26) ? new(this, Channel) : new(this);
        builder
            .SetContentTitle(owner.BackgroundAudioTitle)
            .SetContentText("EvvaDex · playing in the background")
            .SetSmallIcon(Resource.Mipmap.appicon)
            .SetContentIntent(content).SetOnlyAlertOnce(true).SetOngoing(true).SetVisibility(NotificationVisibility.Private).SetCategory("transport")
            .AddAction(new Notification.Action.Builder(Icon.CreateWithResource(this, global::Android.Resource.Drawable.IcMediaPause), "Pause", pause)!.Build())
            .AddAction(new Notification.Action.Builder(Icon.CreateWithResource(this, global::Android.Resource.Drawable.IcMenuCloseClearCancel), "Stop", stop)!.Build());
        MediaSession.Token? token = owner.BackgroundAudioSession;
        // Indices 0 and 1 are Pause and Stop, in the order they were added above.
        if (token != null) builder.SetStyle(new Notification.MediaStyle().SetMediaSession(token)!.SetShowActionsInCompactView(0,1));
        return builder.Build()!;
    }
    void Check()
    {
        if (Owner == null || !Owner.TryGetTarget(out MainActivity? owner) || !owner.BackgroundAudioAvailable || !owner.BackgroundAudioPlaying) { StopSelf(); return; }
        string label = owner.BackgroundAudioTitle;
        // lastLabel starts as null, so the first Check always re-notifies. After that, the
        // notification is rebuilt only when the title changes.
        if (lastLabel != label) { lastLabel = label; ((NotificationManager)GetSystemService(NotificationService)!).Notify(NotificationId, BuildNotification(owner)); }
        // Reschedules itself every 1000 ms until one of the stop conditions above holds.
        handler.PostDelayed(Check, 1000);
    }
    public override void OnTaskRemoved(Intent? rootIntent)
    {
        // Swiping the app's task away stops the owner's audio before the service stops.
        if (Owner?.TryGetTarget(out MainActivity? owner) == true) owner.StopBackgroundAudio();
        StopSelf();
        base.OnTaskRemoved(rootIntent);
    }
    public override void OnDestroy()
    {
        // Cancels the polling loop and removes the notification, whichever path stopped the
        // service.
        handler.RemoveCallbacksAndMessages(null);
        StopForeground(StopForegroundFlags.Remove);
        base.OnDestroy();
    }
}
