using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace DeviceBattery;

sealed class SideBar
{
    public bool RequiresAce68GtFirmware;
    static bool ace68Hooked;
    public int Start;
    public RectangleF Rect;
    public bool Vertical;
    public PointF[] Pts;
    public int AvgFirst;
    public string Note;
    public const int FwMarker = 0x4c28;
    public const int FwMarkerV134 = 0x4c34;
    static bool k99CapHooked;
    public int Cmd = 223;
    public int Count = 16;

    static readonly object ace68Lock = new();
    static readonly Dictionary<string, bool> ace68Cache = new();

    /// <summary>
    /// Cmd 221 bars need the K99 firmware check, and ACE68 GT bars need their own probe.
    /// </summary>
    public bool Available => (Cmd != 221 || K99FwSeen()) && (!RequiresAce68GtFirmware || Ace68GtSeen());

    public static bool Ace68GtAck(byte[] r) => r.Length >= 11 &&
        r.Take(11).SequenceEqual(new byte[] { 0xaa, 0xdf, 0x00, 0x03, 0x03, 0, 0, 0, 0, 0, 0 });

    public static bool Ace68GtSeen(HidSharp.HidDevice device = null)
    {
        lock (ace68Lock)
        {
            try
            {
                // Hooks once. The handler removes cache entries whose paths are gone, so a
                // replugged keyboard is probed again.
                if (!ace68Hooked)
                {
                    ace68Hooked = true;
                    HidSharp.DeviceList.Local.Changed += (_, _) =>
                    {
                        lock (ace68Lock)
                        {
                            try
                            {
                                var live = HidSharp.DeviceList.Local.GetHidDevices(0x3837, 0x3007)
                                    .Select(d => d.DevicePath).ToHashSet();
                                foreach (var p in ace68Cache.Keys.Where(p => !live.Contains(p)).ToArray())
                                    ace68Cache.Remove(p);
                            }
                            catch { }
                        }
                    };
                }
                if (device != null && ace68Cache.TryGetValue(device.DevicePath, out var exactCached)) return exactCached;

                HidSharp.HidDevice[] hid = HidSharp.DeviceList.Local.GetHidDevices(0x3837, 0x3007).ToArray();
                var livePaths = hid.Select(d => d.DevicePath).ToHashSet();
                // Prunes here as well, so a path that vanished without a Changed event cannot
                // return a stale answer.
                foreach (var p in ace68Cache.Keys.Where(p => !livePaths.Contains(p)).ToArray())
                    ace68Cache.Remove(p);
                var d2 = device;
                d2 ??= HidFind.Find(0x3837, 0x3007, 0x10000u)
                    ?? HidFind.Find(0x3837, 0x3007, 0xff000001)
                    ?? HidFind.Find(0x3837, 0x3007, null, 0x41);
                // A device that is not currently enumerated returns false and is not cached.
                if (d2 is null || !livePaths.Contains(d2.DevicePath)) return false;
                if (ace68Cache.TryGetValue(d2.DevicePath, out var liveCached)) return liveCached;
                int bcd = d2.ReleaseNumberBcd;
                // This release BCD counts as support without opening the device.
                bool ok = bcd == 0x4c13;
                byte[] reply = [];
                string src = ok ? "bcd 标记" : "打开失败";
                if (!ok) try
                {
                    using var s = d2.Open();
                    s.WriteTimeout = 200; s.ReadTimeout = 120;
                    s.Write(MCHOSE.Frame(0xdf, [3, 0, 0, 0, 0, 0, 0]));
                    var buf = new byte[65];
                    for (var deadline = DateTime.UtcNow.AddMilliseconds(120);
                         DateTime.UtcNow < deadline; )
                    {
                        // Each read gets only the time left of the 120 ms budget, never less than
                        // 1 ms. Reports that are not aa df are skipped.
                        s.ReadTimeout = Math.Max(1, (int)(deadline - DateTime.UtcNow).TotalMilliseconds);
                        int n = s.Read(buf);
                        if (n >= 3 && buf[1] == 0xaa && buf[2] == 0xdf)
                        {
                            // buf[0] is the report ID. Dropping it lines the reply up with
                            // Ace68GtAck's layout, which starts at 0xaa.
                            reply = buf.Skip(1).Take(n - 1).ToArray();
                            break;
                        }
                    }
                    ok = Ace68GtAck(reply);
                    src = reply.Length == 0 ? "超时" : ok ? "223 ack" : "原厂/错误回包";
                }
                catch (TimeoutException) { src = "超时"; }
                catch (Exception e) { src = e.GetType().Name; }
                // Timeouts and bad replies are cached as false too, so a device path is only
                // probed again after the Changed handler drops it on unplug.
                ace68Cache[d2.DevicePath] = ok;
                Log($"[ace68gt] bcd={bcd:X4} reply8={(reply.Length == 0 ? "<none>" : string.Join(" ", reply.Take(8).Select(b => b.ToString("X2"))))} {src}: {(ok ? "开放灯条" : "不开放灯条，保留主键实时")}");
                return ok;
            }
            catch { return false; }
        }
    }

    public static SideBar Ace68Gt(KeySlot[] keys)
    {
        // Fixed left/right 14+13 columns: index 0..13 = left, 14..26 = right, both top to bottom.
        RectangleF box = RectangleF.FromLTRB(keys.Min(k => k.Rect.Left), keys.Min(k => k.Rect.Top), keys.Max(k => k.Rect.Right), keys.Max(k => k.Rect.Bottom));
        PointF[] strip = Enumerable.Range(0, 27).Select(i =>
        {
            bool left = i < 14;
            int j = left ? i : i - 14, n = left ? 14 : 13;
            // The divisor n-1 puts the first and last lights of each column on the box's top and
            // bottom edges. For example, i=13 and i=26 both land on the bottom edge.
            return new PointF(left ? box.Left - 8 : box.Right + 8, box.Top + box.Height * j / (n - 1));
        }).ToArray();
        return new SideBar
        {
            Cmd = 223,
            Start = 0,
            Count = 27,
            RequiresAce68GtFirmware = true,
            AvgFirst = 0,
            Rect = RectangleF.FromLTRB(box.Left - 8, box.Top, box.Right + 8, box.Bottom),
            Vertical = true,
            Pts = strip,
            Note = "ACE68 GT：左右两侧灯带按位置跟随旁边按键的颜色(灯序按同族推定)。27为固件逻辑槽；双侧预览为示意，实际左右灯数、方向和灯序尚未校准。需修正收包包头的r3固件；停发恢复原生灯效。"
        };
    }

    public static SideBar K99Fw(KeySlot[] keys)
    {
        // Keys with zero size are left out of the bounds.
        var lit = keys.Where(k => k.Rect.Width > 0 && k.Rect.Height > 0).ToArray();
        RectangleF box = RectangleF.FromLTRB(
            lit.Min(k => k.Rect.Left) - 6,
            lit.Min(k => k.Rect.Top) - 6,
            lit.Max(k => k.Rect.Right) + 6,
            lit.Max(k => k.Rect.Bottom) + 6);
        int shift = Settings.Int("lights.side.ringShift", 0);
        var caps = lit.FirstOrDefault(k => (k.Name ?? "").ToUpperInvariant().StartsWith("CAPS"));
        float capsY = caps is not null ? caps.Rect.Bottom + 6 : box.Top + box.Height * 0.66f;
        float capsMid = caps is not null ? caps.Rect.Top + caps.Rect.Height / 2f : box.Top + box.Height * 0.58f;
        float sideTop = box.Top + 8, sideSpan = capsMid - sideTop;
        PointF RingAt(int i)
        {
            // Ring slots 58..61 become bottom columns 0..3 and slots 6..24 become columns 4..22;
            // column 0 sits at 0.9 of the width and column 22 at the left edge. Slots 25..28 climb
            // the left side, 29..52 run along the top and 53..57 go down the right side to the
            // Caps line.
            int column = i >= 58 ? i - 58 : i < 25 ? i - 6 + 4 : -1;
            if (column >= 0) return new PointF(box.Left + box.Width * 0.9f * (22 - column) / 22f, capsY);
            if (i < 29) return new PointF(box.Left, capsMid - sideSpan * (i - 25) / 3f);
            if (i < 53) return new PointF(box.Left + box.Width * (i - 29) / 23f, box.Top);
            return new PointF(box.Right, sideTop + sideSpan * (i - 53) / 4f);
        }
        int Wrap(int i)
        {
            // Keeps any shifted slot inside 6..61. For example, shift 3 turns slot 60 into 63,
            // which wraps to 7.
            int p = i + shift;
            while (p < 6) p += 56;
            while (p > 61) p -= 56;
            return p;
        }
        IEnumerable<PointF> ring = Enumerable.Range(6, 56).Select(i => RingAt(Wrap(i)));
        IEnumerable<PointF> indicator = Enumerable.Range(0, 6).Select(k => new PointF(box.Left + box.Width * 0.775f, box.Top + box.Height * (0.22f + 0.05f * k)));
        // Points 0..5 are the indicator and 6..61 are the ring, so each point's index matches the
        // slot number RingAt uses.
        return new SideBar { Cmd = 221, Start = 112, Count = 62, Rect = box, Vertical = false, Pts = [.. indicator, .. ring], AvgFirst = 0 };
    }

    public static SideBar Gt75(KeySlot[] keys)
    {
        var lit = keys.Where(k => k.Rect.Width > 0 && k.Rect.Height > 0).ToArray();
        float x0 = lit.Min(k => k.Rect.Left) - 6, y0 = lit.Min(k => k.Rect.Top);
        float x1 = lit.Max(k => k.Rect.Right) + 6, y1 = lit.Max(k => k.Rect.Bottom);
        float RowY(int n) => y0 + (y1 - y0) * (n + 0.5f) / 10f;
        IEnumerable<PointF> left = Enumerable.Range(0, 10).Select(n => new PointF(x0, RowY(n)));
        // The right column runs bottom to top, so the 20 points form one loop. Row centres sit at
        // (n+0.5)/10 of the height.
        IEnumerable<PointF> right = Enumerable.Range(0, 10).Select(n => new PointF(x1, RowY(9 - n)));
        return new SideBar
        {
            Cmd = 223,
            Start = 99,
            Count = 20,
            Rect = RectangleF.FromLTRB(x0, y0, x1, y1),
            Vertical = false,
            Pts = [.. left, .. right],
            Note = "打开后，左右两根竖灯条跟着两侧按键的灯效变色。关掉后 Peldera 不再给灯条发颜色。（测试版，11-17 实测左右灯条都能亮）"
        };
    }

    public static SideBar Ace75(KeySlot[] keys, int start)
    {
        var lit = keys.Where(k => k.Rect.Width > 0 && k.Rect.Height > 0).ToArray();
        float left = lit.Min(k => k.Rect.Left), right = lit.Max(k => k.Rect.Right), top = lit.Min(k => k.Rect.Top);
        var esc = lit.FirstOrDefault(k => k.Name == "Esc");
        var tilde = lit.FirstOrDefault(k => k.Name == "` ~");
        var end = lit.FirstOrDefault(k => k.Name == "End");
        float x0 = tilde is not null ? tilde.Rect.Left : left;
        float x1 = end is not null ? end.Rect.Right : right;
        // The strip runs midway between the Esc row's bottom and the number row's top. It has no
        // Pts, so Point spreads the lights evenly along it.
        float y = (esc is not null ? esc.Rect.Bottom : top) / 2f + (tilde is not null ? tilde.Rect.Top : top) / 2f;
        return new SideBar
        {
            Cmd = 223,
            Start = start,
            Count = 28,
            Rect = new RectangleF(x0, y - 2, x1 - x0, 4),
            Vertical = false,
            Note = "打开后，上方长灯带跟着 F 键行和数字行的灯效变色；键盘里灯带要选「跟随灯效」模式。关掉后 Peldera 不再给灯带发颜色。Logo 灯暂不跟随（现有固件会闪）。（测试版，12-04 实测灯带能亮）"
        };
    }

    public static readonly SideBar K99 = new() { Cmd = 223, Start = 0, Count = 16, Rect = new RectangleF(497, 60, 5, 53), Vertical = true };

    static readonly object k99CapLock = new();
    static readonly Dictionary<string, bool> k99CapCache = new();
    static readonly object k99SeenLock = new();
    static DateTime k99SeenAt = DateTime.MinValue;
    /// <summary>
    /// Byte 3 is a checksum: the low byte of the sum of bytes 4..23. The reply must be exactly 64
    /// bytes with no report ID.
    /// </summary>
    public static bool K99CapabilityAck(byte[] r) => r.Length == 64 && r.Take(3).SequenceEqual(new byte[] { 0xaa, 0xde, 0 }) &&
        r.Skip(4).Take(4).SequenceEqual(new byte[] { 0x10, 0x34, 0x4c, 0 }) && r.Skip(8).Take(16).SequenceEqual(new byte[] { 0x4c, 0x55, 0x4d, 0x4f, 0x4b, 0x39, 0x39, 0x33, 1, 0x34, 1, 0x70, 0x3e, 1, 0, 0xa5 }) && r[3] == (byte)(r.Skip(4).Take(20).Sum(b => b) & 0xff);

    public static bool K99CapabilitySeen(HidSharp.HidDevice d)
    {
        lock (k99CapLock)
        try
        {
            // The receiver's product ID also has to report this exact product name.
            if (d is null ||
                d.VendorID != MCHOSE.Vid || (d.ProductID != MCHOSE.WiredPid && d.ProductID != MCHOSE.Pid) ||
                (d.ProductID == MCHOSE.Pid && d.GetProductName()?.Trim().ToUpperInvariant() != "MCHOSE K99 V3 2.4G")) return false;
            if (!k99CapHooked)
            {
                k99CapHooked = true;
                HidSharp.DeviceList.Local.Changed += (_, _) =>
                {
                    lock (k99CapLock)
                    try
                    {
                        var live = HidSharp.DeviceList.Local.GetHidDevices(MCHOSE.Vid)
                            .Select(x => x.DevicePath).ToHashSet();
                        foreach (var p in k99CapCache.Keys.Where(x => !live.Contains(x)).ToArray()) k99CapCache.Remove(p);
                    }
                    catch { }
                };
            }
            if (k99CapCache.TryGetValue(d.DevicePath, out var v)) return v;
            // Matching release BCD is an instant no-I/O hit; all other revisions keep the capability query.
            bool ok = d.ProductID == MCHOSE.WiredPid && IsFwMarker(d.ReleaseNumberBcd);
            if (!ok) try
            {
                using var s = d.Open();
                s.WriteTimeout = 200; s.ReadTimeout = 250;
                s.Write(MCHOSE.Frame(0xde, [0x10, 0x34, 0x4c, 0]));
                var buf = new byte[65];
                for (var deadline = DateTime.UtcNow.AddMilliseconds(250);
                     DateTime.UtcNow < deadline; )
                {
                    s.ReadTimeout = Math.Max(1, (int)(deadline - DateTime.UtcNow).TotalMilliseconds);
                    // Needs a full 65-byte report whose echoed bytes match the query, so unrelated
                    // input reports are ignored.
                    if (s.Read(buf) == 65 && buf[1] == 0xaa && buf[2] == 0xde && buf[5] == 0x10 && buf[6] == 0x34 && buf[7] == 0x4c)
                    {
                        ok = K99CapabilityAck(buf.Skip(1).Take(64).ToArray()); break;
                    }
                }
            }
            catch (TimeoutException) { }
            catch (Exception ex) { Log($"[k99] capability {ex.GetType().Name}"); }
            k99CapCache[d.DevicePath] = ok;
            // A 0x3033 device only ever stores a positive result, so a failed probe from it never
            // clears a positive stored by 0x2020.
            if (d.ProductID == MCHOSE.WiredPid || ok) Settings.Set("lights.k99FwSeen", ok);
            Log($"[k99] version={d.ReleaseNumberBcd:X4} independent capability={ok}");
            return ok;
        }
        catch { return false; }
    }

    public static bool K99FwSeen()
    {
        lock (k99SeenLock)
        {
            // Probes at most once every 3 s. Between probes the persisted result is returned
            // without touching HID. The timestamp is set before probing, so a slow or failing
            // probe is not retried inside the window.
            if (DateTime.UtcNow - k99SeenAt < TimeSpan.FromSeconds(3))
                return Settings.Bool("lights.k99FwSeen", false);
            k99SeenAt = DateTime.UtcNow;
            var d = HidFind.Find(MCHOSE.Vid, MCHOSE.WiredPid, 0x10000u)
                ?? HidFind.Find(MCHOSE.Vid, MCHOSE.WiredPid, 0xff000001);
            // With no device found, this returns the last persisted result.
            return d is not null ? K99CapabilitySeen(d) : Settings.Bool("lights.k99FwSeen", false);
        }
    }

    /// <summary>
    /// On when either bar is enabled.
    /// </summary>
    public static bool Fw(string p) => K99FwSeen() && (FwBar(p, K99Side.Bar.Ring) || FwBar(p, K99Side.Bar.Indicator));
    public static void SetFw(string p, bool on)
    {
        Settings.Set(p + "sideFw", on);
        Settings.Set(FwKey(p, K99Side.Bar.Ring), on);
        Settings.Set(FwKey(p, K99Side.Bar.Indicator), on);
    }
    static string FwKey(string p, K99Side.Bar b) => p + (b is K99Side.Bar.Ring ? "sideFw.ring" : "sideFw.ind");
    /// <summary>
    /// A per-bar switch falls back to the shared sideFw switch, which defaults to on.
    /// </summary>
    public static bool FwBar(string p, K99Side.Bar b) => Settings.Bool(FwKey(p, b), Settings.Bool(p + "sideFw", true));
    public static void SetFwBar(string p, K99Side.Bar b, bool on) => Settings.Set(FwKey(p, b), on);

    public SideBar Tuned()
    {
        if (RequiresAce68GtFirmware) return this;
        // This is a shallow copy, so the clone still shares the same Pts array.
        var s = (SideBar)MemberwiseClone();
        int v = Settings.Int("lights.side.start", -1); if (v >= 0 && v < 512) s.Start = v;
        v = Settings.Int("lights.side.count", -1); if (v >= 1 && v <= 128) s.Count = v;
        // Never overrides the command of a 221 bar, and only accepts 220 or 223.
        v = Settings.Int("lights.side.cmd", -1); if (v is 220 or 223 && Cmd != 221) s.Cmd = v;
        return s;
    }

    public PointF Point(int i)
    {
        if (Pts is not null && i < Pts.Length) return Pts[i];
        // Slot centres: with Count 16, slot 0 is at 1/32 of the length. Using Max avoids dividing
        // by zero when Count is 0.
        float t = (i + 0.5f) / Math.Max(1, Count);
        return Vertical
            ? new PointF(Rect.X + Rect.Width / 2, Rect.Y + Rect.Height * t)
            : new PointF(Rect.X + Rect.Width * t, Rect.Y + Rect.Height / 2);
    }

    /// <summary>
    /// Native mode always turns following off, whatever the stored switch says.
    /// </summary>
    public static bool Follow(string p) => !AmbientControl.Native(p) && Settings.Bool(p + "sideFollow", true);
    public static void SetFollow(string p, bool on) => Settings.Set(p + "sideFollow", on);

    public bool Active(string p)
    {
        if (!Available || AmbientControl.Native(p)) return false;
        return Cmd == 221 ? Fw(p) : Follow(p);
    }

    public static bool IsFwMarker(int version) => version is FwMarker or FwMarkerV134;

    /// <summary>
    /// Logging failures are swallowed, so writing a log line never throws.
    /// </summary>
    public static void Log(string s)
    {
        try
        {
            var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(d);
            File.AppendAllText(Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] {s}\n");
        }
        catch { }
    }
}
