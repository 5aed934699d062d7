/*
 * Drives the tray application end to end. Each test writes the settings file, builds a TrayApp the
 * way Program does, and inspects it through its private fields and context menu. xdotool sends
 * real keyboard and mouse events, and Until pumps messages so timers and hotkeys fire on the test
 * thread. Run shares the app field with the helpers and ends its own instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace KJSichtschutz.Tests;

// The jobs through TrayApp as Program creates it; one class runs one test at a time.
public class Tests
{
    /// <summary>
    /// The file Settings reads from; every test overwrites it before a TrayApp starts.
    /// </summary>
    static readonly string Ini = Settings.Load().FilePath;
    TrayApp app;

    void Run(string ini, Action test)
    {
        // Written before construction so the new TrayApp reads these settings at startup.
        File.WriteAllText(Ini, ini);
        // No context yet, as under Program.
        SynchronizationContext.SetSynchronizationContext(null);
        var own = app = new TrayApp();
        try { test(); }
        finally { app = own; if (Tray.Visible) own.ExitThread(); }
    }

    /// <summary>
    /// Reads a private instance field of the current app by reflection.
    /// </summary>
    object Get(string field) => typeof(TrayApp).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
    NotifyIcon Tray => (NotifyIcon)Get("tray");
    List<BlurForm> Forms => (List<BlurForm>)Get("forms");
    string Shortcut => Item("Jetzt").ShortcutKeyDisplayString;
    /// <summary>
    /// First menu item whose text starts with the prefix; First throws if there is none.
    /// </summary>
    ToolStripMenuItem Item(string start) => Tray.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith(start));
    static void Xdotool(string args) => Process.Start("xdotool", args).WaitForExit();

    // Pumps messages until done holds, at least ms long.
    static bool Until(Func<bool> done, int ms = 3000)
    {
        // Checks every 10 ms and pumps messages in between. ms=3000 allows 300 rounds, and the
        // last check decides.
        for (int i = 0; !done() && i < ms; i += 10) { Application.DoEvents(); Thread.Sleep(10); }
        return done();
    }

    // Waits for the blur to be up (or down); tells whether it is up.
    bool Blurred(bool up = true, int ms = 3000) => Until(() => Forms.Count > 0 == up, ms) == up;

    // Bad values and comments keep the defaults.
    [Fact]
    public void StartShowsMenu() => Run("IdleSeconds=x\n;Hotkey=Alt+A\n#AllowExit=false", () => Assert.Equal("Jetzt unscharf schalten|" +
        "Automatisch nach 5 Minuten ohne Eingabe||Automatik pausieren|Mit Windows starten||Einstellungen bearbeiten …|Einstellungen neu laden||Beenden|" +
        "PELVODEX Sichtschutz – Strg+Alt+S", string.Join("|", Tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text)) + "|" + Tray.Text));

    [Fact]
    public void AutostartFollowsRegistry()
    {
        var run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        Func<object> value = () => Registry.CurrentUser.OpenSubKey(run).GetValue("KJSichtschutz");
        Run("", () =>
        {
            Item("Mit").PerformClick();
            // On the second click the value is gone, and null + "" gives "", so only "False"
            // remains.
            Assert.Equal("\"" + Application.ExecutablePath + "\"True", value() + "" + Item("Mit").Checked);
            Item("Mit").PerformClick();
            Assert.Equal("False", value() + "" + Item("Mit").Checked);
        });
        Registry.LocalMachine.CreateSubKey(run).SetValue("KJSichtschutz", "");
        Run("", () => Assert.Equal("Mit Windows starten (zentral eingerichtet)TrueFalse", Item("Mit").Text + Item("Mit").Checked + Item("Mit").Enabled));
        Registry.LocalMachine.CreateSubKey(run).DeleteValue("KJSichtschutz");
    }

    [Fact]
    public void ExitHiddenOrEnds()
    {
        // Available is false when an item is hidden; both the exit item and its separator must be
        // hidden.
        Run("AllowExit=false", () => Assert.False(Item("Beenden").Available || ((ToolStripItem)Get("sepExit")).Available));
        Run("", () => Item("Beenden").PerformClick());
        Assert.False(Tray.Visible);
        // The hotkey is free again.
        Run("", () => Assert.Equal("Strg+Alt+S", Shortcut));
    }

    [Fact]
    public void ReloadShowsFile() => Run("", () =>
    {
        // Each case holds file contents and a fragment of the automatic item's text. The space in
        // "1 Minute " keeps "1 Minuten" from matching. The last case also shows that keys ignore
        // case and spacing and that the hotkey is normalised.
        foreach (var c in new[] { "60|1 Minute ", "120|2 Minuten", "90|90 Sekunden", "0\nallowexit = false\nHotkey=f5 + shift+ctrl|ausgeschaltet" })
        {
            File.WriteAllText(Ini, "IdleSeconds=" + c.Split('|')[0]);
            Item("Einstellungen n").PerformClick();
            Assert.Contains(c.Split('|')[1], Item("Automati").Text);
        }
        // With IdleSeconds=0 the pause item is disabled.
        Assert.False(Item("Automatik p").Enabled || Item("Beenden").Available);
        Assert.Equal("Strg+Umschalt+F5", Shortcut);
    });

    [Fact]
    public void EditOpensNotepad() => Run("", () =>
    {
        // Our notepad.exe, first on PATH, deletes the file it is given.
        File.WriteAllText("notepad.exe", "#!/bin/sh\nrm \"$1\"");
        Process.Start("chmod", "+x notepad.exe").WaitForExit();
        // Prepending the working directory, with ':' as separator, puts the script ahead of any
        // other notepad.exe.
        Environment.SetEnvironmentVariable("PATH", Environment.CurrentDirectory + ":" + Environment.GetEnvironmentVariable("PATH"));
        Item("Einstellungen b").PerformClick();
        // The file vanishing proves the editor was started with the settings path.
        Assert.True(Until(() => !File.Exists(Ini)));
    });

    [Fact]
    public void HotkeyTogglesAndFocusFollows() => Run("HotkeyOnly=true", () =>
    {
        var other = new Form { Visible = true };
        // Repeats until the window manager hands over the foreground.
        Assert.True(Until(() => Native.SetForegroundWindow(other.Handle)));
        Xdotool("key ctrl+alt+s");
        Assert.True(Blurred());
        // A tick takes the focus back from another window.
        Native.SetForegroundWindow(other.Handle);
        Assert.True(Until(() => Native.GetForegroundWindow() == Forms[0].Handle));
        Xdotool("key ctrl+alt+s");
        Assert.False(Blurred(false));
        // Lifting the blur returns focus to the window that had it before.
        Assert.Equal(other.Handle, Native.GetForegroundWindow());
        // Taken: no shortcut.
        Run("", () => Assert.Equal("", Shortcut));
    });

    // A reload unblurs without input.
    [Fact]
    public void IdleBlursOncePerPhaseUnlessPaused() => Run("IdleSeconds=1", () =>
    {
        Assert.True(Blurred());
        Item("Einstellungen n").PerformClick();
        // Idle time keeps running, yet no second blur follows within this phase.
        Assert.False(Blurred(true, 1500));
        // Input starts a new idle phase, so the blur comes back.
        Xdotool("mousemove_relative 1 1");
        Assert.True(Blurred());
        Item("Einstellungen n").PerformClick();
        Item("Automatik p").PerformClick();
        Xdotool("mousemove_relative 1 1");
        // While paused, a new phase brings no blur.
        Assert.False(Blurred(true, 2000));
        Assert.EndsWith("(Automatik pausiert)", Tray.Text);
    });

    // Strength 0 is refused.
    [Fact]
    public void MenuBlursEveryScreenOnceLater() => Run("Strength=0", () =>
    {
        Item("Jetzt").PerformClick();
        // The click blurs later, not within 200 ms.
        Assert.False(Blurred(true, 200));
        Assert.True(Blurred());
        Item("Jetzt").PerformClick();
        Blurred(false, 500);
        // Even after a second click, there is exactly one form per screen, in Screen.AllScreens
        // order.
        Assert.Equal(Screen.AllScreens.Select(s => s.Bounds), Forms.Select(f => f.Bounds));
    });

    [Fact]
    public void InputLiftsUnlessHotkeyOnly()
    {
        // Settings, input, and whether the blur stays up.
        foreach (var c in new[] { "|click 1|", "|key x|", "|key ctrl|up", "UnblurOnMouseMove=true|mousemove_relative 9 9|", "HotkeyOnly=true|click 1 key x|up" })
            Run(c.Split('|')[0], () =>
            {
                Item("Jetzt").PerformClick();
                Assert.True(Blurred());
                // Neither Close nor showing lifts them.
                Forms[0].Close();
                // The blur must still be reported up.
                Assert.True(Blurred(false, 300));
                Xdotool(c.Split('|')[1]);
                // Only the cases ending in "up" keep the blur: Ctrl alone, and HotkeyOnly with a
                // click and a key.
                Assert.Equal(c.EndsWith("up"), Blurred(false, 800));
            });
    }

    [Fact]
    public void BlurLeavesNoHardEdgeAndDims()
    {
        var shot = new Bitmap(200, 100);
        // Left half stays zero (black), right half white, giving a hard step at x=100.
        Graphics.FromImage(shot).FillRectangle(Brushes.White, 100, 0, 100, 100);
        var blurred = ScreenBlur.Blur(shot, 10, 40);
        // Neighbouring red values along row 50 may differ by at most 40, so the 255 step must be
        // spread out.
        for (int x = 1; x < 200; x++)
            Assert.InRange(blurred.GetPixel(x, 50).R - blurred.GetPixel(x - 1, 50).R, -40, 40);
        // Twenty pixels inside the white half, red must stay between 143 and 163, well below 255.
        Assert.InRange(blurred.GetPixel(180, 50).R, 143, 163);
    }
}
