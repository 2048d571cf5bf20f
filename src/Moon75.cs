using System.Linq;
using System.Text.Json;

namespace DeviceBattery;

// 慕如 Moon75 键盘(36B0:2018)的灯光接口:用途页 FF60、用途 0x61 的 HID 接口,64 字节一包。
// 推灯前先把功能信息(128 字节)读两遍备份,停止时原样写回。
internal static partial class Moon75
{
    /// <summary>
    /// HomeLed is the Home light's LED index. Each LED takes two bytes, so its colour sits at byte
    /// offset 2 × 130 = 260 (0x104).
    /// </summary>
    public const int Vid = 0x36B0, Pid = 0x2018, KeyLeds = 82, HomeSlot = 82, HomeLed = 130;
    public const int Slots = KeyLeds + 1;
    public const int SpaceLed = 75;

    /// <summary>
    /// FuncBlocks must tile 0..FuncLen exactly: 0x38 + 0x38 + 0x10 = 128 bytes, read and written
    /// back in these three pieces.
    /// </summary>
    public const int FuncLen = 0x80;
    public static readonly (int off, int n)[] FuncBlocks = [(0, 0x38), (0x38, 0x38), (0x70, 0x10)];

    public const string Tag = "mr-moon75";
    public const string Hint = "只支持插线；先关掉官方驱动；停止时会把你原来的灯光设置写回键盘（和官方驱动一样）。";

    // 功能信息备份(没读到就 null:那时不推灯,也不写回)。
    public static byte[]? Backup;

    // 本次有没有推过灯 — 没有就不去写回功能信息。
    public static bool Dirty;

    public static readonly (KeySlot[] keys, int sides, (int led, int key)[] jam) Map = UnitMap.Load("moon75_map.json");

    public static readonly object StateLk = new();

    public static readonly Board Board = new()
    {
        Id = Tag, Title = "慕如 Moon75 · 测试", P = $"lights.{Tag}.", DeviceTag = "VID_36B0&PID_2018",
        Keys = Map.keys, Leds = 82 + 1, MakeLink = () => new Moon75Link(), Present = Present,
    };

    // 灯光接口:用途页 FF60、用途 0x61 的那个 HID 接口,按 DevicePath 对上。
    public static HidSharp.HidDevice? Find()
    {
        try
        {
            // Any exception while listing or querying devices counts as "not found".
            return HidSharp.DeviceList.Local.GetHidDevices(Vid, Pid).FirstOrDefault(d =>
            {
                try
                {
                    // 65 is the 64-byte packet plus the leading report ID byte that Q prepends.
                    return d.GetMaxOutputReportLength() >= 65 &&
                           HidFind.Find(Vid, Pid, 0xFF600061u)?.DevicePath == d.DevicePath;
                }
                catch { return false; }
            });
        }
        catch { return null; }
    }

    public static bool Present() => Find() is not null;

    /// <summary>The first n bytes as hex pairs for the log, e.g. "2E 00 10".</summary>
    public static string Hex(byte[] b, int n) => string.Join(" ", b.Take(n).Select(x => x.ToString("X2")));

    public static void Log(string s)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{Tag}] {s}\n");
        }
        catch { }
    }

    // 一包 64 字节。头 AA cmd off(低,高) len,数据从第 8 字节起,余下全 0。
    public static byte[] Pkt(byte cmd, int off = 0, int len = 56, byte[]? data = null)
    {
        var p = new byte[64];
        p[0] = 0xAA; p[1] = cmd;
        // Only the low byte of len is stored, and every caller passes at most 56. Data beyond 56
        // bytes is dropped.
        p[2] = (byte)(off & 0xFF); p[3] = (byte)((off >> 8) & 0xFF); p[4] = (byte)len;
        if (data != null) Array.Copy(data, 0, p, 8, Math.Min(56, data.Length));
        return p;
    }

    // 白名单:只这几种包过闸口 — 10/11/2F 只准 off 0 len 56;14 只准读功能信息的三块;
    // 2E 只准写灯色区(0..163)或 Home(off 260,2 字节);15 只准把备份同偏移处的值原样写回。
    public static bool Allowed(byte[] p, byte[]? backup)
    {
        // Bytes 5..7 of the header must be zero for every command.
        if (p == null || p.Length != 64 || p[0] != 0xAA || p[5] != 0 || p[6] != 0 || p[7] != 0) return false;
        int cmd = p[1], off = p[2] | (p[3] << 8), len = p[4];
        // ZerosAfter(i) requires everything past the used data to be zero, so no stray bytes ride
        // along in the padding.
        bool ZerosAfter(int i) { if (i > 64) return false; for (int k = i; k < 64; k++) if (p[k] != 0) return false; return true; }
        bool Span() => FuncBlocks.Any(b => b.off == off && b.n == len);
        switch (cmd)
        {
            case 0x10:
            case 0x11:
            case 0x2F: return off == 0 && len == 56 && ZerosAfter(8);
            case 0x14: return Span() && ZerosAfter(8);
            // 2E data must be whole RGB565 pairs at an even offset. Example: the third key block,
            // off 112 len 52, ends at 164 = 2 × 82, the last byte allowed.
            case 0x2E: if (len < 2 || len > 56 || (len & 1) != 0 || (off & 1) != 0 || !ZerosAfter(8 + len)) return false; return off + len <= 2 * KeyLeds || (off == 0x104 && len == 2);
            // 15 may only carry bytes identical to the backup at the same offset, so nothing but
            // the user's own settings can be written. With no sane backup, every 15 is refused.
            case 0x15: if (backup == null || backup.Length != FuncLen || !Sane(backup) || !Span() || !ZerosAfter(8 + len)) return false;
                for (var i = 0; i < len; i++) if (p[8 + i] != backup[off + i]) return false; return true;
            default: return false;
        }
    }

    // 功能信息看着合理:128 字节,[0] ≤ 4,[2] ≤ 20 或 ≥ 253,不全 0 也不全 FF。
    public static bool Sane(byte[] f)
    {
        // f[2] values from 21 to 252 are rejected.
        if (f == null || f.Length != FuncLen || f[0] > 4 || f[2] is > 20 and < 253 ||
            f.All(b => b == 0) || f.All(b => b == 0xFF)) return false;
        return true;
    }

    // 把一帧灯光拼成每颗灯 RGB565 小端:0..81 是键灯(74/76 跟空格 75 同色),82 是 Home 灯单独一块。
    static (int r, int g, int b) Pixel(int s, byte[] rgb) => s * 3 + 2 < rgb.Length ? (rgb[s * 3], rgb[s * 3 + 1], rgb[s * 3 + 2]) : (0, 0, 0);
    private static readonly int[] SpaceSide = [74, 76];

    internal static void Put565(byte[] o, int at, (int r, int g, int b) c)
    {
        // Worked example (255, 128, 0): 0xF800 | 0x0400 | 0 = 0xFC00, stored as 00 FC.
        var v = (c.r & 0xF8) << 8 | (c.g & 0xFC) << 3 | c.b >> 3;
        o[at] = (byte)(v & 0xFF); o[at + 1] = (byte)((v >> 8) & 0xFF);
    }

    public static (byte[] kb, byte[] hb) Encode(byte[] rgb)
    {
        var kb = new byte[KeyLeds * 2];
        // LEDs 74 and 76 take slot 75's colour whatever the frame holds for them.
        for (var s = 0; s < KeyLeds; s++) { var c = Pixel(s, rgb); if (Array.IndexOf(SpaceSide, s) >= 0) c = Pixel(SpaceLed, rgb); Put565(kb, s * 2, c); }
        var hb = new byte[2]; Put565(hb, 0, Pixel(HomeSlot, rgb));
        return (kb, hb);
    }

    // 读功能信息:10 开会话,14 分三块读(读不到等 100ms 再试一次),最后 11 收尾;失败返回 null。
    public static byte[]? ReadFunc(Moon75IO io)
    {
        byte[] r;
        try { r = io.Q(Pkt(0x10), null); }
        catch { r = Array.Empty<byte>(); }
        // When 10 gets no reply, the session is still closed with 11 before giving up.
        if (r.Length == 0)
        {
            try { io.Q(Pkt(0x11), null); } catch { }
            return null;
        }
        try
        {
            var all = new List<byte>();
            foreach (var (off, n) in FuncBlocks)
            {
                var g = io.Q(Pkt(0x14, off, n), null);
                // A block counts as read only if the reply has status 55 at byte 7 and carries all
                // n data bytes.
                if (g.Length < 8 + n || g[7] != 0x55) { Thread.Sleep(100); g = io.Q(Pkt(0x14, off, n), null); }
                if (g.Length < 8 + n || g[7] != 0x55) return null;
                all.AddRange(g[8..(8 + n)]);
            }
            return all.Count == FuncLen ? all.ToArray() : null;
        }
        catch { return null; }
        finally
        {
            // 11 goes out on every path out of the try, early null returns included, so no session
            // is left open.
            try { io.Q(Pkt(0x11), null); } catch { }
        }
    }

    // 写回备份:10 → 2F → 15 ×3 → 11,成功后清掉 Dirty,再读回核对一遍。
    public static void Restore(Moon75IO io, string why)
    {
        byte[]? b; bool d;
        // Backup and Dirty are snapshot under the lock; the device I/O runs outside it.
        lock (StateLk) { b = Backup; d = Dirty; }
        // Nothing was pushed since the last successful write-back, so there is nothing to undo.
        if (!d) return;
        if (b == null || b.Length != FuncLen || !Sane(b))
        {
            Log(why + ":没有可用的备份,不写回(灯不对的话用官方驱动把灯效选回来)");
            return;
        }
        try
        {
            io.Q(Pkt(0x10), null);
            var r2f = io.Q(Pkt(0x2F), null);
            var acks = new List<string>();
            var ok = true;
            foreach (var (off, n) in FuncBlocks)
            {
                var r = io.Q(Pkt(0x15, off, n, b[off..(off + n)]), b);
                var st = r.Length > 7 ? r[7] : (byte)0;
                acks.Add(r.Length == 0 ? "无" : st.ToString("X2"));
                // Stop at the first block without a 55 status. Dirty stays set, so the next stop
                // retries the whole write-back.
                if (st != 0x55) { ok = false; break; }
            }
            // 11 closes the session even when a block failed.
            io.Q(Pkt(0x11), null);
            if (!ok)
            {
                Log($"{why}:2F {(r2f.Length == 0 ? "没回" : "已回")},写回功能信息没成功(15 回包 {string.Join(" / ", acks)}),下次停止再写");
                return;
            }
            // Dirty is cleared before the read-back, so a mismatch there is only logged, not
            // retried.
            lock (StateLk) { Dirty = false; }
            Thread.Sleep(600);
            var back = ReadFunc(io);
            var head = $"{why}:已结束(10 → 2F → 15 ×3 → 11),原样写回功能信息(灯效 {b[2]}、亮度 {b[3]})";
            var tail = back == null ? ",读回失败" : !back.AsSpan().SequenceEqual(b) ? $",读回不一致(读回灯效 {back[2]}:{Hex(back, 16)})" : ",读回一致";
            Log(head + tail);
        }
        catch (Exception e) { Log(why + ":写回出错 " + e.Message + ",下次停止再写"); }
    }
}
