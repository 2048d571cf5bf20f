/*
 * Defines one keyboard board: a fixed 90-key layout using HID key codes, a matcher that picks the
 * right HID interface, and validation of a saved calibration that maps each of 126 LED slots to
 * the code pressed during scanning. Read loads that calibration and Check judges it. PlaybackKeys
 * and PlaybackLink use it only when Check returns null; otherwise they fall back to the template
 * and to a link that refuses frames. KuroK89Link paces frames for all its instances through one
 * static lock and timestamp, and pads each frame to 126 RGB triples.
 */
using System.Drawing;
using System.Text.Json;
using HidSharp;

namespace DeviceBattery;

internal static class KuroK89
{
    public const string Id = "kuro-k89pro", Prefix = "lights.kuro-k89pro.";
    public const int Vid = 0x0C45, Pid = 0x271B, Slots = 126;

    public static readonly KeySlot[] Template = BuildTemplate();
    /// <summary>
    /// The calibration check does not require these codes, so a scan where these keys were never
    /// found can still pass.
    /// </summary>
    static readonly HashSet<int> Optional = [230, 101, 228];

    public static readonly Board Board = new()
    { Id = Id, Title = "鸣潮 爱弥斯 K89 Pro · 有线实验版（先校准）", P = Prefix, DeviceTag = "VID_0C45&PID_271B", Keys = Template, Leds = Slots,
      MakeLink = () => new KuroK89Link(true), Present = Present };

    /// <summary>
    /// Every condition must hold: the product name is compared after trimming and ignoring case,
    /// and both the output and the input report must use ID 0 and 65 bytes.
    /// </summary>
    public static bool Matches(int vid, int pid, string? name, bool usage, int outputId, int outputBytes, int inputId, int inputBytes) =>
        vid == Vid && pid == Pid && string.Equals(name?.Trim(), "AEMEATH USB", StringComparison.OrdinalIgnoreCase) &&
        usage && outputId == 0 && outputBytes == 65 && inputId == 0 && inputBytes == 65;

    public static HidDevice? Find()
    {
        // A failure on one device's descriptor or name is swallowed so the next device is still
        // tried; null means no device qualified.
        foreach (var d in DeviceList.Local.GetHidDevices(Vid, Pid))
            try
            {
                var rd = d.GetReportDescriptor();
                bool usage = rd.DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF68_0061));
                if (rd.OutputReports.Any(o => rd.InputReports.Any(i => Matches(d.VendorID, d.ProductID, d.GetProductName(), usage,
                        o.ReportID, o.Length, i.ReportID, i.Length))))
                    return d;
            }
            catch { }
        return null;
    }

    public static bool Present() { try { return Find() != null; } catch { return false; } }

    /// <summary>
    /// Returns null when the calibration is usable, otherwise a message for the user. Slots must
    /// lie in 0–125 and codes in -1–255, and a null map fails. An empty map with 126 slots scanned
    /// passes the range test but then lists every required key as missing. Fn, with code 0, is
    /// never required.
    /// </summary>
    public static string? Check(IReadOnlyDictionary<int, int>? map, int scanned)
    {
        if (scanned < Slots) return $"请完成全部 {Slots} 个灯位的扫描（现在 {scanned} / {Slots}）";
        if (map == null || map.Any(p => p.Key < 0 || p.Key >= Slots || p.Value < -1 || p.Value > 255))
            return "校准文件的灯位或键码无效";
        var measured = map.Values.Where(c => c > 0).ToHashSet();
        var missing = Template.Where(k => k.Code > 0 && !Optional.Contains(k.Code) && !measured.Contains(k.Code)).ToArray();
        return missing.Length == 0 ? null : "还缺这些按键：" + string.Join("、", missing.Select(k => k.Name));
    }

    static (Dictionary<int, int>? map, int scanned) Read()
    {
        try
        {
            // Any failure (missing file, bad JSON, a non-numeric slot name, wrong board) yields
            // (null, 0), which Check reports as an unfinished scan.
            using var doc = JsonDocument.Parse(File.ReadAllText(Calibration.PathOf(Id)));
            var root = doc.RootElement;
            if (root.GetProperty("board").GetString() != Id) return (null, 0);
            return (root.GetProperty("slots").EnumerateObject().ToDictionary(p => int.Parse(p.Name), p => p.Value.GetInt32()),
                root.TryGetProperty("scannedSlots", out var scanned) ? scanned.GetInt32() : 0);
        }
        catch { return (null, 0); }
    }

    /// <summary>
    /// Re-reads and re-checks the file on every access.
    /// </summary>
    public static string? PlaybackIssue { get { var (m, s) = Read(); return Check(m, s); } }
    public static string Hint =>
        "仅支持 USB 有线；先退出官方驱动。实验版须先在「更多 → 校准灯位」扫描全部 126 个灯位，保存后重启 Peldera。默认 15fps；侧灯和无法按出的 Fn 暂不映射，未知灯位会熄灭。";

    public static KeySlot[] PlaybackKeys()
    {
        var (m, s) = Read();
        if (Check(m, s) != null) return Template;
        // Maps each measured code to its lowest slot: if slots 5 and 9 both report code 4, A gets
        // slot 5. Keys whose code was never measured are left out of the result, and so is Fn.
        var first = m!.Where(p => p.Value > 0).OrderBy(p => p.Key).ToLookup(p => p.Value)
            .ToDictionary(g => g.Key, g => g.First().Key);
        return Template.Where(k => k.Code > 0 && first.ContainsKey(k.Code)).Select(k => k with { Slot = first[k.Code] }).ToArray();
    }

    public static IFrameLink PlaybackLink()
    {
        var (m, s) = Read();
        var primary = new KuroK89Link(false, ready: Check(m, s) == null);
        if (Check(m, s) != null) return primary;
        var codes = Template.Where(k => k.Code > 0).Select(k => k.Code).ToHashSet();
        // Each further slot sharing a code is paired with that code's lowest slot. Code 44
        // measured at 60, 61 and 62 gives (61, 60) and (62, 60). Codes not in the template are
        // ignored.
        var extra = m!.Where(p => p.Value > 0 && codes.Contains(p.Value)).GroupBy(p => p.Value)
            .SelectMany(g => g.OrderBy(p => p.Key).Skip(1).Select(p => (p.Key, g.Min(q => q.Key)))).ToArray();
        return extra.Length == 0 ? primary : new ExtraLink(primary, extra);
    }

    static KeySlot[] BuildTemplate()
    {
        var keys = new List<KeySlot>();
        // Slot is the list position at insertion, so the default slots follow the call order
        // below, from 0 to 89.
        void S(string name, int code, float x, float y, float width = 1) => keys.Add(new KeySlot(keys.Count, name, code, new RectangleF(x, y, width, 1)));
        // Lays keys left to right from x = 0, each one starting where the previous width ended.
        void Row(float y, params (string name, int code, float width)[] row)
        {
            float x = 0;
            foreach (var (name, code, width) in row) { S(name, code, x, y, width); x += width; }
        }
        S("Esc", 41, 0, 0);
        for (int i = 1; i <= 12; i++) S("F" + i, 57 + i, i + .25f, 0);
        S("Delete", 76, 13.5f, 0);
        Row(1, ("`", 53, 1), ("1", 30, 1), ("2", 31, 1), ("3", 32, 1), ("4", 33, 1), ("5", 34, 1), ("6", 35, 1), ("7", 36, 1),
            ("8", 37, 1), ("9", 38, 1), ("0", 39, 1), ("-", 45, 1), ("=", 46, 1), ("Backspace", 42, 2));
        Row(2, ("Tab", 43, 1.5f), ("Q", 20, 1), ("W", 26, 1), ("E", 8, 1), ("R", 21, 1), ("T", 23, 1), ("Y", 28, 1), ("U", 24, 1),
            ("I", 12, 1), ("O", 18, 1), ("P", 19, 1), ("[", 47, 1), ("]", 48, 1), ("\\", 49, 1.5f));
        Row(3, ("Caps", 57, 1.75f), ("A", 4, 1), ("S", 22, 1), ("D", 7, 1), ("F", 9, 1), ("G", 10, 1), ("H", 11, 1), ("J", 13, 1),
            ("K", 14, 1), ("L", 15, 1), (";", 51, 1), ("'", 52, 1), ("Enter", 40, 2.25f));
        Row(4, ("Left Shift", 225, 2.25f), ("Z", 29, 1), ("X", 27, 1), ("C", 6, 1), ("V", 25, 1), ("B", 5, 1), ("N", 17, 1), ("M", 16, 1),
            (",", 54, 1), (".", 55, 1), ("/", 56, 1), ("Right Shift", 229, 2.75f));
        Row(5, ("Left Ctrl", 224, 1.25f), ("Left Win", 227, 1.25f), ("Left Alt", 226, 1.25f), ("Space", 44, 6.25f), ("Right Alt", 230, 1.25f),
            ("Fn", 0, 1.25f), ("Menu（待核对）", 101, 1.25f), ("Right Ctrl", 228, 1.25f));
        for (int r = 0; r < 3; r++)
            for (int c = 0; c < 3; c++) { int n = 7 - r * 3 + c; S("Num " + n, 88 + n, 15.5f + c, r); }
        S("Num 0", 98, 15.5f, 3, 2); S("Num .", 99, 17.5f, 3);
        S("↑", 82, 16.5f, 4); S("←", 80, 15.5f, 5); S("↓", 81, 16.5f, 5); S("→", 79, 17.5f, 5);
        return keys.ToArray();
    }
}

internal sealed class KuroK89Link(bool calibration, bool ready = false, IFrameLink? inner = null) : IFrameLink
{
    /// <summary>
    /// Static, so every instance shares the pacing: each send waits its own frame period after the
    /// latest send by any instance.
    /// </summary>
    static readonly object Gate = new(); static long lastStart;
    readonly IFrameLink inner = inner ?? new F87V2Link("kuro-k89pro", KuroK89.Find, 9, true);
    public bool Connected => (calibration || ready) && inner.Connected;
    /// <summary>
    /// Playback gives 40 ms only for a configured fps of exactly 25. Every other value, including
    /// the default 15, gives 67 ms, and calibration always uses 67 ms.
    /// </summary>
    public int FrameMs => calibration || Settings.Int($"{KuroK89.Prefix}fps", 15) != 25 ? 67 : 40;
    public bool SelfPaced => true;
    static double NowMs => System.Diagnostics.Stopwatch.GetTimestamp() * 1000d / System.Diagnostics.Stopwatch.Frequency;
    /// <summary>
    /// Sleeps only for the rest of the period since the last send began. BeforeRender waits here
    /// but does not move the timestamp.
    /// </summary>
    void WaitFrame() { var left = FrameMs - (NowMs - lastStart); if (left > 0) Thread.Sleep((int)Math.Ceiling(left)); }
    public bool BeforeRender(WaitHandle? wake) { lock (Gate) WaitFrame(); return true; }
    public bool Send(byte[] rgb)
    {
        if (!calibration && !ready) return false;
        // The timestamp is taken before the send, so the send's own duration counts toward the
        // period. The frame is copied into 378 bytes (126 × 3): longer input is truncated, and
        // slots without data stay zero.
        lock (Gate) { WaitFrame(); lastStart = (long)NowMs; var b = new byte[378]; Array.Copy(rgb, b, Math.Min(rgb.Length, b.Length)); return inner.Send(b); }
    }
    public void Release() { lock (Gate) inner.Release(); }
}
