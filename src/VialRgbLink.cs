/*
 * Drives each light on one keyboard over USB HID, using VIA and VialRGB commands. Send is the main
 * path: under the io lock it opens and checks the device (EnsureOpen), switches once to Direct
 * mode while saving the previous mode (EnterDirect), then fills 90 slots from the incoming rgb
 * frame, converts them to HSV and writes only the changed 9-LED chunks. Release and Reset both
 * write the saved mode back through Restore, and Reset also closes the stream. Every outgoing
 * report goes through Write, which checks it against Allowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// iMK60 键盘自身的彩灯:VialRGB 协议,经 USB HID 直写每颗灯的颜色。
/// 安全规则只有一条:strict——VIA 协议/VialRGB 协议/灯数/Vial id 全过才动灯,任何一条对不上就不碰。
/// </summary>
sealed class VialRgbLink : IFrameLink
{
    const string tag = "imk60";
    const int ledCount = 90;
    readonly KeySlot[] keys;
    /// <summary>
    /// Pairs that copy the colour of slot src into slot dst. The constructor drops bad pairs, and
    /// Send checks src against the frame length.
    /// </summary>
    readonly (int dst, int src)[] follow;
    HidStream stream;
    bool active;
    byte[] orig;          // 原模式 6 字节:模式号(2) 速度 色相 饱和 亮度
    byte[] prev;          // 上一帧每格 rgb,逐格比较要发的数据
    readonly object io = new();
    /// <summary>
    /// lastTry limits open attempts to one per second, rejectedAt blocks reopening for 30 s after a
    /// failed check, and lastFull times the forced full resend in Send.
    /// </summary>
    DateTime lastTry = DateTime.MinValue, rejectedAt = DateTime.MinValue, lastFull = DateTime.MinValue;
    /// <summary>
    /// Brightness ceiling read from byte 4 of the 08 40 reply. Hsv scales V to it.
    /// </summary>
    int maxV = 255;
    /// <summary>
    /// Effect ids read by paging with 08 42. Restore checks it for mode 2.
    /// </summary>
    HashSet<int> modes = new();

    public VialRgbLink(KeySlot[] keys, (int dst, int src)[] follow)
    {
        this.keys = keys;
        // A null list becomes empty. Pairs with dst outside 0..89 or a negative src are removed
        // here.
        this.follow = (follow ?? System.Array.Empty<(int, int)>()).Where(f => f.dst >= 0 && f.dst < ledCount && f.src >= 0).ToArray();
    }

    public bool Connected => stream != null;

    // ---------- 安全白名单 ----------
    // 只允许命令号 0x01(VIA 协议版本) 0x07/0x08(VialRGB) 0xFE(Vial 自描述),
    // 而且 0x07 只准 0x41/0x42、0x08 只准 0x40-0x44(读值和读支持的效果)、0xFE 只准 sub 块 0。
    // 保存/持久化(0x09/0x0A)、命令列表(0x00)、memory(0xBA)一律不进这里。
    public static bool Allowed(byte[] p)
    {
        // The payload is capped at 32 bytes because Write puts it after a report-id byte in a
        // 33-byte buffer.
        if (p.Length < 1 || p.Length > 32) return false;
        // For example {08 43} passes and {07 43} fails. Command 01 must be sent alone, and FE must
        // be exactly two bytes.
        return p[0] switch
        {
            1 => p.Length == 1,
            8 => p.Length >= 2 && p[1] is >= 0x40 and <= 0x44,
            0xFE => p.Length == 2 && p[1] == 0x00,
            7 => p.Length >= 2 && (p[1] is 0x41 or 0x42),
            _ => false,
        };
    }

    static string Hex(byte[] b) => b == null ? "没回" : string.Join(" ", b.Select(x => x.ToString("x2")));

    void Log(string s)
    {
        try
        {
            string dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Peldera");
            System.IO.Directory.CreateDirectory(dir);
            // Any logging error is swallowed, so a failed log write never breaks device I/O.
            System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "lights.log"), $"[{System.DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n");
        }
        catch { }
    }

    // ---------- HID 收发 ----------
    void Write(params byte[] p)
    {
        if (!Allowed(p))
        {
            Log("白名单拦下 " + Hex(p.Take(4).ToArray()));
            // The throw is caught by the try blocks in Send and EnsureOpen, which then call Drop.
            throw new System.InvalidOperationException("imk60 白名单拦下");
        }
        // Byte 0 stays 0 as the report id, and the rest of the payload is zero-padded to 32 bytes.
        var buf = new byte[33];
        System.Array.Copy(p, 0, buf, 1, p.Length);
        stream.Write(buf);
    }

    byte[] Ask(bool any, params byte[] p)
    {
        Write(p);
        var end = System.DateTime.UtcNow.AddMilliseconds(300);
        var inb = new byte[System.Math.Max(33, stream.Device.GetMaxInputReportLength())];
        while (System.DateTime.UtcNow < end)
        {
            stream.ReadTimeout = System.Math.Max(1, (int)(end - System.DateTime.UtcNow).TotalMilliseconds);
            int n;
            try { n = stream.Read(inb); } catch (System.TimeoutException) { break; }
            // A read of 33 bytes or more starts with a report id, which is skipped. Shorter reads
            // are treated as raw payload.
            int off = n >= 33 ? 1 : 0;
            if (n - off < 2) continue;
            var resp = inb.Skip(off).Take(32).ToArray();
            // In any mode, every reply except an 07 42 echo is accepted. Otherwise the first byte
            // must match the command, and for 08 the sub-command must match too. Replies that do
            // not match are skipped until the 300 ms deadline runs out.
            if (any ? !(resp[0] == 0x07 && resp[1] == 0x42) : (resp[0] == p[0] && (p[0] != 0x08 || resp[1] == p[1])))
                return resp;
        }
        return null;
    }

    /// <summary>打开 + strict 校验:VIA 协议 9、VialRGB 1、90 颗、Vial id 前 12 字节对得上。对不上就断开,持续 30 秒不再试。</summary>
    bool EnsureOpen()
    {
        if (stream != null) return true;
        // Within 1 s of the last attempt, or 30 s of a rejection, it returns false without
        // touching the hardware.
        if ((System.DateTime.UtcNow - lastTry).TotalSeconds < 1 || (System.DateTime.UtcNow - rejectedAt).TotalSeconds < 30) return false;
        lastTry = System.DateTime.UtcNow;
        try { stream = Imk60.Find()?.Open(); } catch { stream = null; return false; }
        if (stream == null) return false;
        stream.WriteTimeout = 200;
        // A fresh connection must enter Direct again and send a full frame.
        active = false; prev = null;
        try
        {
            var ver = Ask(false, 0x01);                                    // 01 = VIA 协议版本
            // The VIA version is big-endian, so version 9 arrives as 00 09. Each later query is
            // sent only if the one before passed, so one failure leaves all later values at -1.
            int via = ver != null && ver.Length >= 3 ? (ver[1] << 8 | ver[2]) : -1;
            var ch = via == 9 ? Ask(false, 0x08, 0x40) : null;             // 08 40 = VialRGB 协议号
            // VialRGB values are little-endian, unlike the VIA version above.
            int chv = ch != null && ch.Length >= 4 ? (ch[2] | ch[3] << 8) : -1;
            var n = chv == 1 ? Ask(false, 0x08, 0x43) : null;              // 08 43[2] = 灯数
            int cnt = n != null && n.Length >= 4 ? (n[2] | n[3] << 8) : -1;
            var vi = cnt == ledCount ? Ask(true, 0xFE, 0x00) : null;       // FE 00 = Vial 协议/键盘 id
            bool vidOk = vi != null && vi.Take(12).SequenceEqual(Imk60.VialId);
            Log($"VIA {via} / VialRGB {chv} / 最大亮度 {ch?[4] ?? -1} / 灯数 {cnt} / Vial id {(vi != null ? Hex(vi.Take(12).ToArray()) : "没回")}");
            if (via != 9 || chv != 1 || cnt != ledCount || !vidOk)
            {
                Log($"strict 没过(要 VIA 9 / VialRGB 1 / {ledCount} 颗 / Vial id 对上),不发颜色");
                rejectedAt = System.DateTime.UtcNow;
                Drop();
                return false;
            }
            // Clamped to at least 1.
            maxV = System.Math.Max(1, (int)ch[4]);
            // 模式表:08 42 start → 一页若干模式号(uint16),0xFFFF 表示结束
            modes = new HashSet<int>();
            int start = 0;
            // Each page request passes the last id seen. A page holds up to 15 ids, in bytes
            // 2..31, and at most 8 pages are read.
            for (int page = 0; page < 8; page++)
            {
                var r = Ask(false, 0x08, 0x42, (byte)(start & 0xFF), (byte)(start >> 8));
                if (r == null) break;
                bool stop = false;
                for (int i = 2; i + 1 < 32; i += 2)
                {
                    int m = r[i] | r[i + 1] << 8;
                    if (m == 0xFFFF) { stop = true; break; }
                    modes.Add(m);
                    // Carries the last id so the next page continues after it.
                    start = m;
                }
                if (stop) break;
            }
            Log($"认出 imk60(strict 通过),支持 {modes.Count} 个模式" + (modes.Contains(1) ? "" : ",列表里没有 Direct(1)"));
            return true;
        }
        catch (System.Exception e)
        {
            Log("连接时出错 " + e.Message);
            Drop();
            return false;
        }
    }

    void Drop()
    {
        // Dispose errors are ignored. A null stream makes Connected false and lets the next Send
        // reopen.
        try { stream?.Dispose(); } catch { }
        stream = null;
        active = false;
    }

    /// <summary>切到 Direct(模式 1):速度 0,色相/饱和沿用原模式,亮度用上限。</summary>
    bool EnterDirect()
    {
        var cur = Ask(false, 0x08, 0x41);                                  // 08 41 = VialRGB 当前模式
        if (cur == null) { Log("读不到原模式(08 41),不切 Direct"); return false; }
        var mode = cur.Skip(2).Take(6).ToArray();
        // If the keyboard is already in Direct and a mode was saved earlier, that saved mode is
        // kept, so Restore does not write Direct back.
        if ((mode[0] | mode[1] << 8) == 1 && orig != null)
            Log("键盘已经在 Direct(上次没写回就断开了?),沿用之前记下的原模式 " + Hex(orig));
        else
        {
            if ((mode[0] | mode[1] << 8) == 1)
                Log("键盘本来就在 Direct(别的软件留下的?),停止时也只能写回 Direct");
            orig = mode;
        }
        // Sends mode id 1 as two little-endian bytes, keeps bytes 2–4 of the saved mode, and puts
        // maxV in the brightness byte.
        Write(0x07, 0x41, 1, 0, orig[2], orig[3], orig[4], (byte)maxV);    // 07 41: 模式 1 速度 0 色相 亮度上限
        // Clearing prev forces the next frame to be sent in full.
        active = true; prev = null;
        Log($"原模式 {Hex(orig)},切到 VialRGB Direct");
        return true;
    }

    void Restore()
    {
        if (!active || stream == null || orig == null) return;
        // Cleared first, so a failed restore is not tried again.
        active = false;
        var o = orig;
        int om = o[0] | o[1] << 8;
        try
        {
            // 原模式是关灯(0)时先过渡到纯色模式(2),再写回原模式
            if (om == 0 && modes.Contains(2)) Write(0x07, 0x41, 2, 0, o[2], o[3], o[4], o[5]);
            Write(0x07, 0x41, o[0], o[1], o[2], o[3], o[4], o[5]);         // 07 41 写回原模式
            // The six mode bytes read back are compared with the saved ones.
            var rb = Ask(false, 0x08, 0x41);                               // 08 41 读回核对
            var got = rb == null ? null : rb.Skip(2).Take(6).ToArray();
            if (got != null && got.SequenceEqual(o)) Log("已写回原模式 " + Hex(o) + ",读回核对一致");
            else Log($"写回原模式 {Hex(o)},读回 {Hex(got)} 对不上" + (om == 0 && !modes.Contains(2) ? "(原来是关灯、没有纯色模式可过渡,HSV 写不进去)" : ""));
        }
        catch { Drop(); }
    }

    /// <summary>写回原模式,连接保持打开。</summary>
    public void Release()
    {
        lock (io)
        {
            // The stream stays open. Because active is now false, the next Send enters Direct
            // again.
            Restore();
        }
    }

    // 世界 rgb → VialRGB HSV
    (byte h, byte s, byte v) Hsv(byte r, byte g, byte b)
    {
        int Max = System.Math.Max(r, System.Math.Max(g, b)), min = System.Math.Min(r, System.Math.Min(g, b));
        int d = Max - min;
        // For example, with maxV 200: Max 255 gives 200, and Max 128 gives (25600+127)/255 = 100.
        byte v = (byte)((Max * maxV + 127) / 255);
        if (Max == 0 || d == 0) return (0, 0, v);
        byte s = (byte)((d * 255 + Max / 2) / Max);
        double h = Max == r ? (double)(g - b) / d : Max == g ? (double)(b - r) / d + 2 : (double)(r - g) / d + 4;
        if (h < 0) h += 6;
        int seg = System.Math.Min(5, (int)h);
        // Hue runs from 0 to 255 over six segments 42.5 wide. Yellow (255,255,0): h=1, seg 1, hue
        // 43. Green (0,255,0): h=2, hue 86.
        byte hue = (byte)System.Math.Min(255, 43 * seg + (int)System.Math.Round((h - seg) * 42.5));
        return (hue, s, v);
    }

    // ---------- IFrameLink ----------
    public bool Send(byte[] rgb)
    {
        lock (io)
        {
            if (!EnsureOpen()) return false;
            try
            {
                if (!active && !EnterDirect()) return false;
                // 跟随键:把 src 格的颜色拷给 dst 格
                var px = new byte[ledCount * 3];
                foreach (var k in keys)
                    if (k.Slot < ledCount && (k.Slot + 1) * 3 <= rgb.Length) System.Array.Copy(rgb, k.Slot * 3, px, k.Slot * 3, 3);
                foreach (var (dst, src) in follow)
                    if ((src + 1) * 3 <= rgb.Length) System.Array.Copy(rgb, src * 3, px, dst * 3, 3);
                // 逐段比较:变了的段才发,每秒至少整帧重发一次
                bool full = prev == null || (System.DateTime.UtcNow - lastFull).TotalSeconds > 1;
                if (full) lastFull = System.DateTime.UtcNow;
                // 90 LEDs make 10 chunks of 9. Each chunk is 5+27 = 32 bytes, which fits the
                // Allowed limit.
                for (int start = 0; start < ledCount; start += 9)
                {
                    int cnt = System.Math.Min(9, ledCount - start);
                    if (!full && px.AsSpan(start * 3, cnt * 3).SequenceEqual(prev.AsSpan(start * 3, cnt * 3))) continue;
                    var data = new byte[5 + cnt * 3];
                    data[0] = 0x07; data[1] = 0x42;               // 07 42
                    data[2] = (byte)(start & 0xFF); data[3] = (byte)(start >> 8);
                    data[4] = (byte)cnt;
                    for (int i = 0; i < cnt; i++)
                    {
                        var (h, s, v) = Hsv(px[(start + i) * 3], px[(start + i) * 3 + 1], px[(start + i) * 3 + 2]);
                        data[5 + i * 3] = h; data[6 + i * 3] = s; data[7 + i * 3] = v;
                    }
                    Write(data);
                }
                // Stores rgb rather than HSV, so a change in maxV alone only shows up at the next
                // full resend.
                prev = px;
                return true;
            }
            catch
            {
                // On any exception the stream is dropped. The next Send reconnects after the
                // 1-second throttle.
                Drop();
                return false;
            }
        }
    }

    // 停止/退出:写回原模式并关掉 HID 连接
    public void Reset()
    {
        lock (io)
        {
            Restore();
            // Closes the stream only after Restore has used it.
            Drop();
        }
    }
}
