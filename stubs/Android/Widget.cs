// Stand-in for the Android host: widgets keep their text, state and children in memory; a click
// raises Click, setting text raises TextChanged and a check box raises CheckedChange.
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Views;

namespace Android.Widget;

public enum Orientation { Horizontal = 0, Vertical = 1 }

public class TextView : View
{
    string text = "";
    public TextView(Context? context) : base(context) { }
    public event EventHandler<TextChangedEventArgs>? TextChanged;
    public string? Text
    {
        get => text;
        set { var before = text.Length; text = value ?? ""; TextChanged?.Invoke(this, new(text, 0, before, text.Length)); }
    }
    public string? Hint { get; set; }
    public float TextSize { get; set; } = 14;
    public GravityFlags Gravity { get; set; }
    public InputTypes InputType { get; set; }
    public TextUtils.TruncateAt? Ellipsize { get; set; }
    public ColorStateList? TextColors { get; private set; } = ColorStateList.ValueOf(Color.Black);
    public int CurrentTextColor => TextColors?.DefaultColor ?? 0;
    public ColorStateList? HintTextColors { get; private set; }
    public int MaxLines { get; private set; } = int.MaxValue;
    public bool AllCaps { get; private set; }
    public bool TextIsSelectable { get; private set; }
    public TypefaceStyle TypefaceStyle { get; private set; }
    public (float Add, float Multiplier) LineSpacing { get; private set; } = (0, 1);
    public void SetTextColor(Color color) => TextColors = ColorStateList.ValueOf(color);
    public void SetTextColor(ColorStateList? colors) => TextColors = colors;
    public void SetHintTextColor(Color color) => HintTextColors = ColorStateList.ValueOf(color);
    public void SetMaxLines(int maxLines) => MaxLines = maxLines;
    /// <summary>
    /// Only the line limit changes here, whereas Android's setSingleLine also transforms the
    /// displayed line breaks and scrolls the text horizontally.
    /// </summary>
    public void SetSingleLine(bool singleLine = true) => MaxLines = singleLine ? 1 : int.MaxValue;
    public void SetAllCaps(bool allCaps) => AllCaps = allCaps;
    public void SetTextIsSelectable(bool selectable) => TextIsSelectable = selectable;
    /// <summary>
    /// The typeface argument is ignored and only the style is kept, whereas Android applies the
    /// given typeface.
    /// </summary>
    public void SetTypeface(Typeface? tf, TypefaceStyle style) => TypefaceStyle = style;
    public void SetLineSpacing(float add, float mult) => LineSpacing = (add, mult);
}

public class EditText : TextView
{
    public EditText(Context? context) : base(context) => Focusable = true;
}

public class Button : TextView
{
    public Button(Context? context) : base(context) { Focusable = true; Clickable = true; }
}

public class CompoundButton : Button
{
    bool isChecked;
    public CompoundButton(Context? context) : base(context) { }
    public event EventHandler<CheckedChangeEventArgs>? CheckedChange;
    public bool Checked
    {
        get => isChecked;
        set { if (isChecked == value) return; isChecked = value; CheckedChange?.Invoke(this, new(value)); }
    }
    /// <summary>A click toggles the box, then raises Click.</summary>
    public override bool PerformClick() { Checked = !Checked; base.PerformClick(); return true; }
    public class CheckedChangeEventArgs(bool isChecked) : EventArgs { public bool IsChecked { get; } = isChecked; }
}

public class CheckBox(Context? context) : CompoundButton(context) { }

public class ImageView(Context? context) : View(context)
{
    public enum ScaleType { Matrix, FitXy, FitStart, FitCenter, FitEnd, Center, CenterCrop, CenterInside }
    public int ImageResource { get; private set; }
    public Drawable? Drawable { get; private set; }
    public Bitmap? Bitmap { get; private set; }
    public ScaleType Scale { get; private set; } = ScaleType.FitCenter;
    public void SetImageResource(int resId) { ImageResource = resId; Drawable = null; Bitmap = null; }
    public void SetImageDrawable(Drawable? drawable) { Drawable = drawable; ImageResource = 0; Bitmap = null; }
    public void SetImageBitmap(Bitmap? bm) { Bitmap = bm; ImageResource = 0; Drawable = null; }
    public void SetScaleType(ScaleType scaleType) => Scale = scaleType;
}

public class SeekBar(Context? context) : View(context)
{
    int progress;
    public event EventHandler<ProgressChangedEventArgs>? ProgressChanged;
    public int Max { get; set; } = 100;
    public int Progress { get => progress; set => SetProgress(value, false); }
    public ColorStateList? ProgressTintList { get; set; }
    public ColorStateList? ThumbTintList { get; set; }
    /// <summary>Moves the thumb; fromUser says whether the user dragged it.</summary>
    public void SetProgress(int value, bool fromUser)
    {
        value = Math.Clamp(value, 0, Max);
        if (value == progress) return;
        progress = value;
        ProgressChanged?.Invoke(this, new(this, value, fromUser));
    }
    public class ProgressChangedEventArgs(SeekBar seekBar, int progress, bool fromUser) : EventArgs
    {
        public SeekBar SeekBar { get; } = seekBar;
        public int Progress { get; } = progress;
        public bool FromUser { get; } = fromUser;
    }
}

public class LinearLayout(Context? context) : ViewGroup(context)
{
    public Orientation Orientation { get; set; }
    public GravityFlags Gravity { get; private set; }
    public void SetGravity(GravityFlags gravity) => Gravity = gravity;

    public new class LayoutParams : MarginLayoutParams
    {
        public LayoutParams(int width, int height) : base(width, height) { }
        public LayoutParams(int width, int height, float weight) : base(width, height) => Weight = weight;
        public float Weight { get; set; }
    }
}

public class FrameLayout(Context? context) : ViewGroup(context)
{
    public new class LayoutParams : MarginLayoutParams
    {
        public LayoutParams(int width, int height) : base(width, height) { }
        public LayoutParams(int width, int height, GravityFlags gravity) : base(width, height) => Gravity = gravity;
        public GravityFlags Gravity { get; set; }
    }
}

public class ScrollView(Context? context) : FrameLayout(context)
{
    public bool FillViewport { get; set; }
}

public class HorizontalScrollView(Context? context) : FrameLayout(context)
{
    public bool FillViewport { get; set; }
}
