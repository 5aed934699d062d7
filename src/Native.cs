using System;
using System.Runtime.InteropServices;

namespace KJSichtschutz;

/// <summary>User32 calls for the foreground, the topmost band and the idle time.</summary>
internal static class Native
{
    [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr hWnd);
    [DllImport("user32.dll")] static extern bool BringWindowToTop(IntPtr hWnd);
    [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr process);
    [DllImport("user32.dll")] static extern bool AttachThreadInput(uint thread, uint to, bool attach);
    [DllImport("user32.dll")] static extern bool GetLastInputInfo(uint[] info);

    public static void KeepOnTop(IntPtr hWnd)
    {
        // HWND_TOPMOST; no move, size or activation.
        SetWindowPos(hWnd, new IntPtr(-1), 0, 0, 0, 0, 0x13);
    }

    public static void ForceForeground(IntPtr hWnd)
    {
        // Windows gives the foreground only to a thread attached to its input.
        uint theirs = GetWindowThreadProcessId(GetForegroundWindow(), IntPtr.Zero);
        uint ours = GetWindowThreadProcessId(hWnd, IntPtr.Zero);
        bool attached = theirs != ours && AttachThreadInput(ours, theirs, true);
        BringWindowToTop(hWnd);
        SetForegroundWindow(hWnd);
        if (attached) AttachThreadInput(ours, theirs, false);
    }

    public static uint IdleMilliseconds()
    {
        // LASTINPUTINFO: size, tick of the last input.
        var info = new uint[] { 8, 0 };
        return GetLastInputInfo(info) ? (uint)Environment.TickCount - info[1] : 0;
    }
}
