/*
 * Supplies the row model, the control fields, and the drawing and selection logic behind the
 * lighting window. `RebuildRows` turns the current tab and the search text into `rows`, which
 * mirror `list.Items`; `DrawRow` paints them, and `RowSelected` and `RowClicked` start or reselect
 * effects through `L`. `Tick` runs from the 40 ms timer and refreshes the palette dropdown, the
 * stop button, the keyboard preview, the status line and the overlay controls. Thumbnails and
 * palette swatches are rendered once and kept in dictionaries. Code that sets control values
 * raises the shared `syncing` flag so that handlers ignore those changes.
 */
using System.Drawing.Drawing2D;

namespace DeviceBattery;

internal sealed partial class LightsForm
{
    // ---- 列表 ----

    abstract record Row;
    /// <summary>
    /// `Header` is a group title that cannot be selected; `RItem` wraps an ambient or key-reactive
    /// effect, and `GItem` wraps a GIF effect.
    /// </summary>
    sealed record Header(string Text) : Row;
    sealed record RItem(ReactiveEffect E) : Row;
    sealed record GItem(GifEffect E) : Row;

    /// <summary>叠加下拉框里的分组标题。</summary>
    sealed record OvHeader(string Text)
    {
        /// <summary>
        /// Returns the bare title so the dropdown shows plain text wherever it falls back to
        /// `ToString`.
        /// </summary>
        public override string ToString() => Text;
    }

    /// <summary>
    /// `rows` is index-aligned with `list.Items`; `MeasureItem`, `DrawRow`, `RowSelected` and
    /// `RowClicked` all read it by list index.
    /// </summary>
    private List<Row> rows = new();
    private readonly TextBox search = new() { PlaceholderText = "搜索效果" };
    private readonly ListBox list = new()
    {
        DrawMode = DrawMode.OwnerDrawVariable, IntegralHeight = false,
        BorderStyle = BorderStyle.None,
    };
    private readonly Panel gifBar = new();
    private readonly Label hint = new() { AutoEllipsis = true, ForeColor = Color.Gray };

    private readonly KeyboardView kb = new();
    private readonly Label status = new() { AutoEllipsis = true, ForeColor = Color.DimGray };

    /// <summary>
    /// Ranges are percentages: speed 25–300 and brightness 5–200.
    /// </summary>
    private readonly TrackBar speed = new() { Minimum = 25, Maximum = 300, TickStyle = TickStyle.None };
    private readonly TrackBar bright = new() { Minimum = 5, Maximum = 200, TickStyle = TickStyle.None };
    private readonly Label speedVal = new(), brightVal = new();
    private readonly CheckBox flipH = new() { Text = "水平翻转", AutoSize = true };
    private readonly CheckBox flipV = new() { Text = "垂直翻转", AutoSize = true };
    private readonly CheckBox rev = new() { Text = "倒放", AutoSize = true };
    private readonly CheckBox smooth = new() { Text = "GIF 帧间平滑", AutoSize = true };
    private readonly ComboBox idle = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Minutes, in the order the idle dropdown lists them; index 1 (2 minutes) is `Sync`'s
    /// fallback.
    /// </summary>
    private static readonly double[] IdleChoices = [1, 2, 3, 5, 10, 15, 30, 0];   // 0 = 从不

    private readonly ComboBox overlay = new() { DropDownStyle = ComboBoxStyle.DropDownList, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 26 };
    /// <summary>
    /// Overlay speed 30–300 and overlay gain 20–150, also in percent.
    /// </summary>
    private readonly TrackBar ovSpeed = new() { Minimum = 30, Maximum = 300, TickStyle = TickStyle.None };
    private readonly TrackBar ovGain = new() { Minimum = 20, Maximum = 150, TickStyle = TickStyle.None };
    private readonly Button ovOnly = new() { Text = "只看叠加效果", AutoSize = true };
    private readonly Button stopB = new() { Text = "停止(回到板载灯效)" };

    private readonly Label proLbl = new() { AutoEllipsis = true };
    private readonly Button proBtn = new() { Text = "解锁 Pro…" };

    /// <summary>
    /// Holds 110×40 list thumbnails, built on first draw, one per effect.
    /// </summary>
    private readonly Dictionary<ReactiveEffect, Bitmap> thumbs = new();
    /// <summary>
    /// Drives `Tick`; it is started in `ShowAndFocus` and stopped when the window is hidden.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 40 };

    // ---- 配色 ----
    private readonly Label paletteLbl = new() { Text = "配色" };
    private readonly ComboBox palette = new();
    /// <summary>
    /// Holds sampled colours per variant name, filled the first time `DrawPaletteItem` draws that
    /// variant.
    /// </summary>
    private readonly Dictionary<string, Color[]> swatches = new();

    // ---- 列表 / 叠加下拉框里的小预览块 ----

    private readonly Dictionary<ReactiveEffect, Bitmap> smallThumbs = new();
    /// <summary>
    /// The family whose variants fill the palette dropdown now; the items are refilled only when
    /// this changes.
    /// </summary>
    private string? paletteFamily;
    /// <summary>
    /// The time of the last switch to a different reactive effect, which lets `RowClicked` ignore
    /// the click that made the switch.
    /// </summary>
    private double switchedAt;
    /// <summary>
    /// When sound was last found missing during a music effect; it is null while sound is heard or
    /// no music effect is playing.
    /// </summary>
    private double? quietSince;

    // ---- 列表 ----

    void RebuildRows()
    {
        // The query is trimmed; an empty query matches everything, and matching ignores case under
        // the current culture.
        string q = search.Text.Trim();
        bool Match(string n) => q.Length == 0 || n.Contains(q, StringComparison.CurrentCultureIgnoreCase);
        var r = new List<Row>();

        if (tab == Tab.Ambient)
        {
            // 每个家族只显示一个"当前变体",避免列表重复。
            var shown = new HashSet<string>();
            foreach (var (group, names) in ReactiveEffect.AmbientGroups)
            {
                var members = new List<ReactiveEffect>();
                foreach (var n in names)
                {
                    // A family name gives one row for its chosen variant, and it is listed if the
                    // family head or any variant name matches; a search that matches only another
                    // variant still shows the chosen one.
                    if (ReactiveEffect.Family(n) is var (fam, head, _))
                    {
                        if (!Match(head) && !ReactiveEffect.Variants(fam).Any(v => Match(v.Name))) continue;
                        string want = L.ChosenVariant(fam);
                        // If the chosen variant is not among `L.Reactives`, the family gets no
                        // row.
                        var f = L.Reactives.FirstOrDefault(x => x.Ambient && x.Name == want);
                        if (f is not null) members.Add(f);
                    }
                    else if (Match(n))
                    {
                        var x = L.Reactives.FirstOrDefault(y => y.Ambient && y.Name == n);
                        if (x is not null) members.Add(x);
                    }
                }
                if (members.Count == 0) continue;
                r.Add(new Header(group));
                r.AddRange(members.Select(x => new RItem(x)));
                shown.UnionWith(names);
            }
        }
        else if (tab == Tab.Reactive)
        {
            var used = new HashSet<ReactiveEffect>();
            foreach (var (group, names) in ReactiveEffect.ReactiveGroups)
            {
                // Non-ambient effects in `ReactiveGroups` order; names with no loaded effect are
                // dropped.
                var members = names.Where(Match).Select(n => L.Reactives.FirstOrDefault(x => !x.Ambient && x.Name == n))
                                   .Where(x => x is not null).Select(x => x!).ToList();
                if (members.Count == 0) continue;
                r.Add(new Header(group)); r.AddRange(members.Select(x => new RItem(x))); used.UnionWith(members);
            }
            // Loaded key-reactive effects not in any group are listed last, under "其他".
            var rest = L.Reactives.Where(x => !x.Ambient && !used.Contains(x) && Match(x.Name)).ToList();
            if (rest.Count > 0) { r.Add(new Header("其他")); r.AddRange(rest.Select(x => new RItem(x))); }
        }
        else
        {
            // GIFs match on title or file name; built-in ones come before the user's own.
            var builtin = L.Effects.Where(x => x.Builtin && (Match(x.Title) || Match(x.Name))).ToList();
            var mine = L.Effects.Where(x => !x.Builtin && (Match(x.Title) || Match(x.Name))).ToList();
            if (builtin.Count > 0) { r.Add(new Header("内置")); r.AddRange(builtin.Select(x => new GItem(x))); }
            if (mine.Count > 0) { r.Add(new Header("我的")); r.AddRange(mine.Select(x => new GItem(x))); }
        }

        rows = r;
        bool isGif = tab == Tab.Gif;
        gifBar.Visible = hint.Visible = isGif;
        hint.Text = "文件夹: " + L.Folder;
        // On the GIF tab the list ends at 84 + 410 = 494, which clears the toolbar at y 500 and
        // the folder hint below it.
        list.Height = isGif ? 410 : 460;

        // Filling and selecting under `syncing` keeps `RowSelected` from replaying the effect.
        syncing = true;
        list.BeginUpdate();
        list.Items.Clear();
        foreach (var x in rows) list.Items.Add(x);
        list.EndUpdate();
        // Matching is by reference against the player's current reactive effect or GIF.
        int hit = rows.FindIndex(x =>
            (x is RItem a && ReferenceEquals(a.E, L.Player.CurrentReactive)) ||
            (x is GItem g && ReferenceEquals(g.E, L.Player.Current)));
        // A row is selected only while something plays, and the list scrolls so the hit has two
        // rows above it: a hit at 7 gives `TopIndex` 5.
        list.SelectedIndex = L.Player.Playing ? hit : -1;
        if (hit >= 0) list.TopIndex = Math.Max(0, hit - 2);
        syncing = false;
    }

    /// <summary>
    /// Renders the effect's demo frame once and then serves it from `thumbs`.
    /// </summary>
    private Bitmap ThumbOf(ReactiveEffect e) =>
        thumbs.TryGetValue(e, out var b) ? b : thumbs[e] = KeyMap.Thumbnail(e.DemoFrame(L.Keys), L.Keys, 110, 40);

    private void DrawRow(object? s, DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= rows.Count) return;
        var row = rows[e.Index];
        var g = e.Graphics;
        var bounds = e.Bounds;

        if (row is Header h)
        {
            using var back = new SolidBrush(list.BackColor);
            g.FillRectangle(back, bounds);
            using var font = new Font(Font, FontStyle.Bold);
            TextRenderer.DrawText(g, h.Text, font, new Rectangle(bounds.X + 6, bounds.Y + 4, bounds.Width, bounds.Height - 4),
                Color.Gray, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
            return;
        }

        bool sel = (e.State & DrawItemState.Selected) != 0;
        using (var back = new SolidBrush(sel ? Theme.Sel : list.BackColor))
            g.FillRectangle(back, bounds);

        // GIF rows use the effect's own thumbnail, which may be null; then no image is drawn.
        var thumb = row is RItem ri ? ThumbOf(ri.E) : ((GItem)row).E.Thumb;
        if (thumb is not null) g.DrawImage(thumb, bounds.X + 6, bounds.Y + 5, 110, 40);

        // GIFs show the title, marked static where it applies. A family effect shows its head,
        // then a second line with the variant count and current variant. Ambient effects show the
        // bare name, and key-reactive effects add their blurb on a second line when one exists.
        string name = row is GItem gi
            ? gi.E.Title + (gi.E.IsStatic ? "  (静态)" : "")
            : ReactiveEffect.Family(((RItem)row).E.Name) is var (fam, head, cur)
                ? $"{head}\n{ReactiveEffect.Variants(fam).Length} 种配色 · 当前{cur}"
                : ((RItem)row).E.Ambient
                    ? ((RItem)row).E.Name
                    : ReactiveEffect.Blurbs.TryGetValue(((RItem)row).E.Name, out var blurb)
                        ? ((RItem)row).E.Name + "\n" + blurb
                        : ((RItem)row).E.Name;

        // 锁的功能在名字右边挂一颗小锁徽标。
        if (row is RItem futureR && Pro.Locked(futureR.E)) Pro.DrawTag(g, bounds, list.Font);

        // The split yields at most two parts: the first line uses the list font and the second a
        // font 1.5 pt smaller in a muted colour.
        var nameLines = name.Split('\n', 2);
        var ink = sel ? Theme.Ink : ForeColor;
        if (nameLines.Length == 1)
        {
            TextRenderer.DrawText(g, name, list.Font, new Rectangle(bounds.X + 126, bounds.Y,
                bounds.Width - 130, bounds.Height), ink, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
        else
        {
            using var small = new Font(list.Font.FontFamily, list.Font.Size - 1.5f);
            TextRenderer.DrawText(g, nameLines[0], list.Font, new Rectangle(bounds.X + 126, bounds.Y + 5,
                bounds.Width - 130, bounds.Height / 2 - 3), ink, TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(g, nameLines[1], small, new Rectangle(bounds.X + 126, bounds.Y + bounds.Height / 2 + 1,
                bounds.Width - 130, bounds.Height / 2 - 4), sel ? Theme.Mute : Color.Gray, TextFormatFlags.Top | TextFormatFlags.EndEllipsis);
        }
    }

    // ---- 配色下拉框 ----

    private void UpdatePalette()
    {
        // The palette dropdown is visible only while a reactive effect that belongs to a family is
        // playing.
        var cur = L.Player.Playing ? L.Player.CurrentReactive : null;
        var fam = cur is null ? null : ReactiveEffect.Family(cur.Name);
        paletteLbl.Visible = palette.Visible = fam is not null;
        if (fam is null) return;
        syncing = true;
        // The items are refilled only on a family change, so the 40 ms tick does not rebuild the
        // dropdown each time.
        if (paletteFamily != fam.Value.Item1)
        {
            paletteFamily = fam.Value.Item1;
            palette.Items.Clear();
            foreach (var v in ReactiveEffect.Variants(paletteFamily)) palette.Items.Add(v);
        }
        // Set under `syncing` so the palette handler does not call `L.Play` again.
        palette.SelectedItem = cur;
        syncing = false;
    }

    private void DrawPaletteItem(object? s, DrawItemEventArgs e)
    {
        e.DrawBackground();
        // An index of -1 means nothing to draw; such an item gets only its background.
        if (e.Index < 0 || palette.Items[e.Index] is not ReactiveEffect v) return;
        if (!swatches.TryGetValue(v.Name, out var samples))
            swatches[v.Name] = samples = ReactiveEffect.SampleHues(v, L.Keys);

        var rc = e.Bounds;
        // The 64 px strip is split evenly among the samples, e.g. 8 samples give 8 px each; the
        // extra 0.5 px overlaps neighbours so fractional edges leave no gaps.
        float w = (float)64 / samples.Length;
        for (int i = 0; i < samples.Length; i++)
        {
            using var br = new SolidBrush(samples[i]);
            e.Graphics.FillRectangle(br, rc.X + 4 + i * w, rc.Y + 4, w + 0.5f, rc.Height - 8);
        }
        string label = ReactiveEffect.Family(v.Name)?.Item3 ?? v.Name;   // family 匹配不了时兜底显示原名
        TextRenderer.DrawText(e.Graphics, label, e.Font,
            new Point(rc.X + 74, rc.Y + 2), e.ForeColor);
        if (Pro.Locked(v)) Pro.DrawTag(e.Graphics, rc, e.Font);
    }

    // ---- 列表点击 / 选择 ----

    private void RowClicked(object? s, MouseEventArgs e)
    {
        // Only a left click on the row that is already selected counts.
        if (syncing || e.Button != MouseButtons.Left) return;
        int i = list.IndexFromPoint(e.Location);
        if (i < 0 || i >= rows.Count || i != list.SelectedIndex) return;
        // Clicking the playing reactive effect again reselects it, but only more than 0.5 s after
        // the switch, so the same click that selected it is not counted twice.
        if (rows[i] is RItem ri && L.Player.Playing && L.Player.CurrentReactive == ri.E && Now.Seconds - switchedAt > 0.5)
            L.Player.Reselect();
    }

    private void RowSelected(object? s, EventArgs e)
    {
        // Also returns when the header branch below sets the index to -1.
        if (syncing || list.SelectedIndex < 0) return;
        var row = rows[list.SelectedIndex];
        if (row is Header) { list.SelectedIndex = -1; return; }
        if (row is RItem ri)
        {
            // The switch time is recorded only when the effect actually changes.
            if (!L.Player.Playing || L.Player.CurrentReactive != ri.E)
                switchedAt = Now.Seconds;
            // An effect already playing needs nothing; a false result from `L.Play` means it was
            // refused, so the rows are rebuilt to reselect what really plays and the prompt names
            // the family head.
            if (L.Player.Playing && L.Player.CurrentReactive == ri.E || L.Play(ri.E)) return;
            RebuildRows();
            Pro.LockedPrompt(ReactiveEffect.Family(ri.E.Name)?.Item2 ?? ri.E.Name, this);
        }
        else if (row is GItem gg && (!L.Player.Playing || L.Player.Current != gg.E))
        {
            // A refused GIF restores the list selection and shows the GIF lock prompt.
            if (!L.Play(gg.E)) { RebuildRows(); Pro.LockedPrompt("GIF 导入", this); }
        }
    }

    // ---- 叠加效果下拉框:附带一个小预览块 ----

    private void DrawOverlayItem(object? s, DrawItemEventArgs e)
    {
        e.DrawBackground();
        // An index of -1 (nothing selected) gets only the background.
        if (e.Index < 0) return;
        var o = overlay.Items[e.Index];
        int x = e.Bounds.X + 4;
        if (o is OvHeader oh)
        {
            using var f = new Font(overlay.Font, FontStyle.Bold);
            TextRenderer.DrawText(e.Graphics, oh.Text, f,
                new Rectangle(x, e.Bounds.Y, e.Bounds.Width - 4, e.Bounds.Height), Color.Gray,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
            return;
        }
        if (o is ReactiveEffect) x += 12;    // 分组下的项缩进
        if (o is ReactiveEffect re)
        {
            // Small 60×22 previews are cached separately from the list thumbnails and centred
            // vertically in the item.
            if (!smallThumbs.TryGetValue(re, out var t)) smallThumbs[re] = t = KeyMap.Thumbnail(re.DemoFrame(L.Keys), L.Keys, 60, 22);
            e.Graphics.DrawImage(t, x, e.Bounds.Y + (e.Bounds.Height - 22) / 2);
            x += 66;
        }
        TextRenderer.DrawText(e.Graphics, o is ReactiveEffect re2 ? re2.Name : o.ToString()!, overlay.Font,
            new Rectangle(x, e.Bounds.Y, e.Bounds.Right - x, e.Bounds.Height), e.ForeColor,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        if (o is ReactiveEffect && !Pro.Unlocked && (e.State & DrawItemState.ComboBoxEdit) == 0)
            Pro.DrawTag(e.Graphics, e.Bounds, overlay.Font);   // 锁的功能在名字右边挂一颗小锁徽标(下拉框本体除外)
    }

    // ---- 文件夹 / 刷新 ----

    private void ChooseFolder()
    {
        // If the saved folder does not exist, the dialog opens with no preset path.
        using var d = new FolderBrowserDialog { SelectedPath = Directory.Exists(L.Folder) ? L.Folder : "", Description = "选 GIF / PNG 灯效所在的文件夹" };
        if (d.ShowDialog(this) == DialogResult.OK) { L.Folder = d.SelectedPath; hint.Text = "文件夹: " + L.Folder; }
    }

    // ---- 刷新 · 键盘读数 ----

    private void Tick()
    {
        var P = L.Player;
        // Only while locked, so the trial countdown label updates each tick.
        if (!Pro.Unlocked) UpdatePro();   // 试用倒计时
        UpdatePalette();
        // When stopped and a last effect name is known, the button offers to resume it; otherwise
        // it is disabled.
        stopB.Text = P.Playing ? "停止(回到板载灯效)" : L.LastName is { } name ? "恢复: " + name : "停止(回到板载灯效)";
        stopB.Enabled = P.Playing || L.LastName is not null;
        // The preview shows the bytes last sent to the device, or an empty array when nothing
        // plays.
        kb.Colors = P.Playing || P.OverlayOnly ? (P.LastSent ?? Array.Empty<byte>()) : Array.Empty<byte>();
        kb.Invalidate();
        var re = P.CurrentReactive;
        string what = P.OverlayOnly ? "只看叠加: " + (P.CurrentOverlay?.Name ?? "无")
            : re is not null ? (re.Ambient ? "氛围" : "按键反应") + " · " + re.Name
            : P.Current is not null ? $"GIF · {P.Current.Name} · {P.Current.FrameCount} 帧"
            : "未播放";
        var parts = new List<string> { (P.Playing || P.OverlayOnly) ? what : "已停止(键盘自己的灯效)" };
        if (P.IdlePaused) parts.Add("键盘闲置,暂停中");
        // For music effects, `quietSince` is set on the first tick without sound. During the first
        // 2 s the status reads "listening", and after that "no sound": silence starting at t=10
        // shows "listening" at 11 and "no sound" at 12.5.
        if (P.Playing && re?.Music == true && !P.IdlePaused)
        {
            double now = Now.Seconds;
            if (AudioMeter.Shared.Hearing) quietSince = null; else quietSince ??= now;
            parts.Add(quietSince is { } q
                ? (now - q < 2 ? "♪ 正在聆听电脑播放的声音…" : "♪ 没有检测到声音,放首歌试试")
                : "♪ 正在跟随电脑播放的声音");
        }
        else quietSince = null;
        // The offline note is shown only while something is playing or previewing.
        if (!P.Connected)
            if (P.Playing || P.OverlayOnly) parts.Add("⚠ " + (P.OfflineNote ?? "接收器未连接"));
        var tr = new[] { L.Transform.FlipH ? "水平翻转" : null, L.Transform.FlipV ? "垂直翻转" : null, L.Transform.Reverse ? "倒放" : null }
            .Where(x => x is not null).ToArray();
        if (tr.Length > 0) parts.Add(string.Join("、", tr));
        // The overlay is named only under an ambient effect or a GIF (`re` null), and not in
        // overlay-only mode, where the first part already names it.
        if (P.CurrentOverlay is not null && (re?.Ambient ?? true) && !P.OverlayOnly) parts.Add("叠加 " + P.CurrentOverlay.Name);
        status.Text = string.Join("  ·  ", parts);

        // 叠加下拉框:只看叠加效果、播放 GIF 或氛围效果时可用,其余置灰
        bool live = P.OverlayOnly || (P.Playing && (P.Current is not null && re is null || re?.Ambient == true));
        overlay.Enabled = live;
        // The overlay sliders also need an overlay to be chosen.
        ovSpeed.Enabled = ovGain.Enabled = live && P.CurrentOverlay is not null;
        ovOnly.Text = P.OverlayOnly ? "退出叠加预览" : "只看叠加效果";
    }
}
