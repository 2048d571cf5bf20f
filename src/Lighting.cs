using HidSharp;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using DeviceBattery;

namespace DeviceBattery;
// LampChainFx: a single periodic age function over physical key slots,
// mapped through board-specific LED ordering.
public static class LampChainFx
{
    public const string Name = "灯珠彩虹";
    public const string DefColors = "#FF2D6F,#FFB020,#22E6A8,#2F7BFF,#B04DFF";
    const double BaseHz = .5; // one lap per 2 seconds at display speed 1
    static readonly string[] DualTables = new[] {
        "mad60q_map", "titan68dual_map", "mad68v2dual_map", "mad75dual_map",
        "ex60_map", "meetkb_locus61pro_map", "gts68_map", "fuzzy60v2_map",
        "atk_fuzzy63v2_map", "atk_rs6v2_map"
    };
    static readonly string[] SingleTables = new[] {
        "titan68_map", "nano68v2_map", "mad60v2_map", "titan75turbo_map",
        "mad75single_map", "imk60_map"
    };
    sealed class Table
    {
        public string Name = "";
        public Dictionary<int, int> Keys = new();
        public Dictionary<int, List<int>> Main = new();
        public Dictionary<int, List<int>> Alt = new();
        public int[] Wire = Array.Empty<int>();
        public double MainDy;
        public int N;
    }
    public sealed record Order(string Table, int N, Dictionary<int, double> Main,
        Dictionary<int, double> Alt, double MainDy);
    static readonly object Lk = new();
    static readonly Dictionary<string, Table?> Tables = new();
    static readonly Dictionary<long, Order> Cache = new();
    static bool IsAlt(string table, int led) => table switch
    {
        "ex60_map" or "meetkb_locus61pro_map" => led >= 65,
        "gts68_map" => led >= 72,
        "fuzzy60v2_map" => (led / 14) % 2 == 1,
        "atk_rs6v2_map" => (led / 16) % 2 == 1,
        "atk_fuzzy63v2_map" => (led / 15) % 2 == 1,
        _ => false
    };
    static int[] Ints(JsonNode n)
    {
        if (n is not JsonArray a) return Array.Empty<int>();
        return a.Select(x => x.GetValue<int>()).ToArray();
    }
    internal static void Add(Dictionary<int, List<int>> d, int slot, int led)
    {
        if (!d.TryGetValue(slot, out var a)) d[slot] = a = new List<int>();
        a.Add(led);
    }
    static Table? Load(string name, bool dual)
    {
        try
        {
            using var s = KeyMap.Resource(name + ".json");
            if (s is null) return null;
            var root = JsonNode.Parse(s);
            if (root?["keys"] is not JsonArray keys) return null;
            var t = new Table { Name = name,
                MainDy = name == "gts68_map" ? .25 : -.25 };
            foreach (var k in keys)
            {
                var slot = k?["slot"];
                if (slot is not null) t.Keys[slot.GetValue<int>()] = k!["code"]?.GetValue<int>() ?? 0;
            }
            int max = -1;
            var order = Ints(root["entries"]);
            if (order.Length != 0)
            {
                var lower = dual ? Mad60Q.LoadLower(name + ".json") : Array.Empty<bool>();
                for (int i = 0; i < order.Length; i++)
                {
                    // In "entries", position i is the LED and the value is its slot. A true lower
                    // flag at i puts that LED in the alternate half.
                    Add(lower.Length > i && lower[i] ? t.Alt : t.Main, order[i], i);
                    max = Math.Max(max, i);
                }
            }
            else
            {
                t.Wire = Ints(root["wire"]);
                if (name == "atk_fuzzy63v2_map")
                    // chain index follows the resource's slot-sorted rows.
                    t.Wire = t.Keys.Keys.OrderBy(x => x).ToArray();
                foreach (var slot in t.Keys.Keys.OrderBy(x => x))
                {
                    // Wire maps slot to LED. Slots past the end of Wire use their own number as
                    // the LED.
                    int led = slot < t.Wire.Length ? t.Wire[slot] : slot;
                    Add(t.Main, slot, led);
                    max = Math.Max(max, led);
                }
                if (root["extra"] is JsonArray extra)
                    foreach (var p in extra)
                    {
                        var ext = Ints(p); if (ext.Length != 2) continue;
                        int e = ext[0], a = ext[1];
                        if (t.Wire.Length != 0) {
                            // The second value of an extra pair is a wire LED. It becomes the slot
                            // at that LED's position in Wire, or stays as is when Wire does not
                            // contain it.
                            int w = Array.IndexOf(t.Wire, ext[1]);
                            a = w < 0 ? ext[1] : w;
                        }
                        Add(dual && IsAlt(name, e) ? t.Alt : t.Main, a, e);
                        max = Math.Max(max, e);
                    }
            }
            int hw = root["leds"]?.GetValue<int>() ?? 0;
            // The chain length is the largest of the entry count, the declared "leds" and the
            // highest LED index plus one. For example, 0 entries, leds 68 and max LED 70 give N =
            // 71.
            t.N = Math.Max(Math.Max(order.Length, hw), max + 1);
            return t;
        }
        catch { return null; }
    }
    static Table? GetTable(string name, bool dual)
    { lock (Lk) return Tables.TryGetValue(name, out var t) ? t : Tables[name] = Load(name, dual); }
    static long Sig(KeySlot[] L, bool dual)
    {
        // The hash covers the count, the dual flag, and each slot and code in list order, so
        // reordering the keys gives a different entry. Overflow wraps.
        long h = (L.Length * 2L) + (dual ? 1 : 0);
        foreach (var k in L) { unchecked { h = h * 31 + k.Slot; h = h * 31 + k.Code; } }
        return h;
    }
    static Table? Match(KeySlot[] L, bool dual)
    {
        string[] set = dual ? DualTables : SingleTables;
        Table? best = null; int bestScore = 0;
        foreach (var name in set)
        {
            var t = GetTable(name, dual); if (t is null) continue;
            int score = 0;
            foreach (var k in L)
                if (t.Keys.TryGetValue(k.Slot, out int code) && (code == k.Code || k.Code == 0)) score++;
            // Dual boards match when at least 90% of both the given keys and the table's keys
            // agree (68 keys with 62 hits: 620 >= 612). Single boards need an exact one-to-one
            // match. The highest score wins.
            bool exact = dual ? score * 10 >= L.Length * 9 && score * 10 >= t.Keys.Count * 9
                              : score == L.Length && score == t.Keys.Count;
            if (exact && score > bestScore) { best = t; bestScore = score; }
        }
        return best;
    }
    static double Mean(List<int> a) { double s = 0; foreach (var x in a) s += x; return s / a.Count; }
    public static Order OrderOf(KeySlot[] L, bool dual)
    {
        long sig = Sig(L, dual);
        lock (Lk) if (Cache.TryGetValue(sig, out var o)) return o;
        var main = new Dictionary<int, double>(); var alt = new Dictionary<int, double>();
        var tab = Match(L, dual);
        Order res;
        if (tab is not null)
        {
            foreach (var k in L)
            {
                // A slot with several LEDs gets their mean index, so LEDs 10 and 12 give age 11.
                // Without a table entry it falls back to the wire value or the slot number.
                main[k.Slot] = tab.Main.TryGetValue(k.Slot, out var a) && a.Count > 0 ? Mean(a)
                    : (k.Slot < tab.Wire.Length ? tab.Wire[k.Slot] : k.Slot);
                if (tab.Alt.TryGetValue(k.Slot, out var b) && b.Count > 0) alt[k.Slot] = Mean(b);
            }
            res = new Order(tab.Name, tab.N, main, alt, tab.MainDy);
        }
        else
        {
            var slots = L.Select(k => k.Slot).Distinct().OrderBy(x => x).ToArray();
            int M = slots.Length;
            // Without a table, the age is the slot's rank among distinct slots. Alternate ages
            // continue after the main ones (M + i), which makes the chain 2M long.
            for (int i = 0; i < M; i++) { main[slots[i]] = i; if (dual) alt[slots[i]] = M + i; }
            res = new Order("", Math.Max(1, dual ? 2 * M : M), main, alt, -.25);
        }
        // The whole cache is dropped once it holds more than 32 entries.
        lock (Lk) { if (Cache.Count > 32) Cache.Clear(); Cache[sig] = res; }
        return res;
    }
    static (double r, double g, double b) Hsv(double h0)
    {
        // Only the fractional hue is used, so negative phases wrap. For example, -0.25 gives 0.75,
        // then h = 4.5 and (0.5, 0, 1).
        double h = (h0 - Math.Floor(h0)) * 6; int i = (int)h; if (i > 5) i = 0; double f = h - i;
        return i switch { 0 => (1, f, 0), 1 => (1 - f, 1, 0), 2 => (0, 1, f),
                          3 => (0, 1 - f, 1), 4 => (f, 0, 1), _ => (1, 0, 1 - f) };
    }
    static (double r, double g, double b) Grad((double r, double g, double b)[] cs, double h0)
    {
        // The phase is spread across n segments, and the last colour blends back into the first.
        // With n = 5 and 0.3, x = 1.5, halfway from colour 1 to colour 2.
        int n = cs.Length; double x = (h0 - Math.Floor(h0)) * n; int i = (int)x; if (i >= n) i = 0;
        double f = x - i, a = cs[i].r, b = cs[i].g, c = cs[i].b, a2 = cs[(i + 1) % n].r, b2 = cs[(i + 1) % n].g, c2 = cs[(i + 1) % n].b;
        return (a + (a2 - a) * f, b + (b2 - b) * f, c + (c2 - c) * f);
    }
    public static (double r, double g, double b)[]? ParseColors(string s)
    {
        var list = new List<(double, double, double)>();
        if (s is not null)
            foreach (var p in s.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var h = p.Trim('#', ' ');
                if (h.Length != 6 || !h.All(Uri.IsHexDigit)) continue;
                int v = Convert.ToInt32(h, 16);
                list.Add(((v >> 16 & 255) / 255.0, (v >> 8 & 255) / 255.0, (v & 255) / 255.0));
                // At most 8 colours are kept.
                if (list.Count == 8) break;
            }
        return list.Count >= 2 ? list.ToArray() : null;   // <2 usable -> hue rainbow
    }
    static byte B(double v) => (byte)Math.Clamp(v * 255, 0, 255);
    public static byte[] Frame(double t, KeySlot[] L, double? dy, Opt o)
    {
        var ord = OrderOf(L, dy.HasValue);
        // match lower-half keys against both halves
        bool secondary = dy.HasValue && dy.Value >= 0 != ord.MainDy >= 0;
        double N = ord.N;   // one period on the lower half must equal the main half
        double s = t * BaseHz * o.speed * (o.reverse ? -1 : 1);  // speed scales motion only
        // The frame holds 128 slots × 3 RGB bytes. Slots outside 0..127 are skipped below.
        var f = new byte[384];
        foreach (var k in L)
        {
            if (k.Slot < 0 || k.Slot >= 128) continue;
            double age;
            if (secondary)
            {
                // A slot with no alternate age falls back to its main age.
                if (!ord.Alt.TryGetValue(k.Slot, out age)
                    && !ord.Main.TryGetValue(k.Slot, out age)) continue;
            }
            else if (!ord.Main.TryGetValue(k.Slot, out age)) continue;
            // age 34, N 68, laps 1 and s 0 give phase 0.5, half a cycle along the gradient.
            double ph = age / N * o.laps + s;
            var (r, g, b) = o.colors is { } cs ? Grad(cs, ph) : Hsv(ph);
            f[k.Slot * 3] = B(r); f[k.Slot * 3 + 1] = B(g); f[k.Slot * 3 + 2] = B(b);
        }
        return f;
    }
    public struct Opt { public double speed, laps; public bool reverse; public (double r, double g, double b)[]? colors; }
}

// Langtu T98 2.4G: MI_00/0xFF02/65-byte descriptor match followed by a
// first-use confirmation.
internal static class LangtuT98Rx
{
    public const int Pid = 0x8FFF;
    public const string Tag = "langtu-t98-24g";
    public const string Hint = "2.4G首次使用请选择已配对的狼途T98；插线时优先有线。"
        + "先退出狼途驱动；蓝牙不支持。";
    public static bool Compatible(int revision, uint usage, int input, int output,
        bool mi00, string name, bool reportZero)
        => revision == 9 && usage == 0xFF02_0002u && input == 65 && output == 65
            && mi00 && HidName.Same(name, "2.4 Wireless Device") && reportZero;
    static bool Match(HidSharp.HidDevice d)
    {
        try
        {
            var descriptor = d.GetReportDescriptor();
            // Usage is passed as 0 unless some item carries 0xFF020002, so Compatible then rejects
            // the device.
            return Compatible(d.ReleaseNumberBcd,
                descriptor.DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF02_0002u))
                    ? 0xFF02_0002u : 0,
                d.GetMaxInputReportLength(), d.GetMaxOutputReportLength(),
                Regex.IsMatch(d.DevicePath, @"(?:[&#])mi_00(?:[&#]|$)", RegexOptions.IgnoreCase),
                d.GetProductName(),
                descriptor.InputReports.Any(r => r.ReportID == 0 && r.Length == 65)
                    && descriptor.OutputReports.Any(r => r.ReportID == 0 && r.Length == 65)
                    && descriptor.InputReports.All(r => r.ReportID == 0)
                    && descriptor.OutputReports.All(r => r.ReportID == 0));
        }
        catch { return false; }
    }
    static readonly object gate = new();
    static string? confirmed;
    /// <summary>
    /// Any device-list change re-runs Candidate, which may clear the confirmation.
    /// </summary>
    static LangtuT98Rx() => HidSharp.DeviceList.Local.Changed += (_, _) => Candidate();

    public static HidSharp.HidDevice? Candidate()
    {
        try
        {
            var matches = HidSharp.DeviceList.Local.GetHidDevices(0x1A2C, Pid)
                .Where(Match).ToArray();
            // Zero or several matching receivers drop the confirmation.
            if (matches.Length != 1) { lock (gate) confirmed = null; return null; }
            // A different device path means a different receiver, so it must be confirmed again.
            lock (gate) { if (confirmed != matches[0].DevicePath) confirmed = null; }
            return matches[0];
        }
        catch { lock (gate) confirmed = null; return null; }
    }
    public static HidSharp.HidDevice? Find()
    {
        var d = Candidate();
        // Returns null whenever Hola87.Find(0xA047) reports a device.
        return d is not null && Hola87.Find(Hola87.T98Pid) is null ? d : null;
    }
    public static bool Authorize(HidSharp.HidDevice d)
    {
        string path = d.DevicePath;
        lock (gate) if (confirmed == path) return true;
        // The dialog defaults to No.
        if (MessageBox.Show("此接收器可搭配多种键盘。请确认它当前配对的是狼途T98三模，"
            + "再测试灯光。当前连接期间只需选择一次；请先关闭狼途驱动。",
            "狼途T98 2.4G（首次选择）", MessageBoxButtons.YesNo,
            MessageBoxIcon.Question, MessageBoxDefaultButton.Button2,
            MessageBoxOptions.DefaultDesktopOnly) != DialogResult.Yes)
            return false;
        // Checking again after the modal dialog ensures the same receiver is still the single
        // candidate.
        var current = Find();
        if (current?.DevicePath != path) return false;
        lock (gate) confirmed = path;
        return true;
    }
    public static Board Board => new()
    {
        Id = Tag, Title = "狼途T98 2.4G（首次选择）", P = "lights.langtu-t98-24g.",
        DeviceTag = $"VID_1A2C&PID_{Pid:X4}",
        Keys = Hola87.T98Map.Keys, Leds = Hola87.T98Map.Leds,
        MakeLink = () => new Hola87Link(Pid, Tag),
        Present = () => Find() is not null
    };
}

internal sealed class LatestCalibrationSender
{
    readonly object gate = new();
    readonly Func<byte[], bool> send; readonly Action release;
    readonly Action<int, bool>? completed; byte[]? latest; int latestGeneration;
    bool running, stopping; Task? stopped;
    Task worker = Task.CompletedTask;
    public LatestCalibrationSender(Func<byte[], bool> send, Action release,
        Action<int, bool>? completed = null)
    { this.send = send; this.release = release; this.completed = completed; }
    public bool Submit(byte[] frame, int generation = 0)
    {
        lock (gate)
        {
            if (stopping) return false;
            // The frame is copied so the caller can reuse its buffer. An unsent frame is
            // overwritten, so only the newest is sent.
            latest = (byte[])frame.Clone(); latestGeneration = generation;
            // At most one drain task runs at a time.
            if (!running) { running = true; worker = Task.Run(Drain); }
            return true;
        }
    }
    void Drain()
    {
        for (;;)
        {
            byte[] frame; int generation; bool ok; bool live;
            lock (gate)
            {
                // The worker exits when nothing is pending, and the next Submit starts a new one.
                if (stopping || latest is null) { running = false; return; }
                frame = latest; generation = latestGeneration; latest = null;
            }
            try { ok = send(frame); } catch { ok = false; }
            // No completion callback is raised once stopping has begun.
            lock (gate) live = !stopping;
            if (live)
            { try { completed?.Invoke(generation, ok); } catch { } }
            // A failed or throwing send stops the sender for good, and later Submit calls return
            // false.
            if (!ok) { lock (gate) { stopping = true; latest = null; running = false; } return; }
        }
    }
    public Task StopAsync() { lock (gate) {
        // Repeated calls return the same task.
        if (stopped is not null) return stopped;
        stopping = true; latest = null;
        Task inflight = worker;
        // Release runs only after the in-flight send has finished.
        return stopped = Task.Run(async () => { await inflight.ConfigureAwait(false); release(); }); } }
}
