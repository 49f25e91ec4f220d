// Stand-in for the Android host: views that keep their properties, text and children in memory
// (no layout or drawing pass runs, so a view shown on an activity's screen takes its layout size or
// the screen's as its visible area), windows, keys and insets.
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    [Flags]
    public enum GravityFlags
    {
        CenterHorizontal = 1, Left = 3, Right = 5, CenterVertical = 16, Center = 17, Top = 48, Bottom = 80,
        Start = 0x800003, End = 0x800005,
    }

    public enum DescendantFocusability { BeforeDescendants = 0x20000, AfterDescendants = 0x40000, BlockDescendants = 0x60000 }

    public class View : Java.Lang.Object
    {
        EventHandler? click;
        int scrollX, scrollY;
        /// <summary>What a click does when the app has attached no Click handler (a dialog button's own action).</summary>
        internal Action? Fallback;
        public View(Context? context) => Context = context;
        public Context? Context { get; }
        public int Id { get; set; }
        public virtual bool Enabled { get; set; } = true;
        public bool Focusable { get; set; }
        public bool Clickable { get; set; }
        public bool Selected { get; set; }
        public bool Pressed { get; set; }
        public bool SaveEnabled { get; set; } = true;
        public bool HorizontalScrollBarEnabled { get; set; } = true;
        public float Alpha { get; set; } = 1;
        public object? Tag { get; set; }
        public string? ContentDescription { get; set; }
        public ViewStates Visibility { get; set; }
        public Drawable? Background { get; set; }
        public ViewGroup.LayoutParams? LayoutParameters { get; set; }
        public ViewGroup? Parent { get; internal set; }
        /// <summary>
        /// Width and Height are always 0 here because nothing is laid out; on Android they give the
        /// size from the last layout pass.
        /// </summary>
        public int Width => 0;
        public int Height => 0;
        public int ScrollX => scrollX;
        public int ScrollY => scrollY;
        public (int Left, int Top, int Right, int Bottom) Padding { get; private set; }
        public WindowInsets? RootWindowInsets => Parent is null ? null : new WindowInsets();
        public ViewTreeObserver? ViewTreeObserver { get; } = new();
        public IOnApplyWindowInsetsListener? InsetsListener { get; private set; }
        public event EventHandler Click { add => click += value; remove => click -= value; }
        public event EventHandler<LongClickEventArgs>? LongClick;
        public event EventHandler<ScrollChangeEventArgs>? ScrollChange;

        public virtual bool PerformClick()
        {
            if (click is not null) { click(this, EventArgs.Empty); return true; }
            Fallback?.Invoke();
            return Fallback is not null;
        }
        public bool PerformLongClick() { var e = new LongClickEventArgs(true); LongClick?.Invoke(this, e); return LongClick is not null && e.Handled; }
        public void SetPadding(int left, int top, int right, int bottom) => Padding = (left, top, right, bottom);
        public void SetBackgroundColor(Color color) => Background = new ColorDrawable(color);
        public void ScrollTo(int x, int y)
        {
            if (x == scrollX && y == scrollY) return;
            var e = new ScrollChangeEventArgs(x, y, scrollX, scrollY);
            (scrollX, scrollY) = (x, y);
            ScrollChange?.Invoke(this, e);
        }
        public bool Post(Action action) { Looper.MainLooper.Enqueue(action, 0, this); return true; }
        /// <summary>
        /// This only reports whether the view could take focus, and it does not check visibility.
        /// No view becomes focused here, unlike Android, where a hidden view refuses focus and a
        /// granted request moves focus to the view.
        /// </summary>
        public bool RequestFocus() => Focusable && Enabled;
        public void Invalidate() { }
        /// <summary>
        /// No layout pass runs: a view shown along its whole chain up to an activity's content has
        /// its layout size, or the screen's, from the top left corner; any other view has no area.
        /// </summary>
        public bool GetGlobalVisibleRect(Rect rect)
        {
            var view = this;
            for (; view.Parent is not null; view = view.Parent) if (view.Visibility != ViewStates.Visible) return false;
            if (view.Visibility != ViewStates.Visible || view.Context is not App.Activity activity || activity.ContentFrame != view) return false;
            var device = StandIn.Device.Current;
            (rect.Left, rect.Top) = (0, 0);
            rect.Right = LayoutParameters?.Width > 0 ? LayoutParameters.Width : (int)(device.WidthDp * device.Density);
            rect.Bottom = LayoutParameters?.Height > 0 ? LayoutParameters.Height : (int)(device.HeightDp * device.Density);
            return true;
        }
        public virtual T? FindViewById<T>(int id) where T : View => Id == id ? this as T : null;
        public void SetOnApplyWindowInsetsListener(IOnApplyWindowInsetsListener? listener) => InsetsListener = listener;
        protected virtual void OnDraw(Canvas canvas) { }

        public interface IOnApplyWindowInsetsListener : IDisposable { WindowInsets OnApplyWindowInsets(View v, WindowInsets insets); }
        public class LongClickEventArgs(bool handled) : EventArgs { public bool Handled { get; set; } = handled; }
        public class ScrollChangeEventArgs(int scrollX, int scrollY, int oldScrollX, int oldScrollY) : EventArgs
        {
            public int ScrollX { get; } = scrollX;
            public int ScrollY { get; } = scrollY;
            public int OldScrollX { get; } = oldScrollX;
            public int OldScrollY { get; } = oldScrollY;
        }
    }

    public abstract class ViewGroup : View
    {
        readonly List<View> children = [];
        protected ViewGroup(Context? context) : base(context) { }
        public int ChildCount => children.Count;
        public DescendantFocusability DescendantFocusability { get; set; }
        public View? GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;
        public int IndexOfChild(View? child) => child is null ? -1 : children.IndexOf(child);
        public void AddView(View? child) => AddView(child, -1);
        /// <summary>
        /// When the child has no layout parameters, every group gives it WrapContent by WrapContent
        /// here. An Android LinearLayout in vertical orientation gives its children MatchParent
        /// width by default.
        /// </summary>
        public void AddView(View? child, int index) => AddView(child, index, child?.LayoutParameters ?? new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent));
        public void AddView(View? child, LayoutParams? layout) => AddView(child, -1, layout);
        public void AddView(View? child, int index, LayoutParams? layout)
        {
            ArgumentNullException.ThrowIfNull(child);
            // Android throws IllegalStateException for a child that already has a parent; this
            // stub throws InvalidOperationException instead.
            if (child.Parent is not null) throw new InvalidOperationException("The specified child already has a parent.");
            child.LayoutParameters = layout;
            child.Parent = this;
            children.Insert(index < 0 ? children.Count : index, child);
        }
        public void RemoveView(View? view) { if (view is not null && children.Remove(view)) view.Parent = null; }
        public void RemoveAllViews() { foreach (var child in children) child.Parent = null; children.Clear(); }
        public override T? FindViewById<T>(int id) where T : class => base.FindViewById<T>(id) ?? children.Select(c => c.FindViewById<T>(id)).FirstOrDefault(v => v is not null);

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1, WrapContent = -2;
            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public int Width { get; set; }
            public int Height { get; set; }
        }

        public class MarginLayoutParams(int width, int height) : LayoutParams(width, height)
        {
            public int LeftMargin { get; set; }
            public int TopMargin { get; set; }
            public int RightMargin { get; set; }
            public int BottomMargin { get; set; }
        }
    }

    public sealed class ViewTreeObserver : Java.Lang.Object
    {
#pragma warning disable CS0067 // No layout pass runs, so the event never fires.
        public event EventHandler? GlobalLayout;
#pragma warning restore CS0067
    }

    [Flags] public enum WindowManagerFlags { KeepScreenOn = 0x80, Fullscreen = 0x400, Secure = 0x2000 }
    [Flags] public enum SoftInput { AdjustResize = 0x10 }

    public class Window : Java.Lang.Object
    {
        public WindowManagerFlags Flags { get; private set; }
        public SoftInput SoftInputMode { get; private set; }
        public Drawable? Background { get; private set; }
        public IWindowInsetsController? InsetsController { get; } = new Insets();
        public void AddFlags(WindowManagerFlags flags) => Flags |= flags;
        public void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;
        public void SetSoftInputMode(SoftInput mode) => SoftInputMode = mode;
        public void SetBackgroundDrawable(Drawable? drawable) => Background = drawable;

        sealed class Insets : Java.Lang.Object, IWindowInsetsController
        {
            public int SystemBarsBehavior { get; set; }
            public int Hidden { get; private set; }
            public void Hide(int types) => Hidden |= types;
            public void Show(int types) => Hidden &= ~types;
        }
    }

    public interface IWindowInsetsController : IDisposable
    {
        int SystemBarsBehavior { get; set; }
        void Hide(int types);
        void Show(int types);
    }

    public enum WindowInsetsControllerBehavior { Default = 1, ShowTransientBarsBySwipe = 2 }

    /// <summary>No system bars or keyboard cover the host's screen.</summary>
    public sealed class WindowInsets : Java.Lang.Object
    {
        public bool IsVisible(int typeMask) => false;
        public Insets GetInsets(int typeMask) => Insets.None;
        public int SystemWindowInsetLeft => 0;
        public int SystemWindowInsetTop => 0;
        public int SystemWindowInsetRight => 0;
        public int SystemWindowInsetBottom => 0;
        public static class Type
        {
            public static int SystemBars() => 7;
            public static int Ime() => 8;
        }
    }

    public enum KeyEventActions { Down = 0, Up = 1 }

    public enum Keycode
    {
        Back = 4, MediaPlayPause = 85, MediaStop = 86, MediaNext = 87, Escape = 111, MediaPlay = 126, MediaPause = 127,
    }

    public class KeyEvent(KeyEventActions action, Keycode code) : Java.Lang.Object
    {
        public KeyEventActions Action { get; } = action;
        public Keycode KeyCode { get; } = code;
    }
}

namespace Android.Window
{
    public interface IOnBackInvokedCallback : IDisposable { void OnBackInvoked(); }

    public interface IOnBackInvokedDispatcher : IDisposable
    {
        const int PriorityDefault = 0;
        void RegisterOnBackInvokedCallback(int priority, IOnBackInvokedCallback callback);
        void UnregisterOnBackInvokedCallback(IOnBackInvokedCallback callback);
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes { ClassText = 0x1, ClassNumber = 0x2, TextVariationUri = 0x10, TextVariationPassword = 0x80, TextFlagNoSuggestions = 0x80000 }

    public class TextUtils
    {
        public enum TruncateAt { Start, Middle, End, Marquee }
    }

    public class TextChangedEventArgs(IEnumerable<char>? text, int start, int beforeCount, int afterCount) : EventArgs
    {
        public IEnumerable<char>? Text { get; } = text;
        public int Start { get; } = start;
        public int BeforeCount { get; } = beforeCount;
        public int AfterCount { get; } = afterCount;
    }
}
