using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;

namespace DeviceBattery;

/// <summary>
/// Window look: the appearance settings the lighting page edits (open animation, backdrop, always on top,
/// page zoom, corners, background image and the page's own style keys), applied to the native window,
/// plus each window's remembered bounds. Values live in Settings under "look.&lt;key&gt;"; an empty value
/// puts a key back to its default. Changed fires on every change so open windows apply the look again.
/// </summary>
internal static class WinLook
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint h, int attr, ref int v, int size);

    [StructLayout(LayoutKind.Sequential)]
    private struct WTA_OPTIONS { public uint Flags, Mask; }

    [DllImport("uxtheme.dll")]
    private static extern int SetWindowThemeAttribute(nint h, int type, ref WTA_OPTIONS o, int size);

    private const string P = "look.";

    public static event Action? Changed;

    /// Fonts, presets, custom effects and the background images.
    public static string LookDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera", "look");

    private static string Get(string k, string def) => Settings.String(P + k) is { Length: > 0 } v ? v : def;
    private static double Num(string k, double def, double lo, double hi) =>
        double.TryParse(Get(k, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? Math.Clamp(d, lo, hi) : def;

    /// "off", "mica", "acrylic" or "tabbed".
    public static string Backdrop => Get("backdrop", "off");
    public static bool TopMost => Get("topMost", "false") == "true";
    public static double Zoom => Num("zoom", 1, 0.5, 2);
    /// "reduce", "full" or "system" (follow Windows' animation setting).
    public static string Motion => Get("motion", "system");
    public static bool SystemAnimations { get { try { return SystemInformation.UIEffectsEnabled; } catch { return true; } } }
    /// Open animation: "off" or one of WinAnim's effects.
    public static string AnimFx => Get("winAnim", "fade");
    public static double AnimSpeed => Num("animSpeed", 1, 0.25, 4);
    public static bool AnimOn => AnimFx != "off" && Motion switch { "reduce" => false, "full" => true, _ => SystemAnimations };

    /// Stores one look key; false when the key or value is refused (the caller then resends the look).
    public static bool Set(string key, string val)
    {
        if (!System.Text.RegularExpressions.Regex.IsMatch(key ?? "", "^[A-Za-z][A-Za-z0-9]{0,31}$") || key == "bg" || (val ?? "").Length > 400) return false;
        if (string.IsNullOrEmpty(val)) Settings.RemoveWhere(k => k == P + key);
        else Settings.Set(P + key, val);
        Changed?.Invoke();
        return true;
    }

    /// Every look value, for the page.
    public static object Ui()
    {
        var v = new Dictionary<string, string>();
        foreach (var k in Settings.KeysWhere(k => k.StartsWith(P))) if (Settings.String(k) is { } s) v[k[P.Length..]] = s;
        var bg = v.TryGetValue("bg", out var b) && BgFile(b) is { } f && File.Exists(f) ? "look/" + Uri.EscapeDataString(b) + "?v=" + File.GetLastWriteTimeUtc(f).Ticks : null;
        return new { t = "look", v, bg, backdrop = Backdrop, zoom = Zoom, topMost = TopMost, anim = AnimOn };
    }

    /// Document-start script that hands the look to a page before it draws.
    public static string SharedPageScript() => "window.__PELDERA_LOOK=" + JsonSerializer.Serialize(Ui()) + ";";

    /// The real file of a background image name; null for anything that is not a plain name.
    public static string? BgFile(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || Path.GetFileName(name) != name) return null;
        return Path.Combine(LookDir, name);
    }

    public static void PickBackground()
    {
        using var d = new OpenFileDialog { Filter = "图片|*.jpg;*.jpeg;*.png;*.bmp;*.webp" };
        if (d.ShowDialog() != DialogResult.OK) return;
        try
        {
            Directory.CreateDirectory(LookDir);
            var name = "bg" + Path.GetExtension(d.FileName).ToLowerInvariant();
            File.Copy(d.FileName, Path.Combine(LookDir, name), true);
            Settings.Set(P + "bg", name);
        }
        catch { return; }   // 复制不了(文件被占用 / 没权限):不换背景
        Changed?.Invoke();
    }

    public static void ClearBackground()
    {
        if (Settings.String(P + "bg") is { } b && BgFile(b) is { } f) try { File.Delete(f); } catch { }
        Settings.RemoveWhere(k => k == P + "bg");
        Changed?.Invoke();
    }

    public static void ResetAppearance()
    {
        ClearBackground();
        Settings.RemoveWhere(k => k.StartsWith(P));
        Changed?.Invoke();
    }

    private static bool watching;
    /// Windows' own transparency and animation switches change the look too.
    public static void WatchSystemTransparency()
    {
        if (watching) return;
        watching = true;
        try { Microsoft.Win32.SystemEvents.UserPreferenceChanged += (_, _) => Changed?.Invoke(); } catch { }
    }

    private static void Dwm(Form f, int attr, int v)
    {
        if (!f.IsHandleCreated) return;
        try { DwmSetWindowAttribute(f.Handle, attr, ref v, 4); } catch { }
    }

    private static int Ref(Color c) => c.R | c.G << 8 | c.B << 16;

    /// Rounded or square corners ("corner" key) and the rim colour.
    public static void ApplyCorner(Form f, Color rim = default)
    {
        Dwm(f, 33 /* DWMWA_WINDOW_CORNER_PREFERENCE */, Get("corner", "round") == "square" ? 1 : 2);
        if (!rim.IsEmpty) Dwm(f, 34 /* DWMWA_BORDER_COLOR */, Ref(rim));
    }

    public static void ApplyCaption(Form f, Color c) => Dwm(f, 35 /* DWMWA_CAPTION_COLOR */, Ref(c));

    public static void ApplyBackdrop(Form f, bool dark)
    {
        Dwm(f, 20 /* DWMWA_USE_IMMERSIVE_DARK_MODE */, dark ? 1 : 0);
        Dwm(f, 38 /* DWMWA_SYSTEMBACKDROP_TYPE */, Backdrop switch { "mica" => 2, "acrylic" => 3, "tabbed" => 4, _ => 1 });
    }

    /// Keeps the icon in the title bar but draws no caption text.
    public static void HideCaptionText(Form f)
    {
        if (!f.IsHandleCreated) return;
        var o = new WTA_OPTIONS { Flags = 1, Mask = 1 };   // WTNCA_NODRAWCAPTION
        try { SetWindowThemeAttribute(f.Handle, 1 /* WTA_NONCLIENT */, ref o, Marshal.SizeOf<WTA_OPTIONS>()); } catch { }
    }

    /// Saves the window's normal bounds and state under "win.&lt;key&gt;".
    public static void SaveBounds(Form f, string key = "bounds")
    {
        if (f.IsDisposed || !f.IsHandleCreated) return;
        var r = f.WindowState == FormWindowState.Normal ? f.Bounds : f.RestoreBounds;
        if (r.Width <= 0 || r.Height <= 0) return;
        Settings.Set("win." + key, $"{r.X},{r.Y},{r.Width},{r.Height},{(f.WindowState == FormWindowState.Maximized ? 1 : 0)}");
    }

    /// Puts the window back where it was saved; false when nothing was saved or it would be off every screen.
    public static bool RestoreBounds(Form f, string key = "bounds")
    {
        var n = (Settings.String("win." + key) ?? "").Split(',');
        if (n.Length < 5 || !n.All(s => int.TryParse(s, out _))) return false;
        var v = n.Select(int.Parse).ToArray();
        var r = new Rectangle(v[0], v[1], v[2], v[3]);
        if (r.Width < 100 || r.Height < 80 || !Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(r))) return false;
        f.StartPosition = FormStartPosition.Manual;
        f.Bounds = r;
        if (v[4] == 1) f.WindowState = FormWindowState.Maximized;
        return true;
    }

    /// Restores the window's bounds when it loads and saves them when it is resized or closed.
    public static void Remember(Form f, string key)
    {
        f.Load += (_, _) => RestoreBounds(f, key);
        f.ResizeEnd += (_, _) => SaveBounds(f, key);
        f.FormClosing += (_, _) => SaveBounds(f, key);
    }
}
