using System;
using System.IO;
using System.Linq;
using HidSharp;

namespace DeviceBattery;

internal static class EvisionV2Generic
{
    private const string V1 = "tuner_evision_v1_map.json";
    public const string EvHint = "实验：EVision 公版老款，连上时先读一次设备信息（只读），确认是支持实时灯光的固件才推色，否则不亮也不写键盘；只支持插线，先退出原厂驱动；停止后键盘回自己的灯效；不亮或灯位不对请反馈 / 用校准";
    public const string CherryHint = "只支持插线；用前先退出 CHERRY Utility。老款 CHERRY 没实测过，不亮或闪请反馈；停发约 1 秒键盘自己回原灯效；灯位不对请用校准";
    public sealed record Model(int Vid, int Pid, string Id, string Title, string Map, bool Cherry);
    public static readonly Model[] Models =
    [
        new(0x0C45, 0x5004, "evision-0c45-5004", "EVision 公版键盘 0C45:5004 · 实验", "tuner_evision_v1_map.json", false),
        new(0x0C45, 0x5104, "evision-0c45-5104", "EVision 公版键盘 0C45:5104 · 实验", "tuner_evision_v1_map.json", false),
        new(0x0C45, 0x5204, "evision-0c45-5204", "EVision 公版键盘 0C45:5204 · 实验", "tuner_evision_v1_map.json", false),
        new(0x0C45, 0x652F, "evision-0c45-652f", "EVision 公版键盘 0C45:652F · 实验", "tuner_evision_v1_map.json", false),
        new(0x0C45, 0x7672, "evision-0c45-7672", "EVision 公版键盘 0C45:7672 · 实验", "tuner_evision_v1_map.json", false),
        new(0x0C45, 0x7698, "evision-0c45-7698", "EVision 公版键盘 0C45:7698 · 实验", "tuner_evision_v1_map.json", false),
        new(0x0C45, 0x8520, "evision-0c45-8520", "EVision 公版键盘 0C45:8520 · 实验", "tuner_evision_v1_map.json", false),
        new(0x320F, 0x502A, "evision-320f-502a", "EVision 公版键盘 320F:502A · 实验", "tuner_evision_v1_map.json", false),
        new(0x320F, 0x5078, "evision-320f-5078", "EVision 公版键盘 320F:5078 · 实验", "tuner_evision_v1_map.json", false),
        new(0x320F, 0x5064, "evision-320f-5064", "EVision 公版键盘 320F:5064 · 实验", "tuner_evision_v1_map.json", false),
        new(0x320F, 0x5041, "evision-320f-5041", "BYGG CSB ICL01(EVision V2)· 测试", "cherry20s_map.json", false),
        new(0x046A, 0x0083, "cherry-0083", "CHERRY MX BOARD 3.0S RGB 韩文版 · 测试", "cherry30s_map.json", true),
        new(0x046A, 0x01a6, "cherry-01a6", "CHERRY MX BOARD 2.0S RGB 欧版 · 测试", "cherry20s_map.json", true),
        new(0x046A, 0x00c7, "cherry-00c7", "CHERRY MV BOARD 3.0 RGB · 实验", "cherry20s_map.json", true),
        new(0x046A, 0x00ac, "cherry-00ac", "CHERRY MX BOARD 1.0 TKL RGB · 实验", "cherry_mx82_map.json", true),
        new(0x046A, 0x00b7, "cherry-00b7", "CHERRY MX BOARD 8.0 TKL RGB · 实验", "cherry_mx82_map.json", true),
        new(0x046A, 0x00bb, "cherry-00bb", "CHERRY MX BOARD 10.0 RGB · 实验", "cherry20s_map.json", true),
        new(0x046A, 0x00c5, "cherry-00c5", "CHERRY G80-3000 TKL RGB · 实验", "cherry_mx82_map.json", true),
        new(0x046A, 0x00d3, "cherry-00d3", "CHERRY MX 1.0 RGB · 实验", "cherry20s_map.json", true),
        new(0x046A, 0x00dd, "cherry-00dd", "CHERRY G80-3000N TKL RGB 欧版 · 实验", "cherry_mx82_map.json", true),
        new(0x046A, 0x00e0, "cherry-00e0", "CHERRY G80-3000N TKL RGB · 实验", "cherry_mx82_map.json", true),
        new(0x046A, 0x00de, "cherry-00de", "CHERRY G80-3000N RGB 欧版 · 实验", "cherry20s_map.json", true),
        new(0x046A, 0x00e1, "cherry-00e1", "CHERRY G80-3000N RGB · 实验", "cherry20s_map.json", true),
        new(0x046A, 0x00df, "cherry-00df", "CHERRY MX BOARD 10.0N RGB 欧版 · 实验", "cherry20s_map.json", true),
        new(0x046A, 0x00e2, "cherry-00e2", "CHERRY MX BOARD 10.0N RGB · 实验", "cherry20s_map.json", true),
    ];
    public static readonly System.Collections.Generic.HashSet<int> CherryPids =
        [.. Models.Where(m => m.Cherry).Select(m => m.Pid)];
    public static readonly Board[] Boards = Models.Select(m => new Board
    {
        Id = m.Id,
        Title = m.Title,
        P = "lights." + m.Id + ".",
        DeviceTag = $"VID_{m.Vid:X4}&PID_{m.Pid:X4}",
        Keys = UnitMap.Load(m.Map).Item1,
        Leds = 128,
        MakeLink = () => m.Cherry ? new Cherry20Link(m.Pid) : new EvisionV2Link(m),
        Present = () => Present(m),
    }).ToArray();
    public static string HintFor(string id)
    {
        // An unknown id returns null.
        var m = Models.FirstOrDefault(x => x.Id == id);
        if (m is null) return null;
        return m.Cherry ? CherryHint : EvHint;
    }
    /// <summary>
    /// Selects the mi_01 interface, and only if its output reports hold at least 64 bytes.
    /// </summary>
    public static HidDevice Find(Model m)
        => HidFind.Find(m.Vid, m.Pid, 0xFF1C0092u, null, 4, d => (d.DevicePath ?? "").Contains("mi_01", System.StringComparison.OrdinalIgnoreCase) && d.GetMaxOutputReportLength() >= 64);
    /// <summary>
    /// Any exception during detection reports the board as absent.
    /// </summary>
    static bool Present(Model m)
    {
        try
        {
            if (!HidFind.Present(m.Vid, m.Pid)) return false;
            return m.Cherry ? Cherry20.Find(m.Pid) is not null : Find(m) is not null;
        }
        catch { return false; }
    }
}

internal sealed class EvisionV2Link : IFrameLink
{
    private readonly EvisionV2Generic.Model m;
    public EvisionV2Link(EvisionV2Generic.Model m) => this.m = m;
    /// <summary>
    /// Frames are sent every 34 ms, slowed to 40 ms while the typing-yield window is active for
    /// this board.
    /// </summary>
    public int FrameMs => TypingYieldWindow.Active(m.Id) ? 40 : 34;
    public bool TypingYieldUsesActivity => true;
    HidStream stream;
    string path;
    int size;
    bool active;
    bool refused;
    DateTime retry;
    readonly object gate = new();
    /// <summary>
    /// Connected needs both an open stream and a nonzero LED buffer size.
    /// </summary>
    public bool Connected => stream != null && size > 0;
    public string OfflineNote => refused
        ? "这块键盘的固件不支持实时灯光（设备信息不是新版 EVision），Peldera 没有推色，请反馈型号"
        : "请插线连接并退出原厂驱动";
    /// <summary>
    /// Logging failures are swallowed so they never interrupt sending.
    /// </summary>
    void Log(string s)
    {
        try
        {
            var dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Peldera");
            System.IO.Directory.CreateDirectory(dir);
            System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "lights.log"), $"[{System.DateTime.Now:MM-dd HH:mm:ss}] [{m.Id}] {s}\n");
        }
        catch { }
    }
    /// <summary>
    /// Writes one whitelisted packet and waits up to 240 ms for its own acknowledgement, discarding
    /// any other input reports read meanwhile. It throws IOException when no matching reply
    /// arrives.
    /// </summary>
    byte[] Ask(byte[] p)
    {
        if (!EvV2Core.Allowed(p)) throw new System.InvalidOperationException("EVision V2 白名单拦下一包");
        // The lock is keyed by device path, so every link sharing this interface serialises its
        // write-and-ack exchanges.
        lock (DevGate.Io(path))
        {
            stream.Write(p);
            var until = System.DateTime.UtcNow.AddMilliseconds(240);
            // The read buffer is at least 64 bytes even if the device reports a smaller input
            // report.
            var b = new byte[System.Math.Max(64, stream.Device.GetMaxInputReportLength())];
            while (System.DateTime.UtcNow < until)
            {
                // The timeout is recomputed on every read so the total wait stays inside the 240
                // ms window. It is kept at 1 ms or more when the deadline is nearly reached.
                stream.ReadTimeout = System.Math.Max(1, (int)(until - System.DateTime.UtcNow).TotalMilliseconds);
                int n;
                try { n = stream.Read(b); }
                catch (System.TimeoutException) { break; }
                if (EvV2Core.IsAck(p, b, n)) return b;
            }
            throw new IOException("EVision V2 回包超时");
        }
    }
    public bool Send(byte[] rgb)
    {
        lock (gate)
        {
            try
            {
                if (!Connected)
                {
                    // Reconnect attempts are throttled: 2 s between tries, 3 s after a send
                    // failure and 30 s after the firmware is refused.
                    if (System.DateTime.UtcNow < retry) return false;
                    retry = System.DateTime.UtcNow.AddSeconds(2);
                    var d = EvisionV2Generic.Find(m);
                    if (d is null) return false;
                    stream = d.Open();
                    stream.WriteTimeout = 350;
                    path = d.DevicePath;
                    DevGate.Claim(path, m.Id);
                    byte[] info = null;
                    // A missing reply counts the same as a wrong one: info stays null and MapSize
                    // decides the outcome.
                    try { info = Ask(EvV2Core.Req(0x03, 0x07, 0, null)); } catch (IOException) { }
                    size = EvV2Core.MapSize(info);
                    // Size 0 means the firmware is not the expected V2 command set. No colour
                    // packet is ever sent to it, and the refusal is logged only once until a later
                    // connect succeeds.
                    if (size == 0)
                    {
                        if (!refused)
                        {
                            Log($"03 设备信息不是 AA 55(或没回包):不是 V2 命令表,不推 0x12,一包颜色都不发");
                        }
                        refused = true; Close();
                        retry = System.DateTime.UtcNow.AddSeconds(30);
                        return false;
                    }
                    refused = false;
                    // Each LED takes 3 bytes, so a buffer of 104 LEDs gives a 312-byte 0x12 frame.
                    Log($"灯光接口已连上:03 回 AA 55,固件灯缓冲 {size} 颗;0x12 整帧 {size * 3} 字节,每包等回包,停止发 0x13");
                }
                active = true;
                // active is set before the frame goes out, so if a packet fails partway, Close
                // still sends 0x13 to end live colour.
                foreach (var p in EvV2Core.Frame(rgb, size, 128)) Ask(p);
                return true;
            }
            catch (System.Exception ex)
            {
                Log($"发送失败,断开重连:{ex.Message}");
                Close(); retry = System.DateTime.UtcNow.AddSeconds(3);
                return false;
            }
        }
    }
    /// <summary>
    /// 0x13 must go out before the stream is disposed, and only if colour was actually streamed.
    /// After that the claim on the path is released, so another link can take the device.
    /// </summary>
    void Close()
    {
        if (active && stream != null)
        {
            try { Ask(EvV2Core.Req(0x13, 0, 0, null)); }
            catch (System.Exception ex) { Log($"0x13 结束动态颜色没收到确认:{ex.Message}"); }
        }
        active = false; size = 0; try { stream?.Dispose(); } catch { } stream = null;
        if (path is not null) DevGate.Release(path, m.Id);
        path = null;
    }
    public void Release() { lock (gate) Close(); }
}

internal static class NexusBackground
{
    static double at = -100;
    static bool running;
    /// <summary>
    /// The result is cached for 5 seconds. Because at starts at -100, the first call always checks.
    /// </summary>
    public static bool Running()
    {
        double now = System.Environment.TickCount64 / 1000.0;
        if (now - at < 5) return running;
        at = now;
        bool r = false;
        try
        {
            r = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties()
                .GetActiveTcpListeners().Any(e => e.Port == 19861);
        }
        catch { }
        // The process-name scan runs only when the TCP listener check finds nothing. Names
        // containing "peldera" are skipped so this app never counts itself.
        if (!r)
            foreach (var x in System.Diagnostics.Process.GetProcesses())
            {
                try { string n = x.ProcessName; if (n.IndexOf("nexus", System.StringComparison.OrdinalIgnoreCase) >= 0 && n.IndexOf("peldera", System.StringComparison.OrdinalIgnoreCase) < 0) r = true; }
                catch { }
                // Every Process object is disposed, including ones whose name could not be read.
                x.Dispose();
            }
        return running = r;
    }
    public static string Hint => Running()
        ? "检测到 Nexus 后台服务在运行，它会占住键盘，Peldera 的灯效不生效；请在托盘退出 Nexus 后台服务（或关掉它的自动切换）后再开始，不用一直开着网页驱动"
        : "先退出 Nexus 后台服务（托盘）并关掉网页驱动再开始；只支持插线";
}
