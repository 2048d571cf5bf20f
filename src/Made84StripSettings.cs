/*
 * Gives the settings window and the web side one place to ask about a Made84 V2 light box or
 * strip. It answers which board this is, whether its LED positions are still unidentified, and
 * what its zones and aim groups are, forwarding these to KmZones and HiveStrip. The form builds
 * one row per zone from Zones(b). Each row's combo and colour button read and write that zone's
 * config through HiveStrip.Get/Set at the moment the user acts, so the form keeps no copy of the
 * settings. The side-light test and follow controls appear only when the link from the hive
 * callback reports CanTestMade84Side, and OpenSideTest reaches the same test call through the
 * board's light player.
 */
using System.Windows.Forms;

namespace DeviceBattery;

/// <summary>
/// Made84 V2 的灯箱 / 灯带设置:哪块板算、还没识别到灯位时先只推按键灯,分区和瞄准组走 KmZones。
/// </summary>
internal static class Made84StripSettings
{
    public const string BoardId = "brabenor-made84v2";
    public static bool Is(Board b) => b.Id == BoardId;
    /// <summary>灯位还没识别出来(分区表为空):设置存下,识别成功后才生效。</summary>
    public static bool Pending(Board b) => Is(b) && b.Strips.Length == 0;
    public static HiveZone[] Zones(Board b) => KmZones.StripZones(b);
    public static ZoneMath.TargetGroup[] Groups(Board b) => KmZones.TargetGroups(b);
    public static string Target(Board b) => KmZones.Target(b);
    public static void SetTarget(Board b, string t) => KmZones.SetTarget(b, t);
    /// <summary>
    /// The note shown with the zone state is chosen by Pending: the not-yet-identified message
    /// while the strip table is empty, otherwise the explanation of follow mode.
    /// </summary>
    public static object? State(Board b) => HiveStrip.State(b.P, Zones(b),
        [Pending(b) ? "灯位尚未识别，目前仅推送按键灯；成功识别后设置生效" : "跟随灯效：灯箱 / 灯带取离它最近的按键颜色；其他模式由 Peldera 实时生成，停止播放后回到键盘自己的灯效。"]);
}

/// <summary>原生灯光窗口里的 Made84 灯箱 / 灯带设置:每区选模式和颜色,侧灯可试亮、可跟随灯效。</summary>
internal sealed class Made84StripSettingsForm : Form
{
    readonly Board board;

    /// <summary>
    /// hive is a callback rather than a link, so each click fetches the current link; if it returns
    /// null later, the test and follow handlers do nothing.
    /// </summary>
    public Made84StripSettingsForm(Board b, Func<Centauri80Link?> hive)
    {
        board = b;
        Text = L10n.L("灯箱 / 灯带设置"); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(420, 90);
        // y is the top of the next row; the client height is set from it at the end, so the dialog
        // fits however many zones and optional rows were added.
        int y = 12;
        if (Made84StripSettings.Pending(b))
        {
            Controls.Add(new Label { Text = L10n.L("灯位尚未识别，目前仅推送按键灯；成功识别后设置生效"), Bounds = new(12, y, 396, 36) });
            y += 40;
        }
        foreach (var z in Made84StripSettings.Zones(b))
        {
            // Copying the id into a local gives each row's handlers their own zone.
            var zone = z.Id;
            Controls.Add(new Label { Text = L10n.L(z.Name), Bounds = new(12, y + 4, 120, 22) });
            var mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new(136, y, 160, 24) };
            mode.Items.AddRange(HiveStrip.ModeTitles.Select(t => (object)L10n.L(t)).ToArray());
            // A stored mode not found in HiveStrip.Modes makes IndexOf return -1, and Math.Max
            // turns that into 0, so the combo shows the first mode instead of throwing.
            mode.SelectedIndex = Math.Max(0, Array.IndexOf(HiveStrip.Modes, HiveStrip.Get(b.P, zone).Mode));
            // The config is read again on every change instead of being captured once, so a colour
            // picked with the button in between is not overwritten.
            mode.SelectedIndexChanged += (_, _) => { var c = HiveStrip.Get(b.P, zone); c.Mode = HiveStrip.Modes[mode.SelectedIndex]; HiveStrip.Set(b.P, zone, c); };
            var color = new Button { Text = L10n.L("颜色"), Bounds = new(304, y, 104, 24) };
            color.Click += (_, _) =>
            {
                var c = HiveStrip.Get(b.P, zone);
                // Stored channels are 0..1 doubles, scaled to 0..255 for the dialog and truncated,
                // e.g. 0.5 becomes (int)127.5 = 127; on OK they are divided by 255 again.
                using var d = new ColorDialog { Color = Color.FromArgb((int)(c.R * 255), (int)(c.G * 255), (int)(c.B * 255)) };
                if (d.ShowDialog(this) != DialogResult.OK) return;
                (c.R, c.G, c.B) = (d.Color.R / 255.0, d.Color.G / 255.0, d.Color.B / 255.0);
                HiveStrip.Set(b.P, zone, c);
            };
            Controls.AddRange([mode, color]);
            y += 32;
        }
        // The pattern match calls hive() once here, and the checkbox's starting state comes from
        // that link's Made84SideFollow.
        if (hive() is { CanTestMade84Side: true } h)
        {
            var test = new Button { Text = L10n.L("侧灯试亮"), Bounds = new(12, y, 120, 26) };
            test.Click += (_, _) => hive()?.TestMade84Side();
            var follow = new CheckBox { Text = L10n.L("侧灯跟随灯效"), Checked = h.Made84SideFollow, Bounds = new(140, y + 2, 200, 24) };
            follow.CheckedChanged += (_, _) => hive()?.FollowMade84Side(follow.Checked);
            Controls.AddRange([test, follow]);
            y += 34;
        }
        var ok = new Button { Text = L10n.L("关闭"), DialogResult = DialogResult.OK, Bounds = new(328, y + 4, 80, 26) };
        Controls.Add(ok); AcceptButton = ok;
        // Example: not pending and with no zones or side controls, y stays 12, so the dialog is 52
        // high and the close button sits at 16.
        ClientSize = new Size(420, y + 40);
        Theme.Apply(this);
    }

    /// <summary>网页端「侧灯试亮」:找到这块板的播放器,让它的 HIVE 链路亮一次侧灯。</summary>
    public static void OpenSideTest(Board b) => Lights.All.FirstOrDefault(l => l.Board == b)?.Player.HiveInner?.TestMade84Side();
}
