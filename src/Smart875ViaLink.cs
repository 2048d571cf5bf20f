/*
 * Drives a keyboard's lighting over a HID stream by reducing each frame to one hue, saturation and
 * value, which are written as an in-memory solid colour. Send opens the device lazily through
 * EnsureOpen. EnsureOpen reads back the current effect, brightness, speed and colour before taking
 * over. Send then throttles, mixes, switches to solid once per connection, and writes only the
 * values that changed. Release writes the saved settings back. All device I/O runs under one lock,
 * and a failed write or read drops the stream so that a later Send reconnects.
 */
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// VIA v3 的灯效模式可以在线写(协议文档 id_rgb_v2):`07 03 02 01` 切到 Solid、`07 03 04 色` 设色
/// 存在内存里、`07 03 01 亮度` 立刻看得见。所以用它把键盘整个换成一个颜色,不用等每键映射。
///
/// 两个边界:
/// 1. 重连时键盘若还在 Solid(多半是这边切的),而手上已有一份不是 Solid 的备份,就沿用那份,
///    不拿 Solid 覆盖掉原灯效。
/// 2. 只改内存,绝不 `07 05 xx xx`:那个会存进板子。
/// </summary>
internal sealed class Smart875ViaLink(int pid, KeySlot[] keys, string tag) : IFrameLink
{
    private readonly int pid = pid;
    /// <summary>
    /// Only the slot indices are kept, and they are handed to the mixer with every frame.
    /// </summary>
    private readonly int[] slots = keys.Select(k => k.Slot).ToArray();
    private readonly string tag = tag;
    private readonly Smart875Via.Mixer mixer = new();
    private readonly object io = new();
    private HidStream? stream;
    private bool logged;
    private DateTime lastTry = DateTime.MinValue;
    private bool solid;                                      // 这次连上之后是不是已经切过 Solid
    /// <summary>
    /// This backup survives Drop, so a reconnect can compare against it instead of losing it.
    /// </summary>
    private (byte effect, byte bright, byte speed, byte hue, byte sat)? orig;
    /// <summary>
    /// These hold the last values written; Drop and EnsureOpen clear them, so the first Send after
    /// a connect rewrites both.
    /// </summary>
    private (byte hue, byte sat)? sentHS;
    private byte? sentV;
    private DateTime lastSend = DateTime.MinValue;

    public bool Connected => stream != null;
    public int FrameMs => 55;

    private void Log(string s)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            // Errors while logging are swallowed so that a log problem never interrupts device
            // I/O.
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n");
        }
        catch { }
    }

    private void Write(params byte[] p)
    {
        // Every outgoing packet must pass the allow-list check. A rejected packet logs its first
        // three bytes and throws, and each caller's catch treats that as a link failure and drops
        // the stream.
        if (!Smart875Via.Allowed(p)) { Log("拦下不在白名单的包 " + string.Join(" ", p.Take(3).Select(b => b.ToString("X2")))); throw new InvalidOperationException("不在白名单"); }
        // Byte 0 of the 33-byte report stays zero as the report ID and up to 32 payload bytes
        // follow; a shorter payload is zero-padded and a longer one is cut at 32.
        var report = new byte[33];
        Array.Copy(p, 0, report, 1, Math.Min(32, p.Length));
        stream!.Write(report);
    }

    private byte[]? Req(params byte[] p)
    {
        var buf = new byte[33];
        stream!.ReadTimeout = 1;
        // Before each request, up to 64 pending reports are read with a 1 ms timeout and thrown
        // away, so a stale reply is not taken as this request's answer.
        for (int i = 0; i < 64; i++) { try { if (stream.Read(buf) <= 0) break; } catch { break; } }
        Write(p);
        stream.ReadTimeout = 250;
        // Each read may wait 250 ms, but the whole wait for a matching reply is capped at 300 ms.
        var until = DateTime.UtcNow.AddMilliseconds(300);
        while (DateTime.UtcNow < until)
        {
            int n;
            try { n = stream.Read(buf); } catch (TimeoutException) { break; }
            if (n < 1 + p.Length) continue;
            bool match = true;
            for (int i = 0; i < p.Length; i++) if (buf[1 + i] != p[i]) { match = false; break; }
            // A reply matches when it echoes every request byte, or, for a request starting with
            // 1, when its first byte is 1. The report ID is cut off, so for Req(8, 3, 2) the
            // echoed bytes sit at 0–2 and the value at index 3.
            if (match || (p[0] == 1 && buf[1] == 1)) return buf[1..];
        }
        return null;
    }

    private void Drop()
    {
        try { stream?.Dispose(); } catch { }
        stream = null; solid = false; sentHS = null; sentV = null;
    }

    private bool EnsureOpen()
    {
        if (stream != null) return true;
        // Reconnect attempts are limited to one every 2 seconds; calls in between return false at
        // once.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 2) return false;
        lastTry = DateTime.UtcNow;
        try { stream = Smart875Via.Find(pid)?.Open(); } catch { stream = null; }
        // The logged flag keeps this message to one entry until a successful connect clears it.
        if (stream == null) { if (!logged) { logged = true; Log("找不到 / 打不开 VIA 接口(要插线,拨到 CABLE 档)"); } return false; }

        stream.WriteTimeout = 200;
        try
        {
            var proto = Req(1);
            Log(proto != null && proto.Length >= 3 ? $"VIA 协议版本 {(proto[1] << 8) | proto[2]}" : "没有回应 VIA 协议版本查询");
            var eff = Req(8, 3, 2);
            var bri = eff != null ? Req(8, 3, 1) : null;
            // Each read is tried only if the one before it answered. The colour reply must carry
            // hue and saturation at indexes 3 and 4, hence the length check.
            var hs = bri != null ? Req(8, 3, 4) : null;
            if (eff == null || bri == null || hs == null || hs.Length < 5) { Log("读不到原灯效(08 03 xx 没回),不接管"); logged = true; Drop(); return false; }
            var spd = Req(8, 3, 3);
            // Speed is optional; with no reply it is recorded as 0.
            byte speed = spd != null ? spd[3] : (byte)0;
            // Example: on the first connect the effect reads 5, and Send switches it to 1. After a
            // replug the effect reads 1, so the backup of 5 is kept for Release.
            if (orig is { effect: not 1 } && eff[3] == 1) Log("键盘还在 Solid,沿用上次读到的原灯效");
            else orig = (eff[3], bri[3], speed, hs[3], hs[4]);
            Log($"原灯效 效果 {eff[3]} 亮度 {bri[3]} 速度 {speed} 颜色 h{hs[3]} s{hs[4]}");
        }
        catch (Exception ex) { Log("连接失败:" + ex.Message); Drop(); return false; }
        // After setup, reads use a 1 ms timeout so that Drain cannot stall a frame.
        stream.ReadTimeout = 1;
        logged = false; solid = false; sentHS = null; sentV = null;
        return true;
    }

    /// <summary>搭车吐掉键盘没经 Req 配对的上报。</summary>
    private void Drain()
    {
        var buf = new byte[33];
        for (int i = 0; i < 8; i++) { try { if (stream!.Read(buf) <= 0) break; } catch { break; } }
    }

    public bool Send(byte[] rgb)
    {
        lock (io)
        {
            if (!EnsureOpen()) return false;
            // Updates are limited to about 18 a second (1000/18 ≈ 55.6 ms). A skipped frame still
            // reports success, and lastSend moves only when something was written.
            if ((DateTime.UtcNow - lastSend).TotalMilliseconds < 1000.0 / 18) return true;
            try
            {
                var (hue, sat, v) = mixer.Mix(rgb, slots);
                // NoteUntil is set 8 seconds ahead; Release sets it back to MinValue.
                if (!solid) { Write(7, 3, 2, 1); solid = true; Smart875Via.NoteUntil = DateTime.UtcNow.AddSeconds(8); Log("切到 Solid(只改内存)"); }
                bool changed = false;
                // 同一粒色常驻内存,比动态键每键 5ms 一写划算得多
                if (sentHS is not (var ph, var ps) || ph != hue || ps != sat) { Write(7, 3, 4, hue, sat); sentHS = (hue, sat); changed = true; }
                // Value is written on its own, so a brightness-only change does not resend the
                // colour.
                if (sentV != v) { Write(7, 3, 1, v); sentV = v; changed = true; }
                if (changed) lastSend = DateTime.UtcNow;
                Drain();
                return true;
            }
            catch (Exception e) { Log("发送失败:" + e.Message); Drop(); return false; }
        }
    }

    public void Release()
    {
        lock (io)
        {
            // NoteUntil is cleared even when there is nothing to restore.
            Smart875Via.NoteUntil = DateTime.MinValue;
            // Restoring happens only if this connection switched to solid, the stream is open and
            // a backup exists.
            if (!solid || stream == null || orig is not (var eff, _, _, var hue, var sat)) return;
            try
            {
                Write(7, 3, 4, hue, sat);                  // 先色再效,别闪一下
                Write(7, 3, 1, orig!.Value.bright);
                Write(7, 3, 2, eff);
                Log("已写回原灯效");
            }
            catch (Exception e) { Log("写回失败:" + e.Message); Drop(); }
            // The cache is cleared even after a failed write-back, so the next Send switches to
            // solid again from a fresh mixer.
            solid = false; sentHS = null; sentV = null;
            mixer.Reset();
        }
    }
}
