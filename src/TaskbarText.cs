/*
 * Shows the battery reading as a small always-on-top borderless window above the taskbar. Update
 * stores the latest reading and name, then sizes, places, shows and repaints the strip, or tears
 * it down when the feature is off or there is no reading. SetEnabled replays the stored reading so
 * a toggle takes effect at once. The strip is created lazily on the first update that should show
 * it.
 */
using System.Drawing;

namespace DeviceBattery;

/// <summary>任务栏电量文字条:工作区右下角贴着任务栏的一小条无边框窗口,写「名字 80%」。
/// 和托盘图标读同一个读数;左键开灯效窗口,右键弹托盘菜单。设置 lights.taskbarText。</summary>
internal static class TaskbarText
{
    const string Key = "lights.taskbarText";
    static Strip? strip;
    static (int Pct, bool Charging)? last;
    static string lastName = "";

    public static bool Enabled => Settings.Bool(Key);

    public static void Log(string s) => KMLog.Write(s, "[任务栏电量]");

    public static void SetEnabled(bool on)
    {
        // Returning early keeps the log to real changes and avoids a redundant redraw.
        if (on == Enabled) return;
        Settings.Set(Key, on);
        Log(on ? "打开" : "关闭");
        Update(last, lastName);
    }

    public static void Update((int Pct, bool Charging)? batt, string name)
    {
        last = batt; lastName = name ?? "";
        try
        {
            // A disabled setting or a missing reading closes the strip; the next valid update
            // recreates it.
            if (!Enabled || batt is not { } b) { Shutdown(); return; }
            strip ??= new Strip();
            strip.Text = (lastName.Length > 0 ? lastName + " " : "") + b.Pct + "%" + (b.Charging ? " ⚡" : "");
            // Placed before Show so the window first appears at its new size and position.
            strip.Place();
            if (!strip.Visible) strip.Show();
            strip.Invalidate();
        }
        catch (Exception e) { Log("显示出错:" + e.Message); }
    }

    public static void Shutdown()
    {
        // The field is cleared first so a later Update creates a fresh strip; errors while closing
        // are ignored.
        var s = strip; strip = null;
        try { s?.Close(); s?.Dispose(); } catch { }
    }

    sealed class Strip : Form
    {
        public Strip()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Panel;
            ForeColor = Theme.Ink;
            Font = L10n.UiFont(9f, FontStyle.Regular);
            MouseUp += (_, e) => TrayApp.Instance?.TaskbarTextClick(e.Button == MouseButtons.Right);
        }

        /// <summary>
        /// Showing the strip does not take focus from the active window.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        public void Place()
        {
            var sz = TextRenderer.MeasureText(Text, Font);
            var wa = Screen.PrimaryScreen.WorkingArea;
            // Adds 12 px of width and 6 px of height around the text and keeps the strip 4 px from
            // the right edge and 2 px above the bottom of the primary working area.
            Size = new Size(sz.Width + 12, sz.Height + 6);
            Location = new Point(wa.Right - Width - 4, wa.Bottom - Height - 2);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
