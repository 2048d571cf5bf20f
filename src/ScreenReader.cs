using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DeviceBattery;

/// <summary>一次屏幕亮度与色彩快照；画布采样只转换坐标，像素含义不变。</summary>
internal sealed class ScreenFrame
{
    /// <summary>
    /// Pixels holds row-major RGB triples in the range 0 to 1.
    /// </summary>
    public int W, H;
    public Double[] Pixels = Array.Empty<Double>();
    public RGB Main;
    private ScreenGrid grid;

    public void Prepare() { grid = new(W, H, Pixels); }

    public RGB Avg(Double x0, Double x1, Double y0, Double y1, Boolean bottom = false)
    {
        // A frame that is empty or has too short a buffer averages to black.
        if (W < 1 || H < 1 || Pixels.Length < W * H * 3) return RGB.Black;
        // Only frames that went through Prepare use the integral image. Others take the per-pixel
        // loop below.
        if (grid != null) { var c = grid.Avg(x0, x1, y0, y1, bottom); return new(c.r, c.g, c.b); }
        // Cells run from floor(x0·W) to ceil(x1·W)−1, clamped so at least one cell is used. For
        // example, W=64, x0=0.25 and x1=0.5 give cells 16 to 31.
        Int32 l = Math.Clamp((Int32)(x0 * W), 0, W - 1), r = Math.Clamp((Int32)Math.Ceiling(x1 * W) - 1, l, W - 1);
        Int32 t = Math.Clamp((Int32)(y0 * H), 0, H - 1), b = Math.Clamp((Int32)Math.Ceiling(y1 * H) - 1, t, H - 1);
        Double red = 0, green = 0, blue = 0, weight = 0;
        for (Int32 y = t; y <= b; y++)
        {
            // Bottom weighting favours lower rows: about 0.15 at the top row and about 2.15 at the
            // bottom.
            Double center = (y + 0.5) / H, vertical = bottom ? 0.15 + 2 * center * center : 1;
            for (Int32 x = l; x <= r; x++)
            {
                Int32 i = (y * W + x) * 3;
                red += Pixels[i] * vertical; green += Pixels[i + 1] * vertical; blue += Pixels[i + 2] * vertical; weight += vertical;
            }
        }
        // Weight is never zero here, since at least one cell is summed and every row weight is
        // 0.15 or more.
        return new(red / weight, green / weight, blue / weight);
    }
}

/// <summary>把固定大小的采样矩阵一次转成积分图；任意区域取平均时只需四次积分图查询。单行 alpha 是环境光权重的精确分段积分，不改变原矩形采样范围。</summary>
internal sealed class ScreenGrid
{
    private readonly Int32 w, h, stride;
    private readonly Double[] rowWeights;
    /// <summary>
    /// Six summed-area tables: 0–2 hold plain R, G, B and 3–5 hold the row-weighted R, G, B.
    /// </summary>
    private readonly Double[][] sums = new Double[6][];
    public ScreenGrid(Int32 width, Int32 height, Double[] pixels)
    {
        // Unlike ScreenFrame.Avg, the buffer length must match exactly.
        if (width < 1 || height < 1 || pixels.Length != width * height * 3) throw new ArgumentException("Invalid screen grid");
        // The extra zero row and column let lookups at t and l work without bounds checks.
        // rowWeights is a prefix sum of the row weights.
        w = width; h = height; stride = w + 1; rowWeights = new Double[h + 1];
        for (Int32 n = 0; n < 6; n++) sums[n] = new Double[(w + 1) * (h + 1)];
        for (Int32 y = 0; y < h; y++)
        {
            Double center = (y + 0.5) / h, vertical = 0.15 + 2 * center * center;
            rowWeights[y + 1] = rowWeights[y] + vertical;
            for (Int32 x = 0; x < w; x++) for (Int32 n = 0; n < 6; n++)
            {
                Int32 i = (y + 1) * stride + x + 1;
                Double[] m = sums[n];
                m[i] = pixels[(y * w + x) * 3 + (n % 3)] * (n >= 3 ? vertical : 1) + m[i - 1] + m[i - stride] - m[i - stride - 1];
            }
        }
    }
    public (Double r, Double g, Double b) Avg(Double x0, Double x1, Double y0, Double y1, Boolean bottom = false)
    {
        Int32 l = Math.Clamp((Int32)(x0 * w), 0, w - 1), r = Math.Clamp((Int32)Math.Ceiling(x1 * w) - 1, l, w - 1);
        Int32 t = Math.Clamp((Int32)(y0 * h), 0, h - 1), b = Math.Clamp((Int32)Math.Ceiling(y1 * h) - 1, t, h - 1);
        // A weight is constant across a row, so the weighted area is the column count times the
        // summed row weights.
        Double area = (r - l + 1) * (bottom ? rowWeights[b + 1] - rowWeights[t] : b - t + 1);
        Double Channel(Int32 c)
        {
            Double[] m = sums[c + (bottom ? 3 : 0)];
            // The clamp absorbs floating-point rounding from the four-term subtraction.
            return Math.Clamp((m[(b + 1) * stride + r + 1] - m[t * stride + r + 1] - m[(b + 1) * stride + l] + m[t * stride + l]) / area, 0, 1);
        }
        return (Channel(0), Channel(1), Channel(2));
    }
}

/// <summary>后台读取主显示器，不在键帧路径里截图、锁图或换算颜色。</summary>
internal static class ScreenMeter
{
    private static readonly Object Gate = new();
    private static System.Threading.Timer timer;
    private static ScreenFrame frame = new();
    private static Double touched, changed, fed;
    private static volatile Boolean running;
    private static String problem;
    private static Int32 busy;
    private static Double lastCap;
    private static readonly HashSet<nint> captureAllowed = [];
    private static Byte[] captureBytes = [];

    [DllImport("user32.dll")] private static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] private static extern Int32 ReleaseDC(nint hwnd, nint dc);
    [DllImport("user32.dll")] private static extern Boolean SetWindowDisplayAffinity(nint hwnd, UInt32 affinity);
    [DllImport("gdi32.dll")] private static extern Int32 SetStretchBltMode(nint dc, Int32 mode);
    [DllImport("gdi32.dll")] private static extern Boolean StretchBlt(nint d, Int32 x, Int32 y, Int32 w, Int32 h, nint s, Int32 sx, Int32 sy, Int32 sw, Int32 sh, UInt32 rop);
    public static String Problem { get { lock (Gate) return problem; } }
    /// <summary>
    /// Moving means a frame arrived within 1 s and the picture changed within 3 s.
    /// </summary>
    public static Boolean Moving { get { lock (Gate) return running && Now.Seconds - fed < 1 && Now.Seconds - changed < 3; } }
    public static void PrepareUI()
    {
        // Forms whose affinity call succeeded are remembered, so each handle is set only once.
        foreach (Form form in Application.OpenForms)
            if (form.IsHandleCreated && !captureAllowed.Contains(form.Handle) && SetWindowDisplayAffinity(form.Handle, 0)) captureAllowed.Add(form.Handle);
    }

    public static void Touch()
    {
        lock (Gate)
        {
            touched = Now.Seconds;
            if (running) return;
            running = true; problem = "正在读取主显示器画面…";
            // Ticks every 67 ms. Capture stops the timer once Touch has not been called for over 2
            // s.
            timer = new(_ => Capture(), null, 0, 67);
            lastCap = 0;
        }
    }

    private static void CopyRows(nint scan0, Int32 stride, Int32 height, ref Byte[] buffer)
    {
        // The checked arithmetic throws on overflow instead of wrapping.
        Int32 rowBytes = checked(Math.Abs(stride)), length = checked(rowBytes * height);
        if (buffer.Length != length) buffer = new Byte[length];
        if (stride > 0) Marshal.Copy(scan0, buffer, 0, length);
        else for (Int32 y = 0; y < height; y++) Marshal.Copy(nint.Add(scan0, y * stride), buffer, y * rowBytes, rowBytes);
    }

    private static void Capture()
    {
        Double now = Now.Seconds;
        Boolean idle;
        lock (Gate) idle = (now - changed) > 3;
        // Ticks are thinned out to 0.125 s while GameEco is active, or to 0.2 s after 3 s with no
        // change. Otherwise every tick captures.
        Double minGap = GameEco.Active ? 0.125 : idle ? 0.2 : 0;
        if (now - lastCap < minGap) return;
        // Overlapping timer callbacks are dropped, not queued.
        if (Interlocked.Exchange(ref busy, 1) != 0) return;
        lastCap = now;
        try
        {
            try { Thread.CurrentThread.Priority = ThreadPriority.BelowNormal; } catch { }
            // After 2 s without Touch the meter stops and clears its state, and Read goes back to
            // the generated frame.
            lock (Gate) if ((now = Now.Seconds) - touched > 2) { timer?.Dispose(); timer = null; running = false; frame = new(); captureBytes = []; problem = null; return; }
            Rectangle bounds = Screen.PrimaryScreen?.Bounds ?? Rectangle.Empty;
            if (bounds.IsEmpty) throw new InvalidOperationException("找不到主显示器");
            // The height keeps the aspect ratio, rounded to a multiple of 8 and held within
            // 16–2048. For example, 1920×1080 gives 512·1080/1920 = 288, so 8×8 blocks tile it
            // exactly.
            Int32 capWidth = 512, capHeight = Math.Clamp((Int32)Math.Round(capWidth * (Double)bounds.Height / bounds.Width / 8) * 8, 16, 2048);
            using Bitmap shot = new(capWidth, capHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(shot))
            {
                // Both device contexts are released in the finally block, even when the copy
                // fails.
                nint target = g.GetHdc(), source = GetDC(nint.Zero);
                try
                {
                    if (source == nint.Zero) throw new InvalidOperationException("无法访问桌面画面");
                    SetStretchBltMode(target, 3);
                    if (!StretchBlt(target, 0, 0, capWidth, capHeight, source, bounds.X, bounds.Y, bounds.Width, bounds.Height, 0x00CC0020))
                        throw new InvalidOperationException("系统暂时无法采集屏幕");
                }
                finally { if (source != nint.Zero) ReleaseDC(nint.Zero, source); g.ReleaseHdc(target); }
            }
            // 64 columns of 8 pixels cover the 512-pixel width, and each row averages 8 captured
            // rows.
            ScreenFrame g64 = new() { W = 64, H = Math.Max(2, capHeight / 8) }; g64.Pixels = new Double[g64.W * g64.H * 3];
            System.Drawing.Imaging.BitmapData raw = shot.LockBits(new(0, 0, capWidth, capHeight), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                // CopyRows writes top-down into the buffer, so indexing uses the absolute stride.
                Int32 stride = Math.Abs(raw.Stride);
                CopyRows(raw.Scan0, raw.Stride, capHeight, ref captureBytes);
                Byte[] px = captureBytes;
                for (Int32 y = 0; y < g64.H; y++) for (Int32 x = 0; x < 64; x++)
                {
                    Double r = 0, gc = 0, b = 0;
                    for (Int32 dy = 0; dy < 8; dy++) for (Int32 dx = 0; dx < 8; dx++)
                    {
                        // ARGB 的字节顺序是 BGRA。
                        Int32 i = (y * 8 + dy) * stride + (x * 8 + dx) * 4;
                        b += px[i]; gc += px[i + 1]; r += px[i + 2];
                    }
                    // 16320 = 64 pixels × 255, which turns each 8×8 block sum into an average from
                    // 0 to 1.
                    Int32 o = (y * 64 + x) * 3; g64.Pixels[o] = r / 16320; g64.Pixels[o + 1] = gc / 16320; g64.Pixels[o + 2] = b / 16320;
                }
            }
            finally { shot.UnlockBits(raw); }
            g64.Prepare();
            g64.Main = ReactiveEffect.ScreenMain(g64.Pixels);
            lock (Gate)
            {
                // A change in size counts as a difference of 1. Otherwise a mean absolute channel
                // difference above 0.004 marks a change.
                if ((frame.Pixels.Length == g64.Pixels.Length ? frame.Pixels.Zip(g64.Pixels).Average(p => Math.Abs(p.First - p.Second)) : 1) > 0.004) changed = Now.Seconds;
                fed = Now.Seconds; frame = g64; problem = null;
            }
        }
        catch (Exception ex) { lock (Gate) { problem = "屏幕采集失败：" + ex.Message; frame = new(); captureBytes = []; } }
        finally { Volatile.Write(ref busy, 0); }
    }

    public static ScreenFrame Read(Double now)
    {
        // While running, the latest frame is returned, which stays empty until the first capture.
        // When stopped, a slowly drifting 32×18 gradient is generated; it has no grid, so Avg uses
        // the loop.
        lock (Gate) if (running) return frame;
        Double[] pixels = new Double[32 * 18 * 3];
        for (Int32 y = 0; y < 18; y++) for (Int32 x = 0; x < 32; x++)
        {
            RGB c = ColorMath.Hsv((Double)x / 48 + 0.1 * Math.Sin(now * 0.15), 0.65, 0.2 + 0.45 * (1 - (Double)y / 18));
            Int32 i = (y * 32 + x) * 3; pixels[i] = c.R; pixels[i + 1] = c.G; pixels[i + 2] = c.B;
        }
        return new() { W = 32, H = 18, Pixels = pixels };
    }
}

/// <summary>拖动矩形选色；坐标只是 0–100 的屏幕归一化参数。</summary>
internal sealed class ScreenRegionPicker : Form
{
    private Point? start;
    private Point end;
    private readonly String prefix;
    private static ScreenRegionPicker active;

    public static void Pick(String prefix)
    {
        // Only one picker exists at a time. A second call brings the open one forward.
        if (active != null) { active.Activate(); return; }
        active = new(prefix);
        active.FormClosed += (_, _) => active = null;
        active.Show();
    }

    private ScreenRegionPicker(String p)
    {
        prefix = p;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        // Only the primary screen is covered, the same bounds ScreenMeter captures.
        Bounds = Screen.PrimaryScreen.Bounds;
        TopMost = true;
        ShowInTaskbar = false;
        KeyPreview = true;
        BackColor = System.Drawing.Color.Black;
        Opacity = 0.45;
        DoubleBuffered = true;
        Cursor = Cursors.Cross;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        Shown += (_, _) => ScreenMeter.PrepareUI();
    }
    protected override void OnMouseDown(MouseEventArgs e)
    { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { start = e.Location; end = e.Location; Capture = true; Invalidate(); } }
    /// <summary>
    /// The end point is clamped to the client area, so the percentages below stay between 0 and
    /// 100.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    { base.OnMouseMove(e); if (start is not null) { end = new(Math.Clamp(e.X, 0, ClientSize.Width), Math.Clamp(e.Y, 0, ClientSize.Height)); Invalidate(); } }
    private Rectangle Selection => start is Point s ? Rectangle.FromLTRB(Math.Min(s.X, end.X), Math.Min(s.Y, end.Y), Math.Max(s.X, end.X), Math.Max(s.Y, end.Y)) : Rectangle.Empty;
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left || start is null) return;
        Capture = false;
        Rectangle r = Selection;
        // A selection under 5 pixels on either side closes the picker without changing anything.
        if (r.Width < 5 || r.Height < 5) { Close(); return; }
        var unit = ReactiveEffect.ScreenRect(6, r.X * 100d / ClientSize.Width, r.Y * 100d / ClientSize.Height, r.Width * 100d / ClientSize.Width, r.Height * 100d / ClientSize.Height);
        foreach ((String key, Double value) in new[] { ("x", unit.X), ("y", unit.Y), ("w", unit.Width), ("h", unit.Height) })
            ReactiveEffect.SetOpt("lights.screen." + key, Math.Round(value * 100).ToString(System.Globalization.CultureInfo.InvariantCulture), prefix);
        // This region value matches the 6 passed to ScreenRect above.
        ReactiveEffect.SetOpt("lights.screen.region", "6", prefix);
        Close();
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using Pen pen = new(System.Drawing.Color.White, 3);
        if (start is not null) e.Graphics.DrawRectangle(pen, Selection);
        e.Graphics.DrawString(L10n.L("拖动框选取色区域 · Esc 取消"), System.Drawing.SystemFonts.MessageBoxFont, System.Drawing.Brushes.White, 24, 24);
    }
}
