/*
 * Speaks a small HID protocol for reading and writing key maps stored on the keyboard. Each
 * request is a 64-byte report with an 8-byte header, a CRC-16 over the payload, and an operation
 * code that must be on a four-entry allow list. Frame, ReadReq and WriteReq return null for
 * anything outside the allowed ranges. Reply, ParseInfo, ParseList and AckOK check replies, and
 * ToMK and FromMK convert 4-byte cells to and from MKKey. Core chains them: Open installs the IO
 * delegate, Probe must succeed to set Layers, Keys and Profiles, and ReadLayer and Write refuse to
 * run until it has.
 */
namespace DeviceBattery;

// 实验性支持:几把板载改键的老键盘。
//   01 87 空 → 固件版本
//   02 80 按配置号 → 层数 / 键数
//   02 83 按配置号·层号·键号 → 键值表(每键 4 字节)
//   02 84 按配置号·层号·键号 → 写键(4 字节一组)

internal static partial class MiscHive
{
    /// <summary>
    /// 64-byte report minus the 8-byte header; it also equals 4 range bytes plus MaxRun × 4-byte
    /// cells.
    /// </summary>
    public const int MaxPayload = 56;
    /// <summary>
    /// Longest run of consecutive keys per read or write packet.
    /// </summary>
    public const int MaxRun = 13;
    public const int CellLen = 4;
    public const int MaxProfiles = 4;
    public const int MaxLayers = 8;
    /// <summary>
    /// An out-of-range profile used only by Probe's empty 02 80 request, to test whether the
    /// firmware looks at the profile byte.
    /// </summary>
    public const int BadProfile = 7;

    /// <summary>
    /// Packs group and command into one value, e.g. (0x02, 0x83) → 0x283, matching the entries in
    /// Allowed and Forbidden.
    /// </summary>
    static ushort Op(byte g, byte c) => (ushort)((g << 8) | c);

    // CRC-16/CCITT
    public static ushort Crc(IEnumerable<byte> d)
    {
        // Starts at 0xFFFF, shifts each byte in MSB first with polynomial 0x1021 and applies no
        // final XOR, so an empty payload yields 0xFFFF.
        int c = 0xFFFF;
        foreach (var x in d)
        {
            c ^= x << 8;
            for (int i = 0; i < 8; i++)
                c = (c & 0x8000) != 0 ? ((c << 1) ^ 0x1021) & 0xFFFF : (c << 1) & 0xFFFF;
        }
        return (ushort)c;
    }

    // 包头:00 cmd · 02 长度 · 04 配置号 · 06~07 载荷校验 · 08~ 载荷
    public static byte[]? Frame(byte g, byte c, int profile, byte[] pl)
    {
        var op = Op(g, c);
        // An operation must be on the allow list, must not be on the deny list, and its group must
        // not be in ForbiddenGroups; any one failure returns null.
        if (!Allowed.Contains(op) || Forbidden.Contains(op) || ForbiddenGroups.Contains(g)) return null;
        if (pl.Length > MaxPayload) return null;
        if (g == 1) { if (profile != 0) return null; }
        else if (profile < 0 || profile >= MaxProfiles && !(profile == BadProfile && op == 0x280 && pl.Length == 0)) return null;
        // Bytes 3 and 5 stay zero, and all bytes after the payload stay zero up to 64.
        var raw = new byte[64];
        raw[0] = g; raw[1] = c; raw[2] = (byte)pl.Length;
        raw[4] = (byte)profile;
        var ck = Crc(pl);
        // The CRC is stored little-endian, low byte at 6.
        raw[6] = (byte)(ck & 0xFF); raw[7] = (byte)(ck >> 8);
        pl.CopyTo(raw, 8);
        return raw;
    }

    public static byte[]? InfoReq(int profile) => Frame(0x02, 0x80, profile, []);

    public static byte[]? ReadReq(int profile, int layer, int start, int end, int layers, int keys)
    {
        // end is inclusive, so start 0 and end 12 is the widest allowed range of 13 keys; end must
        // also be below the key count.
        if (layers < 1 || layers > MaxLayers || keys < 1 || keys > 0xFF ||
            layer < 0 || layer >= layers || start < 0 || end < start || end - start >= MaxRun || end >= keys) return null;
        return Frame(0x02, 0x83, profile, [(byte)layer, (byte)start, (byte)end, 0]);
    }

    public static bool ValueOK(byte[]? v)
    {
        // Byte 0 must be 1; byte 1 splits into kind (low nibble) and modifiers (high nibble, which
        // must be 0); bytes 2–3 form a little-endian argument. For example, [1,4,241,0] is kind 4
        // and is refused, so Fn cells are never written.
        if (v == null || v.Length != CellLen || v[0] != 1) return false;
        int kind = v[1] & 0x0F, mods = v[1] >> 4, arg = v[2] | (v[3] << 8);
        if (mods != 0) return false;
        return kind switch
        {
            0 => arg == 0,                                          // 禁用
            1 => arg is >= 4 and <= 231,                            // 单个 HID 键
            2 => arg is >= 1 and <= 0x3FF,                          // 媒体控制码
            _ => false,
        };
    }

    public static byte[]? WriteReq(int profile, int layer, int start, byte[][] values, int layers, int keys)
    {
        var n = values.Length;
        // Every cell must pass ValueOK; one bad cell rejects the whole packet rather than writing
        // the rest.
        if (n < 1 || n > MaxRun || layers < 1 || layers > MaxLayers || keys < 1 || keys > 0xFF ||
            layer < 0 || layer >= layers || start < 0 || start + n - 1 >= keys ||
            !values.All(ValueOK)) return null;
        return Frame(0x02, 0x84, profile,
            [(byte)layer, (byte)start, (byte)(start + n - 1), 0, .. values.SelectMany(x => x)]);
    }

    // 回包复用请求的命令码;带不带 0x80 两种都收。
    public static byte[]? Reply(byte[]? r, byte g, byte c)
    {
        // The top bit of the command byte is masked on both sides, so replies with or without 0x80
        // are accepted.
        if (r == null || r.Length < 8 || r[0] != g || (r[1] & 0x7F) != (c & 0x7F)) return null;
        int len = r[2];
        // The length byte is checked against both MaxPayload and the actual reply size before
        // slicing, and a CRC mismatch returns null.
        if (len > MaxPayload || r.Length < 8 + len) return null;
        var pl = r.AsSpan(8, len).ToArray();
        return Crc(pl) == (r[6] | (r[7] << 8)) ? pl : null;
    }

    public static (int Layers, int Keys)? ParseInfo(byte[]? pl)
    {
        // Layers must be 1 to MaxLayers and keys at least 1; extra payload bytes are ignored.
        if (pl == null || pl.Length < 2 || pl[0] < 1 || pl[0] > MaxLayers || pl[1] < 1) return null;
        return (pl[0], pl[1]);
    }

    public static byte[][]? ParseList(byte[]? pl, int layer, int start, int end)
    {
        var n = end - start + 1;
        // The payload must echo the exact layer and range and carry exactly n cells, e.g. keys
        // 0–12 need 4 + 52 = 56 bytes.
        if (pl == null || n < 1 || pl.Length != 4 + CellLen * n ||
            pl[0] != layer || pl[1] != start || pl[2] != end) return null;
        return Enumerable.Range(0, n).Select(i => pl.AsSpan(4 + CellLen * i, CellLen).ToArray()).ToArray();
    }

    // 写键的回包:4 个 0 + 层 + 起索引 + 止索引
    public static bool AckOK(byte[]? pl, int layer, int start, int end) =>
        pl != null && pl.Length >= 7 && pl[0] == 0 && pl[1] == 0 && pl[2] == 0 && pl[3] == 0 &&
        pl[4] == layer && pl[5] == start && pl[6] == end;

    // 越界配置号回的内容和配置 1 一模一样 = 固件不认包头里的配置号
    public static bool ProfileArgHonored(byte[]? p0, byte[]? bad) => bad == null || !bad.SequenceEqual(p0!);

    /// <summary>
    /// Removes duplicates, sorts, and starts a new run at every gap or after MaxRun keys, so each
    /// run fits one WriteReq.
    /// </summary>
    public static List<List<int>> Runs(IEnumerable<int> keys)
    {
        var o = new List<List<int>>();
        foreach (var k in keys.Distinct().OrderBy(x => x))
            if (o.Count > 0 && k == o[^1][^1] + 1 && o[^1].Count < MaxRun) o[^1].Add(k);
            else o.Add([k]);
        return o;
    }

    // ── 键值译成 Peldera 统一的 MKKey ──
    public static MKKey ToMK(byte[]? r)
    {
        // Malformed or non-1-prefixed cells become type 251, which stays readable but cannot be
        // edited.
        if (r == null || r.Length != CellLen) return new MKKey(251, 0, 0);
        if (r[0] != 1) return new MKKey(251, r[1], r[2]);
        int kind = r[1] & 0x0F, mods = r[1] >> 4, arg = r[2] | (r[3] << 8);
        if (mods == 0)
        {
            if (kind == 0 && arg == 0) return MKKey.Disabled;
            if (kind == 1 && arg == 1) return MKKey.Empty;
            if (kind == 1 && arg is >= 4 and <= 223) return MKKey.Key(arg);
            // Modifier codes 224–231 become one bit in Code1, e.g. 229 → 1 << 5 = 32.
            if (kind == 1 && arg is >= 224 and <= 231)
                return new MKKey(16, (byte)(1 << (arg - 224)), 0);
            if (kind == 2 && arg is >= 1 and <= 0x3FF) return MKKey.Media(arg);
            // Only Fn cells 240–243 decode as type 240, with the Fn index in Code1.
            if (kind == 4 && arg is >= 240 and <= 243)
                return new MKKey(240, (byte)(arg - 240), 0);
        }
        return new MKKey(251, r[1], r[2]);      // 其余一律读得到、动不了
    }

    /// <summary>
    /// Bits counts set bits and Tz returns the index of the lowest set bit (8 when none), so FromMK
    /// can accept exactly one modifier and find which one.
    /// </summary>
    static int Bits(byte b) => Enumerable.Range(0, 8).Count(i => ((b >> i) & 1) != 0);
    static int Tz(byte b) { for (int i = 0; i < 8; i++) if (((b >> i) & 1) != 0) return i; return 8; }

    public static byte[]? FromMK(MKKey k, byte[]? old)
    {
        // The old cell must already decode as editable, so Fn, locked or special keys can never be
        // overwritten.
        if (old is not { Length: CellLen } || old[0] != 1 || !ToMK(old).Editable) return null;
        byte[] b;
        // Type 16 with both codes 0 writes the disabled cell; Code2 from 4 to 231 with no modifier
        // writes that key.
        if (k.Type == 16 && k.Code1 == 0 && k.Code2 == 0) b = [old[0], 0, 0, 0];
        else if (k.Type == 16 && k.Code1 == 0 && k.Code2 >= 4 && k.Code2 <= 231)
            b = [old[0], 1, k.Code2, 0];
        else if (k.Type == 16 && k.Code2 == 0 && Bits(k.Code1) == 1)
            b = [old[0], 1, (byte)(0xE0 + Tz(k.Code1)), 0];                         // 单个修饰键
        else if (k.Type == 48) b = [old[0], 2, k.Code1, k.Code2];
        else return null;
        // The built cell is checked again by ValueOK, so FromMK never produces a value that
        // WriteReq would refuse.
        return ValueOK(b) ? b : null;
    }

    // 一层里 ≥85% 的推定键对得上、且 Fn 落在推定位置才算认得这块板子
    public static (bool Map, int Hit, int Of) MapCheck(byte[][] cells, Layout L)
    {
        int hit = 0, of = 0;
        // Fn expectations (code 0) are left out of the count and checked separately; key numbers
        // past the end of the layer count as misses.
        foreach (var (kc, code) in L.Expect)
        {
            if (code == 0) continue;
            of++;
            if (kc >= cells.Length) continue;
            var want = code is >= 224 and <= 231 ? new MKKey(16, (byte)(1 << (code - 224)), 0) : MKKey.Key(code);
            if (ToMK(cells[kc]) == want) hit++;
        }
        var fnOK = L.FnKc >= 0 && L.FnKc < cells.Length && ToMK(cells[L.FnKc]).Type == 240;
        // Needs Fn at FnKc and hits of at least 85% of expectations, checked as hit × 100 ≥ of ×
        // 85 to avoid rounding.
        return (fnOK && of > 0 && hit * 100 >= of * 85, hit, of);
    }

    public static string[] LayerNames(int n)
    {
        if (n == 2) return ["默认层", "Fn 层"];
        return Enumerable.Range(0, n).Select(i => i == 0 ? "默认层" : $"Fn 层 {i}").ToArray();
    }

    /// <summary>
    /// Allowed and Forbidden are disjoint, which SelfTest checks, and Frame consults all three
    /// sets.
    /// </summary>
    public static readonly HashSet<ushort> Allowed = [0x187, 0x280, 0x283, 0x284];
    public static readonly HashSet<ushort> Forbidden =
    [
        0x182, 0x183, 0x184, 0x185, 0x188, 0x18A, 0x18F, 0x191, 0x194, 0x195, 0x196, 0x198, 0x19B, 0x1AB, 0x1AD,
        0x282, 0x285, 0x382, 0x384, 0x482, 0x484, 0x486, 0x48B, 0x682, 0x687, 0x688, 0x786,
        0xD80, 0xF83, 0xF85, 0xF86, 0x1080, 0x1091, 0x1CA3, 0xFA80,
    ];
    public static readonly HashSet<byte> ForbiddenGroups = [0x03, 0x04, 0x06, 0x07, 0x09, 0x0A, 0x0B, 0x0D, 0x0F, 0x10, 0x11, 0x1C, 0xFA];

    // 三个一组:槽号、键号、推定键码(0 = Fn)
    public sealed class Layout
    {
        public readonly int MinKeys;
        public readonly Dictionary<int, int> Slots = new();
        public readonly Dictionary<int, int> Expect = new();
        public readonly int FnKc = -1;

        /// <summary>
        /// Each triple sets slot → key and key → expected code; a later triple with the same slot
        /// or key replaces the earlier entry, and a 0 code marks the Fn key.
        /// </summary>
        public Layout(int[] t)
        {
            for (int i = 0; i < t.Length; i += 3)
            {
                Slots[t[i]] = t[i + 1];
                Expect[t[i + 1]] = t[i + 2];
                if (t[i + 2] == 0) FnKc = t[i + 1];
            }
            // MinKeys is the highest mapped key number plus one, the smallest key count a keyboard
            // must report.
            MinKeys = Slots.Count == 0 ? 0 : Slots.Values.Max() + 1;
        }
    }

    public sealed class Core : IMiscCore, IDisposable
    {
        readonly MiscBoardInfo board;
        readonly Layout L;
        /// <summary>
        /// Set only by Open when no Io was supplied; Dispose releases it.
        /// </summary>
        MiscHid? hid;
        public IO? Io;

        public int Layers { get; private set; }
        public int Keys { get; private set; }
        public int Profiles { get; private set; }
        public Action<string> Log { get; set; } = _ => { };
        /// <summary>
        /// Milliseconds to pump after each exchange; the tests set it to 0.
        /// </summary>
        public int GapMs = 30;
        public int Settle = 4000;

        public Core(MiscBoardInfo b, IO? io = null)
        {
            board = b;
            L = LayoutFor(b);
            Io = io;
        }

        public void Open()
        {
            // With an injected Io, no device is opened and hid stays null, so the probe's Serial
            // is empty.
            if (Io != null) return;
            var h = new MiscHid(board) { Log = Log };
            h.Open();
            hid = h;
            Io = (p, w, m) => h.Transact(p, m, w, 0, 600, 2);
        }

        public void Dispose()
        {
            hid?.Dispose();
            hid = null;
        }

        byte[] Ask(byte[]? pkt, byte g, byte c, string what)
        {
            if (pkt == null) throw OnboardException.Refused("组包被拦:" + what);
            if (Io == null) throw OnboardException.NoDevice(board.Title);
            // Only frames whose group and masked command match are taken as the reply.
            var r = Io(pkt, what, x => x.Length >= 2 && x[0] == g && (x[1] & 0x7F) == (c & 0x7F));
            if (GapMs > 0) MiscHid.Pump(GapMs);
            // A missing, short or CRC-failing reply turns into Refused rather than a null.
            return Reply(r, g, c) ?? throw OnboardException.Refused(what + " 回包长度 / 校验不对");
        }

        byte[][] ReadRaw(int profile, int layer)
        {
            var o = new List<byte[]>();
            for (int a = 0; a < Keys;)
            {
                // Chunks never exceed MaxRun or the last key; with 79 keys the last chunk is key
                // 78 alone.
                int b = Math.Min(a + MaxRun - 1, Keys - 1);
                var cells = ParseList(Ask(ReadReq(profile, layer, a, b, Layers, Keys), 0x02, 0x83, $"读配置 {profile + 1} 层 {layer + 1} 键 {a}~{b}"), layer, a, b)
                    ?? throw OnboardException.Refused($"配置 {profile + 1} 层 {layer + 1} 键 {a}~{b} 回包对不上");
                o.AddRange(cells);
                a = b + 1;
            }
            return o.ToArray();
        }

        public MiscProbe Probe()
        {
            // Counts are cleared first, so a failed probe leaves ReadLayer and Write refused.
            Layers = 0; Keys = 0; Profiles = 0;
            var ver = Ask(Frame(0x01, 0x87, 0, []), 0x01, 0x87, "读版本");
            byte[]? first = null;
            (int Layers, int Keys)? info = null;
            int count = 0;
            for (int p = 0; p < MaxProfiles; p++)
            {
                byte[] pl;
                // The first profile that errors or returns unparsable info ends the count, so
                // Profiles is the number of leading profiles that answered.
                try { pl = Ask(InfoReq(p), 0x02, 0x80, $"读配置 {p + 1} 层数"); }
                catch { break; }
                var got = ParseInfo(pl);
                if (got == null) break;
                if (info != null)
                {
                    // All profiles must report the same layer and key counts as profile 1.
                    if (info.Value != got.Value) throw OnboardException.Refused($"配置 {p + 1} 的层数 / 键数和配置 1 不一样");
                }
                else { info = got; first = pl; }
                count++;
            }
            if (info == null) throw OnboardException.Refused("读不出层数 / 键数,不开放写进键盘");
            byte[]? bad;
            // If the BadProfile request fails, bad stays null and the firmware counts as honouring
            // the profile byte; an identical copy of profile 1's reply means it does not.
            try { bad = Ask(InfoReq(BadProfile), 0x02, 0x80, "核对配置号"); }
            catch { bad = null; }
            if (!ProfileArgHonored(first, bad))
                throw OnboardException.Refused("这把固件不认包头里的配置号,只能读当前配置,读不全,不开放写进键盘");
            if (info.Value.Keys < L.MinKeys)
                throw OnboardException.Refused($"键盘报 {info.Value.Keys} 个键,少于 Peldera 键位表的 {L.MinKeys} 个");
            Layers = info.Value.Layers;
            Keys = info.Value.Keys;
            Profiles = count;
            (bool Map, int Hit, int Of) best = (false, 0, 0);
            // The first profile whose layer 0 passes MapCheck is enough; otherwise the best hit
            // count is kept for the error message.
            for (int p = 0; p < count; p++)
            {
                var chk = MapCheck(ReadRaw(p, 0), L);
                if (chk.Map) { best = chk; break; }
                if (chk.Hit > best.Hit) best = chk;
            }
            if (!best.Map)
            {
                Layers = 0; Keys = 0; Profiles = 0;
                throw OnboardException.Refused($"键号对照对不上 Peldera 键位({best.Hit}/{best.Of} 个键一致,或 Fn 不在推定位置),不开放写进键盘");
            }
            // Firmware keeps only printable ASCII bytes from the version payload, and Slots drops
            // slots whose key number exceeds the reported key count.
            return new MiscProbe
            {
                Firmware = new string(ver.Where(b => b is >= 32 and <= 126).Select(b => (char)b).ToArray()),
                Serial = hid?.Serial ?? "",
                Profiles = count,
                CurrentProfile = 0,
                LayerNames = MiscHive.LayerNames(Layers),
                Slots = L.Slots.Where(kv => kv.Value < Keys).ToDictionary(kv => kv.Key, kv => kv.Value),
                Info = ver,
            };
        }

        public byte[][] ReadLayer(int profile, int layer)
        {
            // Keys is 0 until Probe succeeds, so this also refuses reads before probing.
            if (Keys <= 0 || profile < 0 || profile >= Profiles || layer < 0 || layer >= Layers)
                throw OnboardException.Refused($"配置 {profile + 1} 层 {layer + 1} 不存在");
            return ReadRaw(profile, layer);
        }

        public byte[][]? ReadDefaults(int profile, int layer) => null;

        public Dictionary<string, byte[]> ReadExtra() => new();

        public void Write(int profile, int layer, Dictionary<int, byte[]> cells, byte[][] current)
        {
            // current must be the full layer just read, since editability is judged from the
            // values already on the keyboard.
            if (Keys <= 0 || profile < 0 || profile >= Profiles || layer < 0 || layer >= Layers || current == null || current.Length != Keys)
                throw OnboardException.Refused("写入前没读到完整的层");
            // Every cell is checked before any packet is sent, so a bad entry means nothing is
            // written.
            foreach (var (k, v) in cells)
                if (k < 0 || k >= Keys || !ValueOK(v) || !MiscHive.ToMK(current[k]).Editable)
                    throw OnboardException.Refused($"键 {k} 的值不允许写(特殊键 / 越界)");
            // Runs splits the keys into runs of consecutive keys, at most MaxRun long; a run whose
            // acknowledgement does not echo its layer and range throws, and earlier runs stay
            // written.
            foreach (var run in Runs(cells.Keys))
            {
                int a = run[0], b = run[^1];
                var ack = Ask(WriteReq(profile, layer, a, run.Select(k => cells[k]).ToArray(), Layers, Keys), 0x02, 0x84, $"写配置 {profile + 1} 层 {layer + 1} 键 {a}~{b}");
                if (!AckOK(ack, layer, a, b))
                    throw OnboardException.Refused($"写配置 {profile + 1} 层 {layer + 1} 键 {a}~{b} 键盘回失败");
            }
        }

        MKKey IMiscCore.ToMK(byte[] raw) => MiscHive.ToMK(raw);
        byte[]? IMiscCore.FromMK(MKKey k, byte[] old) => MiscHive.FromMK(k, old);

        /// <summary>
        /// Core only holds this value; SettleMs is how the board code reads it.
        /// </summary>
        public int SettleMs => Settle;
    }
}
