using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DeviceBattery;

/// <summary>灯效窗口:选效果、调参数、配按键叠加。</summary>
internal sealed class LightsForm : Form
{
    private enum Tab { Ambient, Reactive, Gif }

    private readonly Lights L;
    private Tab tab;                                    // 当前选中的排列
    private readonly RadioButton[] tabs;
    /// <summary>
    /// While true, every change handler ignores control changes. Set it around any code that writes
    /// control values from player state, or the writes would be replayed back into the player and
    /// settings.
    /// </summary>
    private bool syncing;

    private readonly TextBox search = new() { PlaceholderText = L10n.L("搜索效果") };
    private readonly ListBox list = new()
    {
        DrawMode = DrawMode.OwnerDrawVariable, IntegralHeight = false, BorderStyle = BorderStyle.None,
    };
    private readonly Panel gifBar = new();                              // GIF 页专属:打开 / 重扫 / 更换文件夹
    private readonly Label hint = new() { AutoEllipsis = true, ForeColor = Color.Gray };
    private readonly KeyboardView kb = new();
    private readonly Label status = new() { AutoEllipsis = true, ForeColor = Color.DimGray };
    private readonly TrackBar speed = new() { Minimum = 25, Maximum = 300, TickStyle = TickStyle.None };
    private readonly TrackBar bright = new() { Minimum = 5, Maximum = 300, TickStyle = TickStyle.None };
    private readonly Label speedVal = new(), brightVal = new();
    private readonly CheckBox flipH = new() { Text = L10n.L("水平翻转"), AutoSize = true };
    private readonly CheckBox flipV = new() { Text = L10n.L("垂直翻转"), AutoSize = true };
    private readonly CheckBox rev = new() { Text = L10n.L("倒放"), AutoSize = true };
    private readonly CheckBox smooth = new() { Text = L10n.L("GIF 帧间平滑"), AutoSize = true };
    private readonly ComboBox idleClock = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox idle = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox overlay = new() { DropDownStyle = ComboBoxStyle.DropDownList, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 26 };
    private readonly TrackBar ovSpeed = new() { Minimum = 30, Maximum = 300, TickStyle = TickStyle.None };
    private readonly TrackBar ovGain  = new() { Minimum = 20, Maximum = 150, TickStyle = TickStyle.None };
    private readonly Button ovOnly = new() { Text = L10n.L("只看叠加效果"), AutoSize = true };
    private readonly Button stopB = new() { Text = L10n.L("停止(回到板载灯效)") };
    private readonly Label proLbl = new() { AutoEllipsis = true };
    private readonly Button proBtn = new() { Text = L10n.L("解锁 Pro…"), AutoEllipsis = true };
    private readonly ToolTip tip = new();
    private readonly Dictionary<Control, string> tipText = [];
    /// <summary>定时器反复设同一段提示文字会闪烁,先比对,没变化就不刷新。</summary>
    private void Tip(Control c, string text) { if (tipText.TryGetValue(c, out var t) && t == text) return; tipText[c] = text; tip.SetToolTip(c, text); }
    /// <summary>
    /// Converts a measured pixel width back to 96-DPI layout units, because AutoScaleMode.Dpi
    /// scales every coordinate later. At 144 DPI a 150 px string gives 100. Below 96 DPI the
    /// divisor stays 96, so the width is never enlarged.
    /// </summary>
    private int TW(string t) => (int)Math.Ceiling(TextRenderer.MeasureText(t, Font).Width * 96.0 / Math.Max(96, this.DeviceDpi));
    private readonly Dictionary<ReactiveEffect, Bitmap> thumbs = [];
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 40 };

    // 一次只有一个页签的内容住在 list 里。单行搜索框只是筛选条件,不能模拟页面。
    private List<Row> rows = [];
    private int col = 64;                                               // 滑条标签共用的列宽(英文排列更长,两列要一致)

    private readonly Label paletteLbl = new() { Text = L10n.L("配色"), TextAlign = L10n.Zh ? ContentAlignment.TopLeft : ContentAlignment.TopRight };
    private readonly ComboBox palette = new();
    private readonly Dictionary<string, Color[]> swatches = [];
    private readonly Dictionary<ReactiveEffect, Bitmap> smallThumbs = [];

    public LightsForm(Lights lights)
    {
        L = lights;
        Text = L10n.L("{0} 灯效", L10n.Device(L.Title)); Font = L10n.UiFont(9f); AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96, 96);
        FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen; ClientSize = new(1072, 596);
        BackColor = Theme.Panel; ForeColor = Theme.Ink; Icon = Program.AppIcon;

        string[] names = [L10n.L("氛围"), L10n.L("按键反应"), "GIF"];
        tabs = names.Select((n, i) => new RadioButton
        {
            Text = n, Appearance = Appearance.Button, TextAlign = ContentAlignment.MiddleCenter,
            FlatStyle = FlatStyle.Flat, Bounds = new(16 + i * 100, 14, 100, 30), Tag = (Tab)i,
        }).ToArray();
        foreach (var t in tabs)
        { t.FlatAppearance.CheckedBackColor = Theme.Sel; t.FlatAppearance.BorderColor = Theme.LineSolid; t.CheckedChanged += TabChanged; Controls.Add(t); }
        search.Bounds = new(16, 52, 300, 26); search.TextChanged += (_, _) => RebuildRows(); Controls.Add(search);
        list.Bounds = new(16, 84, 300, 460);
        // Row heights follow the Row type: 26 for group headers, 50 for effect rows.
        list.MeasureItem += (_, e) => e.ItemHeight = rows[e.Index] is Header ? 26 : 50;
        list.DrawItem += DrawRow; list.SelectedIndexChanged += RowSelected; list.MouseClick += RowClicked;
        Controls.Add(list);
        gifBar.Bounds = new(16, 500, 300, 28);
        int gx = 0;
        foreach (var (label, act) in new (string, Action)[]
        {
            ("打开文件夹", () => { Directory.CreateDirectory(L.Folder); Process.Start("explorer.exe", L.Folder); }),
            ("重新扫描", () => L.Scan()),
            ("更换…", ChooseFolder),
        })
        {
            // Minimum widths are 96 for labels longer than three characters and 76 otherwise. A
            // wider measured translation plus 18 px padding takes over.
            var b = new Button { Text = L10n.L(label), Bounds = new(gx, 0, Math.Max(label.Length > 3 ? 96 : 76, TW(L10n.L(label)) + 18), 26) };
            b.Click += (_, _) => act();
            gifBar.Controls.Add(b); gx += b.Width + 6;
        }
        Controls.Add(gifBar);
        hint.Bounds = new(16, 532, 300, 18); Controls.Add(hint);

        kb.Keys = L.Keys; kb.Bounds = new(336, 14, 720, 264); Controls.Add(kb);
        // 状态文字只能占“配色”标题左边的剩余空间。量过标题文字自适应宽度;
        // 状态列宁可截断也不碰标题。
        int paletteLblW = Math.Max(40, TW(paletteLbl.Text) + 6);
        // The status label shrinks by however much the palette label exceeds 40 px. With a 52 px
        // label the status is 308 wide and ends at 644, left of the label.
        status.Bounds = new(336, 290, 320 - (paletteLblW - 40), 22); Controls.Add(status);
        // The palette label ends exactly at x 704, where the palette dropdown begins.
        paletteLbl.Bounds = new(704 - paletteLblW, 291, paletteLblW, 22); paletteLbl.ForeColor = Color.DimGray;
        palette.Bounds = new(704, 287, 172, 26); palette.DrawMode = DrawMode.OwnerDrawFixed;
        palette.DropDownStyle = ComboBoxStyle.DropDownList; palette.ItemHeight = 20;
        palette.DrawItem += DrawPaletteItem;
        palette.SelectedIndexChanged += (_, _) =>
        {
            if (!syncing && palette.SelectedItem is ReactiveEffect r)
            {
                // Play returns false for a locked variant. UpdatePalette then puts the dropdown
                // back on the variant that is actually playing.
                if (L.Play(r)) RebuildRows();
                else { UpdatePalette(); Pro.LockedPrompt("这套配色", this); }
            }
        };
        Controls.Add(paletteLbl); Controls.Add(palette);
        // 停止按钮停下后文字换成“恢复: …”,再点就恢复上次放的效果。
        stopB.Bounds = new(886, 286, 170, 28); stopB.AutoEllipsis = true;
        stopB.Click += (_, _) =>
        {
            // Playing means Stop, which hands lighting back to the keyboard. Otherwise the button
            // resumes the last effect.
            if (L.Player.Playing) { L.Stop(true); list.ClearSelected(); }
            else { L.Resume(true); RebuildRows(); }
        };
        Controls.Add(stopB);

        // 滑条标签宽度盖住最长的实际行文字;这样中英文不会互相截断对方的界面。
        col = L10n.Zh ? 64 : Math.Max(64, new[] { "速度", "亮度", "闲置休眠", "效果" }.Max(x => TW(L10n.L(x))) + 18);
        int CW(CheckBox c) => TW(c.Text) + 22;
        int rx = col + 6;                                               // 选项开始的列

        var look = new GroupBox { Text = L10n.L("效果调节"), Bounds = new(336, 322, 356, 222) };
        AddSlider(look, "速度", speed, speedVal, 26);
        AddSlider(look, "亮度", bright, brightVal, 62);
        flipH.Location = new(rx, 100); flipV.Location = new(rx + Math.Max(90, CW(flipH) + 8), 100); rev.Location = new(flipV.Left + Math.Max(90, CW(flipV) + 8), 100);
        smooth.Location = new(rx, 128);
        // When rev would run past the group's inner edge at 346, it moves to the second row next
        // to smooth.
        if (rev.Left + CW(rev) > 346) rev.Location = new(rx + Math.Max(90, CW(smooth) + 8), 128);
        var idleLbl = new Label { Text = L10n.L("闲置休眠"), Location = new(10, 162), AutoSize = true, ForeColor = Color.DimGray };
        idle.Bounds = new(rx, 158, 90, 26);
        idle.Items.AddRange(IdleChoices.Select(m => m == 0 ? L10n.L("从不") : L10n.L("{0} 分钟", m)).ToArray());
        var idleHint = new Label { Text = L10n.L("没按键就暂停,让键盘休眠"), Location = new(rx + 98, L10n.Zh ? 162 : 156), AutoSize = true, MaximumSize = new(346 - (rx + 98), 0), ForeColor = Color.Gray };
        var idleClockLbl = new Label { Text = L10n.L("闲置显示时钟"), Location = new(10, 192), AutoSize = true, ForeColor = Color.DimGray };
        idleClock.Bounds = new(Math.Max(rx, TW(idleClockLbl.Text) + 16), 188, 90, 26);
        idleClock.Items.AddRange(KeyboardClock.MinuteChoices.Select(m => m == 0 ? L10n.L("关闭") : L10n.L("{0} 分钟", m)).ToArray());
        look.Controls.AddRange([flipH, flipV, rev, smooth, idleLbl, idle, idleHint, idleClockLbl, idleClock]);
        Controls.Add(look);

        var layer = new GroupBox { Text = L10n.L("按键叠加(叠在 GIF / 氛围效果上)"), Bounds = new(700, 322, 356, 222) };
        var olLbl = new Label { Text = L10n.L("效果"), Location = new(10, 30), AutoSize = true, ForeColor = Color.DimGray };
        // 控件右缘要和下面两条滑条对齐(右缩 4px 让给本体的内边距),不然看着差半格
        overlay.Bounds = new(rx, 26, 340 - rx, 30); overlay.Items.Add("无");
        foreach (var (head, members) in ReactiveEffect.ReactiveGroups)
        {
            // Group members with no matching overlay are dropped. A group with no matches gets no
            // header.
            var items = members.Select(n => L.Overlays.FirstOrDefault(r => r.Name == n)).Where(r => r != null).ToList();
            if (items.Count > 0) { overlay.Items.Add(new OvHeader(head)); items.ForEach(r => overlay.Items.Add(r!)); }
        }
        // 没归进任何分组的叠加效果放到“其他”
        var stray = L.Overlays.Where(r => !overlay.Items.Contains(r!)).ToList();
        if (stray.Count > 0) { overlay.Items.Add(new OvHeader("其他")); stray.ForEach(r => overlay.Items.Add(r!)); }
        overlay.DrawItem += DrawOverlayItem;
        layer.Controls.AddRange([olLbl, overlay]);
        AddSlider(layer, "速度", ovSpeed, null, 68); AddSlider(layer, "亮度", ovGain, null, 104);
        ovOnly.Location = new(rx, 144);
        layer.Controls.Add(ovOnly);
        Controls.Add(layer);
        proLbl.Bounds = new(336, 560, 540, 22); proLbl.ForeColor = Color.DarkOrange;
        Controls.Add(proLbl);
        if (Made84StripSettings.Is(L.Board))
        {
            proLbl.Width = 350;            // 别被旁边的按钮挤掉
            var stripBtn = new Button
            {
                Text = L10n.L("灯箱 / 灯带设置"), Bounds = new(704, 556, 170, 28), AutoEllipsis = true,
            };
            stripBtn.Click += (_, _) => { using var f = new Made84StripSettingsForm(L.Board, () => L.Player.HiveInner); f.ShowDialog(this); };
            Controls.Add(stripBtn);
            Tip(stripBtn, "灯位尚未识别，目前仅推送按键灯；成功识别后设置生效");
        }
        proBtn.Bounds = new(886, 556, 170, 28);
        proBtn.Click += (_, _) => Pro.ShowActivate(this);
        Controls.Add(proBtn);

        // Any unlock change redraws every lock tag: list rows, palette and overlay items.
        Pro.Changed += () => UiSafe.Post(this, () => { UpdatePro(); RebuildRows(); list.Invalidate(); palette.Invalidate(); overlay.Invalidate(); });
        // Runs only while the window is visible. ClaimTrialAlert decides whether this call shows
        // the expiry prompt.
        L.TrialEnded += () => { if (Visible) { Sync(); RebuildRows(); if (Lights.ClaimTrialAlert()) Pro.LockedPrompt(null, this); } };
        UpdatePro();
        // Sync runs before the value handlers below are attached, so filling the controls at
        // startup never calls back into the player or settings.
        Sync();

        // Slider 25–300 maps to speed 0.25×–3.0×.
        speed.ValueChanged += (_, _) => { if (!syncing) { L.SetSpeed(speed.Value / 100.0); SyncLabels(); } };
        // Slider 5–300 maps to brightness 0.05–3.0. The label shows the raw value as a percent.
        bright.ValueChanged += (_, _) => { if (!syncing) { L.SetBright(bright.Value / 100.0); L.Player.ShowBrightOsd(); SyncLabels(); } };
        EventHandler tChanged = (_, _) =>
        {
            if (syncing) return;
            var t = new Transform(flipH.Checked, flipV.Checked, rev.Checked);
            // Turning every flip off is always allowed. Turning one on needs an unlock or trial
            // time. Otherwise Sync restores the checkboxes from L.Transform before the prompt.
            if ((t.FlipH || t.FlipV || t.Reverse) && !Pro.Unlocked && Pro.TrialLeft <= 0) { Sync(); Pro.LockedPrompt("翻转 / 倒放", this); return; }
            L.SetTransform(t);
        };
        flipH.CheckedChanged += tChanged; flipV.CheckedChanged += tChanged; rev.CheckedChanged += tChanged;
        smooth.CheckedChanged += (_, _) => { if (!syncing) LightPlayer.Smooth = smooth.Checked; };
        // A negative index means nothing is selected, which happens when Sync finds no matching
        // choice.
        idleClock.SelectedIndexChanged += (_, _) => { if (!syncing && idleClock.SelectedIndex >= 0) LightPlayer.SetIdleClockMinutes(L.Id, KeyboardClock.MinuteChoices[idleClock.SelectedIndex]); };
        idle.SelectedIndexChanged += (_, _) => { if (!syncing) Settings.Set(LightPlayer.IdleKey(L.Id), IdleChoices[idle.SelectedIndex]); };
        overlay.SelectedIndexChanged += (_, _) =>
        {
            if (syncing) return;
            if (overlay.SelectedItem is OvHeader)
            {                                                       // 分组标题不是效果:回填成现在真正在放的那条
                // A group header cannot be played. Selecting one restores the index of the overlay
                // actually running, or 0 for "none", with syncing set so this handler does not run
                // again.
                syncing = true; var p0 = L.Player.CurrentOverlay; overlay.SelectedIndex = p0 == null ? 0 : overlay.Items.IndexOf(p0); syncing = false; return;
            }
            if (overlay.SelectedItem is ReactiveEffect && !Pro.Unlocked && Pro.TrialLeft <= 0)
            {
                syncing = true; var p0 = L.Player.CurrentOverlay; overlay.SelectedIndex = p0 == null ? 0 : overlay.Items.IndexOf(p0); syncing = false;
                Pro.LockedPrompt("按键叠加", this);
                return;
            }
            L.SetOverlay(overlay.SelectedItem as ReactiveEffect);
        };
        // Slider 30–300 maps to overlay speed 0.3–3.0. It is saved under the per-device prefix
        // L.P.
        ovSpeed.ValueChanged += (_, _) => { if (!syncing) { L.Player.OverlaySpeed = ovSpeed.Value / 100.0; Settings.Set(L.P + "ovSpeed", L.Player.OverlaySpeed); } };
        // Slider 20–150 maps to overlay gain 0.2–1.5.
        ovGain.ValueChanged  += (_, _) => { if (!syncing) { L.Player.OverlayGain  = ovGain.Value  / 100.0; Settings.Set(L.P + "ovGain", L.Player.OverlayGain); } };
        ovOnly.Click += (_, _) =>
        {
            // Leaving overlay-only preview is always allowed. Only entering it is gated.
            if (!L.Player.OverlayOnly && !Pro.Unlocked && Pro.TrialLeft <= 0) { Pro.LockedPrompt("按键叠加", this); return; }
            L.Player.OverlayOnly = !L.Player.OverlayOnly;
            // The preview needs an overlay. When none is set, the first overlay is applied and the
            // dropdown is moved to it.
            if (L.Player.OverlayOnly && L.Player.CurrentOverlay == null) { L.SetOverlay(L.Overlays[0]); overlay.SelectedIndex = overlay.Items.IndexOf(L.Overlays[0]); }
        };
        L.Changed += () => UiSafe.Post(this, RebuildRows);
        timer.Tick += (_, _) => Tick();
        // X / 关闭是藏起来,不是终结。
        FormClosing += (_, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); timer.Stop(); } };
        Theme.Apply(this);
    }

    private void AddSlider(Control parent, string label, TrackBar tb, Label? val, int y)
    {
        parent.Controls.Add(new Label { Text = L10n.L(label), Location = new(10, y + 4), AutoSize = true, ForeColor = Color.DimGray });
        // A slider ends at 284 when a value label follows at 288, otherwise at 344.
        tb.Bounds = new(col, y, (val != null ? 284 : 344) - col, 30);
        tb.AutoSize = false;                                            // 不写这一行,下面再改 Bounds 也没有,高度永远是加载时按默认字号定出来的
        parent.Controls.Add(tb);
        if (val != null) { val.Bounds = new(288, y + 4, 60, 20); val.ForeColor = Color.Gray; parent.Controls.Add(val); }
    }

    /// <summary>弹到最上面。关掉托盘菜单后再弹,窗口不会被抢占。</summary>
    public void ShowAndFocus()
    {
        Sync();
        // 哪页有东西在放就默认打开哪页,都没在放就沿用上次选的(第一次是氛围)
        tab = L.Player.CurrentReactive is { Ambient: var a } ? (a ? Tab.Ambient : Tab.Reactive)
            : L.Player.Current != null ? Tab.Gif : (Tab)Settings.Int(L.P + "tab", 0);
        // syncing stops TabChanged from saving this automatic choice as the user's tab. The button
        // colours are still updated, because that step runs outside the guarded branch.
        syncing = true; tabs[(int)tab].Checked = true; syncing = false;
        RebuildRows();
        timer.Start();
        Show();                                                         // 先露出来
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        // WinForms 没有直接让窗口成为前景窗口的入口,Windows 前台窗口限制保持交给 OS。
        TopMost = true; TopMost = false;                               // 借助置顶使窗口成为前景
        Activate();                                                     // 程序上让它高亮
        // 试玩期已结束就告诉用户
        if (Pro.TrialNoticePending && !Pro.Unlocked) { Pro.TrialNoticePending = false; BeginInvoke(new Action(() => Pro.LockedPrompt(null, this))); }
    }

    private void Sync()
    {
        syncing = true;
        // Stored values outside a slider's range are clamped before assignment, because setting
        // TrackBar.Value out of range throws.
        speed.Value = Math.Clamp((int)(L.Player.Speed * 100), speed.Minimum, speed.Maximum);
        bright.Value = Math.Clamp((int)(L.Player.Brightness * 100), bright.Minimum, bright.Maximum);
        flipH.Checked = L.Transform.FlipH; flipV.Checked = L.Transform.FlipV; rev.Checked = L.Transform.Reverse;
        smooth.Checked = LightPlayer.Smooth;
        // A stored clock value not in MinuteChoices gives index -1 (no selection). The handler at
        // 199 skips that case.
        idleClock.SelectedIndex = Array.IndexOf(KeyboardClock.MinuteChoices, LightPlayer.IdleClockMinutes(L.Id));
        // A stored idle value that is not one of the choices falls back to index 1, which is 2
        // minutes.
        int i = Array.IndexOf(IdleChoices, LightPlayer.IdleMinutes(L.Id)); idle.SelectedIndex = i < 0 ? 1 : i;
        var ol = L.Player.CurrentOverlay;
        overlay.SelectedIndex = ol == null ? 0 : overlay.Items.IndexOf(ol);
        ovSpeed.Value = Math.Clamp((int)(L.Player.OverlaySpeed * 100), ovSpeed.Minimum, ovSpeed.Maximum);
        ovGain.Value  = Math.Clamp((int)(L.Player.OverlayGain  * 100), ovGain.Minimum,  ovGain.Maximum);
        hint.Text = L10n.L("文件夹: {0}", L.Folder); Tip(hint, hint.Text);
        SyncLabels();
        syncing = false;
    }
    private void SyncLabels()
    {
        // Shows up to two decimals, so 125 becomes "1.25×" and 100 becomes "1×".
        speedVal.Text = $"{speed.Value / 100.0:0.##}×";
        brightVal.Text = $"{bright.Value}%";
    }

    /// <summary>闲置休眠的分钟选项,0 = 从不。</summary>
    private static readonly double[] IdleChoices = [1, 2, 3, 5, 10, 15, 20, 30, 45, 60, 0];

    /// <summary>列表行:分组标题、效果行。</summary>
    private abstract record Row;
    private sealed record Header(string Text) : Row;
    /// <summary>
    /// This is not a Row. It only lives in the overlay ComboBox, which uses ToString for the closed
    /// box text.
    /// </summary>
    private sealed record OvHeader(string Text)                         // 叠加下拉里分组的标题
    {
        public override string ToString() => Text;
    }
    private sealed record RItem(ReactiveEffect E) : Row;
    private sealed record GItem(GifEffect E) : Row;

    private void TabChanged(object? s, EventArgs e)
    {
        if (s is RadioButton r && r.Checked && !syncing)
        {
            tab = (Tab)r.Tag!;
            Settings.Set(L.P + "tab", (int)tab);
            RebuildRows();
        }
        foreach (var t in tabs) t.ForeColor = t.Checked ? Color.White : SystemColors.ControlText;
    }

    private void RebuildRows()
    {
        var q = search.Text.Trim();
        // An empty query matches everything. With English text, the translated effect title is
        // also searched.
        bool M(string n) => q.Length == 0 || n.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || (!L10n.Zh && L10n.FxTitle(n).Contains(q, StringComparison.CurrentCultureIgnoreCase));   // 英文排列下按翻译过的名字也要搜得到
        var list = new List<Row>();
        if (tab == Tab.Ambient)
        {
            var used = new HashSet<string>();
            foreach (var (h, names) in ReactiveEffect.AmbientGroups)
            {
                var items = new List<ReactiveEffect>();
                foreach (var n0 in names)
                {
                    // 家族按家族名搜得到(下拉框显示的就是这个名字),
                    // 列表里放的是当前选中的那个变体。搜变体本身的名字也保留
                    if (ReactiveEffect.Family(n0) is (var fam, var base_, _))
                    {
                        // A family matches on its base name, its translated base name, or any
                        // variant name. The row shown is the variant currently chosen for that
                        // family.
                        if (!(M(base_) || (!L10n.Zh && M(L10n.L(base_))) || ReactiveEffect.Variants(fam).Any(x => M(x.Name)))) continue;
                        var want = L.ChosenVariant(fam);
                        if (L.Reactives.FirstOrDefault(r0 => r0.Ambient && r0.Name == want) is { } found)
                            items.Add(found);
                    }
                    else if (M(n0) && L.Reactives.FirstOrDefault(r0 => r0.Ambient && r0.Name == n0) is { } r)
                        items.Add(r);
                }
                if (items.Count > 0) { list.Add(new Header(h)); list.AddRange(items.Select(x => new RItem(x))); used.UnionWith(names); }
            }
        }
        else if (tab == Tab.Reactive)
        {
            var used = new HashSet<ReactiveEffect>();
            foreach (var (h, names) in ReactiveEffect.ReactiveGroups)
            {
                var items = names.Where(M).Select(n => L.Reactives.FirstOrDefault(r => !r.Ambient && r.Name == n)).Where(x => x != null).ToList();
                if (items.Count > 0) { list.Add(new Header(h)); list.AddRange(items.Select(x => new RItem(x!))); used.UnionWith(items!); }
            }
            // Non-ambient reactives that belong to no group are listed under "other", so none
            // disappears from the list.
            var stray = L.Reactives.Where(x => !x.Ambient && !used.Contains(x) && M(x.Name)).ToList();
            if (stray.Count > 0) { list.Add(new Header("其他")); list.AddRange(stray.Select(x => new RItem(x))); }
        }
        else
        {
            var builtin = L.Effects.Where(x => x.Builtin && (M(x.Title) || M(x.Name) || (!L10n.Zh && M(L10n.L(x.Title))))).ToList();   // 翻译过的名字搜英文也要搜得到
            var mine = L.Effects.Where(x => !x.Builtin && (M(x.Title) || M(x.Name))).ToList();
            if (builtin.Count > 0) { list.Add(new Header("内置")); list.AddRange(builtin.Select(x => new GItem(x))); }
            if (mine.Count > 0) { list.Add(new Header("我的")); list.AddRange(mine.Select(x => new GItem(x))); }
        }
        rows = list;

        // GIF 专属的两排在别的页上隐藏。
        bool g = tab == Tab.Gif;
        gifBar.Visible = hint.Visible = g;
        // The list is shortened on the Gif tab to make room for the folder buttons and hint below
        // it.
        this.list.Height = g ? 410 : 460;
        hint.Text = L10n.L("文件夹: {0}", L.Folder); Tip(hint, hint.Text);

        // 选中行不会自动滚进视野,所以换页时顺手把它滚过去(否则只能鼠标滚轮翻到它)

        syncing = true;
        this.list.BeginUpdate();
        this.list.Items.Clear();
        foreach (var r in rows) this.list.Items.Add(r);
        this.list.EndUpdate();
        // Rows are matched by reference to the effect the player holds. A reactive row and a GIF
        // row are checked against different player fields.
        int selIdx = rows.FindIndex(x => x is RItem i ? ReferenceEquals(i.E, L.Player.CurrentReactive)
                                        : x is GItem gx && ReferenceEquals(gx.E, L.Player.Current));
        // With nothing playing the list shows no selection, even if a matching row exists.
        this.list.SelectedIndex = L.Player.Playing ? selIdx : -1;
        // Scrolls so the selected row sits two rows below the top, for example index 9 gives
        // TopIndex 7.
        if (selIdx >= 0) this.list.TopIndex = Math.Max(0, selIdx - 2);
        syncing = false;
    }

    private Bitmap ThumbOf(ReactiveEffect e)
        => thumbs.TryGetValue(e, out var t) ? t
            : thumbs[e] = KeyMap.Thumbnail(e.DemoFrame(L.Keys)!, L.Keys, 110, 40);

    private void DrawRow(object? s, DrawItemEventArgs e)
    {
        // DrawItem can arrive with -1 or an index beyond rows while items are being replaced.
        if (e.Index < 0 || e.Index >= rows.Count) return;
        var row = rows[e.Index];
        var g = e.Graphics; var b = e.Bounds;
        if (row is Header h)
        {
            using var bg = new SolidBrush(list.BackColor); g.FillRectangle(bg, b);
            using var font = new Font(Font, FontStyle.Bold);
            TextRenderer.DrawText(g, L10n.Dotted(h.Text), font, new Rectangle(b.X + 6, b.Y + 4, b.Width, b.Height - 4),
                Color.Gray, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            return;
        }
        bool sel = (e.State & DrawItemState.Selected) != 0;
        using (var bg = new SolidBrush(sel ? Theme.Sel : list.BackColor)) g.FillRectangle(bg, b);
        var img = row is RItem ri ? ThumbOf(ri.E) : ((GItem)row).E.Thumb;
        if (img != null) g.DrawImage(img, b.X + 6, b.Y + 5, 110, 40);
        // Family rows show the family title plus the variant count and current variant. Other
        // non-ambient rows add a blurb on a second line when one exists.
        string title = row is RItem r
            ? (ReactiveEffect.Family(r.E.Name) is (var famKey, var famTitle, var famLabel)
                ? $"{L10n.L(famTitle)}\n{L10n.L("{0} 种配色 · 当前{1}", ReactiveEffect.Variants(famKey).Length, L10n.Dotted(famLabel))}"
                : !r.E.Ambient && ReactiveEffect.Blurbs.TryGetValue(r.E.Name, out var blurb)
                    ? L10n.FxTitle(r.E.Name) + "\n" + L10n.L(blurb)
                    : L10n.FxTitle(r.E.Name))
            : (((GItem)row).E.IsStatic ? L10n.L("{0}  (静态)", L10n.L(((GItem)row).E.Title)) : L10n.L(((GItem)row).E.Title));
        // 锁着的 Pro 效果画一个标签
        if (row is RItem rl && Pro.Locked(rl.E)) Pro.DrawTag(g, b, list.Font);
        // The text splits at the first newline only, into a bold-size title and a smaller second
        // line.
        var parts = title.Split('\n', 2);
        var fg = sel ? Theme.Ink : ForeColor;
        if (parts.Length == 1)
            TextRenderer.DrawText(g, title, list.Font, new Rectangle(b.X + 126, b.Y, b.Width - 130, b.Height), fg,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        else using (var base_ = new Font(list.Font.FontFamily, list.Font.Size - 1.5f))
        { TextRenderer.DrawText(g, parts[0], list.Font, new Rectangle(b.X + 126, b.Y + 5, b.Width - 130, b.Height / 2 - 3), fg, TextFormatFlags.Left | TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis);
          TextRenderer.DrawText(g, parts[1], base_, new Rectangle(b.X + 126, b.Y + b.Height / 2 + 1, b.Width - 130, b.Height / 2 - 4),
            sel ? Theme.Mute : Color.Gray, TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.EndEllipsis); }
    }

    /// <summary>"配色"只在播放变体的效果家族时出现。下拉内容只在家族变了时才换,同家族内不重建。</summary>
    private string? paletteFamily;
    private void UpdatePalette()
    {
        var r0 = L.Player.Playing ? L.Player.CurrentReactive : null;
        var fam = r0 != null ? ReactiveEffect.Family(r0.Name) : null;
        paletteLbl.Visible = palette.Visible = fam != null;
        if (fam == null) return;
        syncing = true;
        // The items are rebuilt only when the family changes. Within one family only the selection
        // moves, so an open dropdown keeps its list.
        if (paletteFamily != fam.Value.Item1)
        {
            paletteFamily = fam.Value.Item1;
            palette.Items.Clear();
            foreach (var v in ReactiveEffect.Variants(paletteFamily)) palette.Items.Add(v);
        }
        palette.SelectedItem = r0;
        syncing = false;
    }

    private void DrawPaletteItem(object? s, DrawItemEventArgs e)
    {
        e.DrawBackground();
        if (e.Index < 0 || palette.Items[e.Index] is not ReactiveEffect r) return;
        if (!swatches.TryGetValue(r.Name, out var colors)) swatches[r.Name] = colors = ReactiveEffect.SampleHues(r, L.Keys);
        // The 64 px strip is shared equally among the sampled colours, for example 8 colours at 8
        // px each. The extra 0.5 px overlaps neighbours so no seams show.
        var b = e.Bounds; float sw = 64f / colors.Length;
        for (int i = 0; i < colors.Length; i++) using (var br = new SolidBrush(colors[i]))
            e.Graphics.FillRectangle(br, b.X + 4 + i * sw, b.Y + 4, sw + 0.5f, b.Height - 8);
        string label = ReactiveEffect.Family(r.Name) is { } fam ? L10n.Dotted(fam.Item3) : L10n.FxTitle(r.Name);
        TextRenderer.DrawText(e.Graphics, label, e.Font,
            new Rectangle(b.X + 74, b.Y, b.Right - b.X - 74, b.Height), e.ForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        if (Pro.Locked(r)) Pro.DrawTag(e.Graphics, b, e.Font);
    }

    // 点已在播放的那行从头再播(放远处再看回来就能立刻重看,不用切走再切回来)
    private void RowClicked(object? s, MouseEventArgs e)
    {
        if (syncing || e.Button != MouseButtons.Left) return;
        int i = list.IndexFromPoint(e.Location);
        // Replay applies only to a click on the row that is already selected. A click that changes
        // the selection is handled by RowSelected.
        if (i < 0 || i >= rows.Count || i != list.SelectedIndex) return;
        // SelectedIndexChanged fires before MouseClick. A click that has just switched effects
        // also lands here, so within 0.5 s of a switch it is not treated as a replay.
        if (rows[i] is RItem item && L.Player.Playing && ReferenceEquals(L.Player.CurrentReactive, item.E)
            && Now.Seconds - switchedAt > 0.5 /* 刚经过 RowSelected(SelectedIndexChanged 先于 MouseUp)就不是重放 */)
            L.Player.Reselect();
    }

    private double switchedAt;     // 最近一次切换效果的时间
    private void RowSelected(object? s, EventArgs e)
    {
        if (syncing || list.SelectedIndex < 0) return;
        switch (rows[list.SelectedIndex])
        {
            case Header: list.ClearSelected(); return;
            case RItem { E: var r }:
                // 换到别的效果时记下时间,RowClicked 据此区分重放
                if (!L.Player.Playing || !ReferenceEquals(L.Player.CurrentReactive, r)) switchedAt = Now.Seconds;
                if (!L.Player.Playing || !ReferenceEquals(L.Player.CurrentReactive, r))
                    if (!L.Play(r)) { RebuildRows(); var f = ReactiveEffect.Family(r.Name); Pro.LockedPrompt(f?.Item2 ?? r.Name, this); }
                return;
            case GItem { E: var gif }:
                // Clicking the GIF that is already playing does not restart its animation.
                if (!L.Player.Playing || L.Player.Current != gif)              // 重复点已经在播的不重开动画
                    if (!L.Play(gif)) { RebuildRows(); Pro.LockedPrompt("GIF 导入", this); }
                return;
        }
    }

    private void DrawOverlayItem(object? s, DrawItemEventArgs e)
    {
        e.DrawBackground();
        if (e.Index < 0) return;
        var item = overlay.Items[e.Index];
        int x = e.Bounds.X + 4;
        if (item is OvHeader h)
        {
            using var font = new Font(overlay.Font, FontStyle.Bold);
            TextRenderer.DrawText(e.Graphics, L10n.Dotted(h.Text), font, new Rectangle(x, e.Bounds.Y, e.Bounds.Width - 4, e.Bounds.Height),
                Color.Gray, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            return;
        }
        // Effects are indented 12 px beyond headers so their group can be seen.
        if (item is ReactiveEffect) x += 12;                                 // 效果比分组标题再缩一格,看得出属于哪一类
        if (item is ReactiveEffect r)
        {
            if (!smallThumbs.TryGetValue(r, out var th))
                smallThumbs[r] = th = KeyMap.Thumbnail(r.DemoFrame(L.Keys)!, L.Keys, 60, 22);
            e.Graphics.DrawImage(th, x, e.Bounds.Y + (e.Bounds.Height - 22) / 2); x += 66;
        }
        TextRenderer.DrawText(e.Graphics, item is ReactiveEffect fx ? L10n.FxTitle(fx.Name) : L10n.L(item.ToString()!), overlay.Font,
            new Rectangle(x, e.Bounds.Y, e.Bounds.Right - x, e.Bounds.Height), e.ForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        // The tag is drawn only in the open list, not in the closed box's edit area. It appears
        // whenever the app is not unlocked, including during a trial.
        if (item is ReactiveEffect && !Pro.Unlocked && (e.State & DrawItemState.ComboBoxEdit) == 0) Pro.DrawTag(e.Graphics, e.Bounds, overlay.Font);
    }

    private void ChooseFolder()
    {
        using var d = new FolderBrowserDialog
        { SelectedPath = Directory.Exists(L.Folder) ? L.Folder : "", Description = L10n.L("选 GIF / PNG 灯效所在的文件夹") };
        if (d.ShowDialog(this) == DialogResult.OK)
        {
            L.Folder = d.SelectedPath;
            hint.Text = L10n.L("文件夹: {0}", L.Folder);
            Tip(hint, hint.Text);
        }
    }

    private void UpdatePro()
    {
        proLbl.Text = Pro.Unlocked ? L10n.L("Peldera Pro 已解锁") : Pro.TrialText;
        Tip(proLbl, proLbl.Text);
        proLbl.ForeColor = Pro.Unlocked ? Color.Gray : Color.DarkOrange;
        proBtn.Visible = !Pro.Unlocked;
    }

    private double? quietSince;

    private void Tick()
    {
        var p = L.Player;
        // Runs every 40 ms (25 Hz). The Pro line is refreshed while locked, so an unlock made
        // elsewhere shows here.
        if (!Pro.Unlocked) UpdatePro();                                  // Pro 可能在别的窗口安装/激活
        UpdatePalette();
        stopB.Text = p.Playing ? L10n.L("停止(回到板载灯效)")
            : L.LastName is string lastName ? L10n.L("恢复: {0}", L10n.FxTitle(lastName)) : L10n.L("停止(回到板载灯效)");
        Tip(stopB, stopB.Text);
        stopB.Enabled = p.Playing || L.LastName != null;

        // The preview mirrors the last frame sent to the keyboard while playing or in overlay-only
        // preview. Otherwise it is blank.
        kb.Colors = p.Playing || p.OverlayOnly ? p.LastSent ?? [] : [];
        kb.Invalidate();

        var c = p.CurrentReactive;
        // 只看叠加时 CurrentReactive 已经被收起了,状态行照样得说实话:在放什么以及另一段被收在哪
        string now = p.OverlayOnly ? L10n.L("只看叠加: {0}", p.CurrentOverlay is { } oo ? L10n.FxTitle(oo.Name) : L10n.L("无"))
            : c != null ? (c.Ambient ? L10n.L("氛围") : L10n.L("按键反应")) + " · " + L10n.FxTitle(c.Name)
            : p.Current != null ? L10n.L("GIF · {0} · {1} 帧", L10n.L(p.Current.Name), p.Current.FrameCount) : L10n.L("未播放");
        var parts = new List<string> { p.Playing || p.OverlayOnly ? now : L10n.L("已停止(键盘自己的灯效)") };
        if (p.IdlePaused) parts.Add(L10n.L("键盘闲置,暂停中"));
        if (p.Playing && c is { Music: true } && !p.IdlePaused)                     // 闲置暂停时不提示音频状态
        {
            var now2 = Now.Seconds;
            // quietSince marks when sound stopped being heard. For the first 2 s the status says
            // "listening", and only after that "no sound".
            if (AudioMeter.Shared.Hearing) quietSince = null; else quietSince ??= now2;
            parts.Add(L10n.L(quietSince is not { } q ? "♪ 正在跟随电脑播放的声音"
                : now2 - q < 2 ? "♪ 正在聆听电脑播放的声音…" : "♪ 没有检测到声音,放首歌试试"));
            // 点名因为没有音频会话而被跳过的应用
            string? idle = AudioMeter.Shared.ProcIdleApps;
            if (idle != null) parts.Add(L10n.L("♪ 勾选的软件（{0}）没在出声，音乐律动暂时没有声音输入", idle));
        }
        else quietSince = null;                                         // 不在听时归零:下一次开始时重新等满这 2 秒
        // 2.4G 接收器按名字 / 编号识别,断连提示用不同的文字
        bool rx = L.Board.Title.Contains("2.4G") || L.Board.Title.Contains("接收器") || L.Id.EndsWith("-rx") || L.Id.Contains("24g") || L.Id.Contains("-rx-");
        if (!p.Connected) if (p.Playing || p.OverlayOnly) parts.Add("⚠ " + (p.OfflineNote is { } note ? L10n.Msg(note) : L10n.L(rx ? "接收器未连接" : "键盘灯光口没连上：确认拨到有线档、重插数据线、关掉官方驱动")));
        string[] flip = new[] { L.Transform.FlipH ? "水平翻转" : null, L.Transform.FlipV ? "垂直翻转" : null, L.Transform.Reverse ? "倒放" : null }.Where(x => x != null).Select(x => L10n.L(x!)).ToArray();
        if (flip.Length > 0) parts.Add(string.Join(Lights.ListSep, flip));
        // 只看叠加时叠加本来就是主景,再报一遍“叠加 …”只会重复
        if (p.CurrentOverlay is { } ov) { if (c?.Ambient ?? true) if (!p.OverlayOnly) parts.Add(L10n.L("叠加 {0}", L10n.FxTitle(ov.Name))); }
        status.Text = string.Join("  ·  ", parts);
        Tip(status, status.Text);

        // “叠加”下拉说的是播放时再加一层(GIF / 氛围);放按键反应时 GIF 就是主景。
        bool canOverlay = p.OverlayOnly || (p.Playing && ((p.Current != null && c == null) || (c?.Ambient ?? false)));
        overlay.Enabled = canOverlay;                             // 放按键反应时没有叠加层可配
        // Overlay speed and gain stay disabled until an overlay is actually chosen.
        ovSpeed.Enabled = ovGain.Enabled = canOverlay && p.CurrentOverlay != null;
        ovOnly.Text = L10n.L(p.OverlayOnly ? "退出叠加预览" : "只看叠加效果");
    }
}
