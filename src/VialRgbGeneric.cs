using System.Collections.Concurrent;
using System.Drawing;
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// 测试版：任何带 VialRGB（Vial 官方 RGB 协议）、带键灯的键盘通用接入。
/// 灯位和键名都从键盘固件自动读取；不跟社区确认的支持名单比对。
/// 只支持有线、只走 Raw HID、支持才写。
///
/// 第一次连上后把灯位和键名写到 LocalAppData，下次启动直接读文件。
/// </summary>
internal static class VialRgbGeneric
{
    public const string Hint = "测试版：VialRGB 通用接入（灯位和键位从键盘固件自动读取）；只支持插线；先关掉 Vial / VIA 网页；停止后恢复键盘原来的灯效；未实机验证，灯位不对请用校准";

    /// <summary>
    /// Caps how long startup waits for uncached boards to be probed. A probe that finishes later
    /// still writes its cache, but that board is only listed on the next start.
    /// </summary>
    private const int StartupWaitMs = 2500;

    /// <summary>这个键盘该不该走本文件的逻辑（左键区的内建表不参与）。</summary>
    public static bool Is(string id) => id != null && id.StartsWith("vialrgb-", StringComparison.Ordinal);

    public static void Log(string s)
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            // Logging must never throw into the caller, so every failure here is swallowed.
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [vialrgb] {s}\n");
        }
        catch { }
    }

    /// <summary>
    /// One file per VID/PID in lowercase hex, e.g. 0x1234/0xAB gives "vialrgb-1234-00ab.json".
    /// </summary>
    public static string CachePath(int vid, int pid) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Peldera", $"vialrgb-{vid:x4}-{pid:x4}.json");

    private static bool IsRaw(HidDevice d)
    {
        try
        {
            // Any exception while reading the serial or descriptor counts as "not the Raw HID
            // interface".
            return VialRgbCore.EligibleSerial(d.GetSerialNumber())
                && d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF600061u));
        }
        catch { return false; }
    }

    /// <summary>按 VID/PID 找 Raw HID 接口。</summary>
    public static HidDevice? Find(int vid, int pid)
    {
        return HidFind.Find(vid, pid, null, null, null, IsRaw);
    }

    public static bool Present(int vid, int pid)
    {
        try { return Find(vid, pid) != null; } catch { return false; }
    }

    // ---- 探测 ----

    /// <summary>把通用接入的板子并进专用板子数组(Board.cs 用)。</summary>
    public static Board[] WithVialRgb(this Board[] dedicated)
    {
        // Dedicated boards come first. Generic ones are appended after them.
        return dedicated.Concat(Boards(dedicated)).ToArray();
    }

    public static IEnumerable<Board> Boards(Board[] dedicated)
    {
        if (!OperatingSystem.IsWindows()) return Array.Empty<Board>();
        var ready = new ConcurrentDictionary<string, Found>();
        try
        {
            // 1) 先挑出 Raw HID 接口，按 VID/PID 分组
            var groups = DeviceList.Local.GetHidDevices().Where(IsRaw).GroupBy(d => (d.VendorID, d.ProductID)).ToArray();
            var todo = new List<(int, int, HidDevice)>();
            foreach (var g in groups)
            {
                string tag = $"VID_{g.Key.VendorID:X4}&PID_{g.Key.ProductID:X4}";
                // A VID/PID claimed by a dedicated table is never handled generically.
                if (dedicated.Any(b => b != null && b.TagMatches(tag))) continue;        // 专用表优先
                var c = ReadCache(g.Key.VendorID, g.Key.ProductID);
                if (c != null)
                {
                    var f = Build(g.Key.VendorID, g.Key.ProductID, c);
                    if (f != null) ready.TryAdd(f.Id, f);
                    // A cache hit is never re-probed, even when Build rejects it. Only deleting
                    // the file forces a fresh read.
                    continue;
                }
                todo.Add((g.Key.VendorID, g.Key.ProductID, g.First()));
            }
            // 2) 只对没缓存的去读灯位（这一步贵）
            if (todo.Count > 0 && !Task.Run(() => Parallel.ForEach(todo, t =>
            {
                var c = Probe(t.Item3, t.Item1, t.Item2);
                if (c == null) return;
                WriteCache(t.Item1, t.Item2, c);
                var f = Build(t.Item1, t.Item2, c);
                if (f != null) ready.TryAdd(f.Id, f);
                else Log($"{t.Item1:X4}:{t.Item2:X4} 键灯少于 10 颗(只有底灯 / 整块灯),不接");   // TryAdd 是线程安全的
            })).Wait(StartupWaitMs))
                Log("部分键盘读灯位超时,下次启动用缓存");
        }
        catch (Exception ex) { Log("启动探测出错:" + ex.Message); }
        // Parallel adds arrive in any order, so sort by id for a stable board list.
        return ready.Values
            .OrderBy(f => f.Id, StringComparer.Ordinal)
            .Select(f => new Board
            {
                Id = f.Id,
                Title = (string.IsNullOrWhiteSpace(f.C.Product) ? $"{f.Vid:X4}:{f.Pid:X4}" : f.C.Product.Trim()) + " · VialRGB 测试",
                P = "lights." + f.Id + ".",
                DeviceTag = f.Tag,
                Keys = f.Keys,
                Leds = f.Keys.Length,
                MakeLink = () => new VialRgbGenericLink(f),
                Present = () => Present(f.Vid, f.Pid),
            })
            .ToArray();
    }

    // ---- 上次连接的灯位缓存 ----

    public sealed class Cache
    {
        /// <summary>
        /// Holds the Vial protocol version, not the RGB protocol, which must be 1 to get this far.
        /// </summary>
        public int Proto { get; set; }
        public int MaxV { get; set; }
        public string Product { get; set; } = "";
        public byte[] Uid { get; set; } = Array.Empty<byte>();
        public VialRgbCore.Led[] Leds { get; set; } = Array.Empty<VialRgbCore.Led>();
    }

    private static Cache? ReadCache(int vid, int pid)
    {
        try
        {
            string path = CachePath(vid, pid);
            if (!File.Exists(path)) return null;
            var c = System.Text.Json.JsonSerializer.Deserialize<Cache>(File.ReadAllText(path));
            // An empty layout, more than 255 lights (a light index is one byte), or a uid that is
            // not 8 bytes counts as no cache, and the board is probed again.
            return c != null && c.Leds.Length > 0 && c.Leds.Length <= 255 && c.Uid.Length == 8 ? c : null;
        }
        catch { return null; }
    }

    private static void WriteCache(int vid, int pid, Cache c)
    {
        try
        {
            string path = CachePath(vid, pid);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A failed write only costs a re-probe on the next start.
            File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(c));
        }
        catch { }
    }

    /// <summary>校验没过时把缓存删掉：否则缓存永远命中，键位就永久错了。</summary>
    public static void DropCache(int vid, int pid)
    {
        try { File.Delete(CachePath(vid, pid)); } catch { }
    }

    // ---- 缓存变成界面需要的东西 ----

    public sealed class Found
    {
        public int Vid, Pid;
        public Cache C = null!;
        public KeySlot[] Keys = Array.Empty<KeySlot>();
        public int[] Mapping = Array.Empty<int>();
        public string Id => $"vialrgb-{Vid:x4}-{Pid:x4}";
        public string Tag => $"VID_{Vid:X4}&PID_{Pid:X4}";
    }

    private static Found? Build(int vid, int pid, Cache c)
    {
        // The flag passed is whether the stored Vial protocol is 6 or newer.
        var (leds, mapping) = VialRgbCore.Layout(c.Leds, c.Proto >= 6);
        if (leds.Length == 0) return null;
        // Lights are scaled into the bounding box of the built-in main key array, or into a fixed
        // box when that table is empty.
        var bb = KeyMap.K99.Length > 0
            ? KeyMap.K99.Select(k => k.Rect).Aggregate(RectangleF.Union)     // 主阵列那块
            : new RectangleF(21f, 21f, 613f, 198f);
        var rects = VialRgbCore.Fit(leds, bb.X, bb.Y, bb.Width, bb.Height);
        // Label priority: keycode name, then "Fn", then "键 n" numbered from 1.
        var keys = leds.Select((g, i) => new KeySlot(i, g.Code > 0 ? KMKeys.Name(g.Code) : (g.Fn ? "Fn" : $"键 {i + 1}"),
            g.Code, new RectangleF((float)rects[i].X, (float)rects[i].Y, (float)rects[i].W, (float)rects[i].H))).ToArray();
        return new Found { Vid = vid, Pid = pid, C = c, Keys = keys, Mapping = mapping };
    }

    /// <summary>挑出来的接口上逐个探测：是不是 VialRGB Direct，灯有几颗，键位是什么。
    /// 任何一步对不上就返回 null。</summary>
    private static Cache? Probe(HidDevice d, int vid, int pid)
    {
        try
        {
            using var io = new VialRgbIO(d.Open(), $"vialrgb-{vid:x4}-{pid:x4}");
            // Each step runs only if the previous one passed. Vial info is asked only of VIA
            // version 9 boards.
            int via = VialRgbCore.ViaVersion(io.Ask(false, 0x01));
            var vial = via == 0x09 ? VialRgbCore.VialInfo(io.Ask(true, 0xFE, 0x00)) : null;
            var info = vial != null ? VialRgbCore.RgbInfo(io.Ask(false, 0x08, 0x40)) : null;
            if (via != 0x09 || vial == null || info == null || info.Value.Proto != 1)
            { Log($"{vid:X4}:{pid:X4} 不是 VialRGB 1(VIA {via}),不接"); return null; }
            int n = VialRgbCore.LedCount(io.Ask(false, 0x08, 0x43));
            // The upper limit of 255 exists because the light index goes out as one byte in 0x08
            // 0x44.
            if (n < 10 || n > 255)
            { Log($"{vid:X4}:{pid:X4} 灯数 {n} 不在 10~255,不接"); return null; }
            var modes = io.Modes();
            if (!modes.Contains(1))
            { Log($"{vid:X4}:{pid:X4} 支持列表里没有 Direct,不接"); return null; }
            // 读灯坐标：0x08 0x44 灯号
            var leds = new VialRgbCore.Led[n];
            // One unreadable light rejects the whole board, so a partial layout is never cached.
            for (int i = 0; i < n; i++)
            {
                var led = VialRgbCore.LedInfo(io.Ask(false, 0x08, 0x44, (byte)i, 0x00));
                if (led == null) { Log($"{vid:X4}:{pid:X4} 读第 {i} 颗灯坐标失败,不接"); return null; }
                leds[i] = led.Value;
            }
            var keymap = new Dictionary<int, int>();
            foreach (var l in leds)
            {
                // A row or column of 0xFF means the light has no key. Its keycode stays unset.
                if (l.Row == 0xFF || l.Col == 0xFF) continue;
                int key = (l.Row << 8) | l.Col;
                // Each distinct key position is asked once, even if several lights share it. An
                // unreadable keycode is stored as 0.
                if (keymap.ContainsKey(key)) continue;
                keymap[key] = VialRgbCore.Keycode(io.Ask(false, 0x04, 0x00, (byte)l.Row, (byte)l.Col), l.Row, l.Col) ?? 0;
            }
            for (int i = 0; i < n; i++)
            {
                if (leds[i].Row != 0xFF && leds[i].Col != 0xFF) leds[i].Keycode = keymap[(leds[i].Row << 8) | leds[i].Col];
            }
            // If the name cannot be read, the title falls back to VID:PID.
            string product; try { product = (d.GetProductName() ?? "").Trim(); } catch { product = ""; }
            Log($"{vid:X4}:{pid:X4}「{product}」VialRGB:{n} 颗灯、{keymap.Count} 个键灯、Vial 协议 {vial.Value.Proto}、最大亮度 {info.Value.MaxV}");
            return new Cache { Product = product, Proto = vial.Value.Proto, Uid = vial.Value.Uid, MaxV = info.Value.MaxV, Leds = leds };
        }
        catch (Exception ex) { Log($"{vid:X4}:{pid:X4} 读灯位出错:{ex.Message}"); return null; }
    }
}

/// <summary>Raw HID 收发：只放行白名单里的包，问答带超时。</summary>
internal sealed class VialRgbIO : IDisposable
{
    private readonly HidStream st;
    private readonly string tag;

    public VialRgbIO(HidStream st, string tag)
    {
        this.st = st;
        this.tag = tag;
        // Each write blocks for at most 200 ms.
        st.WriteTimeout = 200;
    }

    public void Dispose()
    {
        try { st.Dispose(); } catch { }
    }

    public void Write(byte[] p)
    {
        // Every outgoing packet passes the whitelist. A rejection throws, so the link drops the
        // connection.
        if (!VialRgbCore.Allowed(p))
        {
            VialRgbGeneric.Log("[" + tag + "] 白名单拦下 " + string.Join(" ", p.Take(4).Select(x => x.ToString("x2"))));
            throw new InvalidOperationException("VialRGB 白名单拦下");
        }
        // Byte 0 is report ID 0 and the payload follows, so a payload may hold at most 32 bytes.
        var buf = new byte[33];
        Array.Copy(p, 0, buf, 1, p.Length);
        st.Write(buf);
    }

    public byte[]? Ask(bool any, params byte[] p)
    {
        Write(p);
        // Each question has a 300 ms total deadline, and each read waits only for what is left of
        // it.
        var until = DateTime.UtcNow.AddMilliseconds(300);
        var buf = new byte[Math.Max(33, st.Device.GetMaxInputReportLength())];
        while (DateTime.UtcNow < until)
        {
            st.ReadTimeout = Math.Max(1, (int)(until - DateTime.UtcNow).TotalMilliseconds);
            int got;
            try { got = st.Read(buf); } catch (TimeoutException) { break; }
            // Reports of 33 bytes or more carry a leading report ID that is skipped.
            int skip = got >= 33 ? 1 : 0;
            if (got - skip < 2) continue;
            var r = buf.Skip(skip).Take(32).ToArray();
            // With any set, every reply except one starting 07 42 is accepted. Otherwise the first
            // byte must echo the command, and for 0x08 the second byte must echo the sub-command.
            // Stale replies are read past.
            if (any ? r[0] != 0x07 || r[1] != 0x42 : r[0] == p[0] && (p[0] != 0x08 || r[1] == p[1])) return r;
        }
        return null;
    }

    /// <summary>分页读支持的模式列表，最多 8 页。</summary>
    public HashSet<int> Modes()
    {
        var set = new HashSet<int>();
        int next = 0;
        // The 8-page cap ends the loop even if a board never signals the last page.
        for (int page = 0; page < 8; page++)
        {
            // The page cursor goes low byte first, then high byte.
            var r = VialRgbCore.SupportedPage(Ask(false, 0x08, 0x42, (byte)(next & 0xFF), (byte)(next >> 8)));
            if (r == null) break;
            foreach (int m in r.Value.Item1) set.Add(m);
            if (r.Value.Item2 || r.Value.Item3 < 0) break;
            next = r.Value.Item3;
        }
        return set;
    }
}

/// <summary>VialRGB 通用接入的发送层：切 Direct、逐帧发颜色、停止时写回原模式。</summary>
internal sealed class VialRgbGenericLink : IFrameLink
{
    private readonly VialRgbGeneric.Found f;
    private readonly int n;
    private VialRgbIO? io;
    private bool active, logged;
    private byte[]? orig, prev;
    private readonly object gate = new();
    private DateTime lastTry = DateTime.MinValue, rejectedAt = DateTime.MinValue, lastFull = DateTime.MinValue;
    private int maxV = 255;
    private HashSet<int> modes = new();

    public VialRgbGenericLink(VialRgbGeneric.Found f) { this.f = f; n = f.C.Leds.Length; }

    public bool Connected => io != null;
    public string OfflineNote => "只支持插线；先关掉 Vial / 网页驱动";
    /// <summary>
    /// FrameInterval returns seconds. This converts it to whole milliseconds.
    /// </summary>
    public int FrameMs => (int)Math.Round(VialRgbCore.FrameInterval(n) * 1000);

    private void Log(string s) => VialRgbGeneric.Log($"[{f.Id}] " + s);

    private bool EnsureOpen()
    {
        if (io != null) return true;
        // After a failure, reconnecting is tried at most once per second. After a rejection, it
        // waits 30 s.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
        if ((DateTime.UtcNow - rejectedAt).TotalSeconds < 30) return false;
        lastTry = DateTime.UtcNow;
        HidStream? raw = null;
        try { raw = VialRgbGeneric.Find(f.Vid, f.Pid)?.Open(); } catch { raw = null; }
        // "Not found" is logged only once until a connect succeeds.
        if (raw == null) { if (!logged) { logged = true; Log("找不到 / 打不开 Raw HID 接口(要用有线连接)"); } return false; }
        io = new VialRgbIO(raw, f.Id);
        // A new stream must enter Direct again and send a full first frame.
        active = false; prev = null;
        try
        {
            int via = VialRgbCore.ViaVersion(io.Ask(false, 0x01));
            var info = via == 0x09 ? VialRgbCore.RgbInfo(io.Ask(false, 0x08, 0x40)) : null;
            int count = info?.Proto == 1 ? VialRgbCore.LedCount(io.Ask(false, 0x08, 0x43)) : -1;
            var vial = via == 0x09 && info != null && info.Value.Proto == 1 && count == n
                ? VialRgbCore.VialInfo(io.Ask(true, 0xFE, 0x00)) : null;
            // The board must still match the cached layout (same light count and Vial uid). On any
            // mismatch the cache is deleted so the next start re-probes, and no colour is sent.
            if (via != 0x09 || info == null || info.Value.Proto != 1 || count != n || vial == null || !vial.Value.Uid.SequenceEqual(f.C.Uid))
            { Log($"核对没过(VIA {via} / VialRGB {info?.Proto ?? -1} / 灯数 {count}≠{n} 或 Vial id 变了),删掉灯位缓存,一包颜色都不发;重启 Peldera 会重新读"); VialRgbGeneric.DropCache(f.Vid, f.Pid); rejectedAt = DateTime.UtcNow; Drop(); return false; }
            // Floor of 1 for the stored brightness maximum.
            maxV = Math.Max(1, info.Value.MaxV);
            modes = io.Modes();
            if (!modes.Contains(1)) { Log("支持列表里没有 Direct(1),不发"); rejectedAt = DateTime.UtcNow; Drop(); return false; }
            Log($"连上:{n} 颗灯 / {f.Keys.Length} 个键位,支持 {modes.Count} 个模式");
            logged = false;
            return true;
        }
        catch (Exception ex) { Log("连接时出错 " + ex.Message); Drop(); return false; }
    }

    /// <summary>
    /// orig survives Drop, so a reconnect can still restore the user's mode.
    /// </summary>
    private void Drop() { io?.Dispose(); io = null; active = false; }

    /// <summary>切进 Direct，先记下原模式。</summary>
    private bool EnterDirect()
    {
        var r = io!.Ask(false, 0x08, 0x41);
        if (r == null) { Log("读不到原模式(08 41),不切 Direct"); return false; }
        // Bytes 2–7 of the reply are the 6-byte mode state. The mode id is the first two bytes,
        // little-endian.
        var now = r.Skip(2).Take(6).ToArray();
        int nowMode = now[0] | (now[1] << 8);
        if (nowMode == 1 && orig != null)
            Log("键盘已经在 Direct(上次没写回就断开了?),沿用之前记下的原模式");    // 不能覆盖 orig：它才是用户选着的那个模式
        else
        {
            if (nowMode == 1) Log("键盘本来就在 Direct,停止时也只能写回 Direct");
            orig = now;
        }
        io.Write(VialRgbCore.EnterDirect(orig, maxV));
        active = true;
        // Forces the next frame to be sent in full.
        prev = null;
        Log($"原模式 {string.Join(" ", orig.Select(x => x.ToString("x2")))},切到 VialRGB Direct(只写内存)");
        return true;
    }

    /// <summary>停止时把模式写回去。</summary>
    private void Restore()
    {
        if (!active || io == null || orig == null) return;
        // Cleared before writing, so a failed restore is not retried on the next Release.
        active = false;
        try
        {
            foreach (var p in VialRgbCore.Restore(orig, modes)) io.Write(p);
            var ret = io.Ask(false, 0x08, 0x41);
            var back = ret?.Skip(2).Take(6).ToArray();
            // A read-back mismatch is only logged.
            Log(back != null && back.SequenceEqual(orig) ? "已写回原模式,读回核对一致" : "写回原模式后读回对不上");
        }
        catch { Drop(); }
    }

    public bool Send(byte[] rgb)
    {
        lock (gate)
        {
            if (!EnsureOpen()) return false;
            try
            {
                if (!active && !EnterDirect()) return false;
                var want = new byte[n * 3];
                for (int i = 0; i < n; i++)
                {
                    int s = f.Mapping[i];
                    // Light i takes slot Mapping[i] of the frame, e.g. slot 4 copies rgb[12..14].
                    // A negative or out-of-range slot leaves the light black.
                    if (s >= 0 && (s + 1) * 3 <= rgb.Length) Array.Copy(rgb, s * 3, want, i * 3, 3);
                }
                // A full frame goes out when there is no previous frame or more than 1 s has
                // passed. Otherwise only changes against prev are sent.
                bool full = prev == null || (DateTime.UtcNow - lastFull).TotalSeconds > 1;
                if (full) lastFull = DateTime.UtcNow;
                foreach (var p in VialRgbCore.DirectPackets(want, full ? null : prev, maxV)) io!.Write(p);
                prev = want;
                return true;
            }
            catch { Log("发送失败,断开重连"); Drop(); return false; }
        }
    }

    /// <summary>
    /// Release restores the mode but keeps the stream open. Reset also closes it.
    /// </summary>
    public void Release() { lock (gate) Restore(); }
    public void Reset() { lock (gate) { Restore(); Drop(); } }
}
