using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace DeviceBattery;

sealed class SpeakerForm : Form {
    readonly Speaker sp;
    int col = 70;
    readonly Label offline = new() { ForeColor = Color.Firebrick, AutoSize = true, Location = new Point(16, 8) };

    readonly RadioButton[] eq;
    readonly ComboBox lightMode = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly TrackBar bright = new() { Minimum = 0, Maximum = 100, TickStyle = TickStyle.None, AutoSize = false };
    readonly TrackBar speed = new() { Minimum = 1, Maximum = 10, TickStyle = TickStyle.BottomRight, AutoSize = false };
    readonly Label brightVal = new() { AutoSize = true, ForeColor = Color.Gray };
    readonly Label speedVal = new() { AutoSize = true, ForeColor = Color.Gray };
    readonly Button lightColor = new() { FlatStyle = FlatStyle.Flat };
    readonly CheckBox smart = new() { Text = L10n.L("智能灯光(没有声音时自动熄灭)"), AutoSize = true };

    readonly CheckBox screenOn = new() { Text = L10n.L("屏幕开启"), AutoSize = true };
    readonly ComboBox theme = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly FlowLayoutPanel presets = new() { AutoScroll = true };
    readonly Button screenColor = new() { FlatStyle = FlatStyle.Flat };
    readonly CheckBox[] rotation;
    readonly TextBox text = new() { PlaceholderText = L10n.L("最多约 16 个汉字 / 48 个英文字符") };
    readonly ComboBox textEffect = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly ComboBox textAlign = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly ComboBox textScroll = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly CheckBox textLarge = new() { Text = L10n.L("大字号"), AutoSize = true };
    readonly Button uploadBtn = new() { Text = L10n.L("上传自定义图片…"), AutoSize = true };
    readonly ProgressBar progress = new() { Visible = false };

    readonly CheckBox lyrics = new() { Text = L10n.L("在屏幕上显示正在播放的歌词"), AutoSize = true };
    readonly Label song = new() { AutoEllipsis = true, ForeColor = Color.Gray };
    readonly ComboBox lyricAnim = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly CheckBox lyricLarge = new() { Text = L10n.L("大字号"), AutoSize = true };
    readonly CheckBox voice = new() { Text = L10n.L("提示音(语音播报)"), AutoSize = true };

    /// <summary>
    /// Controls that are disabled whenever the speaker is absent or its settings have not finished
    /// loading.
    /// </summary>
    readonly List<Control> needDevice = [];
    readonly System.Windows.Forms.Timer debounce = new() { Interval = 80 };
    Action? pending;
    string presetKey = "";
    bool syncing;

    public SpeakerForm(Speaker sp) {
        this.sp = sp;
        Text = L10n.L("K20 GT 音箱"); Font = L10n.UiFont(9); Icon = Program.AppIcon;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(1010, 650);
        BackColor = Theme.Panel; ForeColor = Theme.Ink;
        Controls.Add(offline);
        // 左栏标签都写在这儿;列宽自动取「最长标签 + 18px」,英文不会顶到控件
        col = L10n.Zh ? 70 : Math.Max(70, new[] {"效果","亮度","速度","颜色","换行动画","显示","图片","轮换分类","文字",L10n.Zh?"时间":"时钟" }
            .Select(x => TW(L10n.L(x))).Max() + 18);
        // The extra width the label column took. Right-side controls shift by it, and widths
        // shrink by it, so they keep their right edges.
        int d = col - 70;

        var eqBox = Box(L10n.L("音效"), 16, 30, 440, 66);
        eq = K20.EqModes.Select((n, i) => new RadioButton {
            Text = L10n.L(n), AutoEllipsis = true, Appearance = Appearance.Button, TextAlign = ContentAlignment.MiddleCenter,
            Bounds = new(12 + i * 140, 24, 134, 30), Tag = i
        }).ToArray();
        // CheckedChanged fires for the button being unchecked too, so only the newly checked one
        // sends.
        foreach (var r in eq) { r.CheckedChanged += (s, _) => { if (!syncing && ((RadioButton)s!).Checked) sp.SetEq((int)((RadioButton)s).Tag!); }; eqBox.Controls.Add(r); }

        var lightBox = Box(L10n.L("灯光"), 16, 104, 440, 268);
        Row(lightBox, "效果", 26, lightMode, 200);
        lightMode.Items.Add(L10n.L("关闭灯光")); lightMode.Items.AddRange(K20.LightModes.Select(m => L10n.L(m)).ToArray());
        lightMode.SelectedIndexChanged += (_, _) => { if (!syncing) sp.SetLightMode(lightMode.SelectedIndex); };
        Row(lightBox, "亮度", 64, bright, 300 - d); brightVal.Location = new(380, 68); lightBox.Controls.Add(brightVal);
        Row(lightBox, "速度", 102, speed, 300 - d); speedVal.Location = new(380, 106); lightBox.Controls.Add(speedVal);
        bright.ValueChanged += (_, _) => { brightVal.Text = bright.Value.ToString(); if (!syncing) Later(() => sp.SetLightDetail(bright.Value, null)); };
        speed.ValueChanged += (_, _) => { speedVal.Text = speed.Value.ToString(); if (!syncing) Later(() => sp.SetLightDetail(null, speed.Value)); };
        Row(lightBox, "颜色", 146, lightColor, 44); lightColor.Click += (_, _) => PickColor(lightColor.BackColor, c => sp.SetLightColor(c.R, c.G, c.B));
        Swatches(lightBox, 140 + d, 146, (r, g, b) => sp.SetLightColor(r, g, b));
        smart.Location = new(col, 188); smart.CheckedChanged += (_, _) => { if (!syncing) sp.SetSmartLight(smart.Checked); }; lightBox.Controls.Add(smart);
        var note = new Label { Text = L10n.L("亮度在「幻彩逐浪 / 炫彩漾波」下不可调;速度只对「幻彩逐浪 / 氛围呼吸」有效"), Location = new(col, L10n.Zh ? 220 : 214), AutoSize = true, MaximumSize = new(360 - d, 0), ForeColor = Color.Gray };
        lightBox.Controls.Add(note);

        var otherBox = Box(L10n.L("其他"), 16, 380, 440, 260);
        lyrics.Location = new(col, 28); lyrics.CheckedChanged += (_, _) => { if (!syncing) sp.SetLyrics(lyrics.Checked); }; otherBox.Controls.Add(lyrics);
        song.Bounds = new(col, 54, 360 - d, 20); otherBox.Controls.Add(song);
        Row(otherBox, "换行动画", 82, lyricAnim, 130);
        lyricAnim.Items.AddRange(K20.LyricAnims.Select(a => L10n.L(a.Item2)).ToArray());
        // A negative index means no selection, and nothing is sent then.
        lyricAnim.SelectedIndexChanged += (_, _) => { if (!syncing && lyricAnim.SelectedIndex >= 0) sp.SetLyricAnim(K20.LyricAnims[lyricAnim.SelectedIndex].Item1); };
        lyricLarge.Location = new(210 + d, 84); lyricLarge.CheckedChanged += (_, _) => { if (!syncing) sp.SetLyricLarge(lyricLarge.Checked); }; otherBox.Controls.Add(lyricLarge);
        voice.Location = new(col, 124); voice.CheckedChanged += (_, _) => { if (!syncing) sp.SetVoice(voice.Checked); }; otherBox.Controls.Add(voice);
        var off = new Button { Text = L10n.L("关闭音箱…"), AutoSize = true, Location = new(col, 160) };
        off.Click += (_, _) => { if (MessageBox.Show(this, L10n.L("关机后要按音箱上的电源键才能重新开。"), L10n.L("关闭 K20 GT 音箱?"), MessageBoxButtons.OKCancel) == DialogResult.OK) sp.Shutdown(); };
        otherBox.Controls.Add(off); needDevice.Add(off);

        var screenBox = Box(L10n.L("屏幕"), 470, 30, 524, 610);
        screenOn.Location = new(col, 26); screenOn.CheckedChanged += (_, _) => { if (!syncing) { var on = screenOn.Checked; sp.SetScreen(s => s.ScreenOn = on); } }; screenBox.Controls.Add(screenOn);
        Row(screenBox, "显示", 56, theme, 200);
        theme.Items.AddRange(K20.Themes.Select(t => L10n.L(t)).ToArray()); theme.Items.Add(L10n.L("自定义文字"));
        theme.SelectedIndexChanged += (_, _) => {
            if (syncing) return; int i = theme.SelectedIndex;
            // Choosing a picture theme also turns the screen on and leaves custom-text mode.
            if (i < K20.Themes.Length) sp.SetScreen(s => { s.ScreenOn = true; s.ScreenMode = 0; s.Theme = i; });
            else ApplyText();
        };
        screenBox.Controls.Add(new Label { Text = L10n.L("图片"), Location = new(10, 94), AutoSize = true, ForeColor = Color.DimGray });
        presets.Bounds = new(col, 92, 444 - d, 200); screenBox.Controls.Add(presets);
        Row(screenBox, "颜色", 302, screenColor, 44); screenColor.Click += (_, _) => PickColor(screenColor.BackColor, c => sp.SetScreen(s => s.ScreenColor = (c.R, c.G, c.B)));
        Swatches(screenBox, 140 + d, 302, (r, g, b) => sp.SetScreen(s => s.ScreenColor = (r, g, b)));
        screenBox.Controls.Add(new Label { Text = L10n.L("轮换分类"), Location = new(10, 344), AutoSize = true, ForeColor = Color.DimGray });
        // With col 70, (514-70)/3 is 148, capped to 140. Wider English labels narrow the columns.
        int rw = Math.Min(140, (514 - col) / 3);  // 三列轮换分类,列宽随左栏
        rotation = K20.Themes.Select((n, i) => new CheckBox { Text = L10n.L(n), AutoSize = L10n.Zh, AutoEllipsis = !L10n.Zh,
            Size = new(rw - 4, 22), Location = new(col + i % 3 * rw, 342 + i / 3 * 24) }).ToArray();
        if (!L10n.Zh) { var tip = new ToolTip(); foreach (var c in rotation) tip.SetToolTip(c, c.Text); }
        foreach (var c in rotation) { c.CheckedChanged += (_, _) => { if (!syncing) sp.SetThemeRotation([.. rotation.Select(x => x.Checked)]); }; screenBox.Controls.Add(c); }
        Row(screenBox, "文字", 424, text, 330 - d);
        var show = new Button { Text = L10n.L("显示到屏幕"), AutoSize = true, Location = new(408, 422) };
        show.Click += (_, _) => ApplyText(); screenBox.Controls.Add(show);
        // Suppressing the key stops the single-line box from beeping on Enter.
        text.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { ApplyText(); e.SuppressKeyPress = true; } };
        textEffect.Items.AddRange([L10n.L("静态"), L10n.L("滚动")]); textAlign.Items.AddRange([L10n.L("左对齐"), L10n.L("居中"), L10n.L("右对齐"), L10n.L("两端对齐")]);
        textScroll.Items.AddRange([L10n.L("从左往右"), L10n.L("从右往左")]);
        textEffect.Bounds = new(col, 456, 80, 26); textAlign.Bounds = new(156 + d, 456, 96, 26); textScroll.Bounds = new(258 + d, 456, 100, 26);
        textLarge.Location = new(368 + d, 459);
        // Each drop-down opens wide enough for its longest item plus 24 px, even when the box
        // itself is narrower.
        foreach (var c in new[] { textEffect, textAlign, textScroll }) c.DropDownWidth = Math.Max(c.Width, c.Items.Cast<object>().Max(x => TW(x.ToString()!)) + 24);
        screenBox.Controls.AddRange([textEffect, textAlign, textScroll, textLarge]);
        screenBox.Controls.Add(new Label { Text = L10n.L("图片"), Location = new(10, 500), AutoSize = true, ForeColor = Color.DimGray });
        uploadBtn.Location = new(col, 494); uploadBtn.Click += (_, _) => ChooseImage(); screenBox.Controls.Add(uploadBtn);
        // In English, the bar starts past the upload button's measured text so it does not overlap
        // the wider button.
        progress.Bounds = new(L10n.Zh ? 220 : Math.Max(220 + d, col + TW(uploadBtn.Text) + 30), 498, 200, 18);
        screenBox.Controls.Add(progress);
        screenBox.Controls.Add(new Label { Text = L10n.Zh ? "时间" : L10n.L("时钟"), Location = new(10, 542), AutoSize = true, ForeColor = Color.DimGray });
        var time = new Button { Text = L10n.L("同步电脑时间"), AutoSize = true, Location = new(col, 536) };
        time.Click += (_, _) => sp.SyncTime(); screenBox.Controls.Add(time);

        needDevice.AddRange(eq);
        needDevice.AddRange(new Control[] { lightMode, bright, speed, lightColor, smart, screenOn, theme, screenColor, text, uploadBtn, voice, lyrics, presets });
        needDevice.AddRange(rotation);
        // The timer is stopped first so each queued action runs once, and it is cleared after it
        // runs.
        debounce.Tick += (_, _) => { debounce.Stop(); pending?.Invoke(); pending = null; };
        // Updates are skipped while the form is hidden. ShowAndFocus catches up when it is shown
        // again.
        sp.Changed += () => { if (Visible) UpdateUI(); };
        // 关窗只隐藏,保持后台
        FormClosing += (_, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
        Theme.Apply(this);
    }

    GroupBox Box(string title, int x, int y, int w, int h) { var gb = new GroupBox { Text = title, Bounds = new(x, y, w, h) }; Controls.Add(gb); return gb; }

    /// <summary>
    /// Measures at the current DPI and converts back to 96-DPI units, because layout is written at
    /// 96 DPI and scaled by the form. For example, 150 px at 144 DPI gives 100. Below 96 DPI no
    /// scaling up is done.
    /// </summary>
    int TW(string t) => (int)Math.Ceiling(TextRenderer.MeasureText(t, Font).Width * 96d / Math.Max(96, this.DeviceDpi));

    void Row(Control parent, string label, int y, Control c, int w) {
        parent.Controls.Add(new Label { Text = L10n.L(label), Location = new(10, y + 4), AutoSize = true, ForeColor = Color.DimGray });
        // Trackbars and buttons get fixed heights; other controls keep their own.
        c.Bounds = new(col, y, w, c is TrackBar ? 32 : c is Button ? 26 : c.Height);
        parent.Controls.Add(c);
    }

    void Swatches(Control parent, int x, int y, Action<byte, byte, byte> pick) {
        foreach (var (n, r, g, b) in K20.Colors) {
            var b2 = new Button {
                Bounds = new(x, y + 2, 22, 22), BackColor = Color.FromArgb(r, g, b), FlatStyle = FlatStyle.Flat
            };
            b2.FlatAppearance.BorderColor = Color.Silver;
            new ToolTip().SetToolTip(b2, L10n.L(n));
            b2.Click += (_, _) => pick(r, g, b);
            parent.Controls.Add(b2); needDevice.Add(b2); x += 28;
        }
    }

    /// <summary>
    /// Only the newest action is kept: a call made within 80 ms of the last one replaces the queued
    /// action. Restarting the timer means it fires only after the trackbar has been still for 80
    /// ms.
    /// </summary>
    void Later(Action a) { pending = a; debounce.Stop(); debounce.Start(); }

    void PickColor(Color cur, Action<Color> set) {
        using var d = new ColorDialog { Color = cur, FullOpen = true };
        if (d.ShowDialog(this) == DialogResult.OK) set(d.Color);
    }

    void ApplyText() => sp.SetText(text.Text, textEffect.SelectedIndex == 1, Math.Max(0, textAlign.SelectedIndex), Math.Max(0, textScroll.SelectedIndex), textLarge.Checked);

    /// <summary>
    /// UpdateUI runs first so the form opens showing the cached state, then Reload asks the device
    /// for fresh values.
    /// </summary>
    public void ShowAndFocus() { UpdateUI(); sp.Reload(); Show(); if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; Activate(); }

    void UpdateUI() {
        if (!IsHandleCreated && !Visible) return;
        var s = sp.State; bool here = sp.IsPresent; bool ready = sp.Loaded && here;
        // Every change handler checks this flag, so writing device state into the controls below
        // does not send the same values back to the speaker.
        syncing = true;
        offline.Visible = !ready; offline.Text = L10n.L(here ? "正在读取音箱设置…" : "音箱未连接");
        for (int i = 0; i < eq.Length; i++) eq[i].Checked = s.EqMode == i;
        lightMode.SelectedIndex = Math.Clamp(s.LightMode, 0, lightMode.Items.Count - 1);
        // Brightness and speed are only usable in the listed mode numbers. Other modes show a dash
        // instead of a value.
        bool canBright = !new[] { 0, 2, 5 }.Contains(s.LightMode);
        bool canSpeed = s.LightMode is 2 or 3;
        // While the user is dragging the thumb, device updates would pull it back, so it is left
        // alone until released.
        if (!bright.Capture) bright.Value = Math.Clamp(s.Brightness, 0, 100);
        if (!speed.Capture) speed.Value = Math.Clamp(s.SpeedLevel, 1, 10);
        brightVal.Text = canBright ? bright.Value.ToString() : "—"; speedVal.Text = canSpeed ? speed.Value.ToString() : "—";
        lightColor.BackColor = Color.FromArgb(s.Color.Item1, s.Color.Item2, s.Color.Item3);
        smart.Checked = s.SmartLight; screenOn.Checked = s.ScreenOn;
        // Custom-text mode maps to the extra item appended after the themes.
        theme.SelectedIndex = s.ScreenMode == 1 ? K20.Themes.Length : Math.Clamp(s.Theme, 0, K20.Themes.Length - 1);
        screenColor.BackColor = Color.FromArgb(s.ScreenColor.Item1, s.ScreenColor.Item2, s.ScreenColor.Item3);
        for (int i = 0; i < rotation.Length; i++) rotation[i].Checked = s.ThemeOn[i];
        // While the box has focus, its text and options are not overwritten, so typing survives
        // device refreshes.
        if (!text.Focused) {
            text.Text = s.Text; textEffect.SelectedIndex = s.TextDynamic ? 1 : 0;
            textAlign.SelectedIndex = Math.Min(s.TextAlign, 3); textScroll.SelectedIndex = Math.Min(s.TextScroll, 1);
            textLarge.Checked = s.TextLarge;
        }
        if (sp.Uploading is int pct) {
            progress.Visible = true; progress.Value = Math.Clamp(pct, 0, 100);
            uploadBtn.Text = L10n.L("上传中 {0}%", pct);
        } else { progress.Visible = false; uploadBtn.Text = L10n.L("上传自定义图片…"); }
        lyrics.Checked = sp.LyricsEnabled;
        song.Text = sp.NowPlayingLine ?? (sp.LyricsEnabled ? L10n.L("没有在播放") : "");
        song.Visible = sp.LyricsEnabled;
        int li = Array.FindIndex(K20.LyricAnims, a => a.Item1 == s.LyricAnim);
        // An animation code not in the list selects a fixed default entry, so the box never stays
        // empty.
        lyricAnim.SelectedIndex = li < 0 ? 6 : li;
        lyricLarge.Checked = s.LyricSize != 0;
        lyricAnim.Enabled = lyricLarge.Enabled = ready && sp.LyricsEnabled;
        voice.Checked = s.Voice;
        foreach (var c in needDevice) c.Enabled = ready;
        // This must come after the loop above, which would otherwise re-enable these for modes
        // where they have no effect.
        bright.Enabled = ready && canBright; speed.Enabled = ready && canSpeed;
        // Uploads cannot be started while one is in progress.
        uploadBtn.Enabled = ready && sp.Uploading == null;
        // The presets are rebuilt only when an input to their thumbnails or enabled state changes.
        // Theme is clamped to 0..8 because it indexes ThemeIndex.
        string key = $"{s.ScreenMode} {s.Theme} {s.ThemeIndex[Math.Clamp(s.Theme, 0, 8)]} {s.ScreenColor} {sp.Uploading == null} {ready}";
        if (key != presetKey) { presetKey = key; RebuildPresets(s, ready && sp.Uploading == null); }
        syncing = false;
    }

    void RebuildPresets(K20State s, bool enabled) {
        presets.SuspendLayout();
        // The old thumbnails are disposed before clearing, because they are rebuilt on every key
        // change.
        foreach (Control c in presets.Controls) c.Dispose();
        presets.Controls.Clear();
        presets.Visible = s.ScreenMode == 0;
        if (s.ScreenMode == 0) {
            int sel = s.ThemeIndex[Math.Clamp(s.Theme, 0, 8)];
            var tint = Color.FromArgb(s.ScreenColor.Item1, s.ScreenColor.Item2, s.ScreenColor.Item3);
            if (tint.R + tint.G + tint.B < 40) tint = Color.White;          // 黑色图标会和黑底看不见
            for (int slot = 0; slot < K20.PresetCounts[Math.Clamp(s.Theme, 0, 8)]; slot++) {
                var src = K20.Preset(s.Theme, slot, "preview");
                // Slot 1 of theme 8 shows a text label when there is no preview image for it.
                var pv = Thumb(src, tint, s.Theme == 8 && slot == 1 && src == null ? L10n.L("我上传的图片") : null);
                // Thumb draws into its own new bitmap, so the preview source can be released here.
                src?.Dispose();
                // Copies for the click handler, so it does not depend on the loop variable or on
                // the state object.
                int slotN = slot, themeN = s.Theme;
                var p = new PictureBox {
                    Image = pv, Size = new(212, 30), SizeMode = PictureBoxSizeMode.StretchImage, Margin = new(2),
                    Cursor = Cursors.Hand, BorderStyle = BorderStyle.None, Padding = new(2),
                    BackColor = slot == sel ? Theme.Sel : Color.Transparent, Enabled = enabled
                };
                new ToolTip().SetToolTip(p, s.Theme == 8 ? L10n.L(slot == 0 ? "出厂图标" : "上次上传的自定义图片") : L10n.L("第 {0} 张", slot + 1));
                p.Click += (_, _) => sp.SelectPreset(themeN, slotN);
                presets.Controls.Add(p);
            }
        }
        presets.ResumeLayout();
    }

    // 图片填成一行条;按音箱里当前显示色给图标上色
    static Bitmap Thumb(Image? src, Color tint, string? label) {
        var bmp = new Bitmap(256, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp)) {
            g.Clear(Color.Black);
            // Nearest-neighbour scaling keeps hard pixel edges, so the brightness threshold below
            // gives clean icon shapes.
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            if (src != null) g.DrawImage(src, 0, 0, 256, 32);
            if (label != null) TextRenderer.DrawText(g, label, L10n.UiFont(12), new Rectangle(0, 0, 256, 32), Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        var data = bmp.LockBits(new Rectangle(0, 0, 256, 32), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        byte[] px = new byte[256 * 32 * 4];
        Marshal.Copy(data.Scan0, px, 0, px.Length);
        // The bitmap's memory is laid out B, G, R, A, so the tint is written in that order. Any
        // pixel whose channels sum above 90 becomes the tint at full opacity, and darker pixels
        // stay black. For example, (40,30,20) sums to 90 and stays, while (50,30,20) sums to 100
        // and is recoloured.
        for (int i = 0; i < px.Length; i += 4) if (px[i] + px[i + 1] + px[i + 2] > 90) { px[i] = tint.B; px[i + 1] = tint.G; px[i + 2] = tint.R; px[i + 3] = 255; }
        Marshal.Copy(px, 0, data.Scan0, px.Length);
        bmp.UnlockBits(data);
        return bmp;
    }

    void ChooseImage() {
        using var dlg = new OpenFileDialog { Filter = L10n.L("图片") + "|*.png;*.jpg;*.jpeg;*.gif;*.bmp|" + L10n.L("所有文件") + "|*.*", Title = L10n.L("选一张图片或 GIF(GIF 取前 30 帧)") };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        Image img;
        // The image is read before the dialog opens; if it cannot be loaded, nothing else happens.
        try { img = Image.FromFile(dlg.FileName); } catch { MessageBox.Show(this, L10n.L("读不了这张图片")); return; }
        var s = sp.State;
        using var pick = new UploadDialog(img, Color.FromArgb(s.ScreenColor.Item1, s.ScreenColor.Item2, s.ScreenColor.Item3));
        // Theme 8, slot 1 is the entry the preset list labels as the last uploaded custom image.
        if (pick.ShowDialog(this) == DialogResult.OK && pick.Result != null) sp.Upload(pick.Result, 8, 1);
        img.Dispose();
    }
}
