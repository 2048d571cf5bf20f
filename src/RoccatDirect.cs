using System.Diagnostics;
using System.Text.Json;
using HidSharp;
using HidSharp.Reports;
using Microsoft.Win32;

namespace DeviceBattery;

/// <summary>
/// ROCCAT/Turtle Beach 键盘灯效直控。控制口读 Info 报告校验并切换直控模式,
/// LED 口按型号环长分包写入逐键颜色;键表 wire 码来自型号键图资源。
/// </summary>
static class RoccatDirect
{
    /// <summary>Length=灯效环长,Column=色块列宽;Legacy 为 classic 报告布局。</summary>
    public sealed record Model(int Vid, int Pid, string Title, string Layout, int Length, int Column, bool Legacy = false)
    {
        /// <summary>
        /// Lowercase hex, so 0x1E7D/0x307A gives "roccat-1e7d-307a". DeviceTag below uses the
        /// uppercase form.
        /// </summary>
        public string Id => $"roccat-{Vid:x4}-{Pid:x4}";
        public string Map => "tuner_roccat_" + Layout + "_map.json";
        /// <summary>Info 报告号:classic 15,4-color 9。</summary>
        public byte InfoId => (byte)(Legacy ? 15 : 9);
        /// <summary>模式报告号:classic 21,4-color 14。</summary>
        public byte ModeId => (byte)(Legacy ? 21 : 14);
        /// <summary>灯效区域:vulcan2 键图写 2,其余写 0。</summary>
        public int Region => Layout == "vulcan2" ? 2 : 0;
        /// <summary>切换包:4-color [0E 05 on 00 00],classic [15 00 on]。</summary>
        public byte[] Mode(bool on) => Legacy ? new byte[] { 21, 0, on ? (byte)1 : (byte)0 }
                                              : new byte[] { 14, 5, on ? (byte)1 : (byte)0, 0, 0 };
        public string Label => $"{Title} · {(Region == 2 ? "UK" : "US")} 灯效测试";
    }

    public static readonly Model[] Models =
    {
        new(0x1E7D, 0x307A, "ROCCAT Vulcan 100", "aimo", 436, 12, true),
        new(0x1E7D, 0x3098, "ROCCAT Vulcan 120", "aimo", 436, 12, true),
        new(0x1E7D, 0x2F4E, "ROCCAT Vulcan II", "vulcan2", 396, 1),
        new(0x1E7D, 0x2EE2, "ROCCAT Vulcan II MAX", "max", 567, 1),
        new(0x1E7D, 0x2F09, "ROCCAT Vulcan II Mini", "mini", 345, 1),
        new(0x1E7D, 0x30F7, "ROCCAT Vulcan Pro", "pro", 384, 12),
        new(0x1E7D, 0x311A, "ROCCAT Vulcan Pro TKL", "tkl", 384, 12),
        new(0x1E7D, 0x2FEE, "ROCCAT Vulcan TKL", "tkl", 436, 12, true),
        new(0x1E7D, 0x314C, "ROCCAT Pyro", "pro", 378, 1),
        new(0x10F5, 0x501B, "Turtle Beach Vulcan II", "vulcan2", 396, 1),
        new(0x10F5, 0x5023, "Turtle Beach Vulcan TKL", "tkl", 436, 12, true),
    };

    public static readonly Board[] Boards = Models.Select(m =>
    {
        // Keys and wire codes both come from m.Map, the same map resource.
        var keys = CMK87.Load(m.Map).Item1;
        var wire = Wire(m);
        return new Board
        {
            Id = m.Id, Title = m.Label, P = "lights." + m.Id + ".",
            DeviceTag = $"VID_{m.Vid:X4}&PID_{m.Pid:X4}", Keys = keys, Leds = keys.Length,
            MakeLink = () => new RoccatLink(m, wire), Present = () => Find(m) != null,
        };
    }).ToArray();

    /// <summary>键图资源中每个键的 wire 码。</summary>
    public static int[] Wire(Model m)
    {
        using var s = KeyMap.Resource(m.Map);
        using var doc = JsonDocument.Parse(s);
        return doc.RootElement.GetProperty("keys").EnumerateArray().Select(k => k.GetProperty("wire").GetInt32()).ToArray();
    }

    /// <summary>
    /// The reply must echo the Info report ID and carry a nonzero firmware version in byte 2. Byte
    /// 6 must hold the region matching the layout, so a UK board is never driven with a US map.
    /// </summary>
    public static bool Accept(Model m, byte[]? info) =>
        info != null && info.Length >= 7 && info[0] == m.InfoId && info[2] != 0 && info[6] == m.Region;

    /// <summary>灯效帧:每包 65 字节(首字节报告号 0),包头 A1 + 包序号(legacy 仅首包);
    /// 首包 [3..4] 写环长,新固件大端、其余小端;非 legacy 每包 60 字节颜色,legacy 每包 64 字节。</summary>
    public static byte[][] Frame(Model m, int[] wire, byte[] rgb, byte version)
    {
        if (rgb.Length < wire.Length * 3) throw new ArgumentException("RGB frame too short");
        // There is one packet per 64 ring bytes (60 for non-legacy), rounded up: length 436 gives
        // 7 packets and 567 gives 10.
        var fs = Enumerable.Range(0, m.Legacy ? (m.Length + 63) / 64 : (m.Length + 59) / 60).Select(_ => new byte[65]).ToArray();
        for (int i = 0; i < fs.Length; i++)
            if (!m.Legacy || i == 0) { fs[i][1] = 0xA1; fs[i][2] = (byte)(i + 1); }
        // The version is split as hundreds.units: 116 gives 1 and 16, so big-endian. 115 or 200
        // stay little-endian, and 0x2F09 is always little-endian.
        bool be = m.Pid != 0x2F09 && version / 100 >= 1 && version % 100 >= 16;
        fs[0][3] = (byte)(be ? m.Length >> 8 : m.Length);
        fs[0][4] = (byte)(be ? m.Length : m.Length >> 8);
        for (int i = 0; i < wire.Length; i++)
        {
            // Keys are grouped in blocks of Column: Column red bytes, then green, then blue. For
            // Column 12 and wire 13, off = 36+1 = 37, giving R at 37, G at 49 and B at 61. Column
            // 1 gives plain RGB triplets at 3*wire.
            int w = wire[i], off = (w / m.Column) * 3 * m.Column + w % m.Column;
            for (int c = 0; c < 3; c++)
            {
                // Legacy models index one continuous stream of 64 bytes per packet, whose first 4
                // bytes are packet 0's header. Other models place 60 colour bytes after each
                // packet's own 4-byte header.
                int idx = off + c * m.Column + (m.Legacy ? 4 : 0);
                fs[idx / (m.Legacy ? 64 : 60)][1 + idx % (m.Legacy ? 64 : 60) + (m.Legacy ? 0 : 4)] = rgb[i * 3 + c];
            }
        }
        return fs;
    }

    public sealed record Pair(HidDevice Ctrl, HidDevice Led);

    /// <summary>mi_01 上找带 Info/Mode feature 报告的控制口,mi_03 上找 64/65 字节输出报告的 LED 口;
    /// 两口各唯一且 ContainerID 一致才配对。</summary>
    public static Pair? Find(Model m)
    {
        try
        {
            var ctrl = new List<HidDevice>();
            var led = new List<HidDevice>();
            foreach (var d in DeviceList.Local.GetHidDevices(m.Vid, m.Pid))
            {
                string path = d.DevicePath ?? "";
                var desc = d.GetReportDescriptor();
                // Each usage value carries its usage page in the upper 16 bits.
                bool Page(int page) => desc.DeviceItems.Any(item => item.Usages.GetAllValues().Any(u => (u >> 16) == page));
                if (path.Contains("mi_01", StringComparison.OrdinalIgnoreCase) && Page(m.Legacy ? 0x0B : 0xFF01)
                    && desc.FeatureReports.Any(r => r.ReportID == m.InfoId) && desc.FeatureReports.Any(r => r.ReportID == m.ModeId)) ctrl.Add(d);
                if (path.Contains("mi_03", StringComparison.OrdinalIgnoreCase) && Page(m.Legacy ? 1 : 0xFF00)
                    && desc.OutputReports.Any(r => r.ReportID == 0 && r.Length is 64 or 65)) led.Add(d);
            }
            // Exactly one of each interface is required, so two identical boards plugged in give
            // null rather than a guess.
            if (ctrl.Count != 1 || led.Count != 1) return null;
            var c = SpeedNova8KContainer.Read(ctrl[0].DevicePath);
            // Both interfaces must report the same non-empty container ID to count as one
            // keyboard.
            return c != Guid.Empty && c == SpeedNova8KContainer.Read(led[0].DevicePath) ? new Pair(ctrl[0], led[0]) : null;
        }
        catch { return null; }
    }
}

/// <summary>连接时读 Info 报告校验后切到直控模式写帧;相同帧 500ms 内不重发;断开时切回固件模式。</summary>
sealed class RoccatLink : IFrameLink
{
    public bool TypingYieldUsesActivity => true;
    readonly RoccatDirect.Model model;
    readonly int[] wire;
    F87V1.Dev? ctrl;
    HidStream? led;
    string? ledPath;
    bool switched;
    byte version;
    byte[]? shown;
    DateTime retry, last;
    readonly object gate = new();
    public RoccatLink(RoccatDirect.Model model, int[] wire) { this.model = model; this.wire = wire; }
    public bool Connected => switched && led != null;
    public string OfflineNote => "请插线连接，关闭 Swarm，并确认键盘布局与型号标签一致";
    /// <summary>
    /// Frames are 40 ms apart while the typing yield is active, 34 ms otherwise.
    /// </summary>
    public int FrameMs => TypingYieldWindow.Active(model.Id) ? 40 : 34;
    public bool Send(byte[] rgb)
    {
        lock (gate)
        {
            if (rgb == null || rgb.Length < wire.Length * 3) return false;
            try
            {
                if (!Connected)
                {
                    if (DateTime.UtcNow < retry) return false;
                    // The deadline is set before the lookup, so a missing keyboard is probed at
                    // most every 2 s.
                    retry = DateTime.UtcNow.AddSeconds(2);
                    var pr = RoccatDirect.Find(model);
                    if (pr == null) return false;
                    ctrl = new F87V1.Dev(pr.Ctrl, model.Id);
                    // The first Info read is discarded; only the second reply is validated and
                    // supplies the version.
                    ctrl.Get(model.InfoId);
                    var info = ctrl.Get(model.InfoId);
                    if (!RoccatDirect.Accept(model, info)) { Close(); return false; }
                    version = info[2];
                    led = pr.Led.Open();
                    led.WriteTimeout = 350;
                    ledPath = pr.Led.DevicePath;
                    DevGate.Claim(ledPath, model.Id);
                    // This is set before the mode-on packet, so if that Set throws, Close still
                    // sends mode-off.
                    switched = true;
                    ctrl.Set(model.Mode(true));
                }
                // Identical frames are skipped for 500 ms, then written again.
                if (shown != null && rgb.AsSpan().SequenceEqual(shown) && (DateTime.UtcNow - last).TotalMilliseconds < 500) return true;
                // This serialises writes with other users of the same LED path.
                lock (DevGate.Io(ledPath!))
                    foreach (var fr in RoccatDirect.Frame(model, wire, rgb, version)) led!.Write(fr);
                // A copy is kept, so later edits to the caller's buffer cannot fake a match.
                shown = (byte[])rgb.Clone();
                last = DateTime.UtcNow;
                return true;
            }
            catch (Exception e) { Trace.WriteLine("[" + model.Id + "] " + e.Message); Close(); retry = DateTime.UtcNow.AddSeconds(3); return false; }
        }
    }
    void Close()
    {
        // A failed mode-off is only logged; cleanup continues.
        if (switched && ctrl != null) { try { ctrl.Set(model.Mode(false)); } catch (Exception e) { Trace.WriteLine("[" + model.Id + "] 退出直控失败 " + e.Message); } }
        switched = false;
        ctrl?.Dispose();
        ctrl = null;
        led?.Dispose();
        led = null;
        if (ledPath != null) DevGate.Release(ledPath, model.Id);
        ledPath = null;
        // Cleared so the first frame after reconnecting is always written.
        shown = null;
    }
    public void Release() { lock (gate) Close(); }
}
