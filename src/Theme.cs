using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DeviceBattery;

/// <summary>
/// Theme colour tokens.
///
/// The system theme is read once from the registry (ReadDark) and cached in
/// Dark; the shared tokens below pick their light or dark variant from it,
/// while Bg, Cap and Line are fixed dark constants.
/// </summary>
internal static class Theme
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint h, int attr, ref int v, int size);

    private static bool ReadDark()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            var v = k?.GetValue("AppsUseLightTheme");
            // Dark only when the value is a DWORD 0; a missing key or value, another type, or a
            // registry error means light.
            return v is int i && i == 0;
        }
        catch { return false; }
    }
    private static Color D(Color light, Color dark) => Dark ? dark : light;

    /// <summary>
    /// Must stay above the D-based tokens: static fields initialise in textual order, so tokens
    /// declared earlier would read Dark as false.
    /// </summary>
    public static readonly bool Dark = ReadDark();

    // Fixed dark constants.
    public static readonly Color Bg       = Color.FromArgb(10, 11, 15);
    public static readonly Color Cap      = Color.FromArgb(23, 26, 35);
    public static readonly Color Line     = Color.FromArgb(28, 255, 255, 255);

    // Shared tokens — follow the system theme via the cached OS value.
    public static readonly Color Panel    = D(Color.FromArgb(247, 247, 248), Color.FromArgb(17, 18, 24));
    public static readonly Color Panel2   = D(Color.White,                  Color.FromArgb(22, 23, 30));
    public static readonly Color Ink      = D(Color.FromArgb(28, 28, 30),   Color.FromArgb(241, 242, 246));
    public static readonly Color Mute     = D(Color.FromArgb(110, 110, 118),Color.FromArgb(139, 143, 163));
    public static readonly Color LineSolid= D(Color.FromArgb(222, 222, 226),Color.FromArgb(40, 42, 52));
    public static readonly Color Sel      = D(Color.FromArgb(214, 232, 252),Color.FromArgb(32, 52, 66));

    /// <summary>
    /// Sets the DWM title bar and restyles the form's controls with the
    /// theme tokens.
    /// </summary>
    public static void Apply(Form f)
    {
        TitleBar(f);
        Paint(f);
    }

    /// <summary>
    /// Sets the DWM immersive-dark title bar according to the cached theme
    /// when the form's handle is created.
    /// </summary>
    public static void TitleBar(Form f)
    {
        // Runs on every handle creation, so a recreated handle gets the attribute again.
        f.HandleCreated += (_, _) =>
        {
            int v = Dark ? 1 : 0;
            // Attribute 20 takes a 4-byte int flag; the returned HRESULT is ignored and any
            // exception is swallowed.
            try { DwmSetWindowAttribute(f.Handle, 20 /* DWMWA_USE_IMMERSIVE_DARK_MODE */, ref v, 4); } catch { }
        };
    }

    private static void Paint(Control parent)
    {
        foreach (Control c in parent.Controls)
        {
            // First matching case wins: button-style radio buttons are caught before ButtonBase,
            // and the Button guard lets CheckBox fall through to its own case.
            switch (c)
            {
                case GroupBox g: g.BackColor = Panel2; g.ForeColor = Mute; break;
                case ListBox lb: lb.BackColor = Panel; lb.ForeColor = Ink; break;
                case TextBox tb: tb.BackColor = Panel2; tb.ForeColor = Ink; tb.BorderStyle = BorderStyle.FixedSingle; break;
                case ComboBox cb: cb.BackColor = Panel2; cb.ForeColor = Ink; cb.FlatStyle = FlatStyle.Flat; break;
                case TrackBar tr: tr.BackColor = tr.Parent?.BackColor ?? Panel; break;
                case RadioButton rb when rb.Appearance == Appearance.Button:
                    rb.BackColor = Panel2; rb.ForeColor = Ink; break;
                // Only buttons still on the default system colour are restyled; a custom BackColor
                // is kept.
                case ButtonBase b when b is Button
                                    && (b.BackColor == SystemColors.Control || b.UseVisualStyleBackColor):
                    b.FlatStyle = FlatStyle.Flat; b.BackColor = Panel2; b.ForeColor = Ink;
                    b.FlatAppearance.BorderColor = LineSolid;
                    b.FlatAppearance.MouseOverBackColor = D(Panel, Color.FromArgb(32, 34, 44));
                    break;
                case CheckBox ck: ck.ForeColor = Ink; break;
                // Only gray or default-coloured labels are muted; other explicit colours stay.
                case Label lbl when lbl.ForeColor == Color.Gray || lbl.ForeColor == Color.DimGray
                                    || lbl.ForeColor == SystemColors.ControlText:
                    lbl.ForeColor = Mute; break;
            }
            // Recurses depth-first into every control with children, so nested containers are
            // covered.
            if (c.HasChildren) Paint(c);
        }
    }
}
