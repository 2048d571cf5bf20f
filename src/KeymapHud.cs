/*
 * Shows a small non-activating, top-most popup at the bottom centre of the primary working area.
 * It describes a remap action either as a progress bar or as an icon with two lines of text. One
 * HudForm is reused across calls and recreated only if disposed, and each Set restarts a 1.5 s
 * timer that hides it. Ui must be set to the UI thread's context before Post can do anything.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DeviceBattery;

/// <summary>
/// 改键动作的屏幕提示:屏幕下方居中一块不抢焦点的小窗,显示 KMHudInfo(条形或两行字),1.5 秒后自己收起。
/// Show 在界面线程调;别的线程用 Post(走 Ui)。
/// </summary>
internal static class KeymapHud
{
    public static SynchronizationContext? Ui;
    static HudForm? form;

    /// <summary>
    /// While Ui is null, the info is dropped silently.
    /// </summary>
    public static void Post(KMHudInfo info) => Ui?.Post(_ => Show(info), null);

    public static void Show(KMHudInfo info)
    {
        if (info == null) return;
        try
        {
            if (form == null || form.IsDisposed) form = new HudForm();
            form.Set(info);
        }
        catch (Exception e) { KeymapEngine.Log("屏幕提示出错:" + e.Message); }
    }

    sealed class HudForm : Form
    {
        KMHudInfo info = null!;
        readonly System.Windows.Forms.Timer hide = new() { Interval = 1500 };

        public HudForm()
        {
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
            StartPosition = FormStartPosition.Manual; Size = new Size(360, 96);
            BackColor = Color.FromArgb(32, 32, 32); ForeColor = Color.White; DoubleBuffered = true;
            hide.Tick += (_, _) => { hide.Stop(); Hide(); };
        }

        protected override bool ShowWithoutActivation => true;
        protected override CreateParams CreateParams
        {
            // WS_EX_NOACTIVATE leaves focus with the user's window, and WS_EX_TOOLWINDOW keeps the
            // popup out of Alt+Tab.
            get { var p = base.CreateParams; p.ExStyle |= 0x08000000 /* WS_EX_NOACTIVATE */ | 0x80 /* WS_EX_TOOLWINDOW */; return p; }
        }

        public void Set(KMHudInfo i)
        {
            info = i;
            // Without a primary screen, a 1280×720 area is assumed. The popup sits 80 px above the
            // bottom of the working area.
            var wa = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 720);
            Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Bottom - Height - 80);
            Invalidate();
            if (!Visible) Show();
            // Stop then Start restarts the countdown, so repeated actions keep the popup up until
            // 1.5 s after the last one.
            hide.Stop(); hide.Start();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (info == null) return;
            var g = e.Graphics;
            using var icon = new Font("Segoe MDL2 Assets", 20);
            using var small = new Font(Font.FontFamily, 9);
            using var big = new Font(Font.FontFamily, 14, FontStyle.Bold);
            using var dim = new SolidBrush(Color.FromArgb(170, 170, 170));
            using var fg = new SolidBrush(ForeColor);
            g.DrawString(info.Title ?? "", small, dim, 16, 10);
            if (info.IsBar)
            {
                g.DrawString(info.LeftIcon ?? "", icon, fg, 12, 40);
                var bar = new Rectangle(56, 54, Width - 150, 6);
                using var back = new SolidBrush(Color.FromArgb(70, 70, 70));
                using var fill = new SolidBrush(Color.FromArgb(0, 120, 215));
                g.FillRectangle(back, bar);
                // Value is clamped to 0–1. For example, 0.5 on the 360-wide form fills 105 px of
                // the 210 px bar.
                g.FillRectangle(fill, bar.X, bar.Y, (int)(bar.Width * Math.Clamp(info.Value, 0, 1)), bar.Height);
                g.DrawString(info.ValueText ?? "", big, fg, Width - 88, 44);
            }
            else
            {
                g.DrawString(info.Icon ?? "", icon, fg, 12, 36);
                g.DrawString(info.Big ?? "", big, fg, 56, 34);
                if (!string.IsNullOrEmpty(info.Small)) g.DrawString(info.Small, small, dim, 58, 64);
            }
        }
    }
}
