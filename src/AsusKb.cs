/*
 * Describes ASUS per-key RGB keyboards, both wired and through the 2.4G receiver, and builds the
 * HID frames that light them. Each PID in the Models table becomes a Board in Boards, and the
 * receiver board is appended last. A Board's MakeLink hands AsusKbLink the slots to push (with
 * underglow removed), the slot-to-LED remap and the underglow blend sources. Packets splits a
 * per-slot rgb array into C0 81 frames, and the Allowed family checks that a frame has exactly the
 * expected shape. Receiver identity is asked with 01 A0 and cached per device path under omniLock.
 */
using System.IO;
using System.Text.Json.Nodes;
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// ROG AZOTH / FALCHION ACE HFX / 游侠系列的 per-key RGB。
/// 0xC0 0x81 帧，有线 64 字节、每包 15 个 key；2.4G 接收器 63 字节、每包 14 个 key。
/// </summary>
internal static class AsusKb
{
    /// <summary>
    /// A frame is a 4-byte header plus 4 bytes per key, so 15 keys fill the 64-byte wired frame (4
    /// + 15×4 = 64); 126 is also the default Slots.
    /// </summary>
    public const int Vid = 0x0B05, PerPacket = 15, MaxLeds = 126;
    public const uint Usage = 0xFF00_0001;

    /// <summary>默认说明。</summary>
    public const string Hint = "只支持插线；先退出 Armoury Crate。停止后要拔插一下 USB，键盘才会回到原来的灯效";

    /// <summary>2.4G 时的说明。</summary>
    public const string OmniHint = "2.4G 要插 ROG Omni 接收器；先退出 Armoury Crate。停止后键盘停在最后一帧，拔插接收器也不会变，把键盘拨一次有线档再拨回 2.4G（或关机再开）才回到原来的灯效";

    /// <summary>
    /// HintFor compares against this id exactly, while the Omni log lines use it as their target.
    /// </summary>
    public const string OmniId = "asus-azoth-omni";
    /// <summary>
    /// The same layout with 14 keys takes 60 bytes, and the rest of the 63-byte frame must stay
    /// zero.
    /// </summary>
    public const int OmniPid = 0x1ACE, OmniPerPacket = 14, OmniLen = 63;

    /// <summary>地图里没写 maxLed 时 LED 号的上限。</summary>
    public const int Scope2MaxLed = 180;

    /// <summary>这个 id 对应的说明文字：2.4G 用 OmniHint，型号自带说明的用它自己的，其余用默认。</summary>
    public static string HintFor(string id)
        => id == OmniId ? OmniHint
         : Models.FirstOrDefault(m => id.StartsWith(m.Id) && m.Hint is not null)?.Hint ?? Hint;

    /// <summary>这台键盘的地图里有没有底灯槽位。</summary>
    public static bool HasUnderglow(string id) => underModels.Value.Any(id.StartsWith);

    /// <summary>设备列表里这一台是不是上表里的型号（前缀匹配）。</summary>
    public static bool Is(string id) => Models.Any(m => id.StartsWith(m.Id));

    /// <summary>2.4G 接收器上指定 usage / report id 的接口。</summary>
    public static HidDevice? OmniFind(uint usage, byte rid)
    {
        // Any exception while enumerating counts as "no receiver" rather than propagating. The
        // 64-byte output floor matches OmniLen plus a report id byte.
        try
        {
            return HidFind.Find(Vid, OmniPid, usage: usage, reportId: rid,
                where: d => d.GetMaxOutputReportLength() >= 64);
        }
        catch { return null; }
    }

    /// <summary>向 2.4G 接收器发 01 A0，返回后面连着的键盘 PID（读不到回 null）。</summary>
    private static int? OmniQueryPid(HidDevice d)
    {
        try
        {
            // If the receiver cannot be opened, the result is null, which OmniIsAzoth treats as
            // "unknown" and retries later.
            if (!d.TryOpen(out HidStream? s)) return null;
            using (s)
            {
                s.ReadTimeout = 400; s.WriteTimeout = 300;
                // The request is sized to the device's own maximum output length. Byte 0 carries
                // report id 0x01, the id OmniIsAzoth searches for.
                var req = new byte[d.GetMaxOutputReportLength()];
                req[0] = 0x01; req[1] = 0xA0;
                s.Write(req);
                var resp = new byte[Math.Max(65, d.GetMaxInputReportLength())];
                // Unrelated input reports may arrive first, so reads repeat until one echoes 01 A0
                // or 400 ms pass.
                var until = DateTime.UtcNow.AddMilliseconds(400);
                while (DateTime.UtcNow < until)
                {
                    int n;
                    try { n = s.Read(resp, 0, resp.Length); }
                    catch (TimeoutException) { return null; }
                    // The PID is resp[6] as the high byte and resp[5]−2 as the low byte, wrapped
                    // to a byte. For example, resp[5]=0x85 and resp[6]=0x1A give 0x1A83.
                    if (n > 6 && resp[0] == 0x01 && resp[1] == 0xA0) return resp[6] << 8 | (byte)(resp[5] - 2);
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// 现在的接收器后面挂的是不是 AZOTH。
    /// 辨认不出（接收器没回包）返回 false 但不写缓存、隔 5 秒再试。
    /// </summary>
    public static bool OmniIsAzoth(bool fresh = false, bool x = false, bool fal = false, bool s96 = false, Action<int>? seen = null)
    {
        // The flags are tested in order x, fal, s96. If none is set, the AZOTH PID set is used.
        var want = x ? OmniXPids : fal ? OmniFalPids : s96 ? S96Pids : OmniKbPids;
        // Identity is queried on the FF02_0001 / report 0x01 interface. OmniBoard.Present checks
        // the push interface (Usage, report 0x02) separately.
        var d = OmniFind(0xFF02_0001, 0x01);
        if (d == null) return false;
        lock (omniLock)
        {
            // A cached answer returns without any HID I/O, but it is still reported through seen.
            if (!fresh && omniSeen.TryGetValue(d.DevicePath, out int was)) { seen?.Invoke(was); return want.Contains(was); }
            // 上次没读到回包：5 秒内不再问
            if (!fresh && DateTime.UtcNow < omniRetryAt) return false;
            // The query runs inside the lock, so concurrent callers never send A0 at the same time
            // and the second one finds the cache filled.
            int? pid = OmniQueryPid(d);
            if (pid == null)
            {
                // Only a failed query sets the back-off. Passing fresh=true skips both the cache
                // and the back-off.
                omniRetryAt = DateTime.UtcNow.AddSeconds(5);
                // The warning is logged only while this receiver path has never answered, so
                // repeated failures stay quiet after a success.
                if (!omniSeen.ContainsKey(d.DevicePath)) AsusKbLink.LogTo(OmniId, "Omni 接收器 A0 没回包,读不到后面连的是什么设备,先不当 AZOTH");
                return false;
            }
            // A log line is written only for a new path or a changed PID, so a keyboard swapped
            // behind the same receiver is logged again.
            if (!omniSeen.TryGetValue(d.DevicePath, out int old) || old != pid.Value)
                AsusKbLink.LogTo(OmniId, $"Omni 接收器后面连的是 0B05:{pid.Value:X4}" + (OmniKbPids.Contains(pid.Value) ? pid.Value == 0x1DA2 ? "(ROG 夜魔 Extreme 20 周年版)" : "(ROG AZOTH)" : ",不是 AZOTH,不推"));
            omniSeen[d.DevicePath] = pid.Value;
            seen?.Invoke(pid.Value);
            return want.Contains(pid.Value);
        }
    }

    /// <summary>2.4G 帧的白名单：只放 C0 81、数目在 1..14、槽位都在 AzLeds 里、其余字节为 0 的包。</summary>
    public static bool OmniAllowed(byte[] p, bool x = false, bool fal = false, bool s96 = false)
    {
        // This uses the same flag precedence as OmniIsAzoth.
        var allowed = x ? azXSet : fal ? falSet : s96 ? s96Set : azSet;
        // Byte 2 is the key count, which must be 1–14, and byte 3 must be zero.
        if (p.Length != OmniLen || p[0] != 0xC0 || p[1] != 0x81 || p[3] != 0 || p[2] < 1 || p[2] > OmniPerPacket) return false;
        // Only the LED byte of each entry is checked; for example, a count of 2 checks p[4] and
        // p[8]. Color bytes are free.
        for (int i = 0; i < p[2]; i++) if (!allowed.Contains(p[4 + i * 4])) return false;
        // Everything after the last entry must be zero. With a count of 14 this checks bytes
        // 60–62.
        for (int i = 4 + p[2] * 4; i < OmniLen; i++) if (p[i] != 0) return false;
        return true;
    }

    /// <summary>插线的键盘：能写 65 字节输出报告的那个接口。</summary>
    public static HidDevice? Find(int pid)
    {
        try
        {
            // The wired interface needs 65-byte output reports, one byte more than the receiver's
            // threshold.
            return HidFind.Find(Vid, pid, usage: Usage,
                where: d => d.GetMaxOutputReportLength() >= 65);
        }
        catch { return null; }
    }

    /// <summary>要推的槽位：按键 + 校准 + 额外槽位，限定在 [0, slots)，去重排序。</summary>
    public static int[] Used(string id, KeySlot[] keys, int[] more, int slots = 126)
    {
        // When there is no saved calibration for this id, only the key slots, the calibrated slots
        // and more contribute.
        var cal = Calibration.Load(id);
        // The result is the union of drawn slots, calibration keys, calibrated slots and extra
        // slots, kept inside [0, slots), deduplicated and sorted ascending. With slots=126,
        // entries 126 and 127 are dropped.
        return [.. keys.Select(k => k.Slot).Concat(cal?.Keys ?? Enumerable.Empty<int>()).Concat(Calibration.Apply(id, keys).Select(k => k.Slot)).Concat(more).Where(s => s >= 0 && s < slots).Distinct().Order()];
    }

    /// <summary>地图资源里的 ledMap（槽位 → 实际 LED，缺省 = 槽位号本身）。</summary>
    public static Dictionary<int, int> LoadLeds(string resource)
    {
        var map = new Dictionary<int, int>();
        // Any malformed resource, such as a missing keys array or a non-integer slot, clears the
        // map, so callers get either a complete remap or none. Packets then sends raw slot
        // numbers.
        try
        {
            using Stream? s = KeyMap.Resource(resource);
            if (s is null) return map;
            var root = JsonNode.Parse(s)!;
            // When maxLed is absent, LEDs up to 180 are accepted.
            int max = root["maxLed"]?.GetValue<int>() ?? Scope2MaxLed;
            var keys = root["keys"]!.AsArray(); var ug = root["underglow"]?.AsArray() ?? new JsonArray()
            ;
            // Underglow entries are remapped just like keys.
            foreach (var k in keys.Concat(ug))
            {
                int slot = k!["slot"]!.GetValue<int>(), led = k["led"]?.GetValue<int>() ?? slot;
                // Identity pairs are not stored, and out-of-range pairs are ignored. For example,
                // slot 5 with led 200 is dropped under the default 180.
                if (led != slot && slot is >= 0 and < 128 && led >= 0 && led <= max) map[slot] = led;
            }
        }
        catch { map.Clear(); }
        return map;
    }

    /// <summary>地图资源里的底灯槽位，按 LED 号排序。</summary>
    public static int[] LoadUnder(string resource)
    {
        try
        {
            using Stream? s = KeyMap.Resource(resource);
            // A missing resource means no underglow, which also keeps the model out of
            // underModels.
            if (s is null) return [];
            var ug = JsonNode.Parse(s)!["underglow"]?.AsArray();
            // Entries without led sort by their slot number. UnderSources places the returned
            // order from left to right.
            return ug == null ? [] : [.. ug.Select(n => (s: n!["slot"]!.GetValue<int>(), led: n["led"]?.GetValue<int>() ?? n["slot"]!.GetValue<int>())).Where(x => x.s is >= 0 and < 128).OrderBy(x => x.led).Select(x => x.s)];
        }
        catch { return []; }
    }

    /// <summary>
    /// 每个底灯沿键盘底边均匀排开，取离它最近的 3 个按键，按距离加权（权重和为 1）混出它的颜色。
    /// </summary>
    public static Dictionary<int, (int, double)[]> UnderSources(int[] under, KeySlot[] keys)
    {
        var res = new Dictionary<int, (int, double)[]>();
        // Empty input gives an empty dictionary, and the Boards code then passes null instead.
        if (keys is null || keys.Length == 0 || under.Length == 0) return res;
        double[] hs = [.. keys.Select(k => k.Rect.Height).OrderBy(h => h)];
        // The upper median key height, at least 1, is the distance unit u. For heights {40, 40,
        // 60, 80} it picks 60.
        double u = Math.Max(1, hs[hs.Length / 2]);
        double left = keys.Min(k => k.Rect.Left), right = keys.Max(k => k.Rect.Right), bot = keys.Max(k => k.Rect.Bottom);
        for (int i = 0; i < under.Length; i++)
        {
            // Point i sits at the centre of its equal share of the key span, 0.6u below the lowest
            // key edge. Four lights over 0–400 land at x = 50, 150, 250 and 350.
            double px = left + (right - left) * (i + 0.5) / under.Length, py = bot + 0.6 * u;
            // Vertical distance is stretched by 1.3, so keys beside the point outrank keys above
            // it at the same raw distance.
            var ws = keys.Select(k => (k.Slot, d: Math.Sqrt(Math.Pow(k.Rect.Left + k.Rect.Width / 2f - px, 2) + Math.Pow((k.Rect.Top + k.Rect.Height / 2f - py) * 1.3, 2))))
                .OrderBy(x => x.d).Take(3).Select(x => (x.Slot, w: 1 / Math.Pow(x.d / u + 0.3, 2))).ToArray();
            // The weights are 1/(d/u+0.3)² and always positive, so the sum is never zero. A key at
            // d=0 weighs about 11.1, one at d=u about 0.59. With fewer than three keys, all of
            // them are used.
            double sum = ws.Sum(x => x.w);
            res[under[i]] = [.. ws.Select(x => (x.Slot, x.w / sum))];
        }
        return res;
    }

    public static bool Allowed(byte[] p)
    {
        // Unlike OmniAllowed, LED bytes are not checked against a set, only the count (1–15) and
        // the zero tail.
        if (p.Length != 64 || p[0] != 0xC0 || p[1] != 0x81 || p[3] != 0 || p[2] < 1 || p[2] > PerPacket) return false;
        // With a count of 15 the loop starts at 64 and checks nothing.
        for (int i = 4 + p[2] * 4; i < 64; i++) if (p[i] != 0) return false;
        return true;
    }

    /// <summary>样式 B：数目字节是剩下的总数（可超过每包数），包里没用到的位置填 FF 00 00 00。</summary>
    public static bool AllowedB(byte[] p)
    {
        // In style B, byte 2 may exceed 15, because it counts slots remaining across all later
        // packets.
        if (p.Length != 64 || p[0] != 0xC0 || p[1] != 0x81 || p[3] != 0 || p[2] < 1) return false;
        // Only positions past the count in this packet must be FF 00 00 00. A count of 3 checks
        // positions 3–14, and a count of 15 or more checks none.
        for (int i = Math.Min(PerPacket, (int)p[2]); i < PerPacket; i++)
            if (p[4 + i * 4] != 0xFF || p[5 + i * 4] != 0 || p[6 + i * 4] != 0 || p[7 + i * 4] != 0) return false;
        return true;
    }

    /// <summary>分包：每包 per 个槽位，颜色从按槽位排的 rgb 数组里取，槽位可经 ledOf 换成实际 LED。</summary>
    public static List<byte[]> Packets(int[] lights, byte[] rgb, int per = PerPacket, int len = 64,
        IReadOnlyDictionary<int, int>? ledOf = null, bool styleB = false)
    {
        var res = new List<byte[]>();
        for (int i = 0; i < lights.Length; i += per)
        {
            // The last packet may be partial. For example, 32 lights with per=15 give packets of
            // 15, 15 and 2.
            int c = Math.Min(per, lights.Length - i);
            var p = new byte[len];
            p[0] = 0xC0; p[1] = 0x81;
            // Style B writes the remaining total, capped at 255, so the same 32 lights give counts
            // 32, 17 and 2.
            p[2] = (byte)(styleB ? Math.Min(0xFF, lights.Length - i) : c);
            // Unused positions get an FF LED byte with zero color, the shape AllowedB requires.
            if (styleB) for (int k = c; k < per; k++) p[4 + k * 4] = 0xFF;
            for (int k = 0; k < c; k++)
            {
                int s = lights[i + k];
                // The LED byte is the remapped LED when ledOf has the slot, otherwise the slot
                // itself, truncated to a byte.
                p[4 + k * 4] = (byte)(ledOf != null && ledOf.TryGetValue(s, out int led) ? led : s);
                // A slot beyond the rgb array is sent black instead of throwing.
                if (rgb.Length >= (s + 1) * 3) { p[5 + k * 4] = rgb[s * 3]; p[6 + k * 4] = rgb[s * 3 + 1]; p[7 + k * 4] = rgb[s * 3 + 2]; }
            }
            res.Add(p);
        }
        return res;
    }

    /// <summary>
    /// The first PID in Pids keeps the bare Id. More lists extra slots to push, Slots bounds pushed
    /// slots, and Names overrides Title per PID.
    /// </summary>
    public sealed record Model(string Id, string Title, int[] Pids, string Map, int[] More,
        int Slots = 126, bool StyleB = false, string? Hint = null, Dictionary<int, string>? Names = null);

    /// <summary>
    /// Boards is built from this array during static initialization, so it must stay declared above
    /// Boards.
    /// </summary>
    public static readonly Model[] Models =
    [
        new("asus-azoth", "ROG AZOTH", [0x1A83, 0x1DA2], "asus_azoth_map.json", [12, 99],
            Names: new() { [0x1DA2] = "ROG 夜魔 Extreme 20 周年版 · 测试" }),
        new("asus-falchion-hfx", "ROG FALCHION ACE HFX", [0x1B7E], "asus_falchion_hfx_map.json", [12, 99]),
        new("asus-scope2", "ROG 游侠2 · 测试", [0x1AB5, 0x1AB3], "asus_scope2_map.json", [12, 107], 128),
        new("asus-scope-tkl", "华硕 ROG 游侠 NX TKL · 测试", [0x190C, 0x19D0, 0x1954, 0x1A05], "asus_scope_tkl_map.json", [12, 107], 128,
            Hint: "只支持插线；停止后要拔插一次才回原灯效；先退出 Armoury Crate"),
    ];

    /// <summary>地图里有底灯的型号 id。</summary>
    private static readonly Lazy<string[]> underModels = new(() => [.. Models.Where(m => LoadUnder(m.Map).Length > 0).Select(m => m.Id)]);

    /// <summary>2.4G 接收器后面可能连着、要推的键盘 PID。</summary>
    public static readonly HashSet<int> OmniKbPids = [0x1A83, 0x1DA2];

    /// <summary>2.4G 下允许写的 LED。</summary>
    public static readonly int[] AzLeds = [0, 8, 16, 24, 32, 40, 48, 56, 64, 72, 80, 88, 96,
        1, 9, 17, 25, 33, 41, 49, 57, 65, 73, 81, 89, 97, 105, 121,
        2, 10, 18, 26, 34, 42, 50, 58, 66, 74, 82, 90, 98, 106, 122,
        3, 11, 19, 27, 35, 43, 51, 59, 67, 75, 83, 91, 99, 107, 123,
        4, 12, 20, 28, 36, 44, 52, 60, 68, 76, 84, 92, 100, 116, 124,
        5, 13, 21, 53, 85, 93, 101, 109, 117, 125];

    /// <summary>
    /// This set gates both OmniAllowed and the slot list of OmniBoard's link.
    /// </summary>
    private static readonly HashSet<int> azSet = [.. AzLeds];

    // The receiver lines below (夜魔 X, 魔导士 RX 矮光轴, 游侠2 98 无线) have no model in Models yet: their
    // PID sets are empty, so the receiver never counts as one of them, and their LED whitelists
    // start from the AZOTH set.
    public static readonly HashSet<int> OmniXPids = [], OmniFalPids = [], S96Pids = [];
    public static readonly int[] AzXLeds = AzLeds, FalLeds = AzLeds, S96Slots = AzLeds;
    private static readonly HashSet<int> azXSet = [.. AzXLeds], falSet = [.. FalLeds], s96Set = [.. S96Slots];

    /// <summary>插线时要先进软件控灯模式(74 01)的 PID;EX20 由 AsusEx20Gate 自己管,不在这里。</summary>
    public static readonly HashSet<int> SwModePids = [];

    /// <summary>插线时要先发 41 01 / 41 03 允许软件控灯的 PID。</summary>
    public static readonly HashSet<int> RemotePids = [];

    /// <summary>41 cl:允许软件控灯(64 字节,其余为 0)。</summary>
    public static byte[] Remote(byte cl) { var p = new byte[64]; p[0] = 0x41; p[1] = cl; return p; }

    /// <summary>
    /// This accepts exactly what Remote(1) or Remote(3) produces.
    /// </summary>
    public static bool RemoteAllowed(byte[] p)
        => p.Length == 64 && p[0] == 0x41 && p[1] is 1 or 3 && p.Skip(2).All(b => b == 0);

    /// <summary>2.4G 的 74 01 / 74 00:进 / 出软件控灯模式(63 字节,其余为 0)。</summary>
    public static byte[] OmniMode(bool on) { var p = new byte[OmniLen]; p[0] = 0x74; p[1] = (byte)(on ? 1 : 0); return p; }

    /// <summary>
    /// This accepts exactly what OmniMode(true) or OmniMode(false) produces.
    /// </summary>
    public static bool OmniModeAllowed(byte[] p)
        => p.Length == OmniLen && p[0] == 0x74 && p[1] <= 1 && p.Skip(2).All(b => b == 0);

    /// <summary>游侠2 98 无线:id 前缀。</summary>
    public const string S96Id = "asus-scope2-96";
    /// <summary>
    /// S96 ids also start with "asus-scope2", so Is() matches them through the 游侠2 model.
    /// </summary>
    public static bool IsS96(string id) => id.StartsWith(S96Id);

    /// <summary>S96 空格下的几颗灯(校准时量成 44 的那些)。</summary>
    public static readonly int[] S96SpaceLeds = [];

    /// <summary>接收器后面连的是不是 S96(p 是接收器报的 PID,null = 还没读到)。</summary>
    public static bool S96Rx(bool omni, bool omniS96, int pid, int? p) => omni && omniS96 && p is int k && S96Pids.Contains(k);

    /// <summary>Enter 那几个地址都取 src 槽的颜色。</summary>
    public static readonly int[] S96EnterLeds = [10, 12, 16];
    public static byte[] S96EnterColors(byte[] rgb, int src) => CopyTo(rgb, src, S96EnterLeds);

    /// <summary>RX98 的 Z 只有 1 颗:接收器后面是 S96 且不是校准扫描时,地址 4 和 20 都取 src 槽的颜色。</summary>
    public static byte[] S96ZColors(byte[] rgb, int src, bool rxS96, bool raw) => rxS96 && !raw ? CopyTo(rgb, src, [4, 20]) : rgb;

    private static byte[] CopyTo(byte[] rgb, int src, int[] to)
    {
        // When src has no color, the same rgb array is returned unchanged.
        if ((src + 1) * 3 > rgb.Length) return rgb;
        // The array grows to hold the highest target. For {10, 12, 16} that means at least 51
        // bytes. The caller's array is left untouched.
        var q = new byte[Math.Max(rgb.Length, (to.Max() + 1) * 3)];
        Array.Copy(rgb, q, rgb.Length);
        // Each target receives the three bytes of src.
        foreach (var d in to) Array.Copy(rgb, src * 3, q, d * 3, 3);
        return q;
    }

    /// <summary>校准的额外复制里去掉空格那几颗(空格按段画)。</summary>
    public static (int Led, int Input)[] S96FilterExtras((int Led, int Input)[] extras)
        => [.. extras.Where(e => Array.IndexOf(S96SpaceLeds, e.Led) < 0)];

    /// <summary>画面上把空格拆成 S96SpaceLeds 那几段。</summary>
    public static KeySlot[] S96RenderKeys(KeySlot[] keys) => [.. RenderKeyGeometry.Split(keys, 44, S96SpaceLeds)];
    /// <summary>
    /// This lock guards both omniSeen and omniRetryAt.
    /// </summary>
    private static readonly object omniLock = new();
    private static readonly Dictionary<string, int> omniSeen = new(); // 接收器路径 → 读到的 PID，免得每次都发 A0
    /// <summary>
    /// MinValue lets the first call query immediately.
    /// </summary>
    private static DateTime omniRetryAt = DateTime.MinValue;

    /// <summary>每个型号的每个 PID 一台，最后加上 2.4G 接收器那一台。</summary>
    public static readonly Board[] Boards =
        [.. Models.SelectMany(m =>
        {
            var (keys, _) = CMK87.Load(m.Map);
            var drawn = keys.Select(k => k.Slot).ToHashSet();
            // Extra slots already drawn as keys are dropped here, since Used adds key slots
            // anyway.
            int[] more = [.. m.More.Where(x => !drawn.Contains(x))];
            var ledOf = LoadLeds(m.Map);
            int[] under = LoadUnder(m.Map);
            return m.Pids.Select<int, Board>(pid =>
            {
                // Secondary PIDs get a lowercase hex suffix, such as asus-azoth-1da2. Prefix
                // checks in Is and HintFor still match the model.
                string id = pid == m.Pids[0] ? m.Id : $"{m.Id}-{pid:x4}";
                return new Board
                {
                    Id = id, Title = m.Names is not null && m.Names.TryGetValue(pid, out var t) ? t : m.Title, P = "lights." + m.Id + ".", DeviceTag = $"VID_0B05&PID_{pid:X4}",
                    Keys = keys, Leds = m.Slots,
                    MakeLink = () => new AsusKbLink(pid, id, [.. Used(id, keys, more, m.Slots).Except(under)], false, m.Slots,
                        ledOf, under.Length > 0 ? UnderSources(under, keys) : null, "lights." + m.Id + ".", m.StyleB),
                    Present = () => Find(pid) != null
                };
            });
        }), OmniBoard()];

    /// <summary>2.4G 接收器那一台：用 AZOTH 的地图，只推 AzLeds 里有的 LED。</summary>
    private static Board OmniBoard()
    {
        // The receiver board reuses the first model's map, which is the AZOTH one.
        var m = Models[0];
        var (keys, _) = CMK87.Load(m.Map);
        var drawn = keys.Select(k => k.Slot).ToHashSet();
        int[] more = [.. m.More.Where(x => !drawn.Contains(x))];
        // The receiver board has no LED remap or underglow, and its slots are filtered to azSet.
        // Present runs the cheap HID lookups first, so OmniIsAzoth, which may send A0, runs only
        // when the receiver is there and no AZOTH is wired.
        return new Board
        {
            Id = OmniId, Title = m.Title + " · 2.4G", P = "lights." + m.Id + ".", DeviceTag = $"VID_0B05&PID_{OmniPid:X4}",
            Keys = keys, Leds = MaxLeds,
            MakeLink = () => new AsusKbLink(OmniPid, OmniId, [.. Used(OmniId, keys, more, MaxLeds).Where(azSet.Contains)], true, MaxLeds, null, null, null, false),
            // 接收器在、没有插线的 AZOTH、且接收器后面连的是 AZOTH
            Present = () => OmniFind(Usage, 0x02) != null && OmniKbPids.All(k => Find(k) == null) && OmniIsAzoth()
        };
    }
}
