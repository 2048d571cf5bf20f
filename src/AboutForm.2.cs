/*
 * Builds a single fixed-size About dialog with a logo, version, text and a row of links. ShowOnce
 * keeps one static instance and recreates it only after it has been disposed, so repeated menu
 * clicks bring the same window forward. The constructor places controls at absolute coordinates on
 * a 96-DPI design base and lets Dpi autoscaling resize them. Colours are picked from Theme.Dark
 * before Theme.Apply runs last. Each link click either opens a URL through the shell or, for the
 * null-URL entry, hands off to the tray app's interactive update check.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;

namespace DeviceBattery;

/// <summary>菜单「关于」：软件信息 + 官网 / B 站。</summary>
internal sealed class AboutForm : Form
{
    static AboutForm open;

    public static void ShowOnce()
    {
        // A closed form ends up disposed, so the null-or-disposed test is what triggers a fresh
        // instance; Activate after Show brings an already open window to the front.
        if (open is null || open.IsDisposed) open = new AboutForm();
        open.Show();
        open.Activate();
    }

    AboutForm()
    {
        Text = "关于 Peldera";
        Icon = Program.AppIcon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        ClientSize = new Size(380, 400);
        Font = new Font("Microsoft YaHei UI", 9);
        BackColor = Theme.Dark ? Color.FromArgb(24, 25, 31)   : Color.White;
        ForeColor = Theme.Dark ? Color.FromArgb(241, 242, 246) : Color.FromArgb(28, 28, 32);
        var secondary = Theme.Dark ? Color.FromArgb(139, 143, 163) : Color.FromArgb(110, 112, 125);
        // ProductVersion can carry a '+'-suffixed metadata tail; keeping the part before the first
        // '+' turns "1.2.0+abc" into "1.2.0".
        var version = Application.ProductVersion.Split('+')[0];

        var logo = new PictureBox
        {
            Image = new Icon(Program.AppIcon, 128, 128).ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(84, 84), Location = new Point(148, 26),
        };
        var title = Lbl("Peldera", 18, FontStyle.Bold, ForeColor, 118, 36);
        var ver = Lbl("版本 " + version, 9, FontStyle.Regular, secondary, 156, 20);
        var slogan = Lbl("键盘的光，由你定义。", 10, FontStyle.Regular, ForeColor, 188, 22);
        var desc = Lbl("Peldera 由独立开发者 Kai 设计开发。起初只是想让自己的键盘亮得好看一点，后来慢慢做成了现在的样子：实时灯效、音乐律动、电量显示和音箱歌词屏。\n有问题、想适配新设备，欢迎来 B 站找我。",
            9, FontStyle.Regular, secondary, 216, 92);

        // A left-to-right flow starts at the left edge, so the 52-pixel left padding pushes the
        // three auto-sized links toward the middle of the 332-wide row.
        var links = new FlowLayoutPanel
        {
            Location = new Point(24, 316), Size = new Size(332, 26), FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false, BackColor = Color.Transparent, Padding = new Padding(52, 0, 0, 0),
        };
        Link("官网", "https://peldera.example", links);
        Link("检查更新", null, links);
        Link("B 站主页", "https://space.bilibili.com/10000000", links);
        var copy = Lbl("© 2026 Kai", 8.5f, FontStyle.Regular, secondary, 362, 20);
        Controls.AddRange(new Control[] { logo, title, ver, slogan, desc, links, copy });
        Theme.Apply(this);
    }

    /// <summary>
    /// Every label shares the 24-pixel left edge and 332-pixel width with centred text, so the
    /// labels line up; only the vertical position and height vary.
    /// </summary>
    Label Lbl(string t, float size, FontStyle st, Color c, int y, int h) => new()
    {
        Text = t, Font = new Font(Font.FontFamily, size, st), ForeColor = c,
        TextAlign = ContentAlignment.MiddleCenter, Location = new Point(24, y), Size = new Size(332, h),
    };

    void Link(string t, string url, FlowLayoutPanel row)   // url == null ⇒「检查更新」
    {
        var l = new LinkLabel { Text = t, AutoSize = true, LinkColor = Color.FromArgb(79, 160, 255),
            ActiveLinkColor = Color.FromArgb(79, 184, 255), LinkBehavior = LinkBehavior.HoverUnderline,
            Margin = new Padding(10, 0, 10, 0) };
        l.LinkClicked += (_, _) =>
        {
            // If TrayApp.Instance is null, the update link does nothing.
            if (url is null) { TrayApp.Instance?.CheckUpdateInteractive(this); return; }
            // Launch failures are swallowed, so a click with no handler registered for the URL
            // simply does nothing.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        };
        row.Controls.Add(l);
    }
}
