/*
 * Drives per-key lighting on one keyboard over its VIA command channel. Nut108 finds the HID
 * interface and describes the board, and Nut108Link turns each RGB frame into (saturation, hue)
 * pairs and writes only the keys that changed. Before the first frame, TakeOver reads the current
 * effect number and each key's colour, then switches to effect 45. Release writes those values
 * back. The open stream, orig and shown are shared across calls: shown drives the per-frame diff
 * in Send and the skip list in Release, and a failed send clears orig so the next connection takes
 * over again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HidSharp;

namespace DeviceBattery;

/// <summary>NUT108（13357:58708）：走 VIA 通道，33 字节报文（首字节 report ID）。
/// [0x08,0x03,0x02] 读灯效 / [0x07,0x03,0x02,n] 写灯效，
/// [0x08,0x00,0x03,0x00,row,col] / [0x07,0x00,0x03,0x00,row,col,s,h] 读写单键色；键槽按每行 21 栏换算行列。
/// 写前读原灯效并切 45 号（单键模式），退出时写回原色和原灯效。</summary>
internal static class Nut108
{
    public const int Vid = 13357, Pid = 58708;

    public static HidDevice? Find()
        => HidFind.Find(Vid, Pid, 0xFF600061u);

    /// <summary>枚举时确认 13357:58708 的 VIA 接口（页 0xFF60）在不在。</summary>
    public static bool Present()
    {
        // Any exception during the search counts as "not present", so probing this board never
        // throws to the caller.
        try { return Find() != null; } catch { return false; }
    }

    /// <summary>
    /// Loaded once, when the class is first used. Keys supplies the slot numbers that Nut108Link
    /// filters and writes.
    /// </summary>
    public static readonly (KeySlot[] Keys, int Rows, (int Id, int Slot)[] TestPts) Map = UnitMap.Load("nut108_map.json");
    /// <summary>
    /// Leds = 147 matches the slot bound that Nut108Link uses when it filters key slots. MakeLink
    /// builds a new link each time it is called.
    /// </summary>
    public static Board Board = new()
    {
        Id = "nut108", Title = "NUT108", P = "lights.nut108.",
        DeviceTag = "VID_342D&PID_E554",
        Keys = Map.Keys, Leds = 147,
        MakeLink = () => new Nut108Link(),
        Present = Present,
    };
}

/// <summary>NUT108 的 VIA 单键灯光链路：每帧把 RGB 换成 (饱和度, 色相)，只写和上次不同的键，
/// 没有软件模式；写前读回原灯效号切 45（单键模式），真正退出时写回原色和原灯效。</summary>
internal sealed class Nut108Link : IFrameLink
{
    private HidStream? stream;
    private bool logged;
    private DateTime lastTry = DateTime.MinValue;
    /// <summary>
    /// Keeps distinct slots in 0..146, so no key is read or written twice per frame. A slot maps to
    /// row sl / 21 and column sl % 21; for example, slot 44 is row 2, column 2.
    /// </summary>
    private readonly int[] slots = Nut108.Map.Keys.Select(k => k.Slot).Where(s => s >= 0 && s < 147).Distinct().ToArray();
    /// <summary>
    /// Null means not taken over yet. Send calls TakeOver while this is null.
    /// </summary>
    private Dictionary<int, (byte s, byte h)>? orig;            // 键槽 → 写前的 (饱和度, 色相)
    private byte origEffect = 0xFF;         // 原灯效号（255 = 没读到）
    private readonly Dictionary<int, (byte s, byte h)> shown = new();     // 最近写给键盘的 (饱和度, 色相)

    public bool Connected => stream != null;
    public int FrameMs => 50;

    /// <summary>
    /// Appends one timestamped line to lights.log under the local application data folder. Any I/O
    /// error is swallowed, so logging cannot break sending.
    /// </summary>
    private void Log(string s)
    {
        try
        {
            string d = System.IO.Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Peldera");
            System.IO.Directory.CreateDirectory(d);
            System.IO.File.AppendAllText(System.IO.Path.Combine(d, "lights.log"),
                $"[{DateTime.Now:MM-dd HH:mm:ss}] [nut108] {s}\n");
        }
        catch { }
    }

    /// <summary>
    /// Retries opening at most once per second and logs a failure only once until a later open
    /// succeeds. The 200 ms write timeout makes a stuck write throw, and Send's catch then drops
    /// the stream.
    /// </summary>
    private bool EnsureOpen()
    {
        if (stream != null) return true;
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
        lastTry = DateTime.UtcNow;
        try { stream = Nut108.Find()?.Open(); } catch { stream = null; }
        if (stream == null)
        {
            if (!logged) { logged = true; Log("找不到 / 打不开 VIA 接口(要用有线连接)"); }
            return false;
        }
        stream.WriteTimeout = 200;
        logged = false;
        Log("VIA 接口已连上");
        return true;
    }

    /// <summary>发一条 VIA 命令并等回包（33 字节报文，首字节 report ID 0；80ms 内等首字节与命令字相同的回包）。</summary>
    private byte[] Q(byte[] payload)
    {
        var pkt = new byte[33];
        // The payload goes after report ID byte 0. Bytes past 32 are dropped.
        Array.Copy(payload, 0, pkt, 1, Math.Min(32, payload.Length));
        stream!.Write(pkt);
        var dl = DateTime.UtcNow.AddMilliseconds(80);
        var rx = new byte[stream!.Device.GetMaxInputReportLength()];
        while (DateTime.UtcNow < dl)
        {
            // The read timeout is recomputed from the time left, so all reads together stay within
            // the 80 ms window, with at least 1 ms per read.
            stream.ReadTimeout = Math.Max(1, (int)(dl - DateTime.UtcNow).TotalMilliseconds);
            int n;
            try { n = stream.Read(rx); }
            catch (TimeoutException) { break; }
            // A 33-byte or longer read still carries the report ID, so it is skipped. Reports
            // whose first data byte differs from the command byte are ignored, and the loop keeps
            // reading.
            int o = n >= 33 ? 1 : 0;
            if (n - o >= 1 && rx[o] == payload[0])
                return rx.Skip(o).Take(32).ToArray();
        }
        // An empty result means no matching reply arrived in time; callers test Length.
        return Array.Empty<byte>();
    }

    /// <summary>像素 (r,g,b) → (饱和度, 色相)，亮度不存；最大分量低于 40 当暗格 (0,0)。</summary>
    private static (byte s, byte h) Hs(byte r, byte g, byte b)
    {
        // Standard HSV with hue scaled to 0..255. For example, (0,0,255) gives h = 4 and hue = 4/6
        // × 255 = 170, so the result is (255,170). The two % 1 steps wrap negative hues:
        // (255,0,128) gives h ≈ −0.502, which becomes 234.
        int mx = Math.Max(r, Math.Max(g, b)), mn = Math.Min(r, Math.Min(g, b));
        if (mx < 40) return (0, 0);
        int d = mx - mn; double h = 0;
        if (d > 0)
            h = mx == r ? (g - b) / (double)d % 6 : mx == g ? (b - r) / (double)d + 2 : (r - g) / (double)d + 4;
        int hh = (int)Math.Round(((h / 6) % 1 + 1) % 1 * 255);
        // For example, (255,255,255) gives d = 0, so ss = 0 and hh = 0. The next line turns that
        // into (0,1).
        int ss = mx == 0 ? 0 : d * 255 / mx;
        // 无饱和度的亮格色相记 1，与暗格 (0,0) 区分开
        if (ss == 0 && hh == 0) hh = 1;
        return ((byte)ss, (byte)hh);
    }

    /// <summary>接管：读原灯效号（停发时写回），读回每键原色，再切单键模式（45）。</summary>
    private bool TakeOver()
    {
        var f = Q([0x08, 0x03, 0x02]);
        // Without an effect reply nothing is taken over. Send returns false and tries again on the
        // next frame.
        if (f.Length < 4) { Log("读不到当前灯效,不接管"); return false; }
        origEffect = f[3];
        orig = [];
        foreach (int sl in slots)
        {
            // The reply carries saturation and hue at bytes 6 and 7, the same positions the write
            // command uses. Keys with a short reply are left out of orig, so Release does not
            // restore them.
            var p = Q([0x08, 0x00, 0x03, 0x00, (byte)(sl / 21), (byte)(sl % 21)]);
            if (p.Length >= 8) orig[sl] = (p[6], p[7]);   // 回写时仍同序
        }
        // The switch comes after all colours are read, so the saved colours are the ones from the
        // original effect. The reply is not checked.
        Q([0x07, 0x03, 0x02, 45]);          // 单键模式
        // Seeding shown with the original colours means the first frame writes only keys whose
        // target differs from them.
        shown.Clear();
        foreach (var kv in orig) shown[kv.Key] = kv.Value;
        Log($"接管:原灯效 {origEffect},读到 {orig.Count} 个键的原色");
        return true;
    }

    public bool Send(byte[] rgb)
    {
        if (!EnsureOpen()) return false;
        try
        {
            if (orig == null && !TakeOver()) return false;
            // 只写和上次不同的键，按色差从大到小每帧最多写 24 个，其余留到下一帧。
            var todo = new List<(int sl, (byte s, byte h) hs, int prio)>();
            foreach (int sl in slots)
            {
                // The buffer holds 3 bytes per slot. A short buffer simply leaves the higher slots
                // untouched.
                if ((sl + 1) * 3 > rgb.Length) continue;
                var hs = Hs(rgb[sl * 3], rgb[sl * 3 + 1], rgb[sl * 3 + 2]);
                shown.TryGetValue(sl, out var was);
                // A missing slot reads as (0,0) from TryGetValue. The ContainsKey test makes sure
                // such a slot is still written, even when its target is dark.
                if (hs.s == was.s && hs.h == was.h && shown.ContainsKey(sl)) continue;
                // 色相按环算距离；和暗格 (0,0) 之间的变化优先
                int dh = Math.Abs(hs.h - was.h); dh = Math.Min(dh, 256 - dh);
                // Normal distance is at most 2 × 128 + 255 = 511. The +600 bonus for changes to or
                // from dark therefore always ranks those keys first.
                int dist = dh * 2 + Math.Abs(hs.s - was.s);
                todo.Add((sl, hs, dist + ((hs.h == 0 && hs.s == 0) || (was.h == 0 && was.s == 0) ? 600 : 0)));
            }
            // Keys left over still differ from shown, so they are picked up on the next frame.
            foreach (var (sl, hs, _) in todo.OrderByDescending(t => t.Item3).Take(24))
            {
                Q([0x07, 0x00, 0x03, 0x00, (byte)(sl / 21), (byte)(sl % 21), hs.Item1, hs.Item2]);
                shown[sl] = hs;             // 记的是写入的值本身
            }
            return true;
        }
        catch (Exception e)
        {
            // Dropping orig as well as the stream makes the next successful connection run
            // TakeOver again.
            Log("发送失败:" + e.Message);
            try { stream?.Dispose(); } catch { }
            stream = null;
            orig = null;
            return false;
        }
    }

    /// <summary>退出时写回改过的键的原色，再写回原灯效。</summary>
    public void Release()
    {
        // Keys whose last written value already equals the original are skipped. Nothing is
        // written when no takeover happened.
        if (stream != null && orig != null)
        {
            try
            {
                foreach (var (sl, c) in orig)
                {
                    if (shown.TryGetValue(sl, out var now) && now.s == c.s && now.h == c.h) continue;
                    Q([0x07, 0x00, 0x03, 0x00, (byte)(sl / 21), (byte)(sl % 21), c.s, c.h]);
                }
                if (origEffect != 0xFF) Q([0x07, 0x03, 0x02, origEffect]);
                Log($"已写回原色和原灯效 {origEffect}");
            }
            catch (Exception e) { Log("写回失败:" + e.Message); }
        }
        // State is cleared even when the write-back failed, so a later Send starts with a fresh
        // takeover.
        orig = null; shown.Clear();
        try { stream?.Dispose(); } catch { }
        stream = null;
    }
}
