/*
 * Drives per-key lighting over a HID stream: Send takes a packed RGB frame, compares it with the
 * last frame that reached the device, and hands only the changed keys to Write. Write sends a
 * fixed Init, Ready, Commit, Count header and then color packets of four keys each. Every packet
 * goes through Tx, which checks it with AW510K.Allowed against the st state and then updates st,
 * so packet order within a frame matters. All device work runs under the io lock. After a send
 * failure the stream is dropped and reconnecting waits 3 seconds, and a still picture that
 * followed a partial update is resent in full once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// 外星人 AW510K 键盘(04F2:1830)的逐键灯光接口。
///
/// 协议:
///   报文:Windows 的 65 字节报告(首字节 00 = 报告号);output 用 Write,feature 用 SetFeature
///   一帧:Init(output) → Ready(feature) → Commit(output) → Count(键数,feature) → 颜色包(output)
///   颜色包:0E 01 00 [包序号] 接四组「LED编号 81 00 A5 00 0A RR GG BB 00 00 00 00 01」(各组偏移见 AW510K.Blk),
///     超出本批的位置填 LED 0、黑色
///   只发变化的键;画面静止 2 秒后补发一遍全量
/// </summary>
internal sealed class AW510KLink : IFrameLink {
    /// <summary>
    /// Serializes Send and Release so the stream, shown and st are never used by two threads at
    /// once.
    /// </summary>
    private readonly object io = new object();
    private readonly HiResWait wait = new HiResWait();
    private HidStream? stream;
    private (int, int) st; // 白名单用的状态:最近一个 feature 包的子命令 + 最近一包颜色的包序号
    /// <summary>
    /// Last frame known to have reached the device, 3 bytes per LED; null forces the next Send to
    /// write every key.
    /// </summary>
    private byte[]? shown;
    /// <summary>
    /// True when a changed-keys-only frame went out after the last full frame; only then can a
    /// still picture trigger a full resend.
    /// </summary>
    private bool diffSinceFull;
    private DateTime lastFull = DateTime.MinValue;
    private DateTime lastChange = DateTime.UtcNow;
    private bool logged;
    /// <summary>
    /// Time of the last open attempt; EnsureOpen waits at least 1 second between attempts.
    /// </summary>
    private DateTime lastTry = DateTime.MinValue;
    private DateTime retryAt = DateTime.MinValue; // 失败冷却到这个时候(发送出错时停发 3 秒再重连)
    private DateTime statAt = DateTime.UtcNow;
    private int statN;
    private int statKeys;
    private int statLines; // 最多出 3 行统计日志

    public bool Connected => stream is not null;
    public int FrameMs => 25;

    // 写到 LocalAppData\Peldera\lights.log
    private static void Log(string s) {
        try {
            string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(d);
            File.AppendAllText(Path.Combine(d, "lights.log"),
                $"[{DateTime.Now:MM-dd HH:mm:ss}] [alienware-aw510k] {s}\n");
        } catch { }
    }

    /// <summary>
    /// Checks the payload before sending, then records what the allowlist needs next: a feature
    /// packet starting 0E keeps its subcommand byte, a 0E output packet other than Init keeps its
    /// sequence byte, and any other packet resets st.
    /// </summary>
    private void Tx(bool feat, byte[] p) {
        if (!AW510K.Allowed(feat, p, st)) {
            // 白名单没放行:不发
            throw new Exception("白名单拦下一包,不发 " + BitConverter.ToString(p, 0, 6));
        }
        if (feat) st = p[0] == 0x0E ? (p[1], 0) : (0, 0);
        else if (p[0] == 0x0E && !p.AsSpan().SequenceEqual(AW510K.Init)) st.Item2 = p[3];
        else st = (0, 0);
        // Array.Copy takes exactly 64 bytes, so every payload passed here must be at least 64
        // bytes long.
        byte[] buf = new byte[65];
        Array.Copy(p, 0, buf, 1, 64);
        if (feat) stream!.SetFeature(buf); else stream!.Write(buf);
    }

    /// <summary>
    /// Returns true if a stream is already open; otherwise tries to open one, unless the last
    /// attempt was under a second ago or the failure cooldown is running. On success it clears
    /// shown and st so the first frame is sent in full with fresh allowlist state, and restarts the
    /// statistics. The not-found message is logged once until the next successful open.
    /// </summary>
    private bool EnsureOpen() {
        if (stream is not null) return true;
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1 || DateTime.UtcNow < retryAt) return false;
        lastTry = DateTime.UtcNow;
        HidDevice? holder = null;
        try {
            holder = AW510K.Find();
            stream = holder?.Open();
        } catch {
            stream = null;
        }
        if (stream is null) {
            if (!logged) { logged = true; Log("找不到 / 打不开灯光接口(04F2:1830 FF00/1,65 字节 output + feature;先退出 AWCC)"); }
            return false;
        }
        try { stream.WriteTimeout = 1000; } catch { } // 接口卡住时 65 字节 output 报告写入要等到超时,不设就永久冻住
        logged = false;
        shown = null;
        st = (0, 0);
        statN = 0; statKeys = 0; statLines = 0; statAt = DateTime.UtcNow;
        string prod = "";
        try { prod = holder!.GetProductName(); } catch { }
        Log($"灯光接口已连上(04F2:1830,产品名 {prod},{holder!.DevicePath}),只发变化的键");
        return true;
    }

    /// <summary>
    /// Clearing shown makes the next successful connection start with a full frame.
    /// </summary>
    private void Drop() {
        try { stream?.Dispose(); } catch { }
        stream = null;
        shown = null;
        st = (0, 0);
    }

    /// <summary>
    /// Example: 6 changed keys give Count(6) and then two color packets, sequence 1 with keys 0-3
    /// and sequence 2 with keys 4-5 plus two padding slots. With zero keys only the four header
    /// packets go out. Any exception from Tx propagates to Send.
    /// </summary>
    private void Write(List<(int led, byte r, byte g, byte b)> keys) {
        int n = keys.Count;
        Tx(false, AW510K.Init);
        wait.Ms(2);
        Tx(true, AW510K.Ready);
        wait.Ms(10);
        Tx(false, AW510K.Commit);
        wait.Ms(20);
        Tx(true, AW510K.Count(n));
        wait.Ms(10);
        int idx = 0, chunk = 1;
        while (idx < n) {
            byte[] p = new byte[64];
            p[0] = 0x0E; p[1] = 0x01; p[2] = 0x00; p[3] = (byte)chunk;
            for (int s = 0; s < 4; s++) { // 一包 4 颗;超出本批的位置填 LED 0、黑色
                int b = AW510K.Blk[s];
                bool has = idx + s < n;
                // led is the index into the frame; AW510K.Leds maps it to the device's LED number.
                byte a = has ? AW510K.Leds[keys[idx + s].led] : (byte)0;
                byte r = has ? keys[idx + s].r : (byte)0;
                byte g = has ? keys[idx + s].g : (byte)0;
                byte bb = has ? keys[idx + s].b : (byte)0;
                Array.Copy(new byte[] { a, 0x81, 0x00, 0xA5, 0x00, 0x0A, r, g, bb, 0, 0, 0, 0, 0x01 }, 0, p, b, 14);
            }
            Tx(false, p);
            idx += 4; chunk++;
        }
    }

    /// <summary>
    /// Bytes are R,G,B per key in AW510K.Leds order; a shorter array leaves the remaining keys
    /// black, and extra bytes are ignored. Returns false only when no stream is open or the send
    /// failed.
    /// </summary>
    public bool Send(byte[] rgb) {
        lock (io) {
            if (!EnsureOpen()) return false;
            int total = AW510K.Leds.Length;
            byte[] f = new byte[total * 3];
            Array.Copy(rgb, f, Math.Min(f.Length, rgb.Length));
            DateTime now = DateTime.UtcNow;
            bool full = shown is null;
            if (shown is not null && f.AsSpan().SequenceEqual(shown)) {
                // 画面没变:没到补发全量的时候就不发
                if (!diffSinceFull || (now - lastChange).TotalSeconds <= 2 || (now - lastFull).TotalSeconds <= 2) return true;
                full = true; // 静止超过 2 秒且上次全量后发过差量:补发一遍全量
            } else if (shown is not null) lastChange = now;
            List<(int, byte, byte, byte)> changed = new(total);
            for (int i = 0; i < total; i++)
                if (full || f[i * 3] != shown![i * 3] || f[i * 3 + 1] != shown[i * 3 + 1] || f[i * 3 + 2] != shown[i * 3 + 2])
                    changed.Add((i, f[i * 3], f[i * 3 + 1], f[i * 3 + 2]));
            try {
                Write(changed);
            } catch (Exception e) {
                Log("发送失败:" + e.Message + ",停发 3 秒再重连");
                Drop();
                retryAt = DateTime.UtcNow.AddSeconds(3); // 拔插的接口会瞬间报错,冷却能防止每帧都重连
                return false;
            }
            // shown is replaced only after Write succeeds; on failure Drop has already cleared it.
            shown = f;
            if (full) { lastFull = now; diffSinceFull = false; } else diffSinceFull = true;
            // Statistics stop after 3 logged lines. Each line covers at least 10 seconds, and the
            // per-frame average uses integer division.
            if (statLines < 3) {
                statN++; statKeys += changed.Count;
                double sec = (DateTime.UtcNow - statAt).TotalSeconds;
                if (sec >= 10) {
                    Log($"10 秒统计:发了 {statN} 帧({statN / sec:F1} 帧/秒),平均每帧 {statKeys / Math.Max(1, statN)} 颗");
                    statN = 0; statKeys = 0; statAt = DateTime.UtcNow; statLines++;
                }
            }
            return true;
        }
    }

    public void Release() {
        lock (io) Drop();
    }
}
