using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace KJSichtschutz;

/// <summary>The screenshot and its blurred, darkened copy.</summary>
internal static class ScreenBlur
{
    public static Bitmap Capture(Rectangle bounds)
    {
        var shot = new Bitmap(bounds.Width, bounds.Height);
        using (var g = Graphics.FromImage(shot))
            g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        return shot;
    }

    public static Bitmap Blur(Bitmap shot, int strength, int dim)
    {
        // Down by strength and smoothly up, then dim percent of black. Drawn past the edges
        // without alpha, so they don't fade.
        int w = shot.Width, h = shot.Height;
        var result = new Bitmap(w, h);
        using (var small = new Bitmap(Math.Max(1, w / strength), Math.Max(1, h / strength), PixelFormat.Format24bppRgb))
        using (var g = Graphics.FromImage(small))
        using (var r = Graphics.FromImage(result))
        using (var b = new SolidBrush(Color.FromArgb(dim * 255 / 100, 0, 0, 0)))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            g.DrawImage(shot, 0, 0, small.Width, small.Height);
            r.InterpolationMode = InterpolationMode.Bilinear;
            r.DrawImage(small, -strength, -strength, w + 2 * strength, h + 2 * strength);
            r.FillRectangle(b, 0, 0, w, h);
        }
        return result;
    }
}
