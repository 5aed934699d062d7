using System;
using System.Drawing;
using System.Windows.Forms;

namespace KJSichtschutz;

/// <summary>Topmost window over one screen with the blurred picture, logo and message.</summary>
internal class BlurForm : Form
{
    static readonly Font MessageFont = new Font("Segoe UI", 24f);
    readonly bool unblurOnMouseMove;
    // Showing a window brings moves of its own: only a move away from here counts.
    readonly Point cursorAtShow = Cursor.Position;
    public bool AllowClose;
    public event EventHandler UnblurRequested;

    public BlurForm(Rectangle bounds, Bitmap image, string message, Image logo, bool unblurOnMouseMove)
    {
        this.unblurOnMouseMove = unblurOnMouseMove;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = bounds;
        TopMost = true;
        ShowInTaskbar = false;
        using (var g = Graphics.FromImage(image))
        {
            int w = image.Width, h = image.Height;
            if (logo != null) g.DrawImage(logo, (w - logo.Width) / 2, h / 2 - logo.Height - 10, logo.Width, logo.Height);
            g.DrawString(message, MessageFont, Brushes.White, new RectangleF(0, h / 2, w, h / 2),
                new StringFormat { Alignment = StringAlignment.Center });
        }
        BackgroundImage = image;
    }

    void RequestUnblur()
    {
        if (UnblurRequested != null) UnblurRequested(this, EventArgs.Empty);
    }

    protected override void OnMouseDown(MouseEventArgs e) { RequestUnblur(); }

    // A modifier alone doesn't count: the hotkey that lifts the screen begins with one.
    protected override void OnKeyDown(KeyEventArgs e) { if (!Settings.IsModifier(e.KeyCode)) RequestUnblur(); }

    protected override void OnMouseMove(MouseEventArgs e) { if (unblurOnMouseMove && Cursor.Position != cursorAtShow) RequestUnblur(); }

    // Alt+F4 doesn't lift the screen; only TrayApp closes it.
    protected override void OnFormClosing(FormClosingEventArgs e) { e.Cancel = !AllowClose; }

    public void ReleaseImage()
    {
        BackgroundImage.Dispose();
        BackgroundImage = null;
    }
}
