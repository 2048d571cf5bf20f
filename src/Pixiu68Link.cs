using System.Linq;
using HidSharp;

namespace DeviceBattery;

// CHERRY PIXIU68 的灯光连接:主区每帧 7 包 DD,灯带 4 包 DF,只写内存,
// 读配置只用 03/04/05/07,绝不写板载配置。
class Pixiu68Link : IFrameLink
{
    HidStream? stream;
    int[]? slots; // 主区 68 颗位置 → HID 灯号
    DateTime lastTry = DateTime.MinValue;
    DateTime frameAt = DateTime.MinValue;
    readonly HiveStripRender strips = new(Pixiu68.Zones, "lights.cherry-pixiu68.") { KeyLeds = 128 };
    bool stripDead;
    bool stripNoAck;   // 灯带 DF 包没按时回:继续照官方发,只是不等回
    bool dfLogged;
    int stDfSent, stDfAck, stDfSkip; // 统计区:灯带 DF 发了几包、按时回几包、顺带收到的非 DF 回包
    int skipLogged;
    DateTime holdUntil = DateTime.MinValue;
    readonly object ioGate = new(); // Send 与 Release 可能来自不同线程
    bool overlapOk;    // DD 段 83~127 是否能填灯带同色
    // 自适应帧率:先 30fps,窗口统计达标再提到 50fps
    bool fast;
    // 2 秒窗口统计:起始时间戳、帧数、丢包数、帧耗时累计(ms)
    long winAt;
    int winFrames, winMiss;
    double winSum;
    // 统计
    long stAt;
    int stFrames, stAcks, stMiss, stFast;
    double stRtt, stRttMax;
    double stFrame, stFrameMax;
    public bool TypingYieldUsesActivity => true;
    public bool Connected => stream != null && slots != null;
    public int FrameMs => TypingYieldWindow.Active("cherry-pixiu68") ? 100
        : fast ? 20
        : 34;
    void Log(string s) => TicktypeEvo75.Log("[cherry-pixiu68] " + s);
    byte[] Ask(byte[] p, int timeoutMs = 300)
    {
        // Ask carries only 64-byte packets that start with 0x55 and use command 03, 07, DD or DF.
        // Anything else throws before a write.
        if (p.Length != 64 || p[0] != 0x55 || !new[] { 0x03, 0x07, 0xDD, 0xDF }.Contains(p[1])) throw new InvalidOperationException("PIXIU68 whitelist");
        var buf = new byte[65]; Array.Copy(p, 0, buf, 1, 64);
        var watch = System.Diagnostics.Stopwatch.GetTimestamp();
        stream!.Write(buf);
        var read = new byte[65];
        int n; var limit = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        do { stream!.ReadTimeout = Math.Max(1, (int)(limit - DateTime.UtcNow).TotalMilliseconds);
             try { n = stream!.Read(read); } catch (TimeoutException) { stMiss++; throw; } }
        // Keep reading while the reply is a DF ack and this request is not DF. A strip ack that
        // arrived after its short wait must not be taken as this command's reply. The loop still
        // stops at the deadline.
        while (n == 65 && read[0] == 0 && read[2] == 0xDF
               && p[1] != 0xDF && DateTime.UtcNow < limit); // 跳过迟到的灯带 DF 回包继续读
        // Byte 0 is report ID 0 and byte 2 echoes the command byte. Any mismatch throws, and the
        // outer catch then releases the stream.
        if (n != 65 || read[0] != 0 || read[2] != p[1]) throw new InvalidOperationException("PIXIU68 ACK");
        var rtt = Compat.Elapsed(watch).TotalMilliseconds;
        stAcks++; stRtt += rtt; stRttMax = Math.Max(stRttMax, rtt);
        return read[1..];
    }
    // 只认同命令字的回包;写不进去或等不到回包就返回 null,不抛异常
    byte[]? TryAsk(byte[] p, int timeoutMs)
    {
        if (p.Length != 64 || p[0] != 0x55 || !new[] { 0x04, 0x05, 0xDF }.Contains(p[1])) throw new InvalidOperationException("PIXIU68 whitelist");
        var buf = new byte[65]; Array.Copy(p, 0, buf, 1, 64);
        // Write and skip messages are logged at most 3 times, until Open resets the count.
        try { stream!.Write(buf); } catch (Exception e) { if (skipLogged < 3) { skipLogged++; Log($"{p[1]:X2} 写不进去:" + e.Message); } return null; }
        var read = new byte[65];
        var limit = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true) {
            var left = (int)(limit - DateTime.UtcNow).TotalMilliseconds;
            if (left < 1) return null;
            stream!.ReadTimeout = left;
            int n;
            try { n = stream!.Read(read); } catch (TimeoutException) { return null; }
            // Only a reply with the same command byte counts; other replies are skipped.
            if (n == 65 && read[2] == p[1]) return read[1..];
            if (p[1] == 0xDF) stDfSkip++;
            if (skipLogged < 3) { skipLogged++; Log($"等 {p[1]:X2} 回包时跳过:" + string.Join(" ", read[1..].Take(12).Select(b => b.ToString("X2")))); }
        }
    }
    void DrainLate()
    {
        var r = new byte[65];
        var limit = DateTime.UtcNow.AddMilliseconds(150);
        stream!.ReadTimeout = 20;
        // Discards input until the first 20 ms read timeout or for at most 150 ms.
        try { while (DateTime.UtcNow < limit) stream!.Read(r); } catch (TimeoutException) { }
    }
    bool Open()
    {
        if (Connected) return true;
        // Reopen at most every 3 seconds. lastTry is set before the attempt, so an open that
        // throws also waits.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 3) return false;
        lastTry = DateTime.UtcNow;
        var d = Pixiu68.Find(); if (d == null) return false;
        stream = d.Open();
        stream!.WriteTimeout = 300; stream!.ReadTimeout = 150;
        // Input that arrives within 150 ms, before any request was sent, means another sender is
        // using the interface, so opening is abandoned. The timeout is the normal path.
        try { if (stream.Read(new byte[65]) > 0) throw new InvalidOperationException("Other driver traffic"); } catch (TimeoutException) { }
        stream!.ReadTimeout = 300;
        var fw = Ask(Pixiu68.Query(0x03));
        // 固件版本只记日志,不做版本闸
        TicktypeEvo75.Log($"[cherry-pixiu68] firmware {fw[9] << 8 | fw[8]:X}; official DD RAM, no version rejection");
        // 出厂键表 512 字节连读两遍:两遍一致且能解出映射才用,宁可不写也不瞎改
        var dumps = new List<byte[]>();
        for (int pass = 0; pass < 2; pass++)
        {
            var all = new List<byte>();
            // Reads 512 bytes as nine 56-byte reads plus one 8-byte read at offset 504. Skip(8)
            // drops the reply header.
            for (int off = 0; off < 512; off += 56) { int len = Math.Min(56, 512 - off); all.AddRange(Ask(Pixiu68.Query(0x07, off, len)).Skip(8).Take(len)); }
            dumps.Add(all.ToArray());
        }
        if (!dumps[0].SequenceEqual(dumps[1]) || (slots = Pixiu68.Mapping(dumps[0])) == null) throw new InvalidOperationException("Unstable factory map");
        // 当前板载配置号(04)与该配置的灯光设置(05)只读来记日志
        {
            var first = TryAsk(Pixiu68.Query(0x04), 300);
            // A missing reply or a profile number above 3 falls back to profile 0. Each profile is
            // 64 bytes at status*64, read as 56 + 8.
            int status = first != null && first[8] < 4 ? first[8] : 0;
            var cfg = first != null ? TryAsk(Pixiu68.Query(0x05, status * 64, 56), 300) : null;
            var tail = first != null && cfg != null ? TryAsk(Pixiu68.Query(0x05, status * 64 + 56, 8), 300) : null;
            Log(cfg != null && tail != null
                ? $"板载配置 {first![8]}(共 {first[9]}):" + Pixiu68.FuncText(cfg.Skip(8).Take(56).Concat(tail.Skip(8).Take(8)).ToArray())
                : (first == null ? "当前配置号(04)读不到" : "板载灯光配置(05)读不到"));
            if (cfg == null || tail == null) DrainLate(); // 读超时后,迟到的回包会让下一次读错位——只在这条异常路径排
        }
        stream!.ReadTimeout = 300;
        dfLogged = false; skipLogged = 0;
        // Indexes 83–127 may only carry strip colours when no mapped key or space extra LED sits
        // there. Otherwise the strip would overwrite keys.
        overlapOk = slots.All(x => x < 83) && Pixiu68.SpaceExtraHw.All(x => x < 83);
        Log(overlapOk
            ? "主区 DD 灯号 83~127 段填灯带同色(和 DF 重叠的 45 颗,防先黑后亮)"
            : "原厂键表占了灯号 83 以上,DD 重叠段照旧写 0");
        fast = false;
        winAt = System.Diagnostics.Stopwatch.GetTimestamp(); (winFrames, winMiss, winSum) = (0, 0, 0);
        Log("灯光接口已连上:主区 7 包 DD"
            + (stripDead ? ",灯带已停(DF 不回包时主区超时过),这次不发" : " + 灯带 4 包 DF(官方灯光秀同款,只进内存)")
            + ";先 30fps,一帧平均 ≤ 9ms 再提到 50fps");
        return true;
    }
    public bool Send(byte[] rgb)
    {
        lock (ioGate)
            return SendLocked(rgb);
    }
    bool SendLocked(byte[] rgb)
    {
        try
        {
            if (!Open()) return false;
            var frameMs = FrameMs;
            // Sleep off the rest of the interval since the last frame start. 34 ms gives about 30
            // fps, 20 ms about 50 fps, and 100 ms while typing yield is active.
            var wait = frameMs - (DateTime.UtcNow - frameAt).TotalMilliseconds;
            if (wait > 0) Thread.Sleep((int)Math.Ceiling(wait));
            frameAt = DateTime.UtcNow;
            // 键位 128 灯 + 灯带 60 灯
            var full = new byte[(128 + Pixiu68.StripLeds) * 3];
            Array.Copy(rgb, full, Math.Min(384, rgb.Length));
            Pixiu68.FillStripFollow(full, rgb);
            strips.Apply(full, Now.Seconds, 1);
            rgb = full[..384];
            // 主区 68 颗位置按出厂键表换成 HID 灯号
            var hw = new byte[384];
            for (int i = 0; i < slots!.Length; i++)
                if (i * 3 + 2 < rgb.Length) Array.Copy(rgb, i * 3, hw, slots[i] * 3, 3);
            // 空格位置的另一灯
            for (int j = 0; j < 5; j++)
            {
                int p = Pixiu68.SpaceSlots[j], t = Pixiu68.SpaceExtraHw[j] < 0 ? slots![61] : Pixiu68.SpaceExtraHw[j]; // -1 = 取主区 61 号位的灯号
                if (p * 3 + 2 < rgb.Length) Array.Copy(rgb, p * 3, hw, t * 3, 3);
            }
            var side = Pixiu68.HwStrip(full);
            // 135 bytes = 45 LEDs starting at byte 249 (index 83). These are the first 45 strip
            // LEDs in hardware order, so DD shows the same colours that DF writes next.
            if (overlapOk && !stripDead) Array.Copy(side, 0, hw, 249, 135); // 灯号 83~127 的 45 颗填灯带同色
            var watch = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                foreach (var p in Pixiu68.Packets(hw)) Ask(p);
            }
            catch
            {
                // After a DD failure the rethrow reaches the outer catch, which releases the
                // stream. Upgrades stay blocked for 60 s.
                holdUntil = DateTime.UtcNow.AddSeconds(60);
                fast = false;
                Log("DD 没回包,断开重连;60 秒内保持 30fps");
                // 主区 DD 和灯带 DF 走同一块 HidStream:灯带不回包时主区也超时,就停掉灯带 DF
                if (stripNoAck && !stripDead) { stripDead = true; Log("灯带停发:DF 不回包时主区 DD 也超时,先保主灯"); }
                throw;
            }
            if (!stripDead)
            {
                // 头一帧的回包记进日志察看
                var parts = new List<string>();
                int ack = 0;
                foreach (var p in Pixiu68.StripPackets(side))
                {
                    // Once the strip is marked unacknowledged, each DF waits only 5 ms instead of
                    // 100 ms.
                    var r = TryAsk(p, stripNoAck ? 5 : 100);
                    stDfSent++;
                    if (r != null) { ack++; stDfAck++; }
                    if (!dfLogged) parts.Add(r == null ? "没回包" : string.Join(" ", r.Take(12).Select(b => b.ToString("X2"))));
                }
                // TryAsk leaves ReadTimeout at its last remaining wait, so it is restored for the
                // next Ask.
                stream!.ReadTimeout = 300;
                if (!dfLogged) { dfLogged = true; Log("灯带 DF 头一帧 4 包(offset 249/305/361/417)回包:" + string.Join(" | ", parts)); }
                // 回包个数不当作 DF 的结果码:少回也照发,只是改成短等
                if (ack < 4 && !stripNoAck)
                {
                    // A miss in this window forces NextFast to return 30 fps at the window end.
                    stripNoAck = true; winMiss++;
                    Log($"灯带 DF 只回了 {ack}/4 包:照官方继续发(不关灯带),改成每包只等 5ms");
                }
                else if (ack == 4 && stripNoAck)
                {
                    stripNoAck = false;
                    Log("灯带 DF 4 包都按时回了,回到正常等回包");
                }
            }
            // Only the send time is measured; the pacing sleep is excluded.
            Pace(Compat.Elapsed(watch).TotalMilliseconds);
            return true;
        }
        catch (Exception e) { TicktypeEvo75.Log($"[cherry-pixiu68] stopped: {e.GetType().Name} {e.Message} @ {e.StackTrace?.Split('\n').FirstOrDefault()?.Trim() ?? "?"}"); Release(); return false; }
    }
    // 自适应帧率:每 2 秒一个窗口,由 Pixiu68.NextFast 决定 30/50fps;
    // 超时后 60 秒内不升。每 60 秒记一次统计
    void Pace(double ms)
    {
        var ts = System.Diagnostics.Stopwatch.GetTimestamp();
        winFrames++; winSum += ms;
        stFrames++; stFrame += ms; stFrameMax = Math.Max(stFrameMax, ms);
        if (fast) stFast++;
        var elapsed = Compat.Elapsed(winAt).TotalSeconds;
        if (elapsed >= 2)
        {
            var was = fast;
            var avg = winSum / Math.Max(1, winFrames);
            fast = Pixiu68.NextFast(fast, winFrames, avg, winMiss, DateTime.UtcNow < holdUntil);
            if (fast != was) Log($"一帧平均 {avg:F1} ms → " + (fast ? "提到 50fps" : "回 30fps"));
            winAt = ts; (winFrames, winMiss, winSum) = (0, 0, 0);
        }
        if (stAt == 0) stAt = ts;
        elapsed = Compat.Elapsed(stAt).TotalSeconds;
        if (elapsed >= 60)
        {
            var s = $"60 秒 {stFrames} 帧({stFrames / elapsed:F1} 帧/秒,其中 50fps 档 {stFast} 帧)," +
                    $"往返平均 {(stAcks > 0 ? stRtt / stAcks : 0):F2} ms、最慢 {stRttMax:F0} ms," +
                    $"一帧平均 {stFrame / Math.Max(1, stFrames):F1} ms、最慢 {stFrameMax:F0} ms," +
                    $"超时 {stMiss} 包,灯带 " + (stripDead ? "已停(DF 不回包时主区也超时)" : stripNoAck ? "在发(不等回包)" : "在发")
                    + $"(DF 发 {stDfSent} 包、按时回 {stDfAck}、跳过非 DF 回包 {stDfSkip})";
            Log(s);
            stAt = ts; (stFrames, stAcks, stMiss, stFast) = (0, 0, 0, 0);
            (stDfSent, stDfAck, stDfSkip) = (0, 0, 0);
            (stRtt, stRttMax, stFrame, stFrameMax) = (0, 0, 0, 0);
        }
    }
    public void Release()
    {
        // Shares the lock with Send, so the stream is never disposed in the middle of a frame.
        lock (ioGate)
        {
            try { stream?.Dispose(); } catch { }
            (stream, slots, fast) = (null, null, false); // 断开后回到慢速档
        }
    }
    // 丢掉当前的流,下次 Send 重新连接并整帧重写
    public void Reset() => Release();
}
