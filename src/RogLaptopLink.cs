using System;
using System.Diagnostics;
using System.IO;
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// 灯光直推: 通过 feature report (report ID 5D) 写进内存,不刷 eeprom,断电即失。
/// 连上后先发 5D BC 00 进直驱,之后每帧按灯位表拼包发出;自带 33.3ms 发送节拍。
/// </summary>
sealed class RogLaptopLink : IFrameLink
{
    readonly RogLayout L;
    const double PaceMs = 1000.0 / 30;
    const double KeepAliveSec = 1;

    HidStream? stream;
    int featBuf;
    byte[]? shown;
    bool shownBar;
    long frameAt;          // Stopwatch 时戳:上一帧的节拍点(限速用)
    bool logged;           // 连续失败只提示一次
    int statN;
    int statLines;
    double statMs;
    double statMax;
    readonly object io = new();
    DateTime lastTry = DateTime.MinValue;
    DateTime retryAt = DateTime.MinValue;
    DateTime lastSent = DateTime.MinValue;
    DateTime statAt = DateTime.UtcNow;

    public RogLaptopLink(RogLayout layout) => L = layout;

    public bool Connected => stream != null;
    public string? OfflineNote => RogLaptop.Issue ?? "没连上 ROG 笔记本键盘灯光接口：先关掉 Armoury Crate 的灯光效果 / 退出 G-Helper 灯光模式";
    public int FrameMs => 10;
    public bool SelfPaced => true;     // 自带 33.3ms 发送节拍

    // 发送:统一补零到 featBuf 长度再发
    void Tx(byte[] p)
    {
        // A rejected packet throws here. In EnsureOpen that ends in a 3-second backoff, and in
        // Send it drops the stream.
        if (!RogLaptop.Allowed(p))
            throw new InvalidOperationException("白名单拦下一包,不发 " + BitConverter.ToString(p, 0, Math.Min(9, p?.Length ?? 0)));
        // Packets are zero-padded to the device's feature length. A packet longer than featBuf
        // makes Array.Copy throw, which Send treats like any send failure: drop the stream and
        // retry in 3 seconds.
        var buf = new byte[featBuf];
        Array.Copy(p, buf, p.Length);
        stream!.SetFeature(buf);
    }

    bool EnsureOpen()
    {
        if (stream != null) return true;
        // There are two gates. Attempts are at least 1 second apart, and retryAt holds a longer
        // backoff: 30 s without a per-key source, 3 s after a failed enter or send.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1 || DateTime.UtcNow < retryAt) return false;  // 冷却内不重新打开
        lastTry = DateTime.UtcNow;
        HidDevice? dev = null;
        try { dev = RogLaptop.Find(); } catch { }   // 枚举可能抛异常: 走"没连上"提示 + 退避重试,不往外逃
        if (dev == null)
        {
            if (!logged) { logged = true; RogLaptop.LogLine("找不到灯光接口(0B05:19B6 / 1866 / 1869 / 1854 / 18C6 / 1A30,FF31 / 0x79,feature 0x5D 64 字节)"); }
            return false;
        }
        // 没拿到逐键灯源就不开流
        if (!RogLaptop.ProbeOf(dev).PerKey) { retryAt = DateTime.UtcNow.AddSeconds(30); return false; }
        try { stream = dev.Open(); }
        catch (Exception e) { if (!logged) RogLaptop.LogLine("打开失败:" + e.Message); stream = null; }
        if (stream == null)
        {
            if (!logged) { logged = true; RogLaptop.LogLine("打不开灯光接口(先关掉 Armoury Crate 灯光 / G-Helper)"); }
            return false;
        }
        // Stream 默认写超时无限,SetFeature 卡住会把运行循环一起冻住。给个写超时:卡住的那一包变成异常,
        // 由 Send 里现有的 Drop() 路径重开流
        try { stream.WriteTimeout = 500; } catch { }
        // Never below 64 bytes, even if the device reports a smaller feature length.
        featBuf = Math.Max(64, dev.GetMaxFeatureReportLength());
        // On a fresh stream the first frame is always sent in full and is not paced against the
        // old stream's timestamp. Throughput stats also start over.
        shown = null;
        frameAt = 0;
        statN = 0; statLines = 0; statMs = statMax = 0; statAt = DateTime.UtcNow;
        try { Tx(RogLaptop.Enter); Delay.Ms(50); }      // 进直驱(只进内存,断电恢复出厂)
        catch (Exception e)
        {
            // 进直驱失败多半是别的程序正占着直驱:释放自己的流,3 秒后再试
            RogLaptop.LogLine("进直驱失败:" + e.Message + ",3 秒后再试");
            Drop();
            retryAt = DateTime.UtcNow.AddSeconds(3);
            return false;
        }
        // Cleared only after a successful open, so the next run of failures logs once again.
        logged = false;
        string prod = "";
        try { prod = dev.GetProductName(); } catch { }
        RogLaptop.LogLine($"灯光接口已连上(0B05:{dev.ProductID:X4},产品名 {prod},feature {featBuf} 字节,{dev.DevicePath}),已发 5D BC 00 进直驱(只进内存);灯位表 {L.Id}({L.Note})");
        return true;
    }

    void Drop()
    {
        try { stream?.Dispose(); } catch { }
        stream = null;
        // Forgetting the last frame forces a full resend once the stream is reopened.
        shown = null;
    }

    public bool Send(byte[] rgb)
    {
        lock (io)
        {
            if (!EnsureOpen()) return false;
            bool bar = SideBar.Follow("lights." + L.Id + ".");   // 旁灯模式
            var hw = L.ToHw(rgb, bar);
            // 限速:与上一帧的间隔不少于 33.3 ms(30 帧/秒)
            if (frameAt != 0)
            {
                // Waits out the rest of the 33.3 ms frame slot. For example, 20 ms after the last
                // frame it sleeps about 13.3 ms. Waits under 0.5 ms are skipped.
                double need = PaceMs - Compat.Elapsed(frameAt).TotalMilliseconds;
                if (need > 0.5) Delay.Ms(need);
            }
            // The timestamp is taken after the wait, so the next frame is paced from here even if
            // this one is skipped as unchanged below.
            frameAt = Stopwatch.GetTimestamp();
            // 没变的帧不发,但隔 KeepAliveSec 秒仍重发一次
            if (shown != null && bar == shownBar && shown.AsSpan().SequenceEqual(hw)
                && (DateTime.UtcNow - lastSent).TotalSeconds < KeepAliveSec)
                return true;
            try
            {
                long t0 = Stopwatch.GetTimestamp();
                foreach (var p in RogLaptop.Packets(hw, bar))
                    Tx(p);
                double ms = Compat.Elapsed(t0).TotalMilliseconds;
                shown = hw; shownBar = bar;         // 成功才算"已显示";失败前不覆盖,下一帧会重试
                lastSent = DateTime.UtcNow;
                if (statLines < 3)                  // 每 10 秒报一次实际吞吐(只报前 3 次):几帧/秒 × 几包/帧 × 每包毫秒
                {
                    statN++; statMs += ms; statMax = Math.Max(statMax, ms);
                    double dt = (DateTime.UtcNow - statAt).TotalSeconds;
                    if (dt >= 10)
                    {
                        RogLaptop.LogLine($"10 秒统计:发了 {statN} 帧({statN / dt:F1} 帧/秒),每帧 {(bar ? 12 : 11)} 包,发送平均 {statMs / Math.Max(1, statN):F1}ms / 最长 {statMax:F1}ms");
                        statN = 0; statMs = statMax = 0; statAt = DateTime.UtcNow; statLines++;
                    }
                }
                return true;
            }
            catch (Exception e) { RogLaptop.LogLine("发送失败:" + e.Message + ",停发 3 秒再重连"); Drop(); retryAt = DateTime.UtcNow.AddSeconds(3); return false; }
        }
    }

    public void Release()
    {
        lock (io) Drop();
    }
}
