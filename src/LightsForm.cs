/*
 * Builds the lighting window for one device, held in `L`, and connects its controls to `L` and its
 * player. The constructor places every control at fixed pixel bounds and attaches the event
 * handlers. `ShowAndFocus` is the way to open the window: it calls `Sync`, picks a tab, rebuilds
 * the rows and starts the refresh timer. `Sync` and other code that sets control values themselves
 * raise the shared `syncing` flag, so handlers skip writing those values back. A user close only
 * hides the window and stops the timer.
 */
using System.Diagnostics;

namespace DeviceBattery;

/// <summary>灯效窗口 · 三个标签:氛围 / 按键反应 / GIF。</summary>
internal sealed partial class LightsForm : Form
{
    /// <summary>
    /// The lights object that every control reads from and writes to; it is set once, in the
    /// constructor.
    /// </summary>
    private readonly Lights L;
    /// <summary>
    /// The tab now shown; `RebuildRows` builds rows for it, and `TabChanged` saves it under `L.P +
    /// "tab"`.
    /// </summary>
    private Tab tab;
    private readonly RadioButton[] tabs;
    /// <summary>
    /// True while code sets control values itself; each change handler returns early when it is
    /// set, so syncing does not call `L.Play` or `Settings.Set`.
    /// </summary>
    private bool syncing;

    /// <summary>
    /// Called from the constructor, from `Pro.Changed`, and on every `Tick` while Pro is locked, so
    /// the trial countdown text stays current.
    /// </summary>
    void UpdatePro()
    {
        proLbl.Text      = Pro.Unlocked ? "Pro 已解锁 · " + Pro.Owner : Pro.TrialText;
        proLbl.ForeColor = Pro.Unlocked ? Color.Gray : Color.DarkOrange;
        proBtn.Visible   = !Pro.Unlocked;
    }
    /// <summary>
    /// The member order matches the `names` array below: `(Tab)i` when the buttons are built and
    /// `tabs[(int)tab]` in `ShowAndFocus` both depend on it.
    /// </summary>
    private enum Tab { Ambient, Reactive, Gif }

    public LightsForm(Lights lights)
    {
        L = lights;
        Text            = L.Title + " 灯效";
        Font            = new Font("Microsoft YaHei UI", 9f);
        AutoScaleMode   = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox     = false;
        StartPosition   = FormStartPosition.CenterScreen;
        ClientSize      = new Size(1072, 596);

        BackColor = Theme.Panel;
        ForeColor = Theme.Ink;

        Icon = Program.AppIcon;

        string[] names = { "氛围", "按键反应", "GIF" };
        // Each button stores its `Tab` in `Tag` for `TabChanged`; the buttons sit side by side at
        // x = 16, 116 and 216.
        tabs = names.Select((n, i) => new RadioButton {
            Text = n, Appearance = Appearance.Button, TextAlign = ContentAlignment.MiddleCenter,
            FlatStyle = FlatStyle.Flat,
            Bounds = new Rectangle(16 + i * 100, 14, 100, 30), Tag = (Tab)i,
        }).ToArray();
        foreach (var t in tabs)
        {
            t.FlatAppearance.CheckedBackColor = Theme.Sel;
            t.FlatAppearance.BorderColor      = Theme.LineSolid;
            // The radio buttons share one parent, so checking one unchecks the others, and
            // `TabChanged` runs for both buttons.
            t.CheckedChanged += TabChanged;
            Controls.Add(t);
        }

        search.Bounds = new Rectangle(16, 52, 300, 26);
        // Every edit to the search text refilters the list at once.
        search.TextChanged += (_, _) => RebuildRows();
        Controls.Add(search);

        list.Bounds     = new Rectangle(16, 84, 300, 460);
        // Header rows are 26 px high and effect rows 50 px, which fits the 40 px thumbnail that
        // `DrawRow` draws 5 px from the top; this reads `rows`, so `rows` must be assigned before
        // items are added.
        list.MeasureItem += (_, e) => e.ItemHeight = rows[e.Index] is Header ? 26 : 50;
        list.DrawItem    += DrawRow;
        list.SelectedIndexChanged += RowSelected;
        list.MouseClick           += RowClicked;
        Controls.Add(list);

        // GIF 标签的工具条(切换标签时显示/隐藏)
        gifBar.Bounds = new Rectangle(16, 500, 300, 28);
        {
            // Each button starts 6 px after the previous one, and labels longer than 3 characters
            // get a 96 px button instead of 76 px.
            int x = 0;
            // "Open folder" creates the folder first, so Explorer is always given a path that
            // exists.
            foreach (var (text, act) in new (string, Action)[] {
                ("打开文件夹", () => { Directory.CreateDirectory(L.Folder); Process.Start("explorer.exe", L.Folder); }),
                ("重新扫描", () => L.Scan()),
                ("更换…", ChooseFolder)})
            {
                var b = new Button { Text = text, Bounds = new Rectangle(x, 0, text.Length > 3 ? 96 : 76, 26) };
                b.Click += (_, _) => act();
                gifBar.Controls.Add(b); x += b.Width + 6;
            }
        }
        Controls.Add(gifBar);
        hint.Bounds = new Rectangle(16, 532, 300, 18);
        Controls.Add(hint);

        kb.Keys   = L.Keys;
        kb.Bounds = new Rectangle(336, 14, 720, 264);
        Controls.Add(kb);
        status.Bounds = new Rectangle(336, 290, 320, 22);
        Controls.Add(status);

        // 配色 —— 只给有配色的效果用
        paletteLbl.Bounds = new Rectangle(664, 291, 40, 22);
        paletteLbl.ForeColor = Color.DimGray;
        palette.Bounds      = new Rectangle(704, 287, 172, 26);
        palette.DrawMode    = DrawMode.OwnerDrawFixed;
        palette.DropDownStyle = ComboBoxStyle.DropDownList;
        palette.ItemHeight  = 20;
        palette.DrawItem   += DrawPaletteItem;
        // Only variant items react; if `L.Play` refuses one, `UpdatePalette` puts the selection
        // back on the effect that is playing before the lock prompt shows.
        palette.SelectedIndexChanged += (_, _) => { if (!syncing && palette.SelectedItem is ReactiveEffect v)
        {
            if (!L.Play(v)) { UpdatePalette(); Pro.LockedPrompt("这套配色", this); }
            else RebuildRows();
        }};
        Controls.Add(paletteLbl); Controls.Add(palette);

        stopB.Bounds = new Rectangle(886, 286, 170, 28);
        stopB.AutoEllipsis = true;
        // When playing, this stops and clears the list selection; otherwise it resumes the last
        // effect and rebuilds the rows so the list selects it again. `Tick` keeps the button text
        // in step.
        stopB.Click += (_, _) => { if (L.Player.Playing) { L.Stop(); list.ClearSelected(); } else { L.Resume(); RebuildRows(); } };
        Controls.Add(stopB);

        // 效果调节
        var grp = new GroupBox { Text = "效果调节", Bounds = new Rectangle(336, 322, 356, 222) };
        AddSlider(grp, "速度", speed, speedVal, 26);
        AddSlider(grp, "亮度", bright, brightVal, 62);
        flipH.Location = new Point(70, 100); flipV.Location = new Point(160, 100); rev.Location = new Point(250, 100);
        smooth.Location = new Point(70, 128);
        var idleLbl = new Label { Text = "闲置休眠", Location = new Point(10, 162), AutoSize = true, ForeColor = Color.DimGray };
        idle.Bounds = new Rectangle(70, 158, 90, 26);
        // Items match `IdleChoices` index for index, and the idle handler and `Sync` rely on that;
        // 0 is shown as "never".
        idle.Items.AddRange(IdleChoices.Select(m => m == 0 ? "从不" : $"{m} 分钟").ToArray<object>());
        var idleHint = new Label { Text = "没按键就暂停,让键盘休眠", Location = new Point(168, 162), AutoSize = true, ForeColor = Color.Gray };
        grp.Controls.AddRange(new Control[] { flipH, flipV, rev, smooth, idleLbl, idle, idleHint });
        Controls.Add(grp);

        // 按键叠加
        var ov = new GroupBox { Text = "按键叠加(叠在 GIF / 氛围效果上)", Bounds = new Rectangle(700, 322, 356, 222) };
        var ovLbl = new Label { Text = "效果", Location = new Point(10, 30), AutoSize = true, ForeColor = Color.DimGray };
        overlay.Bounds = new Rectangle(70, 26, 270, 30);
        overlay.Items.Add("无");
        // Groups follow `ReactiveGroups` order, and names with no matching overlay are dropped; a
        // group header is added only when at least one member exists.
        foreach (var (g, names2) in ReactiveEffect.ReactiveGroups)
        {
            var members = names2.Select(n => L.Overlays.FirstOrDefault(r => r.Name == n))
                                .Where(r => r is not null).ToList();
            if (members.Count == 0) continue;
            overlay.Items.Add(new OvHeader(g));
            foreach (var r in members) overlay.Items.Add(r);
        }
        // Overlays not placed in any group are collected under a trailing "其他" header.
        var rest = L.Overlays.Where(r => !overlay.Items.Contains(r)).ToList();   // 以后新加的,兜底不丢
        if (rest.Count > 0) { overlay.Items.Add(new OvHeader("其他")); foreach (var r in rest) overlay.Items.Add(r); }
        overlay.DrawItem += DrawOverlayItem;
        ov.Controls.AddRange(new Control[] { ovLbl, overlay });
        AddSlider(ov, "速度", ovSpeed, null, 68);
        AddSlider(ov, "亮度", ovGain, null, 104);
        ovOnly.Location = new Point(70, 144);
        ov.Controls.Add(ovOnly);
        Controls.Add(ov);

        // 底栏:Pro 状态 + 解锁
        proLbl.Bounds      = new Rectangle(336, 560, 540, 22);
        proLbl.ForeColor   = Color.DarkOrange;
        Controls.Add(proLbl);
        proBtn.Bounds = new Rectangle(886, 556, 170, 28);
        proBtn.Click += (_, _) => Pro.ShowActivate(this);
        Controls.Add(proBtn);

        // Runs through `UiSafe.Post` rather than inline, so it updates the labels, the list and
        // both dropdowns after a Pro state change.
        Pro.Changed += () => UiSafe.Post(this, () =>
        {
            UpdatePro();
            RebuildRows();                       // Pro 解锁/过期时,列表里的小锁即刻刷新
            list.Invalidate(); palette.Invalidate(); overlay.Invalidate();
        });

        // Only when the window is visible: `Sync` reverts the controls to what `L` now holds
        // before the prompt appears.
        L.TrialEnded += () => { if (Visible) { Sync(); RebuildRows(); Pro.LockedPrompt(null, this); } };
        UpdatePro();
        // These handlers are attached after this first `Sync`, and the `syncing` flag guards every
        // later sync.
        Sync();

        // 事件
        speed.ValueChanged  += (_, _) => { if (syncing) return; L.SetSpeed(speed.Value / 100.0); SyncLabels(); };
        // The range 5–200 maps to brightness 0.05–2.0, and the player's brightness on-screen
        // display is shown as the slider moves.
        bright.ValueChanged += (_, _) => { if (syncing) return; L.SetBright(bright.Value / 100.0); L.Player.ShowBrightOsd(); SyncLabels(); };
        EventHandler onFlip = (_, _) => {
            if (syncing) return;
            var tr = new Transform(flipH.Checked, flipV.Checked, rev.Checked);
            // Turning any flip or reverse on needs Pro or trial time left; when refused, `Sync`
            // resets the checkboxes to `L.Transform`. Turning all of them off is always allowed.
            if ((tr.FlipH || tr.FlipV || tr.Reverse) && !Pro.Unlocked && Pro.TrialLeft <= 0) { Sync(); Pro.LockedPrompt("翻转 / 倒放", this); return; }
            L.SetTransform(tr);
        };
        flipH.CheckedChanged += onFlip; flipV.CheckedChanged += onFlip; rev.CheckedChanged += onFlip;
        smooth.CheckedChanged += (_, _) => { if (!syncing) LightPlayer.Smooth = smooth.Checked; };
        idle.SelectedIndexChanged += (_, _) => { if (!syncing) Settings.Set(LightPlayer.IdleKey(L.Id), IdleChoices[idle.SelectedIndex]); };

        overlay.SelectedIndexChanged += (_, _) => {
            if (syncing) return;
            // Group headers in the overlay dropdown cannot be chosen: the selection returns to the
            // current overlay, or to index 0 ("无") if there is none.
            if (overlay.SelectedItem is OvHeader) { syncing = true; overlay.SelectedIndex = L.Player.CurrentOverlay is null ? 0 : overlay.Items.IndexOf(L.Player.CurrentOverlay); syncing = false; return; }
            if (overlay.SelectedItem is ReactiveEffect && !Pro.Unlocked && Pro.TrialLeft <= 0)
            { syncing = true; overlay.SelectedIndex = L.Player.CurrentOverlay is null ? 0 : overlay.Items.IndexOf(L.Player.CurrentOverlay); syncing = false; Pro.LockedPrompt("按键叠加", this); return; }
            // The "无" item is a string, so the `as` cast gives null and the overlay is cleared.
            L.SetOverlay(overlay.SelectedItem as ReactiveEffect);
        };
        // The overlay speed and gain values are stored as factors, e.g. 120 becomes 1.2, under
        // keys prefixed with `L.P`.
        ovSpeed.ValueChanged += (_, _) => { if (syncing) return; L.Player.OverlaySpeed = ovSpeed.Value / 100.0; Settings.Set(L.P + "ovSpeed", L.Player.OverlaySpeed); };
        ovGain.ValueChanged  += (_, _) => { if (syncing) return; L.Player.OverlayGain  = ovGain.Value  / 100.0; Settings.Set(L.P + "ovGain",  L.Player.OverlayGain);  };
        ovOnly.Click += (_, _) => {
            // Entering overlay-only mode needs Pro or trial time left; leaving it is always
            // allowed.
            if (!L.Player.OverlayOnly && !Pro.Unlocked && Pro.TrialLeft <= 0) { Pro.LockedPrompt("按键叠加", this); return; }
            L.Player.OverlayOnly = !L.Player.OverlayOnly;
            // If no overlay is chosen, the first one is applied and also selected in the dropdown,
            // so the preview has something to show.
            if (L.Player.OverlayOnly && L.Player.CurrentOverlay == null) { L.SetOverlay(L.Overlays[0]); overlay.SelectedIndex = overlay.Items.IndexOf(L.Overlays[0]); }
        };

        L.Changed += () => UiSafe.Post(this, RebuildRows);

        // The timer's 40 ms interval drives `Tick` about 25 times per second while the window is
        // shown.
        timer.Tick += (_, _) => Tick();
        FormClosing += (_, e) =>
        {
            // Only a user close is turned into hide plus a timer stop; other close reasons let the
            // form close.
            if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); timer.Stop(); }
        };
        Theme.Apply(this);
    }

    /// <summary>
    /// The label sits 4 px below the slider's top. The slider is 280 px wide without a value label,
    /// or 220 px to leave room for the value label at x 288.
    /// </summary>
    private void AddSlider(Control parent, string label, TrackBar tb, Label? val, int y)
    {
        parent.Controls.Add(new Label { Text = label, Location = new Point(10, y + 4), AutoSize = true, ForeColor = Color.DimGray });
        tb.Bounds = new Rectangle(64, y, val is null ? 280 : 220, 30); tb.AutoSize = false;
        parent.Controls.Add(tb);
        if (val is not null) { val.Bounds = new Rectangle(288, y + 4, 60, 20); val.ForeColor = Color.Gray; parent.Controls.Add(val); }
    }

    // ---- 打开并聚焦 ----

    public void ShowAndFocus()
    {
        // Runs first so the controls show `L`'s state before the tab is chosen and the rows are
        // built.
        Sync();
        // A current reactive effect picks the Ambient or Reactive tab by its `Ambient` flag; if
        // there is none, a current GIF picks the Gif tab; otherwise the saved tab is used.
        tab = L.Player.CurrentReactive is not null
            ? (L.Player.CurrentReactive.Ambient ? Tab.Ambient : Tab.Reactive)
            : L.Player.Current is not null ? Tab.Gif
            : (Tab)Settings.Int(L.P + "tab", 0);
        // Checked under `syncing`, so `TabChanged` neither saves nor rebuilds here but still
        // recolors the buttons.
        syncing = true; tabs[(int)tab].Checked = true; syncing = false;
        RebuildRows();
        timer.Start();
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        // Setting `TopMost` on and then off raises the window above others without leaving it
        // always on top.
        TopMost = true; TopMost = false;
        Activate();

        // 试用开始了还没提示过 → 这次打开时提示一次。
        if (Pro.TrialNoticePending && !Pro.Unlocked)
        {
            // The flag is cleared before the prompt, so the trial notice appears only once.
            Pro.TrialNoticePending = false;
            BeginInvoke(() => Pro.LockedPrompt(null, this));   // 窗口先显示出来
        }
    }

    private void Sync()
    {
        syncing = true;
        // Player values can lie outside the slider range, so they are clamped: a speed of 0.1
        // gives 10, which clamps to 25.
        speed.Value      = Math.Clamp((int)(L.Player.Speed * 100), speed.Minimum, speed.Maximum);
        bright.Value     = Math.Clamp((int)(L.Player.Brightness * 100), bright.Minimum, bright.Maximum);
        flipH.Checked    = L.Transform.FlipH;
        flipV.Checked    = L.Transform.FlipV;
        rev.Checked      = L.Transform.Reverse;
        smooth.Checked   = LightPlayer.Smooth;
        int ii = Array.IndexOf(IdleChoices, LightPlayer.IdleMinutes(L.Id));
        // An idle value not found in `IdleChoices` falls back to index 1, which is 2 minutes.
        idle.SelectedIndex = ii < 0 ? 1 : ii;
        // Index 0 is the "无" item.
        overlay.SelectedIndex = L.Player.CurrentOverlay is null ? 0 : overlay.Items.IndexOf(L.Player.CurrentOverlay);
        ovSpeed.Value    = Math.Clamp((int)(L.Player.OverlaySpeed * 100), ovSpeed.Minimum, ovSpeed.Maximum);
        ovGain.Value     = Math.Clamp((int)(L.Player.OverlayGain * 100), ovGain.Minimum, ovGain.Maximum);
        hint.Text        = "文件夹: " + L.Folder;
        SyncLabels();
        syncing = false;
    }

    private void SyncLabels()
    {
        // A value of 150 shows as "1.5×", and 100 shows as "1×".
        speedVal.Text  = $"{speed.Value / 100.0:0.##}×";
        brightVal.Text = $"{bright.Value}%";
    }

    private void TabChanged(object? s, EventArgs e)
    {
        // This runs for both the unchecked and the checked button; only the newly checked one,
        // outside syncing, saves the tab and rebuilds. The recolor below runs every time.
        if (s is RadioButton r && r.Checked && !syncing)
        {
            tab = (Tab)r.Tag!;
            Settings.Set(L.P + "tab", (int)tab);
            RebuildRows();
        }
        foreach (var t in tabs) t.ForeColor = t.Checked ? Color.White : SystemColors.ControlText;
    }
}
