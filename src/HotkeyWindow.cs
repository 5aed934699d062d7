using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace KJSichtschutz;

/// <summary>A handle of its own for the system-wide hotkey; raises Pressed on WM_HOTKEY.</summary>
internal class HotkeyWindow : NativeWindow, IDisposable
{
    [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    public event EventHandler Pressed;

    public HotkeyWindow()
    {
        // Mono needs a caption.
        CreateHandle(new CreateParams { Caption = "KJSichtschutz" });
    }

    public bool Register(uint modifiers, uint key)
    {
        // MOD_NOREPEAT: holding the keys toggles once.
        UnregisterHotKey(Handle, 1);
        return RegisterHotKey(Handle, 1, modifiers | 0x4000, key);
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == 0x0312 && Pressed != null) Pressed(this, EventArgs.Empty);
        base.WndProc(ref m);
    }

    public void Dispose()
    {
        UnregisterHotKey(Handle, 1);
        // Mono takes every handle it destroys for a control's and throws.
        try { DestroyHandle(); }
        catch (InvalidCastException) { }
    }
}
