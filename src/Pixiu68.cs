using System.Linq;
using HidSharp;

namespace DeviceBattery;

// CHERRY PIXIU68:USB VID 046A,PID 030B/030C,64 字节报文(发收 65 字节,首字节报告号 0)。
// 主区 DD:128 颗灯号 × RGB = 384 字节,按 56 字节切 7 包;
// 灯带 DF:60 颗 × RGB = 180 字节,从 offset 249 起切 4 包。
// 每包 8 字节头:55 命令 ? 校验 长度 offset 低 offset 高 ?,校验 = 第 4 字节起之和。
static class Pixiu68
{
    public const string Id = "cherry-pixiu68";
    public static readonly (KeySlot[] Keys, int Stride, (int Slot, int Hw)[] Extra) Map = UnitMap.Load("cherry_pixiu68_map.json");
    public const int StripLeds = 60;
    public const int StripStart = 83;          // DD 段里与灯带重叠的起始灯号
    // 灯带每颗取色的键:非负为 USB 键码,负数 -n 取空格区 SpaceSlots[n-1]
    public static readonly int[] StripOwnerCodes = new[]{
        41,43,57,224,30,227,20,4,29,26,226,22,32,8,7,-1,33,6,9,34,-2,25,23,35,5,-3,28,11,17,24,-4,13,16,12,14,
        -5,38,18,15,39,230,55,51,45,255,56,47,46,228,229,48,40,80,49,82,81,76,75,78,79
    };
    public static readonly int[] SpaceSlots = { 68, 69, 61, 70, 71 };
    public static readonly int[] SpaceExtraHw = { 9, 16, -1, 19, 29 }; // -1 = 取主区 61 号位的灯号
    public static readonly int[] Owners = StripOwners(Map.Keys);
    public static readonly int[] StripIds = Enumerable.Range(128, StripLeds).ToArray();
    // 灯带单一区域:循环位置与局部位置都按灯号顺序均分
    public static readonly HiveZone[] Zones =
    {
        new() { Id = "ambientStrip", Name = "灯带", Leds = StripIds,
            LoopPos = StripIds.Select((_, i) => i / 59.0).ToArray(),
            LocalPos = StripIds.Select((_, i) => i / 59.0).ToArray(),
            Segs = new[] { StripIds } },
    };
    public const int SlowMs = 34;
    public const int FastMs = 20;
    public const double FastMaxFrameMs = 9;
    public const double SlowMinFrameMs = 12;
    public const double WindowSec = 2;
    public const double MissHoldSec = 60;
    public static Board Board = new()
    {
        Id = Id, Title = "CHERRY PIXIU68 · 测试", P = "lights.cherry-pixiu68.", DeviceTag = "VID_046A&PID_",
        Pids = new[] { 0x030B, 0x030C }, Keys = Map.Keys, Leds = 128,
        MakeLink = () => new Pixiu68Link(),
        Present = () => Find() != null,
        FeedbackDevice = Find,
        RenderGeometry = keys => RenderKeyGeometry.Split(keys, 44, SpaceSlots),
        Strips = Zones,
    };
    public static HidDevice? Find()
    {
        foreach (var pid in new[]{ 0x030B, 0x030C })
            foreach (var d in DeviceList.Local.GetHidDevices(0x046A, pid))
            try { var r = d.GetReportDescriptor(); var want = pid == 0x030B ? new[] { 0x00010000u } : new[] { 0x00FF0001u, 0xFF000001u };
                if (d.GetMaxInputReportLength() == 65 && d.GetMaxOutputReportLength() == 65 && r.DeviceItems.Any(i => i.Usages.GetAllValues().Any(x => want.Contains(x))) &&
                    r.InputReports.Any(x => x.ReportID == 0) && r.OutputReports.Any(x => x.ReportID == 0)) return d; } catch { }
        return null;
    }
    // 读命令白名单:03/04 固定 32 字节;07 出厂键表 512 字节按 56 分段;05 配置页 64 字节分 56+8
    public static byte[] Query(int cmd, int off = 0, int len = 32)
    {
        // 03/04 accept only offset 0 with length 32. 07 needs a multiple of 56 below 512 and the
        // matching length. 05 covers four 64-byte pages, read as length 56 at the page start or
        // length 8 at page offset 56.
        if (((cmd != 0x03 && cmd != 0x04) || (off != 0 || len != 32)) &&
            (cmd != 0x07 || off < 0 || off >= 512 || off % 56 != 0 || len != Math.Min(56, 512 - off)) &&
            (cmd != 0x05 || off < 0 || off >= 256 || (off % 64 != 0 || len != 56) && (off % 64 != 56 || len != 8))) throw new ArgumentException("PIXIU68 read whitelist");
        var b = new byte[64]; b[0] = 0x55; b[1] = (byte)cmd; b[4] = (byte)len; b[5] = (byte)off; b[6] = (byte)(off >> 8);
        // The checksum is the sum of bytes 4..6 cut to a byte. For example, 07 at offset 56 with
        // length 56 gives 56+56+0 = 0x70.
        b[3] = (byte)(len + (off & 0xFF) + (off >> 8)); return b;
    }
    // 读回的灯光配置(含 8 字节响应头)转人话
    public static string FuncText(byte[] f)
    {
        if (f.Length < 32) return "读不全";
        var mode = f[24] switch { 0 => "跟随背光", 1 => "波浪", 2 => "光谱", 3 => "呼吸", 4 => "常亮", 6 => "关灯", _ => "未知" };
        return $"主灯效 {f[8]} 亮度 {f[9]},sideOrLight {f[23]},侧灯模式 {f[24]}({mode})亮度 {f[25]} 速度 {f[26]}";
    }
    // 出厂键表:每个灯号 3 字节描述一个键码;主区 68 键各自必须只对上一个灯号,
    // 且不落在 9/16/19/29(空格区另一灯),遇到灯号重复/未映射就不写
    public static int[]? Mapping(byte[] raw)
    {
        static int X(byte[] r, int i)
        {
            int b = r[i * 3], c = r[i * 3 + 1], d = r[i * 3 + 2];
            // F0 FF 01 maps to 0xFF. 0x10 00 d gives key code d. 0x10 with a single bit c gives E0
            // plus the bit index, so c=4 gives E2. Anything else gives 0.
            if (b == 0xF0 && c == 0xFF && d == 1) return 0xFF;
            if (b != 0x10) return 0;
            if (c == 0) return d; // 普通键
            var i2 = Array.IndexOf(new[]{ 1, 2, 4, 8, 16, 32, 64, 128 }, c);
            return i2 >= 0 ? 0xE0 + i2 : 0; // 修饰键:E0..E7
        }
        if (raw.Length != 512) return null;
        var list = new List<int>();
        foreach (var k in Map.Keys)
        {
            var s = Enumerable.Range(0, 128).Where(i => X(raw, i) == k.Code).ToArray();
            // Each key must match exactly one index, and that index must not be one of the space
            // extra LEDs.
            if (s.Length != 1 || new[]{9,16,19,29}.Contains(s[0])) return null;
            list.Add(s[0]);
        }
        // All 68 indexes must be distinct, otherwise the whole map is rejected.
        return list.Distinct().Count() == 68 ? list.ToArray() : null;
    }
    // 主区 384 字节切 7 包 DD
    public static IEnumerable<byte[]> Packets(byte[] data)
    {
        if (data.Length != 384) throw new ArgumentException("PIXIU68 frame");
        for (int off = 0; off < 384; off += 56)
        {
            // 384 = 6×56 + 48, so the last packet carries 48 bytes at offset 336.
            int len = Math.Min(56, 384 - off);
            var b = new byte[64]; b[0] = 0x55; b[1] = 0xDD; b[4] = (byte)len; b[5] = (byte)off; b[6] = (byte)(off >> 8);
            Array.Copy(data, off, b, 8, len);
            // The sum covers bytes 4..63, payload included, cut to a byte.
            b[3] = (byte)b.Skip(4).Sum(x => x);
            yield return b;
        }
    }
    // 灯带硬件顺序与灯号 128~187 相反
    public static byte[] HwStrip(byte[] col)
    {
        var side = new byte[StripLeds * 3];
        for (int i = 0; i < StripLeds; i++)
            Array.Copy(col, (187 - i) * 3, side, i * 3, 3);
        return side;
    }
    // 灯带 180 字节从 offset 249 起切 4 包 DF
    public static IEnumerable<byte[]> StripPackets(byte[] side)
    {
        if (side.Length != 180) throw new ArgumentException("PIXIU68 strip");
        for (int o = 0; o < side.Length; o += 56)
        {
            // Offsets are 249, 305, 361 and 417, with lengths 56, 56, 56 and 12 (180 bytes).
            int len = Math.Min(56, side.Length - o), off = 249 + o;
            var b = new byte[64]; b[0] = 0x55; b[1] = 0xDF; b[4] = (byte)len; b[5] = (byte)(off & 0xFF); b[6] = (byte)(off >> 8);
            Array.Copy(side, o, b, 8, len);
            b[3] = (byte)b.Skip(4).Sum(x => x);
            yield return b;
        }
    }
    // 灯带每颗取色的键位 slot;找不到键码的为 -1(不跟随)
    public static int[] StripOwners(KeySlot[] keys) =>
        StripOwnerCodes.Select(c => c >= 0 ? keys.FirstOrDefault(k => k.Code == c)?.Slot ?? -1 : SpaceSlots[-c - 1]).ToArray();
    // 灯带 128 起的每颗先取主人键的颜色
    public static void FillStripFollow(byte[] col, byte[] rgb)
    {
        for (int i = 0; i < Owners.Length; i++)
            if (Owners[i] >= 0 && Owners[i] * 3 + 2 < rgb.Length && (128 + i) * 3 + 2 < col.Length)
                Array.Copy(rgb, Owners[i] * 3, col, (128 + i) * 3, 3);
    }
    // 窗口内有丢包或在保持期就回 30fps;帧数不够不变;一帧平均 ≤ 9ms 提到 50fps,> 12ms 回 30fps
    public static bool NextFast(bool fast, int frames, double avgFrameMs, int misses, bool held)
    {
        if (misses > 0 | held) return false;
        // Fewer than 10 frames in the window keeps the current rate.
        if (frames < 10) return fast;
        if (avgFrameMs <= FastMaxFrameMs) return true;
        // Between 9 and 12 ms the rate is kept, so it does not flip every window.
        if (avgFrameMs > SlowMinFrameMs) return false;
        return fast;
    }
}
