using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DeviceBattery;

static class AgentFxOptions
{
    /// 灯效有没有用色板：脚本看代码里的 .palette，其余看有没有 @palette 引用。
    internal static bool UsesPalette(JsonObject fx)
        => FxRuntime.S(fx, "kind") == "script"
            ? FxRuntime.S(fx, "code").Contains(".palette", StringComparison.Ordinal)
            : IsPal(fx);
    internal static string Palette(JsonObject fx) => FxRuntime.S(fx, "x-palette", FxRuntime.S(fx, "palette", "spectrum"));

    internal static JsonObject? Edit(IWin32Window? owner, JsonObject source)
    {
        // Edits a copy, so cancelling leaves source untouched and returns null.
        var fx = source.DeepClone().AsObject();
        var vals = fx["x-param-values"] as JsonObject ?? new JsonObject();
        var para = fx["params"] as JsonObject ?? new JsonObject();
        // With five params the height is 160+5*48=400. From 13 params on, the cap of 780 applies.
        using var form = new Form { Text = L10n.L("灯效参数"), Width = 500, Height = Math.Min(780, 160 + para.Count * 48), StartPosition = FormStartPosition.CenterParent };
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(12) };
        form.Controls.Add(flow);
        // 色板总在最前
        var pids = FxRuntime.Table["palettes"].AsArray().OfType<JsonObject>().Select(p => FxRuntime.S(p, "id")).ToArray();
        var pal = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 270 };
        foreach (var id in pids) pal.Items.Add(L10n.Dotted(
            FxRuntime.S(FxRuntime.Table["palettes"].AsArray().First(p => FxRuntime.S(p, "id") == id), "name", id)));
        // An unknown or missing palette id falls back to the first entry.
        pal.SelectedIndex = Math.Max(0, Array.IndexOf(pids, Palette(fx)));
        flow.Controls.Add(pal);

        var boxes = new Dictionary<string, NumericUpDown>();
        var pickers = new Dictionary<string, Button>();
        var switches = new Dictionary<string, CheckBox>();
        // Sorted by key, so row order does not depend on JSON order.
        foreach (var (key, nodeValue) in para.OrderBy(p => p.Key))
        {
            var pkey = key;
            var def = nodeValue.AsObject();
            var row = new FlowLayoutPanel { Width = 440, Height = 42 };
            row.Controls.Add(new Label { Text = FxRuntime.S(def, "label", pkey), Width = 135, AutoEllipsis = true });
            if (FxRuntime.S(def, "type") == "slider")
            {
                var lo = FxRuntime.N(def, "min"); var hi = FxRuntime.N(def, "max"); var step = FxRuntime.N(def, "step", 1); var cur = FxRuntime.N(vals, pkey, FxRuntime.N(def, "default"));
                // TrackBar 只收 int：在 0..1000 档位移动、写回用数值框的十进制
                var track = new TrackBar { Minimum = 0, Maximum = 1000, Width = 170, Height = 30, TickStyle = TickStyle.None,
                    // hi > lo 时才反解：min==max 的退化参数不除零
                    Value = hi > lo ? (int)Math.Clamp((cur - lo) / (hi - lo) * 1000, 0, 1000) : 0 };
                var number = new NumericUpDown { Minimum = (decimal)Math.Max((double)decimal.MinValue, lo), Maximum = (decimal)Math.Min((double)decimal.MaxValue, hi), Increment = (decimal)Math.Min((double)decimal.MaxValue, step), DecimalPlaces = 4, Width = 95, Value = (decimal)cur };
                // Snaps to step and clamps into lo..hi. With lo=0, hi=10, step=0.5 and track 333,
                // 3.33 becomes 6.66 steps, rounds to 7, and gives 3.5.
                track.ValueChanged += (_, _) => number.Value = (decimal)Math.Clamp(lo + Math.Round((lo + (hi - lo) * track.Value / 1000.0 - lo) / step) * step, lo, hi);
                row.Controls.Add(track); row.Controls.Add(number);
                boxes[pkey] = number;
            }
            else if (FxRuntime.S(def, "type") == "toggle")
            {
                // A saved bool wins, then a bool default, otherwise unchecked.
                bool c2 = vals[pkey] is JsonValue cv && cv.TryGetValue(out bool sv) ? sv : def["default"] is JsonValue dv && dv.TryGetValue(out bool dd) && dd;
                var t2 = new CheckBox { Checked = c2, AutoSize = true };
                row.Controls.Add(t2);
                switches[pkey] = t2;
            }
            else
            {
                // Uses the saved colour, then the default, then white.
                var c = System.Drawing.ColorTranslator.FromHtml(FxRuntime.S(vals, pkey, FxRuntime.S(def, "default", "#FFFFFF")));
                var b = new Button { BackColor = c, Width = 110, Text = System.Drawing.ColorTranslator.ToHtml(c) };
                // ToHtml can give a colour name, so after a pick the text is rebuilt as #RRGGBB.
                b.Click += (_, _) => { using var d = new ColorDialog { Color = b.BackColor, FullOpen = true }; if (d.ShowDialog(form) == DialogResult.OK) { b.BackColor = d.Color; b.Text = $"#{d.Color.R:X2}{d.Color.G:X2}{d.Color.B:X2}"; } };
                row.Controls.Add(b);
                pickers[pkey] = b;
            }
            flow.Controls.Add(row);
        }
        var ok = new Button { Text = AgentFxText.Text("确认保存"), DialogResult = DialogResult.OK, AutoSize = true };
        flow.Controls.Add(ok);
        form.AcceptButton = ok;
        if (form.ShowDialog(owner!) != DialogResult.OK) return null;

        // Saved values for keys no longer in params are kept.
        foreach (var (k, v) in boxes) vals[k] = (double)v.Value;
        foreach (var (k, v) in switches) vals[k] = v.Checked;
        foreach (var (k, v) in pickers) vals[k] = $"#{v.BackColor.R:X2}{v.BackColor.G:X2}{v.BackColor.B:X2}";
        // vals came from fx, so it already has a parent, and re-attaching it would throw. Storing
        // a deep copy avoids that, and an effect with nothing to store gets no empty object.
        if (vals.Count > 0) fx["x-param-values"] = vals.DeepClone();
        if (pal.SelectedIndex >= 0) fx["x-palette"] = pids[pal.SelectedIndex];
        return fx;
    }

    /// <summary>有没有引用 @palette：扫映射值、跳过 x-*。</summary>
    internal static bool IsPal(JsonNode? node) => node switch
    {
        JsonValue v when v.TryGetValue(out string? s) => s == "@palette",
        JsonObject o => FxRuntime.S(o, "palette") == "@" || o.Where(p => !p.Key.StartsWith("x-", StringComparison.Ordinal)).Any(p => IsPal(p.Value)),
        JsonArray a => a.Any(IsPal),
        _ => false,
    };
}

internal static class AgentFxNotice
{
    internal static string Text(string value)
        => value.StartsWith("脚本运行错误", StringComparison.Ordinal)
            ? L10n.L("脚本运行错误") + value["脚本运行错误".Length..]
            : L10n.L(value);
    /// <summary>导入前的提示：脚本能做什么、读哪些输入。</summary>
    internal static string ImportText(JsonObject fx)
    {
        var list = new List<string>();
        if (FxRuntime.S(fx, "kind") == "script")
            list.Add(L10n.L("脚本灯效只能计算颜色，不能读写文件、联网或访问其他程序"));
        var uses = fx["uses"] as JsonArray ?? [];
        if (uses.Any(x => x.ToString() == "keys"))
            list.Add(L10n.L("这个灯效会响应按键。它只能看到最近按了哪个键，不能记录、保存或发送你的输入。"));
        var us2 = fx["uses"] as JsonArray ?? [];
        if (us2.Any(x => x.ToString() == "screen")) list.Add(AgentFxText.Text("这个灯效会读取屏幕的平均颜色（16×6 个色块，不是画面本身），只在本机计算，不保存、不上传。"));
        if (us2.Any(x => x.ToString() == "media")) list.Add(AgentFxText.Text("这个灯效能知道是否在放歌、什么时候切歌，看不到歌名。"));
        return string.Join("\n", list);
    }
}
/// <summary>utility:"system"/"media"/"screen" 的值源：系统外观、屏幕颜色、正在放的歌。</summary>
static class AgentFxInputs
{
    static readonly object Sync = new();
    static double systemAt = -1; static double screenAt = -1;
    static JsonObject systemValue = []; static JsonObject screenValue = [];
    static double Clock => (double)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency;
    internal const int ScreenCols = 16;
    internal const int ScreenRows = 6;

    internal static void Common(JsonArray uses, JsonObject inputs)
    {
        bool Has(string k) => uses.Any(x => x?.ToString() == k);
        // 锁位：读取本身便宜，总带上
        try { inputs["locks"] = new JsonObject { ["caps"] = Control.IsKeyLocked(Keys.CapsLock), ["num"] = Control.IsKeyLocked(Keys.NumLock), ["scroll"] = Control.IsKeyLocked(Keys.Scroll) }; }
        catch { inputs["locks"] = new JsonObject(); }
        var now = DateTime.Now;
        inputs["clock"] = new JsonObject { ["hour"] = now.Hour, ["minute"] = now.Minute,
            ["second"] = now.Second + now.Millisecond / 1000.0, ["weekday"] = (int)now.DayOfWeek, ["year"] = now.Year, ["month"] = now.Month, ["day"] = now.Day };
        if (Has("system")) inputs["system"] = SystemInfo();
        if (Has("screen")) inputs["screen"] = Screen();
        if (Has("media")) inputs["media"] = Media();
    }
    internal static JsonObject SystemInfo()
    {
        var now = Clock;
        lock (Sync)
        {
            // Within one second the cached theme is reused, but the game flag is re-read on every
            // call.
            if (now - systemAt < 1)
            {
                // Callers get copies, so changing a result never touches the cache.
                var cached = systemValue.DeepClone().AsObject();
                cached["game"] = GameEco.Active;
                return cached;
            }
            bool dark = false; double[] accent = [0, 0.47, 0.84];
            // Only a stored 0 means dark. A missing or non-int value leaves it light.
            try { using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"); if (key?.GetValue("AppsUseLightTheme") is int value) dark = value == 0; } catch { }
            // The lowest byte becomes the first channel. The default accent stays if the value is
            // missing or not an int.
            try { using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\DWM"); if (key?.GetValue("AccentColor") is int value) { var inverted = (uint)value; accent = [(inverted & 255) / 255.0, ((inverted >> 8) & 255) / 255.0, ((inverted >> 16) & 255) / 255.0]; } } catch { }
            systemAt = now; systemValue = new JsonObject { ["dark"] = dark, ["accent"] = new JsonArray([.. accent.Select(x => (JsonNode)JsonValue.Create(Math.Round(x, 3)))]), ["game"] = GameEco.Active }; return systemValue.DeepClone().AsObject();
        }
    }
    /// <summary>utility:"screen"：16×6 格的屏幕平均色。</summary>
    internal static JsonObject Screen()
    {
        // Clamps to 0..1 and keeps three decimals: 0.12345 becomes 0.123.
        static double R3(double v) => Math.Round(Math.Clamp(v, 0, 1) * 1000) / 1000.0;
        var now = Clock;
        // The capture runs outside the lock, so two callers inside the same gap may both capture.
        // The last writer sets the cache.
        lock (Sync) if (now - screenAt < 0.02) return screenValue.DeepClone().AsObject();
        ScreenMeter.Touch();
        var frame = ScreenMeter.Read(Now.Seconds);
        var colors = new JsonArray();
        for (var row = 0; row < ScreenRows; row++) for (var col = 0; col < ScreenCols; col++)
        {
            // Edges are screen fractions. Column 3 spans 0.1875 to 0.25.
            var average = frame.Avg(col / 16.0, (col + 1) / 16.0, row / 6.0, (row + 1) / 6.0, false);
            // Flat list of 288 numbers: cell (row, col) starts at (row*16+col)*3.
            colors.Add(R3(average.R)); colors.Add(R3(average.G)); colors.Add(R3(average.B));
        }
        var value = new JsonObject { ["cols"] = ScreenCols, ["rows"] = ScreenRows, ["colors"] = colors, ["main"] = new JsonArray(R3(frame.Main.R), R3(frame.Main.G), R3(frame.Main.B)) };
        lock (Sync) { screenAt = now; screenValue = value; return value.DeepClone().AsObject(); }
    }
    static string? mediaTitle;
    static int mediaTrack;
    internal static JsonObject Media()
    {
        var title = Box63NowPlaying.Title();
        lock (Sync)
        {
            // The track number rises only when a new non-null title appears. Stopping does not
            // count, and resuming the same title does not either.
            if (title != null && title != mediaTitle) { mediaTitle = title; mediaTrack++; }
            return new JsonObject { ["playing"] = title != null, ["track"] = mediaTrack };
        }
    }
}
static class AgentFxPrivacy
{
    // 锁屏或会话断开期间不读键盘
    static volatile bool locked;
    static bool allowed;
    static readonly object Sync = new();
    // 只有输入桌面是 Default 时才允许读键盘；锁屏、安全桌面、屏保都会被拦掉。
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool CloseDesktop(IntPtr desktop);
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    static extern bool GetUserObjectInformation(IntPtr handle, int index, System.Text.StringBuilder value, int length, out int needed);
    internal static bool AllowsKeys
    {
        get
        {
            // The volatile flag lets a locked session answer without taking the lock or opening
            // the desktop.
            if (locked) return false;
            lock (Sync)
            {
                var desk = OpenInputDesktop(0, false, 1);   // DESKTOP_READOBJECTS
                if (desk == IntPtr.Zero) return allowed = false;      // 读不到就当不允许
                try
                {
                    var sb = new System.Text.StringBuilder(128);
                    // Index 2 asks for the desktop's name, which must be Default.
                    return allowed = GetUserObjectInformation(desk, 2, sb, 256, out _) && sb.ToString().Equals("Default", StringComparison.OrdinalIgnoreCase);
                }
                finally { CloseDesktop(desk); }
            }
        }
    }
    static AgentFxPrivacy()
        => SystemEvents.SessionSwitch += (_, e) =>
        {
            // Any other reason, such as an unlock, clears the flag, so the desktop check runs
            // again.
            locked = e.Reason is SessionSwitchReason.SessionLock or SessionSwitchReason.ConsoleDisconnect or SessionSwitchReason.RemoteDisconnect;
            if (locked) lock (Sync) allowed = false;
        };
}
