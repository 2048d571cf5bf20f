using HidSharp;

namespace DeviceBattery;

/// <summary>
/// SteelSeries keyboards driven by SteelSeriesLink (the models come from TunerSteelCatalog).
/// Feature report (report id 0): [cmd][n] then n entries of [LED id][R][G][B]; the LED id of frame
/// position i is the map's key code of slot i. Output report (65 bytes): [cmd] alone, for 90
/// (firmware), 41 (Gen 3 hand-back), 3B (hand-back of the 0x3A boards); 4B (feature) is the init.
/// Firmware 1.19.7 and later on the legacyOlder boards takes the model's own command (Gen 3), older
/// firmware the old 0x3A frame.
/// </summary>
internal static class SteelSeriesKb
{
    public const int Vid = 0x1038, OutLen = 65;
    public const byte OldCmd = 0x3A;

    public readonly record struct Proto(byte Cmd, bool Gen3);

    public sealed class Model
    {
        public int Pid { get; }
        public string Id { get; }
        public string Title { get; }
        /// <summary>Frame command of this model.</summary>
        public byte Cmd { get; }
        /// <summary>Feature report length the frame must fit.</summary>
        public int Len { get; }
        public int Iface { get; }
        public string Map { get; }
        public bool LegacyOlder { get; }
        public bool UsbBulk { get; }
        public bool ProductNoTokenRequired { get; }
        readonly Lazy<(KeySlot[] Keys, byte[] Ids)> layout;
        public (KeySlot[] Keys, byte[] Ids) L => layout.Value;

        public Model(int pid, string id, string title, int cmd, int len, int iface, string map,
            bool legacyOlder, bool usbBulk, bool productNoTokenRequired)
        {
            Pid = pid; Id = id; Title = title; Cmd = (byte)cmd; Len = len; Iface = iface; Map = map;
            LegacyOlder = legacyOlder; UsbBulk = usbBulk; ProductNoTokenRequired = productNoTokenRequired;
            layout = new(() =>
            {
                var keys = UnitMap.Load(map).Keys;
                var ids = new byte[keys.Length == 0 ? 0 : keys.Max(k => k.Slot) + 1];
                foreach (var k in keys) if (k.Slot >= 0) ids[k.Slot] = (byte)k.Code;
                return (keys, ids);
            });
        }

        /// <summary>A wireless receiver shares its interface with other products: its product name must name an Apex.</summary>
        public bool Wireless => !ProductNoTokenRequired;
        /// <summary>Wireless boards take the 4B init on every connect; without it they show nothing.</summary>
        public bool InitOnly => Wireless;
        public bool FwCheck => LegacyOlder;
        public Proto ProtoFor(bool newFw) => LegacyOlder && !newFw ? new Proto(OldCmd, false) : new Proto(Cmd, LegacyOlder);
    }

    public static Model[] Models => TunerSteelCatalog.Models;

    public static bool Is(string id) => Models.Any(m => m.Id == id);

    public static string HintFor(string id) => Models.FirstOrDefault(m => m.Id == id) is { Wireless: true }
        ? "无线测试：先完全退出 SteelSeries GG；接收器插好、键盘拨到 2.4G；停止后键盘回到自己的灯效"
        : "只支持插线；先完全退出 SteelSeries GG；停止后键盘回到自己的灯效（老固件停在最后一帧，拔插恢复）";

    public static readonly Board[] Boards = Models.Select(m => new Board
    {
        Id = m.Id, Title = m.Title, P = "lights." + m.Id + ".", DeviceTag = $"VID_{Vid:X4}&PID_{m.Pid:X4}",
        Keys = m.L.Keys, Leds = Math.Max(128, m.L.Ids.Length),
        FeedbackDevice = () => Find(m), MakeLink = () => new SteelSeriesLink(m), Present = () => Find(m) != null,
    }).ToArray();

    public static HidDevice? Find(Model m)
    {
        try
        {
            return DeviceList.Local.GetHidDevices(Vid, m.Pid).FirstOrDefault(d =>
            {
                if (!(d.DevicePath ?? "").Contains($"mi_{m.Iface:D2}", StringComparison.OrdinalIgnoreCase)) return false;
                try
                {
                    if (d.GetMaxFeatureReportLength() < Math.Min(m.Len, 3 + 4 * m.L.Ids.Length)) return false;
                    return m.ProductNoTokenRequired || (d.GetProductName() ?? "").IndexOf("Apex", StringComparison.OrdinalIgnoreCase) >= 0;
                }
                catch { return false; }
            });
        }
        catch { return null; }
    }

    /// <summary>Whole frame: every mapped position (LED id not 0), colours from rgb by position.</summary>
    public static byte[] FramePacket(Model m, byte[] rgb, byte cmd)
    {
        var ids = m.L.Ids;
        var used = Enumerable.Range(0, ids.Length).Where(i => ids[i] != 0).ToArray();
        var p = new byte[3 + 4 * used.Length];
        p[1] = cmd; p[2] = (byte)used.Length;
        for (int k = 0; k < used.Length; k++)
        {
            int i = used[k], o = 3 + 4 * k;
            p[o] = ids[i];
            if ((i + 1) * 3 <= rgb.Length) { p[o + 1] = rgb[i * 3]; p[o + 2] = rgb[i * 3 + 1]; p[o + 3] = rgb[i * 3 + 2]; }
        }
        return p;
    }

    public static byte[] InitPacket(Model m) { var p = new byte[3]; p[1] = 0x4B; return p; }
    public static byte[] OutPacket(byte cmd) { var p = new byte[OutLen]; p[1] = cmd; return p; }
    public static byte[] ReleasePacket() => OutPacket(0x3B);

    /// <summary>90 回包:[0] Report ID,[1] 90,[2..4] 主 / 次 / 补丁版本号。</summary>
    public static (int Maj, int Min, int Patch)? ParseFw(byte[]? r)
        => r is { Length: >= 5 } && r[1] == 0x90 && (r[2] | r[3] | r[4]) != 0 ? (r[2], r[3], r[4]) : null;

    public static bool IsNewFw((int Maj, int Min, int Patch) v) => (v.Maj, v.Min, v.Patch).CompareTo((1, 19, 7)) >= 0;

    /// <summary>
    /// Output: the 90 / 41 / 3B packets exactly. Feature: the 4B init, or a frame with the link's
    /// command whose entries are this model's LED ids, each once, within the report.
    /// </summary>
    public static bool Allowed(Model m, byte[]? p, bool output, Proto proto)
    {
        if (p == null || p.Length < 2 || p[0] != 0) return false;
        bool ZeroFrom(int i) { for (; i < p.Length; i++) if (p[i] != 0) return false; return true; }
        if (output) return p.Length == OutLen && (p[1] == 0x90 || p[1] == 0x41 && proto.Gen3 || p[1] == 0x3B && proto.Cmd == OldCmd) && ZeroFrom(2);
        if (p[1] == 0x4B) return ZeroFrom(2);
        if (p[1] != proto.Cmd || p.Length < 3) return false;
        int n = p[2];
        if (3 + 4 * n > Math.Min(p.Length, m.Len)) return false;
        var seen = new HashSet<byte>();
        for (int k = 0; k < n; k++) { byte id = p[3 + 4 * k]; if (id == 0 || !m.L.Ids.Contains(id) || !seen.Add(id)) return false; }
        return ZeroFrom(3 + 4 * n);
    }

    public static void LogLine(string s)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [steelseries] {s}\n");
        }
        catch { }
    }
}
