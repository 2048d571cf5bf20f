/*
 * Describes a keyboard's side light bar and works out where each of its LEDs sits. K99Fw traces a
 * ring around the key area plus a short inner column, Gt75 builds two columns, and K99 is a fixed
 * vertical strip. Tuned copies a bar with overrides from settings, and Point gives each LED its
 * sampling position. Active decides whether the bar is driven, using settings and a HID check that
 * runs at most every 3 seconds.
 */
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// 键盘两侧的灯条：发到哪条通道(Cmd)、从第几颗灯开始(Start)、共几颗(Count)，
/// 以及沿灯条的点位，供灯效按附近按键的颜色采样。
/// </summary>
internal sealed class SideBar
{
    public int Cmd = 223, Start = 0, Count = 16;
    public System.Drawing.RectangleF Rect;
    public bool Vertical;
    public System.Drawing.PointF[] Pts;      // 沿这根灯条的点位(顺着灯序)，供灯效采样；没有则按 Rect 两端等分
    public int AvgFirst = 0;                 // 这之前的点位取键盘整体平均色
    public string Note;                      // 额外提示
    public const int FwMarker = 19496;       // 侧灯固件在 HID 版本号里的标记

    public static readonly SideBar K99 = new()      // 垂直排，16 颗
    {
        Cmd = 223, Start = 0, Count = 16,
        Rect = new System.Drawing.RectangleF(497, 60, 5, 53),
        Vertical = true,
    };

    /// <summary>带侧灯固件的 K99：共 62 颗，先是中间的 6 颗，再是绕键盘一圈的 56 颗
    /// (lights.side.ringShift 可把环上起点整体平移)。</summary>
    public static SideBar K99Fw(KeySlot[] keys)
    {
        var ks = keys.Where(k => k.Rect.Width > 0 && k.Rect.Height > 0).ToArray();
        float l = ks.Min(k => k.Rect.Left) - 6, t = ks.Min(k => k.Rect.Top) - 6,
              r = ks.Max(k => k.Rect.Right) + 6, b = ks.Max(k => k.Rect.Bottom) + 6;
        var box = System.Drawing.RectangleF.FromLTRB(l, t, r, b);
        int shift = Settings.Int("lights.side.ringShift", 0); // 环上起点整体平移：环一共 56，形状与顺序不变
        var cap = ks.FirstOrDefault(k => (k.Name ?? "").ToUpperInvariant().StartsWith("CAPS"));
        // Without a key whose name starts with CAPS, 66% and 58% of the padded box height are used
        // instead.
        float capsY = cap != null ? cap.Rect.Bottom + 6 : box.Top + box.Height * 0.66f;
        float capsMid = cap != null ? cap.Rect.Top + cap.Rect.Height / 2f : box.Top + box.Height * 0.58f; // 灯槽竖条中点
        float sideTop = box.Top + 8;
        float sideSpan = capsMid - sideTop;              // 一根竖条的范围：顶边 → Caps 中线
        System.Drawing.PointF at(int i)                  // 环上第 i 颗(6..61)的位置
        {
            // Ring slots run clockwise on screen. Slots 25..28 climb the left edge from capsMid to
            // sideTop, 29..52 cross the top from left to right, and 53..57 descend the right edge.
            // Slots 58..61 and then 6..24 run right to left along the bottom at capsY, with k
            // going 0..22 so x moves from 90% of the width to the left edge.
            int k = i >= 58 ? i - 58 : i < 25 ? i - 6 + 4 : -1;
            if (k >= 0) return new(box.Left + box.Width * 0.90f * (22 - k) / 22f, capsY);
            if (i < 29) return new(box.Left, capsMid - sideSpan * (i - 25) / 3f);
            if (i < 53) return new(box.Left + box.Width * (i - 29) / 23f, box.Top);
            return new(box.Right, sideTop + sideSpan * (i - 53) / 4f);
        }
        System.Drawing.PointF rp(int i)                  // 按 shift 转过之后再落回 6..61
        {
            // Example with shift 3: LED 60 gives 63, wraps to 7 and takes slot 7's position. The
            // 56 positions stay the same; only which LED sits on each one changes.
            int j = i + shift;
            while (j < 6) j += 56;
            while (j > 61) j -= 56;
            return at(j);
        }
        // The hub LEDs form a column at 77.5% of the box width, running from 22% to 47% of its
        // height in 5% steps.
        System.Drawing.PointF hub(int k) => new(box.Left + box.Width * 0.775f, box.Top + box.Height * (0.22f + 0.05f * k));
        // Point order is LED order: six hub points, then 56 ring points, 62 in all, matching
        // Count.
        var leds = Enumerable.Range(0, 6).Select(hub)
            .Concat(Enumerable.Range(6, 56).Select(rp))
            .ToArray();
        return new SideBar
        {
            Cmd = 221, Start = 112, Count = 62,
            Rect = box, Vertical = false, Pts = leds, AvgFirst = 0,
        };
    }

    /// <summary>GT75 两根灯条：左右各 10 颗，沿按键区上下均分。</summary>
    public static SideBar Gt75(KeySlot[] keys)
    {
        var ks = keys.Where(k => k.Rect.Width > 0 && k.Rect.Height > 0).ToArray();
        float x0 = ks.Min(k => k.Rect.Left) - 6, y0 = ks.Min(k => k.Rect.Top);
        float x1 = ks.Max(k => k.Rect.Right) + 6, y1 = ks.Max(k => k.Rect.Bottom);
        // (n + 0.5)/10 centres each LED in one of ten equal slices of the key height, so n=0 sits
        // at 5%.
        System.Drawing.PointF lp(int n) => new(x0, y0 + (y1 - y0) * (n + 0.5f) / 10f);         // 自上往下
        System.Drawing.PointF rp(int n) => new(x1, y0 + (y1 - y0) * (9 - n + 0.5f) / 10f);     // 右条自下而上
        return new SideBar
        {
            Cmd = 223, Start = 99, Count = 20,
            Rect = System.Drawing.RectangleF.FromLTRB(x0, y0, x1, y1),
            Vertical = false,
            Pts = Enumerable.Range(0, 10).Select(lp).Concat(Enumerable.Range(0, 10).Select(rp)).ToArray(),
            Note = "打开后，左右两根竖灯条跟着两侧按键的灯效变色。关掉后 Peldera 不再给灯条发颜色。（测试版，11-17 实测左右灯条都能亮）",
        };
    }

    public SideBar Tuned()
    {
        // The copy is shallow, so Pts is shared with the original and the static presets stay
        // unchanged.
        var s = (SideBar)MemberwiseClone();
        int v;
        // Overrides apply only within range: start 0..511, count 1..128, and channel 220 or 223,
        // never on a bar using channel 221. A missing or out-of-range setting keeps the preset
        // value.
        if ((v = Settings.Int("lights.side.start", -1)) >= 0 && v < 512) s.Start = v;
        if ((v = Settings.Int("lights.side.count", -1)) is >= 1 and <= 128) s.Count = v;
        if ((v = Settings.Int("lights.side.cmd", -1)) is 220 or 223 && Cmd != 221) s.Cmd = v;
        return s;
    }

    public System.Drawing.PointF Point(int i)
    {
        if (Pts != null && i < Pts.Length) return Pts[i];     // 有自己的点位就用，不走 Rect 两端等分
        // When there is no point for i, LED i sits at (i+0.5)/Count along the Rect's long axis;
        // with Count 16, LED 0 is 1/32 of the way along.
        float u = (i + 0.5f) / Math.Max(1, Count);
        return Vertical
            ? new(Rect.X + Rect.Width / 2, Rect.Y + Rect.Height * u)
            : new(Rect.X + Rect.Width * u, Rect.Y + Rect.Height / 2);
    }

    public static bool Follow(string p) => Settings.Bool(p + "sideFollow", true);
    public static void SetFollow(string p, bool on) => Settings.Set(p + "sideFollow", on);

    /// <summary>
    /// 这把键盘是不是带侧灯固件：按 HID 设备的版本号判断，最多每 3 秒查一次，结果记在设置里；
    /// 读不到就维持上一次的结果。
    /// </summary>
    public static bool K99FwSeen()
    {
        lock (seenLk)
        {
            // The timestamp is updated before the query, so a failed or empty lookup also waits 3
            // seconds before retrying. Because seenAt starts at MinValue, the first call queries
            // at once.
            if ((DateTime.UtcNow - seenAt).TotalSeconds > 3)
            {
                seenAt = DateTime.UtcNow;
                try
                {
                    // With no device matching these vendor and product ids, the stored flag is
                    // left as it is; a log line is written only when the flag flips.
                    var d = DeviceList.Local.GetHidDevices(0x3837, 0x2020).FirstOrDefault();
                    if (d != null)
                    {
                        bool v = d.ReleaseNumberBcd == FwMarker;
                        if (Settings.Bool("lights.k99FwSeen", false) != v)
                            Log($"[k99wired] 固件版本号 0x{d.ReleaseNumberBcd:X4} → {(v ? "Peldera 侧灯固件,侧灯条跟随灯效自动打开" : "原厂 / 普通高亮固件,不发侧灯")}");
                        Settings.Set("lights.k99FwSeen", v);
                    }
                }
                catch { }          // 读不到就维持上一次的结果
            }
            return Settings.Bool("lights.k99FwSeen", false);
        }
    }
    static DateTime seenAt = DateTime.MinValue;
    static readonly object seenLk = new();
    public static bool Fw(string p) => K99FwSeen() && Settings.Bool(p + "sideFw", true);
    public static void SetFw(string p, bool on) => Settings.Set(p + "sideFw", on);

    /// <summary>这根灯此刻开不开：固件通道看"FW 旗标"，其余看"跟随"。</summary>
    public bool Active(string p) => Cmd switch
    {
        221 => Fw(p),
        _ => Follow(p),
    };

    /// <summary>
    /// Appends a timestamped line to lights.log in a folder under local application data; any I/O
    /// error is swallowed.
    /// </summary>
    public static void Log(string s)
    {
        try
        {
            var dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Peldera");
            System.IO.Directory.CreateDirectory(dir);
            System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "lights.log"), $"[{System.DateTime.Now:MM-dd HH:mm:ss}] {s}\n");
        } catch { }
    }
}
