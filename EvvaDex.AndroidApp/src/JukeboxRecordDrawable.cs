/*
 * Paints a vinyl record centred in the bounds: a dark diagonal gradient disc, faint concentric
 * grooves, a red label with a gold ring and the text EVVADEX, and a light spindle with a black
 * hole. All sizes are fractions of the radius, so the drawing scales with the bounds. SetAlpha and
 * color filters have no effect.
 */
namespace EvvaDex.AndroidApp;

sealed class JukeboxRecordDrawable : global::Android.Graphics.Drawables.Drawable
{
    public override int IntrinsicWidth => 512;
    public override int IntrinsicHeight => 512;

    public override void Draw(global::Android.Graphics.Canvas canvas)
    {
        var cx = Bounds.ExactCenterX();
        var cy = Bounds.ExactCenterY();
        // The radius is 47 percent of the shorter side, 240.64 at the intrinsic 512; empty bounds
        // give zero and nothing is drawn.
        var radius = Math.Min(Bounds.Width(), Bounds.Height()) * .47f;
        if (radius <= 0) return;
        using var paint = new global::Android.Graphics.Paint(global::Android.Graphics.PaintFlags.AntiAlias);
        using var vinyl = new global::Android.Graphics.LinearGradient(
            cx - radius, cy - radius, cx + radius, cy + radius,
            [global::Android.Graphics.Color.Rgb(5, 7, 9).ToArgb(),
             global::Android.Graphics.Color.Rgb(63, 72, 79).ToArgb(),
             global::Android.Graphics.Color.Black.ToArgb(),
             global::Android.Graphics.Color.Rgb(28, 32, 36).ToArgb()],
            null, global::Android.Graphics.Shader.TileMode.Clamp);
        paint.SetShader(vinyl); canvas.DrawCircle(cx, cy, radius, paint);
        paint.SetShader(null);
        paint.SetStyle(global::Android.Graphics.Paint.Style.Stroke);
        paint.StrokeWidth = Math.Max(1, radius / 180);
        paint.Color = global::Android.Graphics.Color.Argb(70, 140, 154, 163);
        // Grooves run from 37 to about 96 percent of the radius in 2.7 percent steps, 23 rings,
        // each stroke at least one pixel wide.
        for (var i = .37f; i < .98f; i += .027f)
            canvas.DrawCircle(cx, cy, radius * i, paint);
        paint.SetStyle(global::Android.Graphics.Paint.Style.Fill);
        paint.Color = global::Android.Graphics.Color.Rgb(123, 19, 34);
        canvas.DrawCircle(cx, cy, radius * .33f, paint);
        paint.SetStyle(global::Android.Graphics.Paint.Style.Stroke);
        paint.Color = global::Android.Graphics.Color.Rgb(238, 202, 129);
        paint.StrokeWidth = Math.Max(1, radius / 85);
        canvas.DrawCircle(cx, cy, radius * .29f, paint);
        paint.SetStyle(global::Android.Graphics.Paint.Style.Fill);
        paint.TextAlign = global::Android.Graphics.Paint.Align.Center;
        // The text keeps the gold ring color set above, and its baseline sits a tenth of the
        // radius above centre.
        paint.TextSize = radius * .1f;
        canvas.DrawText("EVVADEX", cx, cy - radius * .1f, paint);
        paint.Color = global::Android.Graphics.Color.Rgb(218, 226, 228);
        canvas.DrawCircle(cx, cy, radius * .052f, paint);
        paint.Color = global::Android.Graphics.Color.Black;
        canvas.DrawCircle(cx, cy, radius * .018f, paint);
    }

    public override void SetAlpha(int alpha) { }
    public override void SetColorFilter(global::Android.Graphics.ColorFilter? filter) { }
    public override int Opacity => (int)global::Android.Graphics.Format.Translucent;
}
