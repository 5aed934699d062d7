using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace KJSichtschutz;

/// <summary>KJSichtschutz.ini beside the exe: Key=Value lines, keys in any case.</summary>
internal class Settings
{
    // Display order first; MOD_ flags.
    static readonly string[] ModifierNames = { "Strg", "Alt", "Umschalt", "Win", "Ctrl", "Shift" };
    static readonly uint[] ModifierFlags = { 2, 1, 4, 8, 2, 4 };
    public string FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KJSichtschutz.ini");
    public int IdleSeconds = 300, Strength = 10, Dim = 40;
    public bool UnblurOnMouseMove, HotkeyOnly, AllowExit = true, HotkeyValid;
    public uint HotkeyModifiers, HotkeyKey;
    string hotkey = "Strg+Alt+S", message = "Sichtschutz aktiv", logo = "";

    public static Settings Load()
    {
        var s = new Settings();
        // Comments match no key; a value that can't be read keeps the default.
        foreach (string line in File.Exists(s.FilePath) ? File.ReadAllLines(s.FilePath) : new string[0])
        {
            string[] pair = line.Split(new[] { '=' }, 2);
            string value = pair.Length > 1 ? pair[1].Trim() : "";
            int n;
            bool b, number = int.TryParse(value, out n), flag = bool.TryParse(value, out b);
            switch (pair[0].Trim().ToLowerInvariant())
            {
                case "idleseconds": if (number) s.IdleSeconds = n; break;
                case "strength": if (number && n > 0) s.Strength = n; break;
                case "dim": if (number && n >= 0 && n <= 100) s.Dim = n; break;
                case "unbluronmousemove": if (flag) s.UnblurOnMouseMove = b; break;
                case "hotkeyonly": if (flag) s.HotkeyOnly = b; break;
                case "allowexit": if (flag) s.AllowExit = b; break;
                case "hotkey": s.hotkey = value; break;
                case "message": s.message = value; break;
                case "logo": s.logo = value; break;
            }
        }
        // Valid when all parts are known and one is a key: a name of Keys (Enum.Parse takes
        // numbers too) below 255 that is no modifier.
        foreach (string part in s.hotkey.Split('+'))
        {
            string p = part.Trim();
            int m = Array.FindIndex(ModifierNames, name => name.Equals(p, StringComparison.OrdinalIgnoreCase));
            Keys k = 0;
            if (m >= 0) s.HotkeyModifiers |= ModifierFlags[m];
            else if (s.HotkeyKey > 0 || !Enum.GetNames(typeof(Keys)).Contains(p, StringComparer.OrdinalIgnoreCase) ||
                     (k = (Keys)Enum.Parse(typeof(Keys), p, true)) > (Keys)0xFE || k == 0 || IsModifier(k)) return s;
            else s.HotkeyKey = (uint)k;
        }
        s.HotkeyValid = s.HotkeyKey > 0;
        return s;
    }

    // The Shift, Ctrl, Alt and Win keys themselves.
    public static bool IsModifier(Keys k)
    {
        return (k >= Keys.ShiftKey && k <= Keys.Menu) || k == Keys.LWin || k == Keys.RWin || (k >= Keys.LShiftKey && k <= Keys.RMenu);
    }

    public string HotkeyDisplay()
    {
        // An invalid hotkey as the user wrote it.
        if (!HotkeyValid) return hotkey;
        string text = "";
        for (int i = 0; i < 4; i++)
            if ((HotkeyModifiers & ModifierFlags[i]) != 0) text += ModifierNames[i] + "+";
        return text + (Keys)HotkeyKey;
    }

    public string DisplayMessage()
    {
        return message.Replace("\\n", "\n");
    }

    public Image LoadLogo()
    {
        try
        {
            // A copy leaves the file free.
            using (var image = Image.FromFile(Path.Combine(Path.GetDirectoryName(FilePath), logo)))
                return new Bitmap(image);
        }
        catch { return null; }
    }
}
