/*
 * Samples the primary display on a timer thread into a 64-column RGB grid and hands the newest
 * grid to readers. Touch starts the timer and has to keep being called, because Capture stops
 * itself after two seconds without a Touch. Capture shrinks the screen into a 512-pixel-wide
 * bitmap, averages 8×8 blocks into cells and records when the picture last changed. That change
 * time both slows polling when idle and feeds Moving. Shared fields are handled under Gate.
 * ScreenRegionPicker is a full-screen overlay that turns a dragged rectangle into screen region
 * options.
 */
namespace DeviceBattery;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

/// <summary>把主显示器缩成 64 格宽(高度随宽高比)的 RGB 网格,供整块键盘/屏幕条/吸管取色读取(原画面)。</summary>
internal static class ScreenMeter {
    private static readonly object Gate = new();
    private static System.Threading.Timer? timer;
    /// <summary>
    /// touched, changed and fed are Now.Seconds times of the last Touch, the last visible change
    /// and the last successful capture.
    /// </summary>
    private static double touched, changed, fed;
    private static volatile bool running;
    private static string? problem;
    private static ScreenFrame frame = new();
    /// <summary>
    /// busy is 1 while a capture runs, and Interlocked.Exchange admits only one timer callback into
    /// the body at a time.
    /// </summary>
    private static int busy;
    private static double lastCap;
    [DllImport("user32.dll")] private static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint hwnd, nint dc);
    [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);
    [DllImport("gdi32.dll")] private static extern int SetStretchBltMode(nint dc, int mode);
    [DllImport("gdi32.dll")] private static extern bool StretchBlt(nint d, int x, int y, int w, int h, nint s, int sx, int sy, int sw, int sh, uint rop);
    public static string? Problem { get { lock (Gate) return problem; } }
    /// <summary>采集在跑、1 秒内有新帧且 3 秒内画面有变化。</summary>
    public static bool Moving { get { lock (Gate) return running && Now.Seconds - fed < 1 && Now.Seconds - changed < 3; } }

    /// <summary>让即将显示的临时覆盖层从本捕获中消失。</summary>
    private static readonly HashSet<nint> excluded = [];
    /// <summary>
    /// Each handle is set only once, tracked by excluded, and handles are never removed from the
    /// set.
    /// </summary>
    public static void PrepareUI() {
        foreach (Form form in Application.OpenForms)
            if (form.IsHandleCreated && excluded.Add(form.Handle))
                SetWindowDisplayAffinity(form.Handle, 0x00000011);
    }

    public static void Touch() {
        lock (Gate) {
            touched = Now.Seconds;
            if (running) return;
            running = true;
            problem = "正在读取主显示器画面…";
            // The timer fires immediately and then every 67 ms; resetting lastCap keeps the first
            // tick from being throttled.
            timer = new System.Threading.Timer(_ => Capture(), null, 0, 67);
            lastCap = 0;
        }
    }

    /// <summary>采样网格宽度(格)。</summary>
    private const int SCREEN_COL_W = 64;
    private static void Capture() {
        var now = Now.Seconds;
        double changedRecently; lock (Gate) changedRecently = now - changed;
        // This throttle sits on top of the 67 ms timer: 0.125 s between captures while
        // GameEco.Active, 0.2 s once the picture has been still for over 3 s, otherwise none. A
        // still desktop thus captures on every third tick, about 5 per second.
        var slow = GameEco.Active ? 0.125 : changedRecently > 3 ? 0.2 : 0;
        if (now - lastCap < slow) return;
        if (Interlocked.Exchange(ref busy, 1) != 0) return;
        lastCap = now;
        try { Thread.CurrentThread.Priority = ThreadPriority.BelowNormal; } catch { }
        try {
            lock (Gate) {
                // After two seconds without Touch the timer is disposed and running cleared, so
                // Read falls back to the demo gradient.
                if (Now.Seconds - touched > 2) {
                    timer?.Dispose(); timer = null; running = false;
                    frame = new ScreenFrame();
                    problem = null;
                    return;
                }
            }
            var b = Screen.PrimaryScreen?.Bounds ?? Rectangle.Empty;
            if (b.IsEmpty) throw new InvalidOperationException("找不到主显示器");
            const int w = 512;
            // For 1920×1080, 512·1080/1920/8 = 36, giving 288 pixels and 36 grid rows; the result
            // is clamped to 16–2048.
            var hh = Math.Clamp((int)Math.Round(w * (double)b.Height / b.Width / 8) * 8, 16, 2048);   // 高度随屏幕宽高比,取 8 的倍数
            const uint srccopy = 0x00CC0020;
            using var bmp = new Bitmap(w, hh, PixelFormat.Format32bppArgb);
            using (var gfx = Graphics.FromImage(bmp)) {
                var tmp = gfx.GetHdc();
                var desktop = GetDC(0);
                try {
                    if (desktop == 0) throw new InvalidOperationException("无法访问桌面画面");
                    // Mode 3 is COLORONCOLOR, which drops pixels rather than blending them while
                    // shrinking, so the 8×8 averaging below does the smoothing.
                    SetStretchBltMode(tmp, 3);
                    if (!StretchBlt(tmp, 0, 0, w, hh, desktop, b.X, b.Y, b.Width, b.Height, srccopy))
                        throw new InvalidOperationException("系统暂时无法采集屏幕");
                } finally {
                    if (desktop != 0) ReleaseDC(0, desktop);
                    gfx.ReleaseHdc(tmp);
                }
            }
            var next = new ScreenFrame { W = SCREEN_COL_W, H = Math.Max(2, hh / 8) };
            next.Pixels = new double[next.W * next.H * 3];
            const int cx = w / SCREEN_COL_W, cy = cx;   // 每格 8×8 像素
            var data = bmp.LockBits(new Rectangle(0, 0, w, hh), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try {
                var stride = Math.Abs(data.Stride);
                var bytes = new byte[stride * hh];
                // Rows are read through data.Stride, which may be negative for bottom-up bitmaps,
                // into a buffer laid out with a positive stride.
                for (var y = 0; y < hh; y++) System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, bytes, y * stride, stride);
                for (var gy = 0; gy < next.H; gy++)        // 每格按像素算术平均(字节序 B G R A)
                    for (var gx = 0; gx < SCREEN_COL_W; gx++) {
                        double r = 0, g = 0, bl = 0;
                        for (var py = 0; py < cy; py++)
                            for (var px = 0; px < cx; px++) {
                                var p = ((gy * cy + py) * stride) + (gx * cx + px) * 4;
                                bl += bytes[p]; g += bytes[p + 1]; r += bytes[p + 2];
                            }
                        var idx = (gy * SCREEN_COL_W + gx) * 3;
                        // Each channel sum covers 64 pixels, so dividing by 64 × 255 yields 0–1
                        // values.
                        next.Pixels[idx] = r / (cx * cy * 255.0);
                        next.Pixels[idx + 1] = g / (cx * cy * 255.0);
                        next.Pixels[idx + 2] = bl / (cx * cy * 255.0);
                    }
            } finally { bmp.UnlockBits(data); }
            lock (Gate) {
                // A change is a different grid size or a mean absolute channel difference above
                // 0.004, roughly one 8-bit step.
                if (frame.Pixels.Length != next.Pixels.Length
                    || frame.Pixels.Zip(next.Pixels, (p, q) => Math.Abs(p - q)).Average() > 0.004)
                    changed = Now.Seconds;   // 画面在动 / 切窗口 → 轮询加速
                fed = Now.Seconds;
                frame = next;
                problem = null;
            }
        } catch (Exception e) {
            // The emptied frame makes ScreenFrame.Avg return black, and the error surfaces through
            // Problem while the timer keeps retrying on later ticks.
            lock (Gate) { problem = "屏幕采集失败：" + e.Message; frame = new ScreenFrame(); }
        } finally {
            Volatile.Write(ref busy, 0);
        }
    }

    /// <summary>采集在跑就返回最新一帧,否则给一张缓慢流动的演示渐变。</summary>
    public static ScreenFrame Read(double now) {
        // Otherwise it builds a new 32×18 gradient whose hue drifts with now and whose brightness
        // falls from 0.65 at the top toward 0.2 at the bottom.
        lock (Gate) if (running) return frame;
        var demo = new ScreenFrame { W = 32, H = 18 };
        demo.Pixels = new double[demo.W * demo.H * 3];
        for (var y = 0; y < demo.H; y++)
            for (var x = 0; x < demo.W; x++) {
                var c = ColorMath.Hsv(x / 48.0 + 0.1 * Math.Sin(now * 0.15), 0.65, 0.2 + 0.45 * (1 - y / (double)demo.H));
                var idx = (y * demo.W + x) * 3;
                demo.Pixels[idx] = c.R; demo.Pixels[idx + 1] = c.G; demo.Pixels[idx + 2] = c.B;
            }
        return demo;
    }
}

/// <summary>采屏区域框选:遮罩 + 拖框 → 写入屏幕取色区域(最上层窗,Escape 退出)。</summary>
internal sealed class ScreenRegionPicker : Form {
    private Point? start;
    private Point end;
    private readonly string prefix;
    private static ScreenRegionPicker? active;
    public static void Pick(string prefix) {
        // A second Pick only brings the open picker forward, and FormClosed clears active so a
        // later Pick creates a new one.
        if (active != null) { active.Activate(); return; }
        active = new ScreenRegionPicker(prefix); active.FormClosed += (_, _) => active = null; active.Show();
    }
    private ScreenRegionPicker(string p) {
        prefix = p;
        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual;
        Bounds = Screen.PrimaryScreen!.Bounds; TopMost = true; ShowInTaskbar = false; KeyPreview = true;
        BackColor = Color.Black; Opacity = 0.45; DoubleBuffered = true; Cursor = Cursors.Cross;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        // Once the overlay is shown it is excluded, which keeps its dark tint out of the sampled
        // frames.
        Shown += (_, _) => ScreenMeter.PrepareUI();
    }
    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left) { start = e.Location; end = e.Location; Capture = true; Invalidate(); }
    }
    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        // The end point is clamped to the client area, so the selection cannot extend past the
        // screen.
        if (start != null) { end = new Point(Math.Clamp(e.X, 0, ClientSize.Width), Math.Clamp(e.Y, 0, ClientSize.Height)); Invalidate(); }
    }
    private Rectangle Selection => start is { } s
        ? Rectangle.FromLTRB(Math.Min(s.X, end.X), Math.Min(s.Y, end.Y), Math.Max(s.X, end.X), Math.Max(s.Y, end.Y))
        : Rectangle.Empty;

    protected override void OnMouseUp(MouseEventArgs e) {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left || start == null) return;
        Capture = false;
        var sel = Selection;
        // A drag under 5 pixels in either direction closes the picker without changing any
        // setting.
        if (sel.Width < 5 || sel.Height < 5) { Close(); return; }
        // The selection goes to ScreenRect as percentages of the overlay size. Each resulting
        // value is stored as round(v × 100) in invariant culture, so the text does not depend on
        // locale.
        var r = ReactiveEffect.ScreenRect(6, sel.X * 100.0 / ClientSize.Width, sel.Y * 100.0 / ClientSize.Height, sel.Width * 100.0 / ClientSize.Width, sel.Height * 100.0 / ClientSize.Height);
        foreach (var (k, v) in new (string, double)[] { ("x", r.X), ("y", r.Y), ("w", r.Width), ("h", r.Height) })
            ReactiveEffect.SetOpt("lights.screen." + k, Math.Round(v * 100).ToString(System.Globalization.CultureInfo.InvariantCulture), prefix);
        ReactiveEffect.SetOpt("lights.screen.region", "6", prefix);
        Close();
    }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        using var pen = new Pen(Color.White, 3);
        if (start != null) e.Graphics.DrawRectangle(pen, Selection);
        e.Graphics.DrawString("拖动框选取色区域 · Esc 取消", SystemFonts.MessageBoxFont, Brushes.White, 24, 24);
    }
}
