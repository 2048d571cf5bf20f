/*
 * Drives a 91-byte feature-report lighting link to a keyboard. Send opens the device lazily
 * through EnsureOpen, builds packets with RazerKb.Frame and writes them under the io lock,
 * skipping a frame identical to the last one while it is inside the keep-alive window. EnsureOpen
 * either probes a fixed transaction id from the model's order or switches to a rolling 0x80..0x9F
 * counter, and for fixed ids it reads the stored lighting to build a restore packet. Release
 * writes that packet back only if a frame was sent, then drops the handle. A send failure drops
 * the device and blocks reconnects for 3 seconds.
 */
namespace DeviceBattery;

/// <summary>
/// 雷蛇 91 字节键盘帧的底层(常驻):找灯光接口、tid 两套(固定 / 0x80-0x9F 轮转)、
/// 状态回包、写回、统计。
/// </summary>
internal sealed class RazerKbLink : IFrameLink
{
    public bool Connected => dev != null;
    public int FrameMs => 30;
    private const double KeepAlive = 2; // 新芯片主机停发 2-4 秒进入软件模式(CE/CW 同款)
    /// <summary>MacroKeys 这类第二个没灯键盘的号(模式/M1-M5 等),每次发 mode 自动附带。</summary>
    private readonly (int vid, int pid)[] extra;
    private readonly RazerKb.Model model;
    private readonly string tag;
    private F87V1.Dev? dev;
    private byte[]? restore;
    private byte[]? prev;
    private bool sentAny;
    private bool logged;
    private int statN;
    private int statLines;
    private readonly object io = new();
    private byte tid = 0x1F;
    /// <summary>
    /// Rolling counter, used only when model.RollTid is set; it cycles 0x80..0x9F.
    /// </summary>
    private byte rollN = 0x80;
    private bool first = true;
    private DateTime lastTry = DateTime.MinValue;
    private DateTime lastSend = DateTime.MinValue;
    private DateTime retryAt = DateTime.MinValue;
    private DateTime statAt = DateTime.UtcNow;

    public RazerKbLink(RazerKb.Model model, (int vid, int pid)[] extra)
    {
        this.model = model; tag = model.Id; this.extra = extra;
        tid = model.TidOrder[0];
    }
    private void Log(string s)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n");
        }
        catch { }
    }
    private static string Hex(byte[]? b, int from, int n) => b == null ? "—" : string.Join(" ", b.Skip(from).Take(n).Select(x => x.ToString("X2")));
    private void Drop() { try { dev?.Dispose(); } catch { } dev = null; prev = null; }
    /// <summary>
    /// Byte 0 stays zero and the 90 payload bytes follow it. The counter advances only after the
    /// whitelist check passes, so a blocked packet does not consume a number; 0x9F wraps to 0x80.
    /// </summary>
    private void Set(byte[] p)
    {
        var b = new byte[91];
        Array.Copy(p, 0, b, 1, 90);
        if (model.RollTid) b[2] = rollN;    // V4 系独立计数器:每包递增,重发同 n 会被掐断
        if (!RazerKb.Allowed(b.Skip(1).ToArray(), model)) throw new Exception("白名单拦下一包,不发");
        if (model.RollTid) rollN = rollN >= 0x9F ? (byte)0x80 : (byte)(rollN + 1);
        dev!.Set(b);
    }
    private byte[] Get() => dev!.Get().Skip(1).Take(90).ToArray();
    /// <summary>发一包 + 轮询读回(命令号对上、状态不是 00/01 才算回包)。</summary>
    private byte[]? Ask(byte[] p)
    {
        try
        {
            Set(p);
            for (int i = 0; i < 10; i++)
            {
                Thread.Sleep(i == 0 ? 1 : 5);
                var r = Get();
                if (r.Length >= 90 && r[6] == p[6] && r[7] == p[7] && r[0] != 0x00 && r[0] != 0x01) return r;
            }
        }
        catch (Exception ex) { Log("查询失败:" + ex.Message); }
        return null;
    }
    private bool EnsureOpen()
    {
        if (dev != null) return true;
        // At most one open attempt per second, and none before retryAt, which Send sets after a
        // write failure.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1 || DateTime.UtcNow < retryAt) return false;
        lastTry = DateTime.UtcNow;
        var d = RazerKb.Find(model);
        try { dev = d == null ? null : new F87V1.Dev(d, tag); } catch { dev = null; }
        // The logged flag keeps this message to one line until a successful connect clears it.
        if (dev == null) { if (!logged) { logged = true; Log($"找不到 / 打不开灯光接口(interface {model.Iface},91 字节 Feature;先退出 Razer Synapse)"); } return false; }
        if (model.RollTid)   // 新芯片:探针也轮计数,不写恢复(存储里是原灯效)
        {
            tid = model.TidOrder[0]; restore = null;
            var r = Ask(RazerKb.Packet(tid, 0x00, 0x82, 0x16));   // 0x86 会冻结显示通道,只用 read-only
            // Keeps only printable ASCII from reply bytes 8..29.
            var ver = r == null ? "" : new string(Enumerable.Range(8, 22).Where(k => r[k] >= 0x20 && r[k] < 0x7F).Select(k => (char)r[k]).ToArray());
            logged = false; prev = null; first = true; statN = 0; statLines = 0; statAt = DateTime.UtcNow;
            Log($"灯光接口已连上(1532:{model.Pid:X4},{d!.DevicePath}),tid 0x80..0x9F 轮转;00 82 回 {(r == null ? "没回" : r[0].ToString("X2"))} {ver};停止时不写回(拔插 USB 回原灯效)");
            return true;
        }
        var tried = new List<string>();
        tid = model.TidOrder[0];
        // The first tid whose reply status is 0x02 wins; if none answers that way, the first entry
        // in the order is kept.
        foreach (var t in model.TidOrder)
        {
            var r = Ask(RazerKb.Packet(t, 0x00, 0x82, 0x16));   // read-only(0x86 冻结显示通道)
            tried.Add($"{t:X2}→{(r == null ? "没回" : r[0].ToString("X2"))}");
            if (r?[0] == 0x02) { tid = t; break; }
        }
        var cur = Ask(RazerKb.Packet(tid, 0x0F, 0x82, 0x0C, 1, 0x05));   // 先读:存储灯光区如果是 05 03 存储(非仅 FX,R1 类),写回 NOSTORE 会错,宁可不动
        // May be null, and then Release writes nothing back.
        restore = RazerKb.RestorePacket(model, tid, cur);
        // Resets per-connection state so the first frame's statuses and the throughput stats start
        // fresh.
        logged = false; prev = null; first = true; statN = 0; statLines = 0; statAt = DateTime.UtcNow;
        Log($"灯光接口已连上(1532:{model.Pid:X4},{d!.DevicePath}),试 tid {string.Join(" ", tried)},用 {tid:X2};存储里的灯效 {Hex(cur, 8, 12)},停止时" +
            (restore == null ? "不写回(拔插 USB 回原灯效)" : "用 NOSTORE 写回"));
        return true;
    }
    public bool Send(byte[] rgb)
    {
        lock (io)
        {
            if (!EnsureOpen()) return false;
            var pkts = RazerKb.Frame(model, tid, rgb, extra);
            // 同一帧 2 秒内不重发,超过就重发一次保活(主机停发 2-4 秒会切回软件模式)。
            var sig = pkts.SelectMany(p => p).ToArray();
            // sig concatenates every packet. For example, an identical frame sent 1.5 s after the
            // last one returns true with no I/O, while one sent at 2 s or later is resent.
            if (prev != null && sig.AsSpan().SequenceEqual(prev) && (DateTime.UtcNow - lastSend).TotalSeconds < KeepAlive) return true;
            var statuses = new List<string>();
            try
            {
                // On the first frame with a fixed tid, a status is read after each packet, and the
                // last packet is logged as the one that applies the frame.
                foreach (var p in pkts) { Set(p); if (first && !model.RollTid) { try { statuses.Add(Get()[0].ToString("X2")); } catch { statuses.Add("没回"); } } }
            }
            catch (Exception ex) { Log("发送失败:" + ex.Message + ",停发 3 秒再重连"); Drop(); retryAt = DateTime.UtcNow.AddSeconds(3); return false; }
            if (first && model.RollTid) { first = false; Log("第一帧已发(V4 系不读回包)"); }
            if (first) { first = false; Log("第一帧回包 status:行 " + string.Join(" ", statuses.Take(statuses.Count - 1)) + ",生效 " + (statuses.LastOrDefault() ?? "—")); }
            prev = sig; lastSend = DateTime.UtcNow; sentAny = true;
            // Throughput is logged at most three times per connection; for example, 300 frames in
            // 10 s logs 30.0 frames per second.
            if (statLines < 3)
            {
                statN++;
                var el = (DateTime.UtcNow - statAt).TotalSeconds;
                if (el >= 10) { Log($"10 秒统计:发了 {statN} 帧({statN / el:F1} 帧/秒)"); statN = 0; statAt = DateTime.UtcNow; statLines++; }
            }
            return true;
        }
    }
    public void Release()
    {
        lock (io)
        {
            // Restores only if a frame went out since the last release and a restore packet
            // exists.
            if (dev != null && sentAny && restore != null)
                try { Set(restore); Log("停止:NOSTORE 写回原灯效 已发"); } catch (Exception ex) { Log("停止:NOSTORE 写回原灯效 失败:" + ex.Message); }
            sentAny = false;
            Drop();
        }
    }
}
