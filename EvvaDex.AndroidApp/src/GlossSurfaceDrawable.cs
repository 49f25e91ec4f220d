/*
 * Paints a rounded tile face: a diagonal two-color gradient, a vertical gloss fading from white to
 * a dark lower edge, an accent outline whose weight follows the selected and focused flags, and a
 * thin highlight along the top. In backdrop mode only the gradient is drawn, edge to edge, with
 * square corners and unchanged colors. Every layer's alpha is scaled by the value given to
 * SetAlpha.
 */
namespace EvvaDex.AndroidApp;

sealed class GlossSurfaceDrawable(global::Android.Graphics.Color left, global::Android.Graphics.Color right,
    global::Android.Graphics.Color accent, float density, bool selected = false,
    bool focused = false, bool backdrop = false) : global::Android.Graphics.Drawables.Drawable
{
    global::Android.Graphics.Color left = left, right = right, accent = accent;
    float density = density;
    bool selected = selected, focused = focused, backdrop = backdrop;
    /// <summary>
    /// Starts fully opaque. Each layer multiplies its own alpha by this, so at 128 the gloss top of
    /// 38 becomes 38*128/255 = 19.
    /// </summary>
    int opacity = byte.MaxValue;

    public override void Draw(global::Android.Graphics.Canvas canvas)
    {
        if (Bounds.Width() <= 0 || Bounds.Height() <= 0) return;
        using var paint = new global::Android.Graphics.Paint(
            global::Android.Graphics.PaintFlags.AntiAlias | global::Android.Graphics.PaintFlags.Dither);
        // Strokes are centred on the path, so the 2 dp inset lets the widest, 4 dp halo reach
        // exactly to the bounds; at density 2 each side moves in 4 pixels.
        var inset = backdrop ? 0 : 2 * density;
        using var area = new global::Android.Graphics.RectF(Bounds.Left + inset, Bounds.Top + inset,
            Bounds.Right - inset, Bounds.Bottom - inset);
        var radius = backdrop ? 0 : 5 * density;
        // Selected faces are brightened by 10 percent and plain ones dimmed to 82 percent; a
        // channel of 240 selected would become 264, so each channel is held at 255.
        var strength = backdrop ? 1 : selected ? 1.1f : .82f;
        global::Android.Graphics.Color Tone(global::Android.Graphics.Color color) => global::Android.Graphics.Color.Argb(
            opacity, Math.Min(255, (int)(color.R * strength)), Math.Min(255, (int)(color.G * strength)),
            Math.Min(255, (int)(color.B * strength)));
        using var lower = new global::Android.Graphics.LinearGradient(area.Left, area.Top, area.Right, area.Bottom,
            Tone(left), Tone(right), global::Android.Graphics.Shader.TileMode.Clamp);
        paint.SetShader(lower);
        canvas.DrawRoundRect(area, radius, radius, paint);
        paint.SetShader(null);
        if (backdrop) return;
        using var shade = new global::Android.Graphics.LinearGradient(0, area.Top, 0, area.Bottom,
            [global::Android.Graphics.Color.Argb(38 * opacity / 255, 255, 255, 255).ToArgb(),
             global::Android.Graphics.Color.Argb(7 * opacity / 255, 255, 255, 255).ToArgb(),
             global::Android.Graphics.Color.Transparent.ToArgb(),
             global::Android.Graphics.Color.Argb(54 * opacity / 255, 0, 0, 0).ToArgb()],
            [0, .22f, .48f, 1], global::Android.Graphics.Shader.TileMode.Clamp);
        paint.SetShader(shade);
        canvas.DrawRoundRect(area, radius, radius, paint);
        paint.SetShader(null);
        paint.SetStyle(global::Android.Graphics.Paint.Style.Stroke);
        // The wide, faint halo goes down before the thin outline so the outline stays on top.
        if (selected || focused)
        {
            paint.Color = global::Android.Graphics.Color.Argb(35 * opacity / 255,
                accent.R, accent.G, accent.B);
            paint.StrokeWidth = 4 * density;
            canvas.DrawRoundRect(area, radius, radius, paint);
        }
        // Focus wins over selection: focused gets a solid white 2 dp outline, selected a 1.5 dp
        // accent line at alpha 210, any other a 0.7 dp accent line at alpha 85.
        paint.Color = focused
            ? global::Android.Graphics.Color.Argb(opacity, 255, 255, 255)
            : global::Android.Graphics.Color.Argb((selected ? 210 : 85) * opacity / 255,
                accent.R, accent.G, accent.B);
        paint.StrokeWidth = (focused ? 2 : selected ? 1.5f : .7f) * density;
        canvas.DrawRoundRect(area, radius, radius, paint);
        // The highlight peaks at 35 percent of the width and runs one corner radius in from each
        // side, one density unit below the top, so it stays on the straight part of the edge.
        using var edge = new global::Android.Graphics.LinearGradient(area.Left, 0, area.Right, 0,
            [global::Android.Graphics.Color.Transparent.ToArgb(),
             global::Android.Graphics.Color.Argb((selected ? 185 : 110) * opacity / 255, 255, 255, 255).ToArgb(),
             global::Android.Graphics.Color.Transparent.ToArgb()],
            [0, .35f, 1], global::Android.Graphics.Shader.TileMode.Clamp);
        paint.SetShader(edge);
        paint.StrokeWidth = density;
        canvas.DrawLine(area.Left + radius, area.Top + density,
            area.Right - radius, area.Top + density, paint);
        paint.SetShader(null);
    }

    public override void SetAlpha(int alpha)
    {
        opacity = Math.Clamp(alpha, 0, byte.MaxValue);
        InvalidateSelf();
    }

    public override void SetColorFilter(global::Android.Graphics.ColorFilter? filter) { }
    public override int Opacity => (int)global::Android.Graphics.Format.Translucent;
}
