/*
 * Shows a modal dialog that turns an image into a dot-matrix DotImage, letting the user adjust
 * fit, conversion mode, threshold and inversion while watching a tinted preview. The constructor
 * lays out fixed-position controls, loads grayscale frames once, picks a default for inversion
 * from the first frame, and draws the preview. When the fit changes, the frames are reloaded and
 * redrawn, because the frames depend on the fit; the other controls only redraw from the cached
 * frames. The upload button's click stores Current() in Result before the dialog closes with OK.
 */
using System.Drawing.Drawing2D;

namespace DeviceBattery;

/// <summary>上传图片到 K20 GT 屏幕前,现场调转换参数。Result 为空表示取消。</summary>
internal sealed class UploadDialog : Form
{
    readonly Image img;
    readonly Color tint;
    readonly PictureBox preview = new() { Size = new Size(768, 96), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black };
    readonly ComboBox fit = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly ComboBox mode = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Percent slider: Current divides by 100, so the default 50 becomes 0.5f and the usable range
    /// is 0.1 to 0.9.
    /// </summary>
    readonly TrackBar thresh = new() { Minimum = 10, Maximum = 90, Value = 50, TickStyle = TickStyle.None, AutoSize = false };
    readonly CheckBox invert = new() { Text = "反色", AutoSize = true };
    /// <summary>
    /// Frames from the last successful load; stays null if the first load fails, leaving the
    /// preview empty and Result null.
    /// </summary>
    List<float[]> gray;
    int delay;

    public DotImage Result { get; private set; }

    public UploadDialog(Image img, Color tint)
    {
        this.img = img; this.tint = tint;
        Text = "上传到 K20 GT 屏幕";
        Font = new Font("Microsoft YaHei UI", 9F);
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(800, 330);

        preview.Location = new Point(16, 16);
        Controls.Add(preview);

        void Lbl(string t, int y) => Controls.Add(new Label { Text = t, Location = new Point(16, y + 4), AutoSize = true, ForeColor = Color.DimGray });
        Lbl("缩放", 128);
        fit.Bounds = new Rectangle(90, 124, 200, 26);
        fit.Items.AddRange(new object[] { "完整显示(留黑边)", "铺满(裁掉多余)", "拉伸" });
        Controls.Add(fit);

        Lbl("转换", 162);
        mode.Bounds = new Rectangle(90, 158, 240, 26);
        mode.Items.AddRange(new object[] { "黑白分明(适合文字、图标)", "抖动(适合照片)" });
        Controls.Add(mode);

        Lbl("亮度阈值", 196);
        thresh.Bounds = new Rectangle(90, 192, 220, 30);
        Controls.Add(thresh);
        invert.Location = new Point(90, 230);
        Controls.Add(invert);

        var note = new Label
        {
            Text = "屏幕是 256×32 单色点阵,亮点用屏幕颜色显示。上传会覆盖「自定义图片」里原来的那张。",
            Location = new Point(16, 262), AutoSize = true, ForeColor = Color.Gray,
        };
        Controls.Add(note);

        var ok = new Button { Text = "上传", DialogResult = DialogResult.OK, Location = new Point(620, 290), Size = new Size(80, 28) };
        var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(706, 290), Size = new Size(80, 28) };
        Controls.AddRange(new Control[] { ok, cancel });
        AcceptButton = ok; CancelButton = cancel;

        // Indices are set before Reload because the fit index is cast to DotImage.Fit. Handlers
        // are attached only afterwards, so these assignments and the invert default cause no extra
        // reloads or redraws.
        fit.SelectedIndex = 0; mode.SelectedIndex = 0;
        Reload();
        if (gray != null) invert.Checked = DotImage.LooksLight(gray[0]);   // 亮底图默认反色
        Redraw();

        fit.SelectedIndexChanged += (_, _) => { Reload(); Redraw(); };
        mode.SelectedIndexChanged += (_, _) => Redraw();
        thresh.ValueChanged += (_, _) => Redraw();
        invert.CheckedChanged += (_, _) => Redraw();
        ok.Click += (_, _) => Result = Current();

        if (this.gray is { Count: > 1 }) Text += $" · {this.gray.Count} 帧动图";
    }

    void Reload()
    {
        // A null result keeps the previous frames and delay, so a failed reload still shows the
        // last good conversion.
        var l = DotImage.Load(img, (DotImage.Fit)fit.SelectedIndex, false);
        if (l != null) { gray = l.Value.Frames; delay = l.Value.Delay; }
    }

    /// <summary>
    /// Mode index 1 is the dithering entry; index 0 uses the threshold.
    /// </summary>
    DotImage Current() => gray == null ? null : DotImage.Make(gray, delay,
        mode.SelectedIndex == 1, invert.Checked, thresh.Value / 100f);

    void Redraw()
    {
        var d = Current();
        // The new bitmap is assigned before the old one is disposed, so the PictureBox never holds
        // a disposed image; a null Current clears the preview.
        var old = preview.Image; preview.Image = d?.Preview(tint);
        old?.Dispose();
    }

}
