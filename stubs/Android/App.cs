// Stand-in for the Android host: activities (lifecycle driven by the host), services, dialogs the
// host can read and answer, notifications and pending intents that hold what they are given.
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.StandIn;
using Android.Views;
using Android.Widget;

namespace Android.App;

public class Application : Context { }

public class Activity : Context
{
    internal enum Life { None, Created, Started, Resumed, Destroyed }
    internal Life State { get; private set; }
    FrameLayout? contentFrame;
    public Intent? Intent { get; set; }
    public global::Android.Views.Window? Window { get; } = new();
    public global::Android.Window.IOnBackInvokedDispatcher OnBackInvokedDispatcher { get; } = new BackDispatcher();
    /// <summary>The frame that holds the views set with SetContentView and AddContentView.</summary>
    public FrameLayout ContentFrame => contentFrame ??= new FrameLayout(this);
    public bool IsFinishing { get; private set; }
    public bool IsDestroyed => State == Life.Destroyed;

    protected virtual void OnCreate(Bundle? savedInstanceState) { }
    protected virtual void OnStart() { }
    protected virtual void OnResume() { }
    protected virtual void OnPause() { }
    protected virtual void OnStop() { }
    protected virtual void OnDestroy() { }
    protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent? data) { }
    public virtual void OnWindowFocusChanged(bool hasFocus) { }
    public virtual void OnConfigurationChanged(Configuration newConfig) { }
    public virtual void OnBackPressed() => Finish();
    /// <summary>
    /// Returns true for every key and acts only on back key-up; on Android, other keys go on to the
    /// window and its views.
    /// </summary>
    public virtual bool DispatchKeyEvent(KeyEvent? e)
    {
        if (e?.KeyCode == Keycode.Back && e.Action == KeyEventActions.Up)
        {
            if (((BackDispatcher)OnBackInvokedDispatcher).Callbacks.LastOrDefault() is { } callback) callback.OnBackInvoked();
            else OnBackPressed();
        }
        return true;
    }

    public void SetContentView(View view) { ContentFrame.RemoveAllViews(); ContentFrame.AddView(view); }
    public void AddContentView(View view, ViewGroup.LayoutParams? layout) => ContentFrame.AddView(view, layout!);
    public override void StartActivity(Intent intent) => Device.Current.Start(intent, this, -1);
    public void StartActivityForResult(Intent intent, int requestCode) => Device.Current.Start(intent, this, requestCode);
    public ISharedPreferences? GetPreferences(FileCreationMode mode) => GetSharedPreferences(GetType().Name, mode);
    public void Finish() { if (IsFinishing) return; IsFinishing = true; Device.Current.Finished(this); }

    internal void Deliver(int requestCode, Result result, Intent? data) => OnActivityResult(requestCode, result, data);

    /// <summary>Steps through the lifecycle callbacks, one state at a time, to target.</summary>
    internal void MoveTo(Life target)
    {
        while (State != target && State != Life.Destroyed)
        {
            if (target != Life.Destroyed && target > State)
            {
                State++;
                if (State == Life.Created) OnCreate(null); else if (State == Life.Started) OnStart(); else OnResume();
            }
            else if (State == Life.Resumed) { State = Life.Started; OnPause(); }
            else if (State == Life.Started) { State = Life.Created; OnStop(); }
            else { State = Life.Destroyed; OnDestroy(); }
        }
    }

    sealed class BackDispatcher : Java.Lang.Object, global::Android.Window.IOnBackInvokedDispatcher
    {
        public readonly List<global::Android.Window.IOnBackInvokedCallback> Callbacks = [];
        /// <summary>
        /// The priority argument is ignored, and the latest callback always handles back; Android
        /// invokes higher-priority callbacks first.
        /// </summary>
        public void RegisterOnBackInvokedCallback(int priority, global::Android.Window.IOnBackInvokedCallback callback) => Callbacks.Add(callback);
        public void UnregisterOnBackInvokedCallback(global::Android.Window.IOnBackInvokedCallback callback) => Callbacks.Remove(callback);
    }
}

public abstract class Service : Context
{
    int foreground = -1;
    public abstract IBinder? OnBind(Intent? intent);
    public virtual void OnCreate() { }
    public virtual StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
    public virtual void OnTaskRemoved(Intent? rootIntent) { }
    public virtual void OnDestroy() { }
    public void StartForeground(int id, Notification notification) { foreground = id; Device.Current.Notify(id, notification); }
    public void StopForeground(StopForegroundFlags flags) { if (flags.HasFlag(StopForegroundFlags.Remove) && foreground >= 0) Device.Current.Notify(foreground, null); foreground = -1; }
    public void StopSelf() => Device.Current.StopService(GetType());
}

public enum Result { Canceled = 0, Ok = -1, FirstUser = 1 }
public enum StartCommandResult { Sticky = 1, NotSticky = 2 }
[Flags] public enum StartCommandFlags { Redelivery = 1, Retry = 2 }
[Flags] public enum StopForegroundFlags { Remove = 1, Detach = 2 }

/// <summary>A dialog whose title, message, items, view and buttons the host can read and choose.</summary>
public class AlertDialog : Java.Lang.Object
{
    readonly SortedDictionary<int, Button> buttons = [];
    EventHandler<DialogClickEventArgs>? itemClick;
    bool singleChoice;
    AlertDialog(Context context) => Context = context;
    public Context Context { get; }
    public global::Android.Views.Window? Window { get; } = new();
    public event EventHandler? DismissEvent;
    public bool IsShowing { get; private set; }
    public string? Title { get; private set; }
    public string? Message { get; private set; }
    public IReadOnlyList<string> Items { get; private set; } = [];
    public int CheckedItem { get; private set; } = -1;
    public View? ContentView { get; private set; }
    /// <summary>The buttons left to right: neutral, negative, positive.</summary>
    public IEnumerable<Button> Buttons => buttons.Values;
    public Button? GetButton(int whichButton) => buttons.GetValueOrDefault(whichButton);
    public void Show() { IsShowing = true; Device.Current.Showing(this, true); }
    public void Dismiss()
    {
        if (!IsShowing) return;
        IsShowing = false; Device.Current.Showing(this, false);
        // As on Android, the dismiss listener runs as a message posted to the main looper.
        global::Android.OS.Looper.MainLooper.Enqueue(() => DismissEvent?.Invoke(this, EventArgs.Empty), 0, null);
    }
    public void Cancel() => Dismiss();
    /// <summary>Taps the list item at which; a plain list closes the dialog, a single-choice list keeps it.</summary>
    public void ChooseItem(int which)
    {
        if (singleChoice) CheckedItem = which;
        itemClick?.Invoke(this, new DialogClickEventArgs(which));
        if (!singleChoice) Dismiss();
    }

    public class Builder : Java.Lang.Object
    {
        readonly AlertDialog dialog;
        public Builder(Context context) => dialog = new(context);
        public Builder SetTitle(string? title) { dialog.Title = title; return this; }
        public Builder SetMessage(string? message) { dialog.Message = message; return this; }
        public Builder SetView(View? view) { dialog.ContentView = view; return this; }
        public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs>? handler) { dialog.Items = items; dialog.itemClick = handler; return this; }
        public Builder SetSingleChoiceItems(string[] items, int checkedItem, EventHandler<DialogClickEventArgs>? handler)
        {
            SetItems(items, handler); dialog.singleChoice = true; dialog.CheckedItem = checkedItem; return this;
        }
        public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs>? handler) => Button(DialogButtonType.Positive, text, handler);
        public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs>? handler) => Button(DialogButtonType.Negative, text, handler);
        public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs>? handler) => Button(DialogButtonType.Neutral, text, handler);
        /// <summary>
        /// Create and Show hand back the one dialog this builder holds, so calling them twice gives
        /// the same dialog; Android's builder makes a new dialog on each create.
        /// </summary>
        public AlertDialog Create() => dialog;
        public AlertDialog Show() { dialog.Show(); return dialog; }

        Builder Button(DialogButtonType which, string text, EventHandler<DialogClickEventArgs>? handler)
        {
            // A click handler the app adds to the button later replaces this one, as on a device.
            var button = new Button(dialog.Context) { Text = text };
            button.Fallback = () => { handler?.Invoke(dialog, new DialogClickEventArgs((int)which)); dialog.Dismiss(); };
            dialog.buttons[(int)which] = button;
            return this;
        }
    }
}

public sealed class Notification : Java.Lang.Object
{
    public string? ChannelId { get; private set; }
    public string? Title { get; private set; }
    public string? Text { get; private set; }
    public int SmallIcon { get; private set; }
    public PendingIntent? ContentIntent { get; private set; }
    public bool OnlyAlertOnce { get; private set; }
    public bool Ongoing { get; private set; }
    public NotificationVisibility Visibility { get; private set; }
    public string? Category { get; private set; }
    public List<Action> Actions { get; } = [];
    public Style? NotificationStyle { get; private set; }

    public class Builder : Java.Lang.Object
    {
        readonly Notification notification = new();
        public Builder(Context context) { }
        public Builder(Context context, string channelId) => notification.ChannelId = channelId;
        public Builder SetContentTitle(string? title) { notification.Title = title; return this; }
        public Builder SetContentText(string? text) { notification.Text = text; return this; }
        public Builder SetSmallIcon(int icon) { notification.SmallIcon = icon; return this; }
        public Builder SetContentIntent(PendingIntent? intent) { notification.ContentIntent = intent; return this; }
        public Builder SetOnlyAlertOnce(bool onlyAlertOnce) { notification.OnlyAlertOnce = onlyAlertOnce; return this; }
        public Builder SetOngoing(bool ongoing) { notification.Ongoing = ongoing; return this; }
        public Builder SetVisibility(NotificationVisibility visibility) { notification.Visibility = visibility; return this; }
        public Builder SetCategory(string? category) { notification.Category = category; return this; }
        public Builder AddAction(Action? action) { if (action is not null) notification.Actions.Add(action); return this; }
        public Builder SetStyle(Style? style) { notification.NotificationStyle = style; return this; }
        public Notification Build() => notification;
    }

    public sealed class Action(global::Android.Graphics.Drawables.Icon? icon, string? title, PendingIntent? intent) : Java.Lang.Object
    {
        public global::Android.Graphics.Drawables.Icon? Icon { get; } = icon;
        public string? Title { get; } = title;
        public PendingIntent? Intent { get; } = intent;
        public class Builder(global::Android.Graphics.Drawables.Icon? icon, string? title, PendingIntent? intent) : Java.Lang.Object
        {
            public Action Build() => new(icon, title, intent);
        }
    }

    public abstract class Style : Java.Lang.Object { }

    public class MediaStyle : Style
    {
        public global::Android.Media.Session.MediaSession.Token? Session { get; private set; }
        public int[] CompactActions { get; private set; } = [];
        public MediaStyle SetMediaSession(global::Android.Media.Session.MediaSession.Token? token) { Session = token; return this; }
        public MediaStyle SetShowActionsInCompactView(params int[] actions) { CompactActions = actions; return this; }
    }
}

public enum NotificationImportance { None = 0, Min = 1, Low = 2, Default = 3, High = 4 }
public enum NotificationVisibility { Secret = -1, Private = 0, Public = 1 }

public sealed class NotificationChannel(string id, string name, NotificationImportance importance) : Java.Lang.Object
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public NotificationImportance Importance { get; } = importance;
}

public sealed class NotificationManager : Java.Lang.Object
{
    public List<NotificationChannel> Channels { get; } = [];
    /// <summary>
    /// Channels are kept per manager object, and a repeated id is added again; Android keeps
    /// channels for the app and treats a known id as an update.
    /// </summary>
    public void CreateNotificationChannel(NotificationChannel channel) => Channels.Add(channel);
    public void Notify(int id, Notification? notification) => Device.Current.Notify(id, notification);
}

[Flags] public enum PendingIntentFlags { Immutable = 0x04000000, UpdateCurrent = 0x08000000 }

public sealed class PendingIntent : Java.Lang.Object
{
    PendingIntent(Intent intent, int requestCode) { Intent = intent; RequestCode = requestCode; }
    public Intent Intent { get; }
    public int RequestCode { get; }
    /// <summary>
    /// Flags are ignored, and every call makes a new object; on Android, calls with a matching
    /// intent and request code share one PendingIntent, whose extras UpdateCurrent replaces.
    /// </summary>
    public static PendingIntent? GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new(intent, requestCode);
    public static PendingIntent? GetService(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new(intent, requestCode);
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class ActivityAttribute : Attribute
{
    public string? Label { get; set; }
    public bool MainLauncher { get; set; }
    public bool Exported { get; set; }
    public ConfigChanges ConfigurationChanges { get; set; }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class ServiceAttribute : Attribute
{
    public ForegroundService ForegroundServiceType { get; set; }
    public bool Exported { get; set; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class IntentFilterAttribute(string[] actions) : Attribute
{
    public string[] Actions { get; } = actions;
    public string[]? Categories { get; set; }
}
