/*
 * Drives one keyboard's lighting over a HID stream that is opened lazily on the first Send and
 * reopened after any drop. Send paces itself to 30 calls per second and identifies the device
 * under Gk6x.IoLock. It then enters the driver layer once, sends the chunks Plan selects (each
 * waiting in Q for a matching reply), and commits them with 1A 02. acked mirrors what the device
 * has confirmed, and failures set timed backoff windows in failUntil. lk serialises Send with
 * Release, which also runs at process exit and on system suspend.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using HidSharp;

namespace DeviceBattery;

/// <summary>GK6x 灯光的 HID 传输 + 推灯一帧：
/// 进驱动层后最多 30 帧 / 秒推颜色，节拍器归这条链路自己管。</summary>
internal sealed class Gk6xLink : IFrameLink
{
    private readonly Gk6xModel model;

    public Gk6xLink(Gk6xModel model)
    {
        this.model = model;
        lock (live)
        {
            live.RemoveAll(w => !w.TryGetTarget(out _));
            live.Add(new System.WeakReference<Gk6xLink>(this));
        }
        // 进程退出前归还板载灯效
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Release(); } catch { } };
    }

    private HidStream? stream;
    private bool loggedFail;
    private DateTime lastTry = DateTime.MinValue;
    private DateTime failUntil = DateTime.MinValue;             // 出错后的暂停窗口
    private bool started;                                       // 已进驱动层
    private bool stale;                                         // 有回包没等到·下一次发包前先读掉残留
    private bool needFull = true;                               // 下一帧 1A 01 逐包全发
    private DateTime lastFull = DateTime.MinValue;              // 上一次整帧
    private DateTime lastPing = DateTime.MinValue;              // 上一次 0C 保活
    private byte[][] acked = Array.Empty<byte[]>();             // 设备上已确认到位的包内容(切片),null = 未知
    private bool needCommit;                                    // 有包内容变过但没发 1A 02 的
    private int missRun;
    private byte[] rb = new byte[65];                          // 读缓冲·打开时按设备实际输入报告长度重建
    private readonly byte[] wb = new byte[65];  // 写包:report id + 64 字节
    private readonly HiResWait wait = new();

    private long callAt;  // 上一次 Send 的 Stopwatch 时间戳
    private readonly object lk = new();  // Send 与 Release 可能从不同线程进来

    private int stFrames, stPk, stSkip, stIdle, stDrop, stMiss, stPingMiss, stNot1, stAcks;
    private double stSum, stMax, stRtt, stRttMax;   // 一帧耗时合计 / 最慢,单包往返合计 / 最慢
    private long stAt = Stopwatch.GetTimestamp();
    private const double PaceMs = 1000.0 / 30;   // 每帧至少间隔 1/30 s → 最多 30 帧/秒
    private const double PingSec = 2, FullSec = 1;
    private const int AckMs = 200;               // 每包等回包的窗口
    public bool Connected => stream != null;
    public int FrameMs => 10;              // 实际节拍由 PaceMs 定
    public bool SelfPaced => true;         // 节拍自己管
    /// <summary>活着的链路;系统睡眠前挨个归还板载灯效并断开。</summary>
    private static readonly List<WeakReference<Gk6xLink>> live = new();
    /// <summary>
    /// The hook is installed once per type. If subscribing fails, only the ProcessExit release
    /// remains.
    /// </summary>
    static Gk6xLink()
    {
        try
        {
            SystemEvents.PowerModeChanged += (_, e) =>
            {
                if (e.Mode != PowerModes.Suspend) return;
                Gk6xLink[] links;
                // Links are copied out under the live lock and released outside it, so slow device
                // I/O never holds the list.
                lock (live) links = live.Select(w => w.TryGetTarget(out var l) ? l : null).Where(l => l != null).ToArray()!;
                foreach (var l in links) { try { l.Release(); } catch { } }
            };
        }
        catch { }
    }

    /// <summary>打开后查固件 ID(1B 01)和型号(1B 08),只有测过的型号才推灯;
    /// 结果写进 model.Issue 给设置界面显示。</summary>
    private bool Identify(HidDevice d)
    {
        // Q returns the payload offset inside rb. The firmware version is read little-endian from
        // payload bytes 12 and 13, so bytes 0x10 0x02 give 0x0210 = 528. With no reply, fw stays
        // -1.
        int r = Q(Gk6xProto.Pkt(1, 0x01), 500);  // 1B 01 = FWID + 固件版本
        uint? ver = Gk6xProto.U32(rb, r, 8); int fw = r >= 0 ? rb[r + 12] | rb[r + 13] << 8 : -1;
        r = Q(Gk6xProto.Pkt(1, 0x08), 500);  // 1B 08 = ModelID
        uint? id = Gk6xProto.U32(rb, r, 8);
        string product; try { product = d.GetProductName(); } catch { product = "?"; }
        string idHex = ver is uint m ? $"0x{m:X8}" : "没回包";
        string okModels = id is uint mm ? mm.ToString() : "没回包";
        if (id is uint kid) Gk6x.Remember(d, kid);   // 后台探测直接拿得到,不用自己再查一次型号
        // Only Ok lets EnsureOpen continue. The two refusals differ in their backoff: 30 seconds
        // for Pending and 10 for anything else.
        switch (model.Judge(id, ver))
        {
            case Gk6xProto.Verdict.Ok:
                Log($"打开灯光接口 1EA7:0907「{product}」ModelID {okModels} FWID {idHex} 固件 {fw}:{model.Name},开始推实时灯效");
                model.Issue = null;
                return true;
            case Gk6xProto.Verdict.Pending:
                Log($"ModelID {okModels} FWID {idHex}:另一版 {model.Name},没测过,暂不支持,不发灯光包(30 秒后再查)");
                model.Issue = $"这把的固件型号 {okModels} 还没测过，暂不支持，Peldera 没有发任何灯光指令";
                failUntil = DateTime.UtcNow.AddSeconds(30);
                return false;
            default:
                Log($"ModelID {okModels} FWID {idHex}「{product}」:不是已测过的 {model.Name}(只认 {model.OkModel} / 0x{model.OkFw:X8}),不发灯光包(10 秒后再查;GK6X 驱动开着也会读不到)");
                model.Issue = id == null
                    ? "键盘没回应型号查询，请先完全退出 GK6X 驱动，用 USB 线连接" : $"型号 {okModels}（FWID {idHex}）不是测过的{model.Name}，Peldera 没有发任何灯光指令";
                failUntil = DateTime.UtcNow.AddSeconds(10);
                return false;
        }
    }

    /// <summary>
    /// Logging failures are swallowed so a disk problem cannot break the frame loop.
    /// </summary>
    private void Log(string s)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{model.Tag}] {s}\n");
        }
        catch { }
    }

    /// <summary>
    /// A negative offset is clamped to 0, so the dump starts at the buffer's beginning.
    /// </summary>
    private static string Hex(byte[] b, int o, int n)
        => string.Join(" ", b.Skip(System.Math.Max(0, o)).Take(n).Select(x => x.ToString("X2")));

    /// <summary>发一个请求,等包头匹配的那条回包,返回回包在 rb 里的下标(-1 = 没回 / 超时)。
    /// waitMs 是等待窗口;超时后标记 stale,下次发包前先读掉迟到的回包。</summary>
    private int Q(byte[] p, int waitMs = 200)
    {
        if (!Gk6xProto.Allowed(p)) { Log("白名单拦下 " + Hex(p, 0, 8)); return -1; }
        var buf = rb;
        // Replies that arrived after an earlier timeout are drained first, using at most 8 reads
        // with a 1 ms timeout each, so they are not mistaken for this request's answer.
        if (stale)  // 先读掉迟到的回包
        {
            stale = false;
            stream!.ReadTimeout = 1;
            for (int i = 0; i < 8; i++)
            {
                try { if (stream.Read(buf, 0, buf.Length) <= 0) break; } catch (TimeoutException) { break; }
            }
        }
        wb[0] = 0; System.Array.Copy(p, 0, wb, 1, 64);
        long t0 = Stopwatch.GetTimestamp();
        stream!.Write(wb);
        int n, off;
        do
        {
            double remain = waitMs - Compat.Elapsed(t0).TotalMilliseconds;
            if (remain <= 0) { stale = true; return -1; }
            stream.ReadTimeout = System.Math.Max(1, (int)System.Math.Ceiling(remain));
            try { n = stream.Read(buf, 0, buf.Length); } catch (TimeoutException) { stale = true; return -1; }
            off = n >= 65 ? 1 : 0;   // 65 字节回包带 report id,内容在 rb[1..]
        } while (n - off < 8 || buf[off] != p[0]);
        double ms = Compat.Elapsed(t0).TotalMilliseconds;    // 一次完整往返
        stAcks++; stRtt += ms; if (ms > stRttMax) stRttMax = ms;
        return off;
    }

    /// <summary>
    /// Forgets the device's driver-layer state. acked becomes empty, so Enter must rebuild it.
    /// </summary>
    private void ResetState()
    {
        started = false;
        acked = Array.Empty<byte[]>();
        needCommit = false;
        needFull = true;
        missRun = 0;
    }

    private void Drop()
    {
        try { stream?.Dispose(); } catch { }
        stream = null;
        stale = false;
        ResetState();
    }

    private bool EnsureOpen()
    {
        if (stream != null) return true;
        // Opening is tried at most once a second, and never inside a backoff window set by a
        // failed identify, enter or miss run.
        if (DateTime.UtcNow < failUntil || (DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
        lastTry = DateTime.UtcNow;
        HidDevice? d = null;
        try { d = Gk6x.Find(); stream = d?.Open(); }
        catch (Exception ex) { Log("打开失败:" + ex.Message); stream = null; }
        if (stream == null)
        {
            // The not-found message is logged once per failure streak; a successful open clears
            // loggedFail.
            if (!loggedFail)
            {
                loggedFail = true;
                Log("找不到 / 打不开灯光接口(1EA7:0907 0xFF00 / 0x50;要用 USB 线连接,三模版拨到有线档,先完全退出 GK6X 驱动)");
            }
            return false;
        }
        stream.WriteTimeout = AckMs;
        stale = false;
        ResetState();
        // rb grows to the device's largest input report, and never below 65 bytes, because Q reads
        // whole reports into it.
        try { rb = new byte[Math.Max(65, d!.GetMaxInputReportLength())]; } catch { rb = new byte[65]; }
        // 型号查询和后台探测共用 IoLock,不能同时收发
        try
        {
            // Holding IoLock here makes a concurrent Gk6x.ProbedModel give up instead of
            // interleaving its query with Identify's.
            lock (Gk6x.IoLock)
            {
                if (!Identify(d!))
                {
                    Drop();
                    return false;
                }
            }
        }
        catch (Exception ex)
        {
            Log("读型号出错:" + ex.Message);
            Drop();
            // Drop leaves failUntil alone, so the 10-second backoff is set after it.
            failUntil = DateTime.UtcNow.AddSeconds(10);
            return false;
        }
        loggedFail = false;
        return true;
    }

    private bool Enter()
    {
        // Only the 0B 05 reply decides success; the two 0C replies are only logged.
        var r0 = Q(Gk6xProto.Pkt(0x0C, 0x00), 500);
        var h0 = r0 >= 0 ? Hex(rb, r0, 8) : "没回包";
        int r1 = Q(Gk6xProto.Pkt(0x0B, 0x05), 500);     // 驱动层接管 500ms 超时
        var h1 = r1 >= 0 ? Hex(rb, r1, 8) : "没回包";
        var r2 = Q(Gk6xProto.Pkt(0x0C, 0x00), 500);
        var h2 = r2 >= 0 ? Hex(rb, r2, 8) : "没回包";
        Log($"进驱动层:0C {h0} | 0B 05 {h1} | 0C {h2}");
        if (r1 < 0)
        {
            // Without a takeover reply, 0B 01 is still sent to return the onboard effect. Send
            // then stays closed for 5 seconds.
            Q(Gk6xProto.Pkt(0x0B, 0x01), 300);
            Log("0B 05 没回包,不推颜色(GK6X 驱动还开着?),5 秒后再试");
            failUntil = DateTime.UtcNow.AddSeconds(5);
            return false;
        }
        ResetState();
        started = true;
        lastPing = DateTime.UtcNow;
        // ResetState must run before started is set. acked is then rebuilt with one null per
        // chunk, so every chunk counts as unknown until confirmed.
        acked = new byte[Gk6xProto.ChunkCount][];
        Log($"已进驱动层;一帧最多 {model.SendChunks.Length} 包 1A 01 + 1A 02,只发变了的包,每 {FullSec} 秒整帧全发,每 {PingSec} 秒 0C 保活,最多 30 帧/秒" + (model.FullFrames ? "(fullFrames:每帧整帧全发)" : ""));
        return true;
    }

    /// <summary>推一帧颜色。打不开 / 型号不对 / 要重连时返回 false。</summary>
    public bool Send(byte[] rgb)
    {
        lock (lk)
        {
        // 节拍:两次 Send 之间至少间隔 PaceMs
        if (callAt != 0)
        {
            // Pacing applies to every call, including ones that fail to open. If the last call
            // began 20 ms ago, this one waits about 13.3 ms to reach PaceMs.
            double dt = Compat.Elapsed(callAt).TotalMilliseconds;
            if (dt < PaceMs) wait.Ms(PaceMs - dt);
        }
        callAt = Stopwatch.GetTimestamp();
        if (!EnsureOpen()) return false;
        try
        {
            // An Enter failure drops the stream too, so the next call that gets past EnsureOpen
            // re-identifies the device before trying the takeover again.
            if (!started && !Enter()) { Drop(); return false; }
            var now = DateTime.UtcNow;
            if ((now - lastPing).TotalSeconds >= PingSec)
            {
                lastPing = now;
                int r = Q(Gk6xProto.Pkt(0x0C, 0x00), AckMs);       // 保活 0C
                // A missed keepalive is counted but does not drop the link. Only the first three
                // misses per summary window are logged.
                if (r < 0) { stPingMiss++; if (stPingMiss <= 3) Log("0C 保活没回包"); }
            }
            var p = Gk6xProto.Frame(rgb, model.Leds, model.Map.Edges);
            // A full frame is forced after a fresh open or takeover (needFull), when the model
            // asks for every frame, or once FullSec has passed since the last committed full
            // frame.
            bool full = needFull || model.FullFrames || (now - lastFull).TotalSeconds >= FullSec;
            var chosen = Gk6xProto.Plan(p, acked, full, model.SendChunks);
            stSkip += model.SendChunks.Length - chosen.Length;
            if (chosen.Length == 0 && !needCommit) { stIdle++; return true; }      // 没有变化
            long t0 = Stopwatch.GetTimestamp();
            foreach (int c in chosen)
            {
                stPk++;
                if (Q(Gk6xProto.ChunkPacket(p, c), AckMs) < 0)           // 设备不确认这一包就别信它(清成"未知")
                {
                    // Clearing the slot means Plan no longer sees this chunk as confirmed.
                    // needCommit makes a later call commit even if nothing else changes.
                    acked[c] = null!;
                    needCommit = true;
                    stDrop++; stMiss++; missRun++;
                    if (stDrop <= 5) Log($"第 {c + 1} 包 1A 01 没回包,丢这帧");
                    // The frame is abandoned but Send still returns true. Only 15 misses in a row
                    // drop the stream, with a 3-second backoff; misses count across chunks and
                    // commits, and a successful commit resets the count.
                    if (missRun >= 15) { Log($"连续 {missRun} 次没回包,断开重连"); Drop(); failUntil = DateTime.UtcNow.AddSeconds(3); return false; }
                    return true;
                }
                var (off, count) = Gk6xProto.ChunkRange(c);
                acked[c] = p.AsSpan(off, count).ToArray();
                needCommit = true;     // 这包已到位,等 1A 02 提交
            }
            stPk++;                                                   // 1A 02 = 提交
            int r2 = Q(Gk6xProto.Pkt(0x1A, 0x02), AckMs);
            if (r2 < 0)
            {
                stDrop++; stMiss++; missRun++;
                if (stDrop <= 5) Log("1A 02 提交没回包");
                if (missRun >= 15) { Log($"连续 {missRun} 次没回包,断开重连"); Drop(); failUntil = DateTime.UtcNow.AddSeconds(3); return false; }
                return true;
            }
            // A reply whose second byte is not 1 is logged, but the commit still counts as done.
            if (rb[r2 + 1] != 0x01)
            {
                stNot1++; if (stNot1 <= 3) Log("1A 02 回包 [1] ≠ 1:" + Hex(rb, r2, 8));
            }
            needCommit = false;
            missRun = 0;
            // lastFull and needFull change only when a full frame is actually committed, so a
            // dropped full frame is tried again on the next call.
            if (full) { lastFull = now; needFull = false; }
            double ms = Compat.Elapsed(t0).TotalMilliseconds;
            stFrames++; stSum += ms; stMax = System.Math.Max(stMax, ms);
        }
        catch (Exception ex)
        {
            Log("发送失败:" + ex.Message + ",断开重连");
            // No extra backoff is set here; EnsureOpen's one-second retry limit governs the
            // reconnect.
            Drop();
            return false;
        }
        // 每 10 秒汇总一次实际帧率 / 发包量
        double run = Compat.Elapsed(stAt).TotalSeconds;
        // The summary runs only on calls that reach the end of the frame path. Idle frames,
        // dropped frames and failures return earlier.
        if (run >= 10)
        {
            Log($"{run:F0} 秒提交 {stFrames} 帧({stFrames / run:F1} 帧/秒),一帧平均 {(stFrames > 0 ? stSum / stFrames : 0):F1} ms 最慢 {stMax:F0} ms,发包 {stPk} 跳过包 {stSkip},没变整帧不发 {stIdle},丢帧 {stDrop},回包超时 {stMiss},保活没回 {stPingMiss},往返平均 {(stAcks > 0 ? stRtt / stAcks : 0):F2} ms 最慢 {stRttMax:F1} ms");
            stFrames = stPk = stSkip = stIdle = stDrop = stMiss = stPingMiss = stAcks = 0; stSum = stMax = stRtt = stRttMax = 0;
            stAt = Stopwatch.GetTimestamp();
        }
        return true;
        }
    }

    /// <summary>退出或睡眠前归还板载灯效(0B 01)并断开。</summary>
    public void Release()
    {
        lock (lk)     // 不和 Send 同时收发
        {
            // 0B 01 is sent only after the driver layer was entered. The stream is dropped either
            // way, and a later Send reopens the device.
            if (stream != null && started)
            {
                try
                {
                    int r = Q(Gk6xProto.Pkt(0x0B, 0x01), 300);
                    Log(r >= 0 ? "已发 0B 01,回板载灯效" : "0B 01 没回包");
                }
                catch (Exception ex) { Log("0B 01 失败:" + ex.Message); }
            }
            Drop();
        }
    }
}
