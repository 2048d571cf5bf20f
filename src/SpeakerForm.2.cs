/*
 * Mirrors a Speaker's state into WinForms controls and sends the user's edits back through the
 * Speaker's setter methods. UpdateUI reads sp.State and related properties while the syncing flag
 * is set, and every handler checks that flag, so values written by code are not sent back to the
 * device. Slider edits pass through Later and the 80 ms debounce timer, so only the last value of
 * a drag is sent. The constructor builds four group boxes with Box, Row and Swatches, collects the
 * controls that need a connected speaker into needDevice, and subscribes to sp.Changed so a
 * visible form refreshes. Preset thumbnails are rebuilt only when a string key of the relevant
 * state changes.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DeviceBattery;

/// <summary>K20 GT 音箱的设置窗口:音效、灯光、屏幕、歌词与提示音。</summary>
internal sealed class SpeakerForm : Form
{
    readonly Speaker sp;
    /// <summary>
    /// Shown whenever the speaker is not ready; UpdateUI tells apart "present but still loading"
    /// from "not connected".
    /// </summary>
    readonly Label offline = new() { ForeColor = Color.Firebrick, AutoSize = true, Location = new Point(16, 8) };
    /// <summary>
    /// One button-style radio per K20.EqModes entry; Tag holds the index passed to SetEq.
    /// </summary>
    readonly RadioButton[] eq;
    readonly ComboBox lightMode = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly TrackBar bright = new() { Minimum = 0, Maximum = 100, TickStyle = TickStyle.None, AutoSize = false };
    readonly TrackBar speed = new() { Minimum = 1, Maximum = 10, TickStyle = TickStyle.BottomRight, AutoSize = false };
    readonly Label brightVal = new() { AutoSize = true, ForeColor = Color.Gray };
    readonly Label speedVal = new() { AutoSize = true, ForeColor = Color.Gray };
    readonly Button lightColor = new() { FlatStyle = FlatStyle.Flat };
    readonly CheckBox smart = new() { Text = "智能灯光(没有声音时自动熄灭)", AutoSize = true };
    readonly CheckBox screenOn = new() { Text = "屏幕开启", AutoSize = true };
    readonly ComboBox theme = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly FlowLayoutPanel presets = new() { AutoScroll = true };
    readonly Button screenColor = new() { FlatStyle = FlatStyle.Flat };
    /// <summary>
    /// One checkbox per entry in K20.Themes; any change sends the checked flags of all of them
    /// together.
    /// </summary>
    readonly CheckBox[] rotation;
    readonly TextBox text = new() { PlaceholderText = "最多约 16 个汉字 / 48 个英文字符" };
    readonly ComboBox textEffect = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly ComboBox textAlign = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly ComboBox textScroll = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly CheckBox textLarge = new() { Text = "大字号", AutoSize = true };
    readonly Button uploadBtn = new() { Text = "上传自定义图片…", AutoSize = true };
    readonly ProgressBar progress = new() { Visible = false };
    readonly CheckBox lyrics = new() { Text = "在屏幕上显示正在播放的歌词", AutoSize = true };
    readonly Label song = new() { AutoEllipsis = true, ForeColor = Color.Gray };
    readonly ComboBox lyricAnim = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly CheckBox lyricLarge = new() { Text = "大字号", AutoSize = true };
    readonly CheckBox voice = new() { Text = "提示音(语音播报)", AutoSize = true };
    // 没连上音箱时一律禁用的控件。
    readonly List<Control> needDevice = new();
    // 拖动滑块时只下发最后一次的值。
    readonly System.Windows.Forms.Timer debounce = new() { Interval = 80 };
    /// <summary>
    /// Last action queued by Later; each call replaces it, and the timer tick runs it once and
    /// clears it.
    /// </summary>
    Action? pending;
    /// <summary>
    /// State summary used for the last thumbnail build; the key built in UpdateUI always contains
    /// spaces, so the first call always rebuilds.
    /// </summary>
    string presetKey = "";
    /// <summary>
    /// True only inside UpdateUI, so the Changed events it causes are not echoed to the speaker.
    /// </summary>
    bool syncing;

    public SpeakerForm(Speaker sp)
    {
        this.sp = sp;
        Text = "K20 GT 音箱";
        Font = new Font("Microsoft YaHei UI", 9f);
        Icon = Program.AppIcon;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1010, 650);
        BackColor = Theme.Panel;
        ForeColor = Theme.Ink;
        Controls.Add(offline);

        // ----- 音效 -----
        var eqBox = Box("音效", 16, 30, 440, 66);
        // Buttons are placed 140 px apart, e.g. index 2 sits at x = 12 + 280 = 292.
        eq = K20.EqModes.Select((n, i) => new RadioButton
        {
            Text = n,
            Appearance = Appearance.Button,
            TextAlign = ContentAlignment.MiddleCenter,
            Bounds = new Rectangle(12 + i * 140, 24, 134, 30),
            Tag = i,
        }).ToArray();
        foreach (var b in eq)
        {
            b.CheckedChanged += (s, _) =>
            {
                // CheckedChanged fires for the button losing its check as well; only the newly
                // checked one sends, so a click causes one SetEq.
                if (!syncing && ((RadioButton)s!).Checked) sp.SetEq((int)((RadioButton)s).Tag!);
            };
            eqBox.Controls.Add(b);
        }

        // ----- 灯光 -----
        var lightBox = Box("灯光", 16, 104, 440, 268);
        Row(lightBox, "效果", 26, lightMode, 200);
        // Item 0 is "off", so LightModes entry k sits at index k+1 and SelectedIndex is passed
        // straight to SetLightMode.
        lightMode.Items.Add("关闭灯光");
        lightMode.Items.AddRange(K20.LightModes);
        lightMode.SelectedIndexChanged += (_, _) => { if (!syncing) sp.SetLightMode(lightMode.SelectedIndex); };
        Row(lightBox, "亮度", 64, bright, 300);
        brightVal.Location = new Point(380, 68);
        lightBox.Controls.Add(brightVal);
        Row(lightBox, "速度", 102, speed, 300);
        speedVal.Location = new Point(380, 106);
        lightBox.Controls.Add(speedVal);
        // The value label updates even while syncing; only the device write is skipped, and it is
        // debounced.
        bright.ValueChanged += (_, _) =>
        {
            brightVal.Text = bright.Value.ToString();
            // Each slider sends only its own value, with null in the other slot of SetLightDetail.
            if (!syncing) Later(() => sp.SetLightDetail(bright.Value, null));
        };
        speed.ValueChanged += (_, _) =>
        {
            speedVal.Text = speed.Value.ToString();
            if (!syncing) Later(() => sp.SetLightDetail(null, speed.Value));
        };
        Row(lightBox, "颜色", 146, lightColor, 44);
        // The dialog opens on the colour currently shown; nothing is sent if it is cancelled.
        lightColor.Click += (_, _) => PickColor(lightColor.BackColor, c => sp.SetLightColor(c.R, c.G, c.B));
        // Swatches start at x = 140, to the right of the 44 px colour button at x = 70.
        Swatches(lightBox, 140, 146, (r, g, b) => sp.SetLightColor(r, g, b));
        smart.Location = new Point(70, 188);
        smart.CheckedChanged += (_, _) => { if (!syncing) sp.SetSmartLight(smart.Checked); };
        lightBox.Controls.Add(smart);
        lightBox.Controls.Add(new Label
        {
            Text = "亮度在「幻彩逐浪 / 炫彩漾波」下不可调;速度只对「幻彩逐浪 / 氛围呼吸」有效",
            Location = new Point(70, 220),
            Size = new Size(360, 36),
            ForeColor = Color.Gray,
        });

        // ----- 其他 -----
        var otherBox = Box("其他", 16, 380, 440, 260);
        lyrics.Location = new Point(70, 28);
        lyrics.CheckedChanged += (_, _) => { if (!syncing) sp.SetLyrics(lyrics.Checked); };
        otherBox.Controls.Add(lyrics);
        song.Bounds = new Rectangle(70, 54, 360, 20);
        otherBox.Controls.Add(song);
        Row(otherBox, "换行动画", 82, lyricAnim, 130);
        lyricAnim.Items.AddRange(K20.LyricAnims.Select(a => (object)a.Item2).ToArray());
        lyricAnim.SelectedIndexChanged += (_, _) =>
        {
            if (!syncing && lyricAnim.SelectedIndex >= 0) sp.SetLyricAnim(K20.LyricAnims[lyricAnim.SelectedIndex].Item1);
        };
        lyricLarge.Location = new Point(210, 84);
        lyricLarge.CheckedChanged += (_, _) => { if (!syncing) sp.SetLyricLarge(lyricLarge.Checked); };
        otherBox.Controls.Add(lyricLarge);
        voice.Location = new Point(70, 124);
        voice.CheckedChanged += (_, _) => { if (!syncing) sp.SetVoice(voice.Checked); };
        otherBox.Controls.Add(voice);
        var shutdown = new Button { Text = "关闭音箱…", AutoSize = true, Location = new Point(70, 160) };
        shutdown.Click += (_, _) =>
        {
            if (MessageBox.Show(this, "关机后要按音箱上的电源键才能重新开。", "关闭 K20 GT 音箱?", MessageBoxButtons.OKCancel) == DialogResult.OK)
                sp.Shutdown();
        };
        otherBox.Controls.Add(shutdown);
        // Added to needDevice so shutdown is disabled while the speaker is offline.
        needDevice.Add(shutdown);

        // ----- 屏幕 -----
        var screenBox = Box("屏幕", 470, 30, 524, 610);
        screenOn.Location = new Point(70, 26);
        screenOn.CheckedChanged += (_, _) =>
        {
            if (!syncing)
            {
                // The checked state is copied into a local before the lambda is handed to
                // SetScreen.
                bool on = screenOn.Checked;
                sp.SetScreen(s => s.ScreenOn = on);
            }
        };
        screenBox.Controls.Add(screenOn);
        Row(screenBox, "显示", 56, theme, 200);
        theme.Items.AddRange(K20.Themes);
        theme.Items.Add("自定义文字");
        theme.SelectedIndexChanged += (_, _) =>
        {
            if (syncing) return;
            int i = theme.SelectedIndex;
            // Indexes below Themes.Length pick a built-in theme and also switch the screen on in
            // mode 0; the single extra last item sends the text fields through ApplyText.
            if (i < K20.Themes.Length)
            {
                sp.SetScreen(s => { s.ScreenOn = true; s.ScreenMode = 0; s.Theme = i; });
                return;
            }
            ApplyText();
        };
        screenBox.Controls.Add(new Label { Text = "图片", Location = new Point(10, 94), AutoSize = true, ForeColor = Color.DimGray });
        presets.Bounds = new Rectangle(70, 92, 444, 200);
        screenBox.Controls.Add(presets);
        Row(screenBox, "颜色", 302, screenColor, 44);
        screenColor.Click += (_, _) => PickColor(screenColor.BackColor, c => sp.SetScreen(s => s.ScreenColor = (c.R, c.G, c.B)));
        Swatches(screenBox, 140, 302, (r, g, b) => sp.SetScreen(s => s.ScreenColor = (r, g, b)));
        screenBox.Controls.Add(new Label { Text = "轮换分类", Location = new Point(10, 344), AutoSize = true, ForeColor = Color.DimGray });
        // Three boxes per row, 140 px apart with 24 px rows; e.g. i = 4 lands at (70 + 140, 342 +
        // 24) = (210, 366).
        rotation = K20.Themes.Select((n, i) => new CheckBox
        {
            Text = n,
            AutoSize = true,
            Location = new Point(70 + i % 3 * 140, 342 + i / 3 * 24),
        }).ToArray();
        foreach (var r in rotation)
        {
            r.CheckedChanged += (_, _) =>
            {
                if (!syncing) sp.SetThemeRotation(rotation.Select(x => x.Checked).ToArray());
            };
            screenBox.Controls.Add(r);
        }
        Row(screenBox, "文字", 424, text, 330);
        var showText = new Button { Text = "显示到屏幕", AutoSize = true, Location = new Point(408, 422) };
        showText.Click += (_, _) => ApplyText();
        screenBox.Controls.Add(showText);
        text.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                ApplyText();
                // Marks the Enter key as handled so the text box does not process it after the
                // text has been sent.
                e.SuppressKeyPress = true;
            }
        };
        textEffect.Items.AddRange(new object[] { "静态", "滚动" });
        textAlign.Items.AddRange(new object[] { "左对齐", "居中", "右对齐", "两端对齐" });
        textScroll.Items.AddRange(new object[] { "从左往右", "从右往左" });
        textEffect.Bounds = new Rectangle(70, 456, 80, 26);
        textAlign.Bounds = new Rectangle(156, 456, 96, 26);
        textScroll.Bounds = new Rectangle(258, 456, 100, 26);
        textLarge.Location = new Point(368, 459);
        screenBox.Controls.AddRange(new Control[] { textEffect, textAlign, textScroll, textLarge });
        screenBox.Controls.Add(new Label { Text = "图片", Location = new Point(10, 500), AutoSize = true, ForeColor = Color.DimGray });
        uploadBtn.Location = new Point(70, 494);
        uploadBtn.Click += (_, _) => ChooseImage();
        screenBox.Controls.Add(uploadBtn);
        progress.Bounds = new Rectangle(220, 498, 200, 18);
        screenBox.Controls.Add(progress);
        screenBox.Controls.Add(new Label { Text = "时间", Location = new Point(10, 542), AutoSize = true, ForeColor = Color.DimGray });
        var syncTime = new Button { Text = "同步电脑时间", AutoSize = true, Location = new Point(70, 536) };
        syncTime.Click += (_, _) => sp.SyncTime();
        screenBox.Controls.Add(syncTime);

        // UpdateUI enables or disables this whole list from the ready flag; bright, speed and
        // uploadBtn are then narrowed further.
        needDevice.AddRange(eq);
        needDevice.AddRange(new Control[] { lightMode, bright, speed, lightColor, smart, screenOn, theme, screenColor, text, uploadBtn, voice, lyrics, presets });
        needDevice.AddRange(rotation);

        debounce.Tick += (_, _) =>
        {
            // Stopping first makes the timer fire once per burst; Later restarts it for the next
            // one.
            debounce.Stop();
            pending?.Invoke();
            pending = null;
        };
        // Refreshes only while visible; ShowAndFocus calls UpdateUI itself before showing, so no
        // change is missed.
        sp.Changed += () => { if (Visible) UpdateUI(); };
        // 关窗只是隐藏,音箱仍由托盘照看。
        FormClosing += (_, e) =>
        {
            // Only a user close is turned into Hide; other close reasons, such as application
            // exit, let the form close.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        };
        Theme.Apply(this);
    }

    /// <summary>
    /// Adds the group box straight to the form and returns it so its children can be added.
    /// </summary>
    GroupBox Box(string title, int x, int y, int w, int h)
    {
        var box = new GroupBox { Text = title, Bounds = new Rectangle(x, y, w, h) };
        Controls.Add(box);
        return box;
    }

    static void Row(Control parent, string label, int y, Control c, int w)
    {
        // The label is 4 px lower than the control so its text lines up with the control at x =
        // 70.
        parent.Controls.Add(new Label { Text = label, Location = new Point(10, y + 4), AutoSize = true, ForeColor = Color.DimGray });
        // Height is 32 for track bars, 26 for buttons, otherwise the control keeps its own height.
        c.Bounds = new Rectangle(70, y, w, c is TrackBar ? 32 : c is Button ? 26 : c.Height);
        parent.Controls.Add(c);
    }

    void Swatches(Control parent, int x, int y, Action<byte, byte, byte> pick)
    {
        // One 22 px button per K20.Colors entry, stepping 28 px to the right; each is added to
        // needDevice.
        foreach (var (name, r, g, b) in K20.Colors)
        {
            var swatch = new Button { Bounds = new Rectangle(x, y + 2, 22, 22), BackColor = Color.FromArgb(r, g, b), FlatStyle = FlatStyle.Flat };
            swatch.FlatAppearance.BorderColor = Color.Silver;
            new ToolTip().SetToolTip(swatch, name);
            swatch.Click += (_, _) => pick(r, g, b);
            parent.Controls.Add(swatch);
            needDevice.Add(swatch);
            x += 28;
        }
    }

    /// <summary>
    /// Replaces any queued action and restarts the timer, so changes arriving less than 80 ms apart
    /// collapse into one send 80 ms after the last; e.g. ten slider steps 50 ms apart send only the
    /// tenth value.
    /// </summary>
    void Later(Action a)
    {
        pending = a;
        debounce.Stop();
        debounce.Start();
    }

    void PickColor(Color cur, Action<Color> set)
    {
        using var dlg = new ColorDialog { Color = cur, FullOpen = true };
        if (dlg.ShowDialog(this) == DialogResult.OK) set(dlg.Color);
    }

    /// <summary>
    /// Effect index 1 means scrolling; an unselected combo (index -1) is sent as 0 through
    /// Math.Max.
    /// </summary>
    void ApplyText() =>
        sp.SetText(text.Text, textEffect.SelectedIndex == 1, Math.Max(0, textAlign.SelectedIndex), Math.Max(0, textScroll.SelectedIndex), textLarge.Checked);

    public void ShowAndFocus()
    {
        // Fills the controls from the cached state before the form appears, then asks the speaker
        // to reload; later results arrive through the Changed handler once Visible is true.
        UpdateUI();
        sp.Reload();
        Show();
        // Restores a minimized window so Activate brings it into view.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    void UpdateUI()
    {
        // Returns only when the window has no handle and is not visible yet.
        if (!IsHandleCreated && !Visible) return;
        var s = sp.State;
        bool present = sp.IsPresent;
        // Ready needs both a connected speaker and loaded settings; every device control follows
        // this flag.
        bool ready = sp.Loaded & present;
        syncing = true;
        offline.Visible = !ready;
        offline.Text = present ? "正在读取音箱设置…" : "音箱未连接";

        for (int i = 0; i < eq.Length; i++) eq[i].Checked = s.EqMode == i;

        lightMode.SelectedIndex = Math.Clamp(s.LightMode, 0, lightMode.Items.Count - 1);
        // Brightness is shown as a dash in modes 0, 2 and 5, speed only in modes 2 and 3.
        bool hasBright = !new[] { 0, 2, 5 }.Contains(s.LightMode);
        bool hasSpeed = s.LightMode is 2 or 3;
        // Capture is true while the user drags the thumb, so incoming state does not move it under
        // the mouse.
        if (!bright.Capture) bright.Value = Math.Clamp(s.Brightness, 0, 100);
        if (!speed.Capture) speed.Value = Math.Clamp(s.SpeedLevel, 1, 10);
        brightVal.Text = hasBright ? bright.Value.ToString() : "—";
        speedVal.Text = hasSpeed ? speed.Value.ToString() : "—";
        lightColor.BackColor = Color.FromArgb(s.Color.Item1, s.Color.Item2, s.Color.Item3);
        smart.Checked = s.SmartLight;

        screenOn.Checked = s.ScreenOn;
        // ScreenMode 1 selects the extra custom-text item at index Themes.Length; otherwise Theme
        // is clamped to the built-in range.
        theme.SelectedIndex = s.ScreenMode == 1 ? K20.Themes.Length : Math.Clamp(s.Theme, 0, K20.Themes.Length - 1);
        screenColor.BackColor = Color.FromArgb(s.ScreenColor.Item1, s.ScreenColor.Item2, s.ScreenColor.Item3);
        for (int i = 0; i < rotation.Length; i++) rotation[i].Checked = s.ThemeOn[i];
        // The text fields are left alone while the text box has focus, so typing is not
        // overwritten.
        if (!text.Focused)
        {
            text.Text = s.Text;
            textEffect.SelectedIndex = s.TextDynamic ? 1 : 0;
            // Clamped to the last item of each combo: 3 for alignment, 1 for scroll direction.
            textAlign.SelectedIndex = Math.Min(s.TextAlign, 3);
            textScroll.SelectedIndex = Math.Min(s.TextScroll, 1);
            textLarge.Checked = s.TextLarge;
        }

        // Uploading holds a percentage during an upload and null otherwise.
        if (sp.Uploading is int pct)
        {
            progress.Visible = true;
            progress.Value = Math.Clamp(pct, 0, 100);
            uploadBtn.Text = $"上传中 {pct}%";
        }
        else
        {
            progress.Visible = false;
            uploadBtn.Text = "上传自定义图片…";
        }

        lyrics.Checked = sp.LyricsEnabled;
        // Shows the current line, or "not playing" when lyrics are on and nothing plays, or empty
        // text.
        song.Text = sp.NowPlayingLine ?? (sp.LyricsEnabled ? "没有在播放" : "");
        song.Visible = sp.LyricsEnabled;
        // The state stores an animation code, so its position in LyricAnims is looked up; an
        // unknown code falls back to item 6.
        int anim = Array.FindIndex(K20.LyricAnims, a => a.Item1 == s.LyricAnim);
        lyricAnim.SelectedIndex = anim < 0 ? 6 : anim;
        lyricLarge.Checked = s.LyricSize != 0;
        lyricAnim.Enabled = lyricLarge.Enabled = ready && sp.LyricsEnabled;
        voice.Checked = s.Voice;

        // The blanket enable runs first so the narrower rules below can override it.
        foreach (var c in needDevice) c.Enabled = ready;
        bright.Enabled = ready & hasBright;
        speed.Enabled = ready & hasSpeed;
        uploadBtn.Enabled = ready && sp.Uploading is null;

        // 预览图重建较慢,只在相关状态变了时才重建。
        string key = $"{s.ScreenMode} {s.Theme} {s.ThemeIndex[Math.Clamp(s.Theme, 0, 8)]} {s.ScreenColor} {sp.Uploading is null} {ready}";
        if (key != presetKey)
        {
            presetKey = key;
            RebuildPresets(s, ready && sp.Uploading is null);
        }
        syncing = false;
    }

    void RebuildPresets(K20State s, bool enabled)
    {
        presets.SuspendLayout();
        // Old picture boxes are disposed before Clear so a rebuild does not leave them behind.
        foreach (var c in presets.Controls.Cast<Control>().ToArray()) c.Dispose();
        presets.Controls.Clear();
        presets.Visible = s.ScreenMode == 0;
        if (s.ScreenMode == 0)
        {
            // Theme is clamped to 0..8 when indexing ThemeIndex and PresetCounts, while Preset
            // gets the raw value.
            int selected = s.ThemeIndex[Math.Clamp(s.Theme, 0, 8)];
            var tint = Color.FromArgb(s.ScreenColor.Item1, s.ScreenColor.Item2, s.ScreenColor.Item3);
            // A near-black tint would make thumbnails invisible, e.g. (10, 10, 10) sums to 30 and
            // becomes white.
            if (tint.R + tint.G + tint.B < 40) tint = Color.White;
            for (int i = 0; i < K20.PresetCounts[Math.Clamp(s.Theme, 0, 8)]; i++)
            {
                var img = K20.Preset(s.Theme, i, "preview");
                // Theme 8 slot 1 with no preview image gets a centred text label instead.
                var thumb = Thumb(img, tint, s.Theme == 8 && i == 1 && img == null ? "我上传的图片" : null);
                img?.Dispose();
                // Copies of the loop index and theme are captured so each click selects its own
                // preset.
                int idx = i;
                int th = s.Theme;
                var pic = new PictureBox
                {
                    Image = thumb,
                    Size = new Size(212, 30),
                    SizeMode = PictureBoxSizeMode.StretchImage,
                    Margin = new Padding(2),
                    Cursor = Cursors.Hand,
                    BorderStyle = BorderStyle.None,
                    Padding = new Padding(2),
                    BackColor = i == selected ? Theme.Sel : Color.Transparent,
                    Enabled = enabled,
                };
                new ToolTip().SetToolTip(pic, s.Theme == 8 ? (i == 0 ? "出厂图标" : "上次上传的自定义图片") : $"第 {i + 1} 张");
                pic.Click += (_, _) => sp.SelectPreset(th, idx);
                presets.Controls.Add(pic);
            }
        }
        presets.ResumeLayout();
    }

    /// <summary>把预览图画成 256×32 的缩略图,亮像素染成屏幕色。</summary>
    static Bitmap Thumb(Image? src, Color tint, string? label)
    {
        // Draws the source scaled with nearest-neighbour onto a black 256×32 canvas, adds the
        // optional label, then recolours bright pixels.
        var bmp = new Bitmap(256, 32, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.Black);
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            if (src != null) g.DrawImage(src, 0, 0, 256, 32);
            if (label != null)
                TextRenderer.DrawText(g, label, new Font("Microsoft YaHei UI", 12f), new Rectangle(0, 0, 256, 32), Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        var data = bmp.LockBits(new Rectangle(0, 0, 256, 32), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        // At 32 bits per pixel a 256-pixel row is 1024 bytes, so one flat copy covers every row.
        var px = new byte[256 * 32 * 4];
        Marshal.Copy(data.Scan0, px, 0, px.Length);
        for (int i = 0; i < px.Length; i += 4)
        {
            // Bytes are in B, G, R, A order; a pixel whose channel sum exceeds 90 becomes the
            // opaque tint, e.g. (40, 40, 40) sums to 120 and is tinted while (30, 30, 30) sums to
            // 90 and stays.
            if (px[i] + px[i + 1] + px[i + 2] > 90)
            {
                px[i] = tint.B;
                px[i + 1] = tint.G;
                px[i + 2] = tint.R;
                px[i + 3] = 255;
            }
        }
        Marshal.Copy(px, 0, data.Scan0, px.Length);
        bmp.UnlockBits(data);
        return bmp;
    }

    void ChooseImage()
    {
        using var open = new OpenFileDialog
        {
            Filter = "图片|*.png;*.jpg;*.jpeg;*.gif;*.bmp|所有文件|*.*",
            Title = "选一张图片或 GIF(GIF 取前 30 帧)",
        };
        if (open.ShowDialog(this) != DialogResult.OK) return;
        Image img;
        try
        {
            // Image.FromFile keeps the file locked until the image is disposed at the end of this
            // method.
            img = Image.FromFile(open.FileName);
        }
        catch
        {
            MessageBox.Show(this, "读不了这张图片");
            return;
        }
        var s = sp.State;
        // The dialog gets the loaded image and the current screen colour; only an OK with a
        // non-null Result uploads.
        using var dlg = new UploadDialog(img, Color.FromArgb(s.ScreenColor.Item1, s.ScreenColor.Item2, s.ScreenColor.Item3));
        if (dlg.ShowDialog(this) == DialogResult.OK && dlg.Result != null)
            sp.Upload(dlg.Result, 8, 1);
        img.Dispose();
    }
}
