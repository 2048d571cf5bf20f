namespace DeviceBattery;

/// <summary>FL980 keyboard map, calibration guard and presence check by the model the device reports.</summary>
internal static class FL980
{
    static readonly (KeySlot[] Keys, int Leds, (int Control, int LedNode)[] Links) raw = UnitMap.Load("fl980_map.json");
    public static readonly (KeySlot[] Keys, (int Control, int LedNode)[] Links) Map = (raw.Keys, raw.Links);

    /// <summary>Trust imported calibration only if it cannot collapse the keyboard into fewer footprints:
    /// reject too many LEDs crowding onto Space (44) or Enter (40).</summary>
    public static bool CalibrationUsable(System.Collections.Generic.IReadOnlyDictionary<int, int> cal)
        => cal == null
           || (cal.Values.Count(c => c == 44) <= 7 && cal.Values.Count(c => c == 40) <= 2);

    /// <summary>Checks the PgDn18 map entry and the calibration crowding guard.</summary>
    public static string SelfTest()
    {
        if (!Map.Keys.Any(k => k.Slot == 18 && k.Code == 78)) throw new System.Exception("FL980 official PgDn18 missing");
        // Seven LEDs on Space and two on Enter sit exactly at the limits and must still pass.
        Dictionary<int, int> truncated = Enumerable.Range(113, 7).ToDictionary(x => x, _ => 44); truncated[79] = 40; truncated[80] = 40;
        if (!CalibrationUsable(truncated)) throw new System.Exception("FL980 valid multi-LED calibration rejected");
        // An eighth Space LED crosses the limit of 7.
        truncated[18] = 44; // Space alias
        if (CalibrationUsable(truncated)) throw new System.Exception("FL980 excessive Space alias accepted");
        // With Space back at 7, a third Enter LED crosses the limit of 2.
        truncated.Remove(18); truncated[78] = 40; // Enter alias
        if (CalibrationUsable(truncated)) throw new System.Exception("FL980 excessive Enter alias accepted");
        return "FL980 PgDn18 official map and corrupt calibration duplicate-group guard passed";
    }

    public static bool Present(int vid, int pid)
    {
        // Diag runs before the null check so that misses are logged too. The board counts only if
        // the reported model contains K220. When no model could be read, only VID 0x0416 is
        // accepted.
        try { var d = CMK87.Find(vid, pid); FLModel.Diag(vid, pid, d); if (d == null) return false; var m = FLModel.Of(d); return m != null ? m.Contains("K220") : vid == 0x0416; } catch { return false; }
    }
}

/// <summary>Device name over the open interface: cmd 13, the answer ASCII at offset 6. Results and failures
/// are cached per device path.</summary>
internal static class FLModel
{
    static readonly System.Collections.Generic.Dictionary<string, string> cache = new();
    static readonly System.Collections.Generic.Dictionary<string, System.DateTime> failedAt = new();
    // The discovery trace logs changes only.
    static readonly System.Collections.Generic.HashSet<string> logged = new();

    public static string Of(HidSharp.HidDevice d)
    {
        lock (cache)
        {
            // The lock is released before any device I/O, so a slow probe does not block other
            // cache lookups.
            if (cache.TryGetValue(d.DevicePath, out var c)) return c;
            // A failed probe is not asked again inside ten seconds.
            if (failedAt.TryGetValue(d.DevicePath, out var f) && (System.DateTime.Now - f).TotalSeconds < 10) return null;
        }
        try
        {
            using var h = d.Open();
            // Short timeouts keep a silent interface from stalling discovery.
            h.WriteTimeout = 200; h.ReadTimeout = 100;
            h.Write(Cmk87Link.Packet(0x0D, 0, 0, System.Array.Empty<byte>(), 0, -1));
            var buf = new byte[65];
            // Up to five reads, so reports unrelated to the reply are skipped.
            for (int n = 0; n < 5; n++)
            {
                int r = h.Read(buf);
                // A reply must echo command 0x0D at byte 1 and carry zero at byte 4. The name runs
                // from byte 6 to the first NUL.
                if (r > 7 && buf[1] == 0x0D && buf[4] == 0)
                {
                    var s = System.Text.Encoding.ASCII.GetString(buf, 6, r - 6).Split('\0')[0];
                    // A successful model is cached for the life of the process and never probed
                    // again.
                    lock (cache) cache[d.DevicePath] = s;
                    Log($"{d.VendorID:X4}:{d.ProductID:X4} 型号 {s}");
                    return s;
                }
            }
            Log($"{d.VendorID:X4}:{d.ProductID:X4} 读型号没有回包");
        }
        catch (System.Exception e) { Log($"{d.VendorID:X4}:{d.ProductID:X4} 读型号出错:{e.Message}"); }
        // Failure is remembered too, so an unanswering device isn't probed again on every pass.
        lock (cache) failedAt[d.DevicePath] = System.DateTime.Now;
        return null;
    }

    /// <summary>One line when something new appears in the HID bus, then one per visible interface when a
    /// named product is not bound. Shows whether a 0x0416 interface is visible but refusing us, or simply not there.</summary>
    public static void Diag(int vid, int pid, HidSharp.HidDevice found)
    {
        try
        {
            // Each distinct set of 0x0416 product IDs is logged once.
            var ids = string.Join(" ", HidSharp.DeviceList.Local.GetHidDevices(0x0416).Select(d => $"0416:{d.ProductID:X4}").Distinct());
            lock (logged) if (ids.Length > 0 && logged.Add("ids " + ids)) Log($"插着的新唐 / 腹灵设备:{ids}");

            var all = HidSharp.DeviceList.Local.GetHidDevices(vid, pid).ToArray();
            if (all.Length == 0) return;
            // One line per interface set at most once.
            var key = $"{vid:X4}:{pid:X4}:{found != null}:{all.Length}";
            // The key includes whether the interface was found and how many interfaces exist, so a
            // change in either logs the interfaces again.
            lock (logged) { if (!logged.Add(key)) return; }

            Log($"{vid:X4}:{pid:X4} 共 {all.Length} 个接口,灯光接口{(found != null ? "找到了" : "没找到")}");
            foreach (var d in all)
            {
                // Each field is read on its own so that one failing call does not lose the others.
                string usages = "?"; try { usages = string.Join(",", d.GetReportDescriptor().DeviceItems.SelectMany(i => i.Usages.GetAllValues()).Select(u => u.ToString("X8"))); } catch (System.Exception e) { usages = "读描述符出错 " + e.Message; }
                string len = "?"; try { len = $"in {d.GetMaxInputReportLength()} out {d.GetMaxOutputReportLength()} feat {d.GetMaxFeatureReportLength()}"; } catch { }
                string name = ""; try { name = d.GetProductName(); } catch { }
                Log($"  「{name}」 {len} usage {usages}");
            }
        }
        catch { }
    }

    static void Log(string s)
    {
        // Logging failures are swallowed so that logging never breaks discovery.
        try { var d = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Peldera"); System.IO.Directory.CreateDirectory(d); System.IO.File.AppendAllText(System.IO.Path.Combine(d, "lights.log"), $"[{System.DateTime.Now:MM-dd HH:mm:ss}] [腹灵] {s}\n"); } catch { }
    }
}

/// <summary>Alpha75 HE lighting protocol: 65-byte packets, a 384-byte key map of 128 three-byte entries.</summary>
internal static class FlAlpha
{
    public const int Vid = 0x19F5;
    /// <summary>128 LEDs x 3 bytes.</summary>
    public const int Bytes = 384;
    public const int Chunk = 56;
    /// <summary>Builds one 65-byte packet, or null if the command or range is not allowed.</summary>
    public static byte[] Pkt(byte cmd, int len, int off, byte[] data = null, int dataOff = 0, int ddMax = Bytes)
    {
        // Only commands 3, 7 and 0xDD can be built.
        if (!Allowed.Contains(cmd)) return null;
        var b = new byte[65]; b[1] = 0x55; b[2] = cmd;
        // Command 3 carries a fixed 0x20 length and no offset or data.
        if (cmd == 3) { b[5] = 0x20; }
        else
        {
            // Length must be 1..56 and the span must end within 384 bytes. For 0xDD the span is
            // also limited by ddMax.
            if (len < 1 || len > Chunk || off < 0 || off + len > (cmd == 0xDD ? System.Math.Min(ddMax, Bytes) : Bytes)) return null;
            // The offset is little-endian across bytes 6–7.
            b[5] = (byte)len; b[6] = (byte)(off & 0xFF); b[7] = (byte)(off >> 8);
            // Only 0xDD carries a payload, placed from byte 9. Any other command given data is
            // refused.
            if (cmd == 0xDD)
            {
                if (data == null || dataOff + len > data.Length) return null;
                System.Array.Copy(data, dataOff, b, 9, len);
            }
            else if (data != null) return null;
        }
        // Byte 4 is the low byte of the sum of bytes 5..64. Length 56 at offset 0x100 sums 56+0+1,
        // giving 0x39.
        int sum = 0; for (int i = 5; i < 65; i++) sum += b[i]; b[4] = (byte)(sum & 0xFF); return b;
    }
    /// <summary>Raw key-map entry (type, code1, code2) → key code; a single modifier bit maps to 0xE0 + bit.</summary>
    public static int? Code(byte ty, byte c1, byte c2)
    {
        // With code1 zero, code2 is the key code. Both zero means an empty entry.
        if (c1 == 0) return c2 != 0 ? c2 : null;
        if (c1 == 0xFF) { if (ty == 0xF0 || (ty == 0x10 && c2 == 0)) return 0xFF; }
        // A single set bit is a modifier. 0x04 is bit 2, which maps to 0xE2.
        if (ty == 0x10 && c2 == 0 && (c1 & (c1 - 1)) == 0) return 0xE0 + System.Numerics.BitOperations.TrailingZeroCount(c1);
        return null;
    }

    /// <summary>Key map: 128 entries of (type, code1, code2), grouped by key code into LED indexes in LED order.
    /// Null if the answer doesn't look like a table.</summary>
    public static System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<int>> LedTable(byte[] km, KeySlot[] keys)
    {
        if (km.Length < Bytes) return null;
        var t = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<int>>();
        for (int i = 0; i < 128; i++) { var code = Code(km[i * 3], km[i * 3 + 1], km[i * 3 + 2]); if (code.HasValue) { if (!t.TryGetValue(code.Value, out var l)) t[code.Value] = l = new(); l.Add(i); } }
        // Type-0x10 entries first, then the rest.
        foreach (var k in t.Keys.ToList()) t[k] = t[k].Where(i => km[i * 3] == 0x10).Concat(t[k].Where(i => km[i * 3] != 0x10)).ToList();
        int resolved = keys.Count(k => t.ContainsKey(k.Code));
        // The table needs key code 41 and at least half the keys resolved. With 87 keys that means
        // 43, otherwise null and Permute falls back to one LED per slot.
        if (!t.ContainsKey(41) || resolved < keys.Length / 2) return null;
        return t;
    }

    /// <summary>Slot → LED indexes. Without a table every slot drives its own LED; slots no key claims
    /// keep their own LED when it is unused.</summary>
    public static int[][] Permute(System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<int>> t, KeySlot[] keys)
    {
        if (t == null) return System.Linq.Enumerable.Range(0, 128).Select(v => new[] { v }).ToArray();
        var r = new int[128][]; var used = new System.Collections.Generic.HashSet<int>();
        foreach (var k in keys)
        {
            // The first key on a slot wins. LEDs already given to an earlier key are not reused,
            // so a key can end up with none.
            if (k.Slot < 0 || k.Slot >= 128 || r[k.Slot] != null || !t.TryGetValue(k.Code, out var l)) continue;
            r[k.Slot] = l.Where(m => !used.Contains(m)).ToArray(); used.UnionWith(r[k.Slot]);
        }
        // A slot keeps its own LED only when that LED is unclaimed and no mapped key owns the
        // slot.
        for (int v = 0; v < 128; v++)
            if ((r[v] == null || r[v].Length == 0) && !used.Contains(v) && !keys.Any(k => k.Slot == v && t.ContainsKey(k.Code))) { r[v] = new[] { v }; used.Add(v); }
        // Unfilled slots become empty arrays, never null.
        return r.Select(x => x ?? System.Array.Empty<int>()).ToArray();
    }
    public static readonly int[] Pids = { 0xFB84, 0xFB93 };
    /// <summary>
    /// Pids and Map must stay above Boards, which reads both during static initialisation.
    /// </summary>
    public static readonly (KeySlot[] Keys, int Leds, (int Control, int LedNode)[] Links) Map = UnitMap.Load("alpha75he_map.json");
    public static readonly System.Collections.Generic.HashSet<byte> Allowed = new() { 3, 7, 0xDD };
    /// <summary>
    /// Only the first PID keeps the plain id, so the other boards get distinct ids while sharing
    /// one settings prefix.
    /// </summary>
    public static readonly Board[] Boards = Pids.Select((pid, i) => new Board
    {
        Id = i == 0 ? "fl-alpha75he" : $"fl-alpha75he-{pid:x4}",
        Title = "Alpha75 HE", P = "lights.fl-alpha75he.",
        DeviceTag = $"VID_19F5&PID_{pid:X4}",
        Keys = Map.Keys, Leds = 128,
        MakeLink = () => new FlAlphaLink(pid),
        Present = () => Present(pid),
    }).ToArray();
    public static bool Present(int pid)
    {
        // The cheap VID/PID check runs before the interface search.
        try { return HidFind.Present(Vid, pid) && Find(pid, Vid) != null; } catch { return false; }
    }
    /// <summary>Search by exact usage, then by report length 65.</summary>
    public static HidSharp.HidDevice Find(int pid, int vid = Vid)
        => HidFind.Find(vid, pid, usage: 0x10000)
        ?? HidFind.Find(vid, pid, where: d => d.GetMaxInputReportLength() == 65);
}

/// <summary>赤暴 HW108 — 128 LEDs driven through the FlAlpha link, found by usage 0x10000 and 64-byte
/// input/output reports with no report ID.</summary>
internal static class ReadsonHw108
{
    public const int Vid = 0x258A, Pid = 0x49; // exact 258A:0049 HW108
    public const string Tag = "readson-hw108";
    public static bool InterfaceAllowed(uint usage, int input, int output, int feature)
        => usage == 0x10000 && input == 64 && output == 64 && feature == 0;
    /// <summary>HidSharp report lengths include the report ID byte, so one is taken off before the check.</summary>
    public static HidSharp.HidDevice Find() => HidFind.Find(Vid, Pid, 0x10000, 65, null,
        d => { try { var r = d.GetReportDescriptor(); return InterfaceAllowed(0x10000, d.GetMaxInputReportLength() - 1, d.GetMaxOutputReportLength() - 1, d.GetMaxFeatureReportLength())
            && r.InputReports.Any(x => x.ReportID == 0 && x.Length == 65) && r.OutputReports.Any(x => x.ReportID == 0 && x.Length == 65); } catch { return false; } });
    public static bool Present()
    {
        try { return HidFind.Present(Vid, Pid) && Find() != null; } catch { return false; }
    }
    /// <summary>
    /// Map must stay above Board, which reads it during static initialisation.
    /// </summary>
    public static readonly (KeySlot[] Keys, int Leds, (int Control, int LedNode)[] Links) Map = UnitMap.Load("hw108_map.json");
    public static readonly Board Board = new()
    {
        Id = Tag, Title = "赤暴 HW108", P = "lights.readson-hw108.",
        DeviceTag = $"VID_{Vid:X4}&PID_{Pid:X4}",
        Keys = Map.Keys, Leds = 128, MakeLink = () => new FlAlphaLink(Tag, Map.Keys, Find), Present = Present,
    };
}
