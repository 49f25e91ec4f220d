// Stand-in for the Android host: the device a host program drives. It holds the device folder,
// the activity stack (a ClearTop start returns to an activity of that class already in it), open
// dialogs, running services and notifications, answers pickers and tells which views are shown.
using Android.App;
using Android.Content;
using Android.OS;

namespace Android.StandIn;

public sealed class Device
{
    /// <summary>The device the app runs on; every Context reads its storage from here.</summary>
    public static Device Current { get; private set; } = null!;
    readonly List<Activity> stack = [];
    readonly List<AlertDialog> dialogs = [];
    readonly List<Intent> outside = [];
    readonly Dictionary<Type, Service> services = [];
    readonly Dictionary<int, Notification> notifications = [];
    int startId;

    /// <summary>Opens the device whose storage lives in folder; assets come from the app's Assets folder.</summary>
    public Device(string folder, string? assetsFolder = null)
    {
        Folder = System.IO.Path.GetFullPath(folder);
        Directory.CreateDirectory(Folder);
        AssetsFolder = assetsFolder ?? System.IO.Path.Combine(AppContext.BaseDirectory, "Assets");
        Current = this;
        Application = new Application();
    }

    public string Folder { get; }
    public string AssetsFolder { get; set; }
    public string PackageName { get; set; } = "app";
    public Application Application { get; }
    public float Density { get; set; } = 2f;
    public int WidthDp { get; set; } = 960;
    public int HeightDp { get; set; } = 540;
    /// <summary>Answers a document picker intent with a result intent, or null to cancel.</summary>
    public Func<Intent, Intent?>? Picker { get; set; }
    public IReadOnlyList<Activity> Activities => stack;
    public Activity? Top => stack.Count == 0 ? null : stack[^1];
    /// <summary>Dialogs on screen, the topmost last.</summary>
    public IReadOnlyList<AlertDialog> Dialogs => dialogs;
    /// <summary>Intents that no part of the app handles (a web address, for example).</summary>
    public IReadOnlyList<Intent> Outside => outside;
    public IReadOnlyDictionary<int, Notification> Notifications => notifications;

    internal string Dir(string name) { var path = System.IO.Path.Combine(Folder, name); Directory.CreateDirectory(path); return path; }

    /// <summary>Starts an activity as the launcher does, then pumps the main looper.</summary>
    public void Launch(Type activity, Intent? intent = null) => Run(() => Open(intent ?? new Intent(Application, activity), null, -1));

    /// <summary>Runs an action on the UI thread, then pumps the main looper.</summary>
    public void Run(Action action) { Looper.MainLooper.Enqueue(action, 0, null); Pump(); }
    public void Pump(int quietMs = 250, int limitMs = 10000) => Looper.MainLooper.Pump(quietMs, limitMs);
    public bool PumpUntil(Func<bool> done, int timeoutMs = 10000) => Looper.MainLooper.PumpUntil(done, timeoutMs);

    /// <summary>The back key: closes the top dialog, or sends Back to the top activity.</summary>
    public void Back() => Run(() =>
    {
        if (dialogs.Count > 0) { dialogs[^1].Cancel(); return; }
        Top?.DispatchKeyEvent(new Android.Views.KeyEvent(Android.Views.KeyEventActions.Down, Android.Views.Keycode.Back));
        Top?.DispatchKeyEvent(new Android.Views.KeyEvent(Android.Views.KeyEventActions.Up, Android.Views.Keycode.Back));
    });

    internal void Start(Intent intent, Activity? caller, int requestCode) => Looper.MainLooper.Enqueue(() => Open(intent, caller, requestCode), 0, null);

    void Open(Intent intent, Activity? caller, int requestCode)
    {
        if (intent.Component is { } type && type.IsSubclassOf(typeof(Activity)))
        {
            // ClearTop brings back an activity of that class already in the stack: those above it finish.
            if (intent.Flags.HasFlag(ActivityFlags.ClearTop) && stack.FindLastIndex(a => a.GetType() == type) is var found and >= 0)
            {
                foreach (var above in Enumerable.Reverse(stack[(found + 1)..])) Close(above, resumeTop: false);
                stack[found].MoveTo(Activity.Life.Resumed);
                return;
            }
            var below = Top;
            var next = (Activity)Activator.CreateInstance(type)!;
            next.Intent = intent;
            below?.MoveTo(Activity.Life.Started);
            stack.Add(next);
            next.MoveTo(Activity.Life.Created);
            if (next.IsFinishing) { Close(next); return; }
            next.MoveTo(Activity.Life.Resumed);
            below?.MoveTo(Activity.Life.Created);
        }
        else if (intent.Action is Intent.ActionOpenDocument or Intent.ActionOpenDocumentTree)
        {
            var answer = Picker?.Invoke(intent);
            if (caller is not null && requestCode >= 0) caller.Deliver(requestCode, answer is null ? Result.Canceled : Result.Ok, answer);
        }
        else outside.Add(intent);
    }

    internal void Finished(Activity activity) => Looper.MainLooper.Enqueue(() => Close(activity), 0, null);

    void Close(Activity activity, bool resumeTop = true)
    {
        if (!stack.Remove(activity)) return;
        if (activity.State == Activity.Life.Resumed) activity.MoveTo(Activity.Life.Started);
        if (resumeTop) Top?.MoveTo(Activity.Life.Resumed);
        activity.MoveTo(Activity.Life.Destroyed);
        foreach (var dialog in dialogs.Where(d => d.Context == activity).ToArray()) dialog.Dismiss();
    }

    internal void Showing(AlertDialog dialog, bool shown) { dialogs.Remove(dialog); if (shown) dialogs.Add(dialog); }

    internal void StartService(Intent intent) => Looper.MainLooper.Enqueue(() =>
    {
        if (intent.Component is not { } type) return;
        if (!services.TryGetValue(type, out var service))
        {
            services[type] = service = (Service)Activator.CreateInstance(type)!;
            service.OnCreate();
        }
        service.OnStartCommand(intent, 0, ++startId);
    }, 0, null);

    internal void StopService(Type type) => Looper.MainLooper.Enqueue(() =>
    {
        if (services.Remove(type, out var service)) service.OnDestroy();
    }, 0, null);

    internal void Notify(int id, Notification? notification) { if (notification is null) notifications.Remove(id); else notifications[id] = notification; }

    /// <summary>The view and every view under it that is shown, inside shown parents: what is on screen.</summary>
    public static IEnumerable<Android.Views.View> Shown(Android.Views.View? view) =>
        view is null || view.Visibility != Android.Views.ViewStates.Visible ? []
        : view is Android.Views.ViewGroup group ? Enumerable.Range(0, group.ChildCount).SelectMany(i => Shown(group.GetChildAt(i))).Prepend(view)
        : [view];

    /// <summary>The content address of a document the host placed under the device folder's documents folder.</summary>
    public static Android.Net.Uri Document(string relativePath) => Android.Provider.DocumentsContract.Address("document", relativePath);
}
