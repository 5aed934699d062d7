/*
 * Runs a notification-area application that covers every screen with a blurred, dimmed snapshot,
 * either on demand or after a period without user input, and removes the cover again. The
 * constructor loads settings, builds the tray menu, applies the settings (which registers the
 * global hotkey) and starts a half-second timer. The hotkey toggles the cover, while menu clicks
 * and tray double-clicks go through a short delayed blur. While the cover is shown, OnTick keeps
 * the cover windows on top and pulls focus back to them; otherwise it compares idle time against
 * the configured threshold. The forms list is the shared state: a non-empty list means blurred,
 * and its first entry is the window that receives focus.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace KJSichtschutz
{
    internal class TrayApp : ApplicationContext
    {
        /// <summary>
        /// Autostart is read from a value under this key in both the machine and the current-user
        /// registry hives, but only the current-user entry is ever written.
        /// </summary>
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string RunValue = "KJSichtschutz";

        Settings settings;
        readonly NotifyIcon tray;
        readonly Icon appIcon;
        readonly HotkeyWindow hotkey;
        readonly List<BlurForm> forms = new List<BlurForm>();
        Image logo;
        readonly Timer timer;
        readonly SynchronizationContext ui;
        bool paused;
        IntPtr previousWindow = IntPtr.Zero;
        /// <summary>
        /// Cleared whenever a blur starts or ends, so the idle check blurs only once per idle
        /// stretch; only a tick that sees idle time below the threshold, meaning fresh input, sets
        /// it again.
        /// </summary>
        bool idleArmed = true;

        ToolStripMenuItem miBlur, miPause, miAutostart, miInfo, miExit;
        ToolStripSeparator sepExit;

        public TrayApp()
        {
            // Guarantees that ui holds a Windows Forms context even if the constructor runs before
            // one is installed, so OnUnblurRequested can post work back to this thread.
            if (SynchronizationContext.Current == null)
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            ui = SynchronizationContext.Current;

            settings = Settings.Load();
            appIcon = IconFactory.Create();

            hotkey = new HotkeyWindow();
            hotkey.Pressed += delegate { Toggle(); };

            tray = new NotifyIcon();
            tray.Icon = appIcon;
            tray.ContextMenuStrip = BuildMenu();
            tray.DoubleClick += delegate { BlurDelayed(); };
            tray.Visible = true;

            // ApplySettings writes to the menu items created by BuildMenu, so the menu must
            // already exist at this point.
            ApplySettings();

            timer = new Timer();
            timer.Interval = 500;
            timer.Tick += OnTick;
            timer.Start();
        }

        /// <summary>
        /// A non-empty forms list is the only marker of the blurred state; Blur and Unblur both
        /// test it.
        /// </summary>
        bool IsBlurred { get { return forms.Count > 0; } }

        ContextMenuStrip BuildMenu()
        {
            var menu = new ContextMenuStrip();

            miBlur = new ToolStripMenuItem("Jetzt unscharf schalten");
            miBlur.Font = new Font(miBlur.Font, FontStyle.Bold);
            miBlur.Click += delegate { BlurDelayed(); };

            miInfo = new ToolStripMenuItem("");
            miInfo.Enabled = false;

            miPause = new ToolStripMenuItem("Automatik pausieren");
            miPause.CheckOnClick = true;
            miPause.CheckedChanged += delegate { paused = miPause.Checked; UpdateTooltip(); };

            miAutostart = new ToolStripMenuItem("Mit Windows starten");
            miAutostart.Checked = IsAutostart();
            // A machine-wide Run entry overrides the per-user toggle, so the item is shown checked
            // and disabled.
            if (IsMachineAutostart())
            {
                miAutostart.Text = "Mit Windows starten (zentral eingerichtet)";
                miAutostart.Checked = true;
                miAutostart.Enabled = false;
            }
            // The check mark is re-read from the registry after writing, so a failed SetAutostart
            // leaves it showing the real state.
            miAutostart.Click += delegate { SetAutostart(!miAutostart.Checked); miAutostart.Checked = IsAutostart(); };

            var miOpen = new ToolStripMenuItem("Einstellungen bearbeiten …");
            miOpen.Click += delegate
            {
                try { System.Diagnostics.Process.Start("notepad.exe", "\"" + settings.FilePath + "\""); }
                catch (Exception ex) { MessageBox.Show(ex.Message, "PELVODEX Sichtschutz"); }
            };
            var miReload = new ToolStripMenuItem("Einstellungen neu laden");
            miReload.Click += delegate
            {
                // The whole settings object is replaced and reapplied, which also removes any
                // active blur.
                settings = Settings.Load();
                ApplySettings();
                tray.ShowBalloonTip(2000, "PELVODEX Sichtschutz", "Einstellungen wurden neu geladen.", ToolTipIcon.Info);
            };

            sepExit = new ToolStripSeparator();
            miExit = new ToolStripMenuItem("Beenden");
            miExit.Click += delegate { ExitThread(); };

            menu.Items.AddRange(new ToolStripItem[]
            {
                miBlur, miInfo, new ToolStripSeparator(), miPause, miAutostart,
                new ToolStripSeparator(), miOpen, miReload, sepExit, miExit
            });
            return menu;
        }

        void ApplySettings()
        {
            // Existing cover forms are closed first, because they were built with the logo that is
            // disposed a few lines below.
            Unblur();
            // Short-circuit: an invalid hotkey is never passed to Register and counts as
            // unregistered, which triggers the warning balloon at the end.
            bool registered = settings.HotkeyValid &&
                              hotkey.Register(settings.HotkeyModifiers, settings.HotkeyKey);

            if (logo != null) { logo.Dispose(); logo = null; }
            logo = settings.LoadLogo();

            miBlur.ShortcutKeyDisplayString = registered ? settings.HotkeyDisplay() : "";
            miInfo.Text = settings.IdleSeconds > 0
                ? "Automatisch nach " + FormatSeconds(settings.IdleSeconds) + " ohne Eingabe"
                : "Automatik ausgeschaltet";
            miPause.Enabled = settings.IdleSeconds > 0;
            miExit.Visible = settings.AllowExit;
            sepExit.Visible = settings.AllowExit;
            UpdateTooltip();

            if (!registered)
                tray.ShowBalloonTip(5000, "PELVODEX Sichtschutz",
                    "Die Tastenkombination \"" + settings.HotkeyDisplay() +
                    "\" konnte nicht registriert werden (ungültig oder bereits von einem anderen Programm belegt).",
                    ToolTipIcon.Warning);
        }

        static string FormatSeconds(int s)
        {
            // Whole minutes are shown as minutes: 60 gives "1 Minute", 120 gives "2 Minuten",
            // while 90 gives "90 Sekunden".
            if (s % 60 == 0) return (s / 60) + (s == 60 ? " Minute" : " Minuten");
            return s + " Sekunden";
        }

        void UpdateTooltip()
        {
            string t = "PELVODEX Sichtschutz – " + settings.HotkeyDisplay();
            if (paused) t += " (Automatik pausiert)";
            // The tooltip is cut to 63 characters, the longest text NotifyIcon.Text accepts.
            tray.Text = t.Length > 63 ? t.Substring(0, 63) : t;
        }

        void OnTick(object sender, EventArgs e)
        {
            if (IsBlurred)
            {
                // Eine andere App hat das Fokusfenster gestohlen → zurückholen,
                // und alle Blur-Fenster im Stapel oben halten.
                IntPtr fg = Native.GetForegroundWindow();
                bool ours = false;
                foreach (var f in forms)
                {
                    Native.KeepOnTop(f.Handle);
                    if (f.Handle == fg) ours = true;
                }
                // When none of the cover windows holds the foreground, the first one, which is the
                // primary screen's, is forced forward; the return skips the idle check while the
                // cover is shown.
                if (!ours) Native.ForceForeground(forms[0].Handle);
                return;
            }

            if (paused || settings.IdleSeconds <= 0) return;

            uint idle = Native.IdleMilliseconds();
            // Example: IdleSeconds 300 gives a threshold of 300000 ms, compared as unsigned
            // against the idle time.
            if (idle >= (uint)(settings.IdleSeconds * 1000))
            {
                if (idleArmed) { idleArmed = false; Blur(); }
            }
            else
            {
                idleArmed = true;
            }
        }

        void Toggle()
        {
            if (IsBlurred) Unblur(); else Blur();
        }

        void BlurDelayed()
        {
            // kurze Pause, damit Menü/DoubleClick sauber verarbeitet sind
            var t = new Timer();
            t.Interval = 300;
            // The timer is stopped and disposed on its first tick, so Blur runs exactly once,
            // about 300 ms later.
            t.Tick += delegate { t.Stop(); t.Dispose(); Blur(); };
            t.Start();
        }

        void Blur()
        {
            if (IsBlurred) return;
            // Remembers the focused window so that Unblur can hand focus back to it.
            previousWindow = Native.GetForegroundWindow();

            var screens = Screen.AllScreens;
            Bitmap[] blurred = new Bitmap[screens.Length];
            // Every screen is captured before any cover form is shown, so the snapshots do not
            // contain the covers themselves.
            for (int i = 0; i < screens.Length; i++)
            {
                using (var shot = ScreenBlur.Capture(screens[i].Bounds))
                    blurred[i] = ScreenBlur.Blur(shot, settings.Strength, settings.Dim);
            }

            string message = settings.DisplayMessage();
            int primary = 0;
            for (int i = 0; i < screens.Length; i++)
            {
                var form = new BlurForm(screens[i].Bounds, blurred[i], message, logo, settings.UnblurOnMouseMove);
                form.UnblurRequested += OnUnblurRequested;
                // forms is empty when this loop starts, so this stores the primary screen's index;
                // with screens [secondary, primary] it becomes 1 and that form is then moved to
                // the front.
                if (screens[i].Primary) primary = forms.Count;
                forms.Add(form);
                form.Show();
                Native.KeepOnTop(form.Handle);
            }

            // Primär an den Anfang der Liste, damit er den Vordergrund erhält.
            if (primary != 0)
            {
                var f = forms[primary];
                forms.RemoveAt(primary);
                forms.Insert(0, f);
            }

            Native.ForceForeground(forms[0].Handle);
            forms[0].Activate();
        }

        void OnUnblurRequested(object sender, EventArgs e)
        {
            // With HotkeyOnly set, requests from the cover windows are ignored, and only the
            // hotkey, a settings reload or exit removes the cover.
            if (settings.HotkeyOnly) return;
            // Unblur bewusst asynchron.
            ui.Post(delegate { Unblur(); }, null);
        }

        void Unblur()
        {
            if (!IsBlurred) return;
            foreach (var f in forms)
            {
                f.AllowClose = true;
                f.Close();
                f.ReleaseImage();
                f.Dispose();
            }
            forms.Clear();
            idleArmed = false; // erst nach einer echten aktivitätsfreien Phase wieder

            // Focus is handed back only when the saved handle still refers to an existing window.
            if (previousWindow != IntPtr.Zero && Native.IsWindow(previousWindow))
                Native.SetForegroundWindow(previousWindow);
            previousWindow = IntPtr.Zero;
            GC.Collect(); // Screenshot-Bitmap sofort wieder freigeben
        }

        static bool IsMachineAutostart()
        {
            try
            {
                // Any failure while reading the machine hive counts as no machine entry;
                // IsAutostart has no such guard.
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RunKey))
                    return key != null && key.GetValue(RunValue) != null;
            }
            catch { return false; }
        }

        static bool IsAutostart()
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey))
                return key != null && key.GetValue(RunValue) != null;
        }

        static void SetAutostart(bool on)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    // The executable path is quoted so that a path containing spaces is read as a
                    // single command.
                    if (on) key.SetValue(RunValue, "\"" + Application.ExecutablePath + "\"");
                    else key.DeleteValue(RunValue, false);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Autostart konnte nicht geändert werden:\n" + ex.Message, "PELVODEX Sichtschutz");
            }
        }

        /// <summary>
        /// The timer is stopped first so that no tick can blur again during teardown, and the
        /// covers are closed before the hotkey, logo and icons are released. The tray icon is
        /// hidden before it is disposed so that it leaves the notification area.
        /// </summary>
        protected override void ExitThreadCore()
        {
            timer.Stop();
            Unblur();
            hotkey.Dispose();
            if (logo != null) logo.Dispose();
            tray.Visible = false;
            tray.Dispose();
            appIcon.Dispose();
            base.ExitThreadCore();
        }
    }
}
