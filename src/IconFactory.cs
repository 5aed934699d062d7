using System.Drawing;

namespace KJSichtschutz;

/// <summary>The tray icon, drawn in code: a screen covered by a grey pane.</summary>
internal static class IconFactory
{
    public static Icon Create()
    {
        using (var bitmap = new Bitmap(16, 16))
        using (var g = Graphics.FromImage(bitmap))
        {
            g.FillRectangle(Brushes.Black, 0, 1, 16, 11);
            g.FillRectangle(Brushes.Silver, 2, 3, 12, 7);
            return Icon.FromHandle(bitmap.GetHicon());
        }
    }
}
