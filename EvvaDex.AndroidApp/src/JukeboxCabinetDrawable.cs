/*
 * Draws a jukebox cabinet in a fixed 1000 by 600 design space stretched to the bounds, so the
 * shape distorts when the bounds have another aspect ratio. The arched body is filled first, an
 * optional interior drawable is clipped to it, then nested arched rails, grilles, a stand and a
 * crest are layered on top in painting order. finish picks the accent rail colors: 1 and 2 have
 * their own palettes and any other value uses the default. SetAlpha and color filters have no
 * effect.
 */
namespace EvvaDex.AndroidApp;

sealed class JukeboxCabinetDrawable(global::Android.Graphics.Drawables.Drawable? interior = null,
    int finish = 0) : global::Android.Graphics.Drawables.Drawable
{
    global::Android.Graphics.Drawables.Drawable? interior = interior;
    int finish = finish;

    public override void Draw(global::Android.Graphics.Canvas canvas)
    {
        if (Bounds.Width() <= 0 || Bounds.Height() <= 0) return;
        canvas.Save();
        canvas.Translate(Bounds.Left, Bounds.Top);
        // From here on all coordinates are design units; at bounds of 500 by 300 one unit is half
        // a pixel on each axis.
        canvas.Scale(Bounds.Width() / 1000f, Bounds.Height() / 600f);
        using var paint = new global::Android.Graphics.Paint(global::Android.Graphics.PaintFlags.AntiAlias);
        using var cabinet = new global::Android.Graphics.Path();
        cabinet.MoveTo(18, 585); cabinet.LineTo(18, 160);
        cabinet.CubicTo(18, 35, 150, 12, 500, 12);
        cabinet.CubicTo(850, 12, 982, 35, 982, 160);
        cabinet.LineTo(982, 585); cabinet.Close();
        using var body = new global::Android.Graphics.LinearGradient(0, 0, 1000, 600,
            [global::Android.Graphics.Color.Rgb(61, 8, 14).ToArgb(),
             global::Android.Graphics.Color.Rgb(14, 8, 10).ToArgb(),
             global::Android.Graphics.Color.Rgb(53, 10, 16).ToArgb()],
            null, global::Android.Graphics.Shader.TileMode.Clamp);
        paint.SetShader(body); canvas.DrawPath(cabinet, paint); paint.SetShader(null);
        if (interior is not null)
        {
            canvas.Save();
            canvas.ClipPath(cabinet);
            // The interior's bounds are overwritten on every draw with design-space values, so it
            // renders inside the scaled canvas and is cut to the arch by the clip.
            interior.SetBounds(50, 65, 950, 600);
            interior.Draw(canvas);
            canvas.Restore();
        }
        // These six rails share one arch; drawing the wider strokes first lets each narrower one
        // lie on the centre of the last, building a layered molding from 33 down to 5 units wide.
        // The rails after them use larger insets and form separate arches inside it.
        Rail(canvas, paint, 26, 14, 33, ["#151A1E", "#F4FAFD", "#59666C", "#DCE9EE", "#151A1E"]);
        Rail(canvas, paint, 26, 14, 27, ["#F0F6F8", "#FFFFFF", "#9BA9B1", "#FFFFFF", "#E1EDF2"]);
        Rail(canvas, paint, 26, 14, 22, ["#273036", "#53616A", "#22272B", "#53616A", "#273036"]);
        Rail(canvas, paint, 26, 14, 17, ["#D6E2E8", "#FFFFFF", "#BBC9D0", "#FFFFFF", "#D6E2E8"]);
        Rail(canvas, paint, 26, 14, 11, ["#56636A", "#A3AFB5", "#465159", "#A3AFB5", "#56636A"]);
        Rail(canvas, paint, 26, 14, 5, ["#E3EFF4", "#FFFFFF", "#D0DADF", "#FFFFFF", "#E3EFF4"]);
        Rail(canvas, paint, 53, 39, 20, finish == 1
            ? ["#00C7F0", "#7DEBFF", "#151A2B", "#FF5ABD", "#D3098B"]
            : finish == 2 ? ["#5C3611", "#E7B85A", "#95641E", "#FFE8A0", "#563010"]
            : ["#810B00", "#FA4507", "#B21A04", "#FF6929", "#780500"]);
        Rail(canvas, paint, 43, 27, 3, ["#070A0C", "#FFFFFF", "#839197", "#FFFFFF", "#080B0D"]);
        Rail(canvas, paint, 65, 49, 4, ["#151A1E", "#FAFEFF", "#57656D", "#FAFEFF", "#151A1E"]);
        Rail(canvas, paint, 75, 59, 10, ["#AC7640", "#FFF0BA", "#FFF8D8", "#E6A755", "#70431E"]);
        Rail(canvas, paint, 91, 75, 8, ["#101317", "#CFD9DF", "#63747D", "#F3F7F8", "#141A1F"]);
        paint.SetStyle(global::Android.Graphics.Paint.Style.Fill);
        paint.Color = global::Android.Graphics.Color.Argb(45, 255, 255, 255);
        using var bevel = new global::Android.Graphics.Path();
        bevel.MoveTo(123, 127); bevel.CubicTo(280, 71, 545, 84, 828, 104);
        bevel.CubicTo(561, 83, 324, 87, 123, 142); bevel.Close();
        canvas.DrawPath(bevel, paint);
        paint.Color = global::Android.Graphics.Color.White;
        // Two grille blocks at x 10 and 903, 87 units wide, each hold five 10-unit bars spaced 12
        // units apart from y 300; each bar's vertical gradient spans 12 units, running slightly
        // past the bar.
        foreach (var x in new[] { 10, 903 })
            for (var row = 0; row < 5; row++)
            {
                using var band = new global::Android.Graphics.LinearGradient(
                    0, 300 + row * 12, 0, 312 + row * 12,
                    [global::Android.Graphics.Color.White.ToArgb(),
                     global::Android.Graphics.Color.Rgb(45, 58, 64).ToArgb(),
                     global::Android.Graphics.Color.Rgb(191, 205, 213).ToArgb()],
                    null, global::Android.Graphics.Shader.TileMode.Clamp);
                paint.SetShader(band);
                canvas.DrawRoundRect(x, 300 + row * 12, x + 87, 310 + row * 12, 3, 3, paint);
                paint.SetShader(null);
            }
        using var stand = new global::Android.Graphics.LinearGradient(0, 577, 0, 598,
            [global::Android.Graphics.Color.Rgb(8, 10, 12).ToArgb(),
             global::Android.Graphics.Color.Rgb(233, 239, 238).ToArgb(),
             global::Android.Graphics.Color.Rgb(48, 57, 62).ToArgb()],
            null, global::Android.Graphics.Shader.TileMode.Clamp);
        paint.SetShader(stand); canvas.DrawRoundRect(18, 577, 982, 598, 6, 6, paint);
        paint.SetShader(null);
        using var top = new global::Android.Graphics.Path();
        // The crest is a closed 12-point badge centred on x 500, filled dark and then stroked in
        // light grey.
        top.MoveTo(444, 31); top.LineTo(471, 31); top.LineTo(481, 40);
        top.LineTo(519, 40); top.LineTo(529, 31); top.LineTo(556, 31);
        top.LineTo(545, 50); top.LineTo(523, 50); top.LineTo(516, 69);
        top.LineTo(484, 69); top.LineTo(477, 50); top.LineTo(455, 50);
        top.Close();
        paint.Color = global::Android.Graphics.Color.Rgb(13, 16, 17); canvas.DrawPath(top, paint);
        paint.SetStyle(global::Android.Graphics.Paint.Style.Stroke); paint.StrokeWidth = 3;
        paint.Color = global::Android.Graphics.Color.Rgb(222, 233, 235); canvas.DrawPath(top, paint);
        paint.SetStyle(global::Android.Graphics.Paint.Style.Fill);
        paint.Color = global::Android.Graphics.Color.Rgb(127, 17, 7); canvas.DrawCircle(500, 45, 19, paint);
        paint.SetStyle(global::Android.Graphics.Paint.Style.Stroke); paint.StrokeWidth = 3;
        paint.Color = global::Android.Graphics.Color.Rgb(238, 237, 214);
        canvas.DrawCircle(500, 45, 20, paint);
        paint.SetStyle(global::Android.Graphics.Paint.Style.Fill);
        paint.Color = global::Android.Graphics.Color.Rgb(255, 219, 121);
        using var star = new global::Android.Graphics.Path();
        // Sixteen vertices alternate between radius 15 and 6 at steps of 22.5 degrees, starting
        // straight up, giving an eight-pointed star; point 0 lands at (500, 30) and point 1 sits 6
        // units out towards -67.5 degrees.
        for (var point = 0; point < 16; point++)
        {
            var angle = point * Math.PI / 8 - Math.PI / 2;
            var length = point % 2 == 0 ? 15 : 6;
            var x = 500 + (float)Math.Cos(angle) * length;
            var y = 45 + (float)Math.Sin(angle) * length;
            if (point == 0) star.MoveTo(x, y); else star.LineTo(x, y);
        }
        star.Close(); canvas.DrawPath(star, paint);
        // Undoes the translate and scale from the start, so the caller's canvas state is
        // unchanged.
        canvas.Restore();
    }

    /// <summary>
    /// Strokes an open arch rising from y 578 at the given inset to y 175, curving to its highest
    /// point, top, at x 500 and mirroring down the other side. The gradient runs horizontally
    /// across the arch with the colors spread evenly, and the paint is left in fill style with no
    /// shader.
    /// </summary>
    static void Rail(global::Android.Graphics.Canvas canvas, global::Android.Graphics.Paint paint,
        float inset, float top, float width, string[] colors)
    {
        using var path = new global::Android.Graphics.Path();
        path.MoveTo(inset, 578); path.LineTo(inset, 175);
        path.CubicTo(inset, top + 27, 210, top, 500, top);
        path.CubicTo(790, top, 1000 - inset, top + 27, 1000 - inset, 175);
        path.LineTo(1000 - inset, 578);
        using var gradient = new global::Android.Graphics.LinearGradient(inset, 0,
            1000 - inset, 0, colors.Select(c => global::Android.Graphics.Color.ParseColor(c).ToArgb()).ToArray(),
            null, global::Android.Graphics.Shader.TileMode.Clamp);
        paint.SetStyle(global::Android.Graphics.Paint.Style.Stroke); paint.StrokeWidth = width;
        paint.SetShader(gradient); canvas.DrawPath(path, paint);
        paint.SetShader(null); paint.SetStyle(global::Android.Graphics.Paint.Style.Fill);
    }

    public override void SetAlpha(int alpha) { }
    public override void SetColorFilter(global::Android.Graphics.ColorFilter? filter) { }
    public override int Opacity => (int)global::Android.Graphics.Format.Translucent;
}
