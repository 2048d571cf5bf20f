/*
 * Describes where each physical key slot sits on each supported board, and builds the board
 * descriptors and their drivers. It also holds a self-test that runs the protocol code end to end
 * against an in-memory fake keyboard. Seq and the code arrays feed the Layout constructors. Boards
 * feeds Drivers, which stays empty because Info sets Registered to false for every board. SelfTest
 * first checks frame building, value filtering and MKKey conversion as pure functions. It then
 * drives Core and MiscOnboard through the Fake's Io delegate, so every request and reply passes
 * through real bytes, and returns the failure messages, empty when all checks pass.
 */
using System.IO;
using System.Security.Cryptography;

namespace DeviceBattery;

internal static partial class MiscHive
{
    // 三个一组:槽号、键号、推定键码
    static int[] Seq(int from, int to, int[] codes) =>
        Enumerable.Range(from, to - from + 1).SelectMany((x, i) => new[] { x, x, codes[i] }).ToArray();

    /// <summary>
    /// Seq reads this in order, so element i is the expected code for key number i, covering keys 0
    /// through 60 (61 entries); keys 61 and up come from the tails appended in the 68-key layouts.
    /// </summary>
    static readonly int[] Codes68 = [41, 30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 45, 46, 42, 74, 43,
        20, 26, 8, 21, 23, 28, 24, 12, 18, 19, 47, 48, 49, 76, 57, 4, 22, 7, 9, 10, 11, 13, 14, 15, 51, 52, 40, 75,
        225, 29, 27, 6, 25, 5, 17, 16, 54, 55, 56, 229, 82, 78, 224, 227, 226];
    /// <summary>
    /// Has 72 entries, one for each key number 0 through 71 that Seq(0, 71) consumes.
    /// </summary>
    static readonly int[] Codes80 = [41, 58, 59, 60, 61, 62, 63, 64, 65, 66, 67, 68, 69, 73, 76, 53,
        30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 45, 46, 42, 43, 20, 26, 8, 21, 23, 28, 24, 12, 18, 19, 47, 48, 49, 57,
        4, 22, 7, 9, 10, 11, 13, 14, 15, 51, 52, 40, 225, 29, 27, 6, 25, 5, 17, 16, 54, 55, 56, 229, 82,
        224, 227, 226];

    /// <summary>
    /// Slots 0 to 71 map to the same key number; the tail maps slot 73 to key 72, 75 to 73, 80 to
    /// 74 (the Fn marker 0), then 76 to 79 onto keys 75 to 78, leaving slots 72 and 74 unused; 79
    /// slots and MinKeys 79 result.
    /// </summary>
    public static readonly Layout LayoutC80 = new(Seq(0, 71, Codes80).Concat(
        [73, 72, 44, 75, 73, 230, 80, 74, 0, 76, 75, 228, 77, 76, 80, 78, 77, 81, 79, 78, 79]).ToArray());
    /// <summary>
    /// The tail maps slots 62 and 64 to 69 onto keys 61 to 67, with Fn at key 63, so slots 61 and
    /// 63 stay unused while 68 slots remain.
    /// </summary>
    public static readonly Layout LayoutV2 = new(Seq(0, 60, Codes68).Concat(
        [62, 61, 44, 64, 62, 230, 65, 63, 0, 66, 64, 228, 67, 65, 80, 68, 66, 81, 69, 67, 79]).ToArray());
    /// <summary>
    /// Unlike the V2 table, the tail here maps slots 61 to 67 onto the same key numbers, so every
    /// slot equals its key number and Fn sits at key 63.
    /// </summary>
    public static readonly Layout LayoutUltra = new(Seq(0, 60, Codes68).Concat(
        [61, 61, 44, 62, 62, 230, 63, 63, 0, 64, 64, 228, 65, 65, 80, 66, 66, 81, 67, 67, 79]).ToArray());
    /// <summary>
    /// Has 64 entries, with 0 at index 60, so the VIVA63 layout built from it maps slot k+1 to key
    /// k and puts Fn at key 60; slot 0 is never mapped.
    /// </summary>
    static readonly int[] CodesViva63 = [41, 30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 45, 46, 42, 43,
        20, 26, 8, 21, 23, 28, 24, 12, 18, 19, 47, 48, 49, 57,
        4, 22, 7, 9, 10, 11, 13, 14, 15, 51, 52, 40, 225, 29, 27, 6, 25, 5, 17, 16, 54, 55, 56, 229, 82,
        76, 224, 227, 226,
        44, 230, 0, 80, 81, 79];
    // 槽号 = 键号 + 1
    public static readonly Layout LayoutViva63 = new(Enumerable.Range(0, 64).SelectMany(k => new[] { k + 1, k, CodesViva63[k] }).ToArray());

    /// <summary>
    /// The spread adds PIDs 0x0111 to 0x0114 after the explicit 0x0110, so the Ultra family covers
    /// five consecutive PIDs under one vendor ID; the self-test checks that range and that ids are
    /// unique.
    /// </summary>
    public static readonly MiscBoardInfo[] Boards =
    [
        Info("centauri80", "蜜氪 奇点80", 0x3854, 0x040A, ["CENTAURI80"], 50),
        Info("made68v2", "蜜氪 MADE68 V2", 0x3854, 0x040F, [], 55),
        Info("made68ultra", "蜜氪 MADE68 Ultra", 0x0416, 0x0110, ["MADE68ULTRA"], 55),
        .. Enumerable.Range(0x0111, 4).Select(p => Info($"made68ultra-{p:x4}", "蜜氪 MADE68 Ultra", 0x0416, p, ["MADE68ULTRA"], 55)),
        Info("brabenor-viva63", "蜜氪 VIVA63", 0x3854, 0x0408, ["VIVA63"], 40),
    ];
    /// <summary>
    /// Each driver gets a factory that builds a fresh Core for the board on every call; only boards
    /// with Registered set are included.
    /// </summary>
    public static readonly IOnboardKeymapDriver[] Drivers = Boards.Where(b => b.Registered)
        .Select(b => (IOnboardKeymapDriver)new MiscOnboard(b, () => new Core(b))).ToArray();

    /// <summary>
    /// Every board shares the vendor usage page 0xFF60, usage 0x61, 64-byte reports and two layer
    /// names; Pause folds all Ultra PID variants into one "made68ultra" entry, and HasDefaults
    /// false matches Core.ReadDefaults returning null.
    /// </summary>
    static MiscBoardInfo Info(string id, string title, int vid, int pid, string[] names, int conf) => new()
    {
        Id = id, Title = title + "(实验)", Vid = vid, Pid = pid,
        UsagePage = 0xFF60, Usage = 0x61, NameContains = names, MinReport = 64,
        LayerNames = LayerNames(2), Pause = [id.StartsWith("made68ultra") ? "made68ultra" : id],
        HasDefaults = false, Note = "只支持插线", Confidence = conf,
        Registered = false,
    };

    /// <summary>
    /// The default arm covers every Ultra id, including the PID-suffixed ones, and also any id not
    /// listed here.
    /// </summary>
    public static Layout LayoutFor(MiscBoardInfo b) => b.Id switch
    {
        "centauri80" => LayoutC80,
        "made68v2" => LayoutV2,
        "brabenor-viva63" => LayoutViva63,
        _ => LayoutUltra, // MADE68 Ultra 全族
    };

    /// <summary>
    /// Turns an expected code into a raw cell: the Fn marker 0 becomes [1,4,241,0], which ToMK
    /// decodes as type 240, and any other code becomes a kind-1 key, for example 30 → 01 01 1E 00.
    /// </summary>
    static byte[] HidCell(int code) => code == 0 ? [1, 4, 241, 0] : [1, 1, (byte)code, 0];

    /// <summary>
    /// Key numbers with no expectation get [1,1,1,0], which ToMK reads as Empty, so a keyboard with
    /// more keys than the layout still produces a full layer.
    /// </summary>
    static byte[][] FakeLayer0(Layout L, int keys) =>
        Enumerable.Range(0, keys).Select(kc => L.Expect.TryGetValue(kc, out var code) ? HidCell(code) : [1, 1, 1, 0]).ToArray();

    /// <summary>
    /// Returns four profiles of two layers each, indexed [profile][layer][key][4 bytes] as Fake.Mem
    /// expects.
    /// </summary>
    static byte[][][][] FakeMem(Layout L, int keys)
    {
        var l0 = FakeLayer0(L, keys);
        return Enumerable.Range(0, 4).Select(p =>
        {
            // Each cell is copied per profile, so writes to one profile never change another;
            // profile 2 key 30 gets a distinct value so the test can prove that profiles are read
            // separately.
            var profile = l0.Select((x, i) => i == 30 && p == 2 ? [1, 21, 0, 0] : x.ToArray()).ToArray();
            var l1 = Enumerable.Range(0, keys).Select(_ => (byte[])[1, 1, 1, 0]).ToArray();
            // Layer 1 is filled with Empty cells plus a few fixed ones: a plain key at 1, a value
            // at 13 that ToMK does not mark editable (the write test needs it), a media code at
            // 42, and the Fn cell at the layout's FnKc.
            l1[1] = [1, 1, 58, 0];
            l1[13] = [1, 116, 4, 0];
            l1[42] = [1, 2, 205, 0];
            l1[L.FnKc] = [1, 4, 241, 0];
            return new[] { profile, l1 };
        }).ToArray();
    }

    // ── 可注入的假键盘,自检用:整条读写链路从真实字节跑一遍
    public delegate byte[] IO(byte[] pkt, string what, Func<byte[], bool> match);

    /// <summary>
    /// Stands in for the firmware behind the IO delegate: it checks each request's payload CRC,
    /// answers the four allowed commands from Mem, and throws Timeout for anything else, as a
    /// silent device would.
    /// </summary>
    sealed class Fake
    {
        /// <summary>
        /// Writes counts cells stored by 02 84 requests, not packets.
        /// </summary>
        public byte[][][][] Mem;            // [配置][层][键号][4]
        public int Writes;
        public bool HonorProfile = true;    // false 模拟「不认包头配置号」的固件
        public List<byte[]> Sent = [];      // 收到的每一个请求
        public Fake(byte[][][][] m) => Mem = m;

        /// <summary>
        /// Builds a reply with the same header layout as Frame (group, command, length,
        /// little-endian payload CRC at bytes 6–7) but leaves the profile byte zero.
        /// </summary>
        public static byte[] Rep(byte g, byte c, byte[] pl)
        {
            var r = new byte[64];
            r[0] = g; r[1] = c; r[2] = (byte)pl.Length;
            var k = MiscHive.Crc(pl); r[6] = (byte)(k & 0xFF); r[7] = (byte)(k >> 8);
            pl.CopyTo(r, 8); return r;
        }

        public byte[] Io(byte[] p, string w, Func<byte[], bool> m)
        {
            Sent.Add(p);
            int len = p[2];
            var body = p.AsSpan(8, len).ToArray();
            if (MiscHive.Crc(body) != (p[6] | (p[7] << 8))) throw OnboardException.Timeout(w);
            // With HonorProfile off, every request hits profile 0, so the BadProfile probe returns
            // the same answer as profile 0.
            int prof = HonorProfile ? p[4] : 0;
            switch (p[0], p[1])
            {
                case (1, 0x87): return Rep(1, 0x87, [.. "MG-FW1.5.4"u8]);
                case (2, 0x80):
                    // Profile numbers past the stored profiles, such as BadProfile 7, throw; Probe
                    // treats that as the firmware honouring the profile byte.
                    return prof < Mem.Length ? Rep(2, 0x80, [(byte)Mem[prof].Length, (byte)Mem[prof][0].Length]) : throw OnboardException.Timeout(w);
                case (2, 0x83):
                {
                    int L = body[0], a = body[1], b = body[2];
                    // Echoes the first four body bytes (layer, start, end, 0), then the cells for
                    // keys a through b.
                    return Rep(2, 0x83, [.. body.Take(4), .. Enumerable.Range(a, b - a + 1).SelectMany(k => Mem[prof][L][k])]);
                }
                case (2, 0x84):
                {
                    int L = body[0], a = body[1];
                    // Stores one cell per key from a to the end index in body[2], then
                    // acknowledges with four zeros followed by the echo that AckOK expects.
                    for (int i = 0; i < (body[2] - a) + 1; i++) { Mem[prof][L][a + i] = body.AsSpan(4 + 4 * i, 4).ToArray(); Writes++; }
                    return Rep(2, 0x84, [0, 0, 0, 0, .. body.Take(4)]);
                }
                default: throw OnboardException.Timeout(w);
            }
        }
    }

    /// <summary>
    /// Checks run in order, and a failed check only adds a message, so one run reports every
    /// problem rather than stopping at the first.
    /// </summary>
    public static List<string> SelfTest()
    {
        var fails = new List<string>();
        string Hex(byte[]? a) => a == null ? "nil" : string.Join(" ", a.Select(b => b.ToString("X2")));
        string Head(byte[]? p, int n) => p == null ? "nil" : Hex(p.Take(n).ToArray());
        byte[] V(int[] x) => x.Select(v => (byte)v).ToArray();

        // 包格式:读版本 / 读层数键数 / 读键值 / 写键
        if (Head(Frame(0x01, 0x87, 0, []), 8) != "01 87 00 00 00 00 FF FF") fails.Add("01 87 包不对");
        // An empty payload leaves the CRC at its start value 0xFFFF, which gives the FF FF at
        // bytes 6–7.
        if (Head(InfoReq(2), 8) != "02 80 00 00 02 00 FF FF") fails.Add("02 80 包不对");
        if (Head(ReadReq(0, 0, 0, 12, 2, 68), 12) != "02 83 04 00 00 00 AD C1 00 00 0C 00") fails.Add("02 83 L0 包不对:" + Head(ReadReq(0, 0, 0, 12, 2, 68), 12));
        if (Head(ReadReq(0, 1, 0, 12, 2, 68), 12) != "02 83 04 00 00 00 19 B7 01 00 0C 00") fails.Add("02 83 L1 包不对");
        var wr = WriteReq(0, 0, 1, [V([1, 1, 30, 0])], 2, 68);
        if (Head(wr, 16) != "02 84 08 00 00 00 07 AD 00 01 01 00 01 01 1E 00" || wr?.Length != 64 || wr.Skip(16).Any(b => b != 0)) fails.Add("02 84 写 1 包不对:" + Head(wr, 16));
        if (Head(WriteReq(0, 0, 1, [V([1, 1, 31, 0])], 2, 68), 16) != "02 84 08 00 00 00 36 9E 00 01 01 00 01 01 1F 00") fails.Add("02 84 写 2 包不对");
        if (WriteReq(3, 1, 5, [V([1, 1, 4, 0])], 2, 68)?[4] != 3) fails.Add("配置号没进 [4]");
        // Each listed group/command pair must make Frame return null, whether it appears in
        // Forbidden, has its group in ForbiddenGroups, or is simply not in Allowed.
        foreach (var (g, c) in new[] { ((byte)0x02, (byte)0x85), ((byte)0x02, (byte)0x82), ((byte)0x01, (byte)0x84), ((byte)0x01, (byte)0x85), ((byte)0x01, (byte)0x94), ((byte)0x04, (byte)0x86), ((byte)0x04, (byte)0x80), ((byte)0x0A, (byte)0x80), ((byte)0x0F, (byte)0x86), ((byte)0x1C, (byte)0xA3), ((byte)0xFA, (byte)0x80), ((byte)0x10, (byte)0x80), ((byte)0x03, (byte)0x82), ((byte)0x07, (byte)0x86), ((byte)0x01, (byte)0x8B), ((byte)0x02, (byte)0x81) }) if (Frame(g, c, 0, []) != null) fails.Add($"{g:X2} {c:X2} 没拦住");
        foreach (var x in Forbidden) if (Allowed.Contains(x)) fails.Add($"{x:X4} 同时在白名单和黑名单");
        // 大小 / 范围护栏
        if (Frame(0x02, 0x83, 0, new byte[57]) != null) fails.Add("超长 payload 没拦");
        // Profile 4 equals MaxProfiles, BadProfile is allowed only for an empty 02 80, and group 1
        // accepts only profile 0.
        if (Frame(0x02, 0x83, MaxProfiles, new byte[4]) != null || Frame(0x02, 0x84, BadProfile, new byte[4]) != null || Frame(0x01, 0x87, 1, []) != null) fails.Add("配置号越界没拦");
        if (InfoReq(BadProfile) == null) fails.Add("核对配置号的 02 80 被拦了");
        if (ReadReq(0, 2, 0, 12, 2, 68) != null) fails.Add("层越界没拦");
        // Start 0 to end 13 is 14 keys, one more than MaxRun, so the request must be refused.
        if (ReadReq(0, 0, 0, MaxRun, 2, 68) != null) fails.Add("14 键一包没拦");
        if (ReadReq(0, 0, 60, 68, 2, 68) != null) fails.Add("键号越界没拦");
        if (ReadReq(0, 0, 5, 4, 2, 68) != null) fails.Add("起 > 止没拦");
        if (WriteReq(0, 0, 0, Enumerable.Repeat(V([1, 1, 4, 0]), 14).ToArray(), 2, 68) != null) fails.Add("写 14 键没拦");
        if (WriteReq(0, 0, 67, [V([1, 1, 4, 0]), V([1, 1, 4, 0])], 2, 68) != null) fails.Add("写越界没拦");
        if (WriteReq(0, 0, 0, [], 2, 68) != null) fails.Add("空写没拦");
        // 13 cells × 4 bytes plus the 4-byte range header is exactly 56, the largest payload.
        if (WriteReq(0, 0, 0, Enumerable.Repeat(V([1, 1, 4, 0]), 13).ToArray(), 2, 68)?[2] != MaxPayload) fails.Add("13 键一包长度不是 56");
        // 值白名单
        foreach (var bad in new[] { V([1, 4, 241, 0]), V([1, 116, 5, 0]), V([1, 116, 4, 0]), V([1, 21, 0, 0]), V([1, 6, 0, 0]), V([1, 18, 129, 0]), V([1, 17, 44, 0]), V([1, 1, 1, 0]), V([1, 0, 240, 0]), V([0, 1, 4, 0]), V([1, 1, 4]), V([1, 2, 0, 0]), V([1, 3, 1, 0]) })
            if (ValueOK(bad) || WriteReq(0, 0, 0, [bad], 2, 68) != null) fails.Add("值 " + Hex(bad) + " 没拦住");
        // Each value must survive ToMK then FromMK unchanged and also pass ValueOK, so the
        // writable set and the decoder stay consistent.
        foreach (var ok in new[] { V([1, 1, 4, 0]), V([1, 1, 44, 0]), V([1, 1, 224, 0]), V([1, 1, 231, 0]), V([1, 0, 0, 0]), V([1, 2, 233, 0]), V([1, 2, 146, 1]) })
        {
            var mk = ToMK(ok);
            var back = FromMK(mk, ok);
            if (!mk.Editable || back == null || !back.SequenceEqual(ok)) fails.Add($"来回不一致 {Hex(ok)} → {mk} → {Hex(back)}");
            if (!ValueOK(ok)) fails.Add("可改值 " + Hex(ok) + " 过不了值白名单");
        }
        // Modifier codes become a single bit: 225 → 1 << 1 = 2, and 230 → 1 << 6 = 64.
        if (ToMK(V([1, 1, 225, 0])) != new MKKey(16, 2, 0) || ToMK(V([1, 1, 230, 0])) != new MKKey(16, 64, 0)) fails.Add("修饰键转修饰位不对");
        if (ToMK(V([1, 2, 205, 0])) != MKKey.Media(205) || ToMK(V([1, 0, 0, 0])) != MKKey.Disabled || ToMK(V([1, 1, 1, 0])) != MKKey.Empty) fails.Add("媒体 / 禁用 / 透明解码不对");
        if (ToMK(V([1, 4, 241, 0])) != new MKKey(240, 1, 0)) fails.Add("Fn2 解码不对");
        foreach (var sp in new[] { V([1, 116, 5, 0]), V([1, 21, 0, 0]), V([1, 6, 0, 0]), V([1, 18, 129, 0]), V([2, 1, 4, 0]), V([1, 17, 44, 0]), V([1, 0, 240, 0]) })
            if (ToMK(sp).Editable || ToMK(sp).Type == 16) fails.Add("特殊键 " + Hex(sp) + " 被当成可改");
        if (FromMK(MKKey.Key(0x05, 2), V([1, 1, 4, 0])) != null) fails.Add("组合键应不支持");
        if (FromMK(MKKey.Key(5), V([1, 4, 241, 0])) != null || FromMK(MKKey.Key(5), V([0, 1, 4, 0])) != null) fails.Add("往 Fn / lock 键上写没拦");
        if (FromMK(new MKKey(240, 0, 0), V([1, 1, 4, 0])) != null || FromMK(new MKKey(251, 116, 5), V([1, 1, 4, 0])) != null) fails.Add("能写出 Fn / 固件功能");
        if (Hex(FromMK(new MKKey(16, 32, 0), V([1, 1, 4, 0]))) != "01 01 E5 00") fails.Add("单独右 Shift 编码不对");
        if (Hex(FromMK(MKKey.Media(233), V([1, 1, 4, 0]))) != "01 02 E9 00") fails.Add("音量 + 编码不对");
        // 回包核对
        var rp = Fake.Rep(0x02, 0x83, V([0, 0, 1, 0, 1, 1, 41, 0, 1, 1, 30, 0]));
        // The reply payload echoes layer 0, keys 0 to 1, and then two cells, so ParseList with
        // that range must split it into two 4-byte cells.
        var pl = Reply(rp, 0x02, 0x83);
        var cells = pl == null ? null : ParseList(pl, 0, 0, 1);
        if (cells == null || Hex(cells[0]) != "01 01 29 00" || Hex(cells[1]) != "01 01 1E 00") fails.Add("02 83 回包解析失败");
        var bad2 = (byte[])rp.Clone(); bad2[6] ^= 1;
        if (Reply(bad2, 0x02, 0x83) != null) fails.Add("CRC 错没拦"); if (Reply(rp.Take(15).ToArray(), 0x02, 0x83) != null) fails.Add("短包没拦"); if (Reply(rp, 0x02, 0x84) != null) fails.Add("命令对不上没拦");
        var rp0 = (byte[])rp.Clone(); rp0[1] = 3;
        // Reply compares command bytes with the top bit masked off, so 0x03 has to match a request
        // for 0x83.
        if (Reply(rp0, 0x02, 0x83) == null) fails.Add("回包命令不带 0x80 应该也认");
        if (pl != null && (ParseList(pl, 0, 0, 2) != null || ParseList(pl, 1, 0, 1) != null || ParseList(pl, 0, 1, 2) != null)) fails.Add("回显 / 长度对不上没拦");
        if (!AckOK(V([0, 0, 0, 0, 1, 5, 9, 0]), 1, 5, 9) || AckOK(V([1, 0, 0, 0, 1, 5, 9, 0]), 1, 5, 9) || AckOK(V([0, 0, 0, 0, 1, 5, 8, 0]), 1, 5, 9)) fails.Add("写入回包判断不对");
        // A layer count of 9 exceeds MaxLayers, and a count of 0 or a one-byte payload is
        // rejected.
        if (ParseInfo(V([2, 68])) is not (2, 68) || ParseInfo(V([0, 68])) != null || ParseInfo(V([2])) != null || ParseInfo(V([9, 68])) != null) fails.Add("02 80 解析不对");
        if (ProfileArgHonored(V([2, 68]), V([2, 68])) || !ProfileArgHonored(V([2, 68]), null) || !ProfileArgHonored(V([2, 68]), V([1]))) fails.Add("配置号核对逻辑不对");
        var runs = Runs([3, 1, 2, 7, 8, 20]);
        // Runs sorts and groups consecutive keys, so 3,1,2,7,8,20 becomes 1,2,3 | 7,8 | 20, and
        // keys 0 to 26 split into runs of 13, 13 and 1 because of MaxRun.
        if (string.Join("|", runs.Select(x => string.Join(",", x))) != "1,2,3|7,8|20" || string.Join(",", Runs(Enumerable.Range(0, 27)).Select(x => x.Count)) != "13,13,1") fails.Add("连续段切分不对");

        // 槽号表
        var c80 = LayoutC80; var v2 = LayoutV2; var ultra = LayoutUltra;
        // These numbers follow from the C80 tail: slot 73 → key 72, slot 80 → key 74 (Fn), with
        // slots 72 and 74 absent.
        if (c80.Slots.Count != 79 || c80.MinKeys != 79 || c80.Slots[16] != 16 || c80.Slots[73] != 72 || c80.Slots[80] != 74 ||
            c80.Slots[79] != 78 || c80.Slots.ContainsKey(72) || c80.Slots.ContainsKey(74) || c80.FnKc != 74 ||
            c80.Expect[72] != 44 || c80.Expect[1] != 58) fails.Add("奇点80 槽号表不对");
        if (v2.Slots.Count != 68 || v2.MinKeys != 68 || v2.Slots[60] != 60 || v2.Slots[62] != 61 || v2.Slots[65] != 63 || v2.Slots[69] != 67 ||
            v2.Slots.ContainsKey(61) || v2.Slots.ContainsKey(63) || v2.FnKc != 63 || v2.Expect[61] != 44 || v2.Expect[14] != 74) fails.Add("MADE68 V2 槽号表不对");
        if (ultra.Slots.Count != 68 || ultra.Slots.Any(kv => kv.Key != kv.Value) || ultra.FnKc != 63 || ultra.Expect[62] != 230 || ultra.Expect[0] != 41) fails.Add("MADE68 Ultra 槽号表不对");
        var vv = LayoutViva63;
        if (CodesViva63.Length != 64 || vv.Slots.Count != 64 || vv.MinKeys != 64 || vv.Slots[1] != 0 || vv.Slots[64] != 63 ||
            vv.Slots.ContainsKey(0) || vv.FnKc != 60 || vv.Expect[0] != 41 || vv.Expect[58] != 44 || vv.Expect[63] != 79) fails.Add("VIVA63 槽号表不对");
        // Two slots sharing one key number would make slot-based edits overwrite each other.
        foreach (var L in new[] { c80, v2, ultra, vv }) if (L.Slots.Values.Distinct().Count() != L.Slots.Count) fails.Add("槽号表 kc 重复");
        // 位置映射核对
        var snap = FakeLayer0(ultra, 68);
        snap[0] = V([1, 6, 0, 0]);
        if (!MapCheck(snap, ultra).Map) fails.Add("PRO 快照过不了 Ultra 核对");
        var swapped = snap.ToArray();
        (swapped[62], swapped[63]) = (swapped[63], swapped[62]);
        if (MapCheck(swapped, ultra).Map) fails.Add("Fn 错位没拦");
        // Shifting every cell by one position drops the hit rate far below 85%.
        if (MapCheck(FakeLayer0(v2, 68).Skip(1).Append(V([1, 1, 1, 0])).ToArray(), v2).Map) fails.Add("整体错一位没拦");
        if (Boards.Any(b => b.Registered) || Drivers.Length != 0) fails.Add("把握不够,不该注册");
        if (Boards.Select(b => b.Id).Distinct().Count() != Boards.Length) fails.Add("板子 id 重复");
        foreach (var b in Boards)
            if (!b.Title.EndsWith("(实验)") || b.Pause.Length == 0 || b.Id.Contains("-factory") || b.Id.Contains("-before-") || b.Id.Contains('/'))
                fails.Add(b.Id + " 板子信息不合规");
        var ultras = Boards.Where(b => b.Vid == 0x0416).ToArray();
        if (!ultras.Select(b => b.Pid).SequenceEqual(Enumerable.Range(0x0110, 5)) ||
            ultras.Any(b => !b.NameContains.SequenceEqual(["MADE68ULTRA"]) || !b.Pause.SequenceEqual(["made68ultra"]))) fails.Add("Ultra PID 段 / 产品名不对");

        try
        {
            // Uses the C80 table with 79 keys, so a layer needs 7 reads of up to 13 keys.
            var hid = new Fake(FakeMem(c80, 79));
            // Setting GapMs to 0 skips the pause after each exchange; Open returns at once because
            // an Io is already set.
            var c = new Core(Boards[0], new IO(hid.Io)) { GapMs = 0 };
            c.Open(); var p = c.Probe();
            if (p.Profiles != 4 || !p.LayerNames.SequenceEqual(["默认层", "Fn 层"]) || p.Slots.Count != 79 || p.Firmware != "MG-FW1.5.4") fails.Add($"probe 结果不对:{p.Profiles} {p.Slots.Count} {p.Firmware}");
            var L1 = c.ReadLayer(3, 1);
            if (L1.Length != 79 || Hex(L1[42]) != "01 02 CD 00") fails.Add("读层不对");
            // The last seven 02 83 requests belong to ReadLayer(3, 1): starts 0,13,…,78 (byte 9),
            // ends 12,…,77,78 (byte 10), layer 1 (byte 8), profile 3 (byte 4).
            var seen = hid.Sent.Where(x => x[1] == 0x83).TakeLast(7).ToArray();
            if (string.Join(",", seen.Select(x => x[9])) != "0,13,26,39,52,65,78" || string.Join(",", seen.Select(x => x[10])) != "12,25,38,51,64,77,78" || seen.Any(x => x[4] != 3 || x[8] != 1)) fails.Add("分包不对");
            if (Hex(c.ReadLayer(2, 0)[30]) != "01 15 00 00") fails.Add("各配置没分开读");
            // Keys 5 and 6 are consecutive and 20 stands alone, so three cells go out in two 02 84
            // packets, and only profile 1 may change.
            hid.Writes = 0; c.Write(1, 0, new Dictionary<int, byte[]> { [5] = V([1, 1, 31, 0]), [6] = V([1, 1, 32, 0]), [20] = V([1, 0, 0, 0]) }, c.ReadLayer(1, 0));
            if (hid.Writes != 3 || Hex(hid.Mem[1][0][6]) != "01 01 20 00" || Hex(hid.Mem[0][0][6]) == "01 01 20 00" || hid.Sent.Count(x => x[1] == 0x84) != 2) fails.Add($"写入不对 writes {hid.Writes}");
            // Layer 1 key 13 holds a cell that ToMK does not mark editable, so Write must throw
            // before sending anything.
            try { c.Write(0, 1, new Dictionary<int, byte[]> { [13] = V([1, 1, 4, 0]) }, c.ReadLayer(0, 1)); fails.Add("往复位键上写没拦"); } catch (OnboardException) { }
            try { c.Write(0, 0, new Dictionary<int, byte[]> { [3] = V([1, 4, 241, 0]) }, c.ReadLayer(0, 0)); fails.Add("写 Fn 没拦"); } catch (OnboardException) { }
            if (hid.Sent.Any(x => !Allowed.Contains(Op(x[0], x[1])))) fails.Add("发了白名单外的包");
            var hidOld = new Fake(FakeMem(c80, 79)) { HonorProfile = false };
            // When the fake ignores the profile byte, the BadProfile reply matches profile 0 and
            // Probe must refuse.
            try { new Core(Boards[0], new IO(hidOld.Io)) { GapMs = 0 }.Probe(); fails.Add("不认配置号的固件没拒"); }
            catch (OnboardException) { }
            // V2 memory has no Fn cell at the C80 Fn position and few matching keys, so the
            // mapping check must fail.
            try { new Core(Boards[0], new IO(new Fake(FakeMem(v2, 79)).Io)) { GapMs = 0 }.Probe(); fails.Add("映射对不上没拒"); }
            catch (OnboardException) { }
            // Cutting each layer to 70 keys makes 02 80 report fewer keys than the C80 table's
            // MinKeys of 79.
            try { new Core(Boards[0], new IO(new Fake(FakeMem(c80, 79).Select(a => a.Select(l => l.Take(70).ToArray()).ToArray()).ToArray()).Io)) { GapMs = 0 }.Probe(); fails.Add("键数不够没拒"); }
            catch (OnboardException) { }
            // 回显错位:键 26 起的那一包把起索引改掉
            var hidEcho = new Fake(FakeMem(ultra, 68));
            try
            {
                // Rewriting the echoed start index from 26 to 27 makes ParseList reject that
                // chunk, so Probe must throw.
                new Core(Boards[2], new IO((pk, w, m) =>
                {
                    var r = hidEcho.Io(pk, w, m);
                    if (pk[1] == 0x83 && pk[9] == 26) r[9] = 27;
                    return r;
                })) { GapMs = 0 }.Probe();
                fails.Add("回显错没抛");
            }
            catch (OnboardException) { }

            // 原厂备份 / 界面读写 / 还原原厂,备份写到临时目录
            var dir = Path.Combine(Path.GetTempPath(), "peldera-hive-selftest-" + Guid.NewGuid().ToString("N"));
            OnboardBackups.DirOverride = dir;
            try
            {
                var hidV = new Fake(FakeMem(v2, 68));
                // Settle 0 gives a zero SettleMs for the fake board.
                var drv = new MiscOnboard(Boards[1], () => new Core(Boards[1], new IO(hidV.Io)) { GapMs = 0, Settle = 0 });
                var (factoryProfiles, factoryOk) = drv.EnsureFactory(null);
                if (factoryProfiles != 4 || !factoryOk) fails.Add("原厂备份配置数不对");
                var (_, layers, _) = drv.ReadAll(0, null);
                // The test expects slot 62 to read key 61's value, slot 65 the Fn type, slot 61
                // (unmapped) Empty, and layer 1 slot 1 the key stored there.
                if (layers.Length != 2 || layers[0][62] != MKKey.Key(44) || layers[0][65].Type != 240 || layers[0][61] != MKKey.Empty || layers[1][1] != MKKey.Key(58)) fails.Add("界面槽号换算不对");
                var saved = drv.Save(0, new Dictionary<int, Dictionary<int, MKKey>>
                {
                    [0] = new() { [62] = MKKey.Key(40), [64] = new MKKey(16, 1, 0), [65] = MKKey.Key(5) },
                    [1] = new() { [1] = MKKey.Media(233), [16] = MKKey.Key(4) },
                }, layers, null);
                // Expected results: slot 62 → key 61 and slot 64 → key 62 (left Ctrl bit → E0) are
                // written, as is the media value on layer 1; the Fn slot 65 and layer 1 slot 16
                // are refused, which makes three written, three verified and two failures.
                if (Hex(hidV.Mem[0][0][61]) != "01 01 28 00" || Hex(hidV.Mem[0][0][62]) != "01 01 E0 00" || Hex(hidV.Mem[0][1][1]) != "01 02 E9 00" ||
                    Hex(hidV.Mem[0][1][16]) != "01 01 01 00" || Hex(hidV.Mem[0][0][63]) != "01 04 F1 00" ||
                    saved.Written != 3 || saved.Verified != 3 || saved.Failures.Count != 2)
                    fails.Add($"保存不对:written {saved.Written} verified {saved.Verified} failures {saved.Failures.Count}");
                var restored = drv.RestoreFactory(null);
                // Restoring must put the three changed cells back to the values in the factory
                // backup taken earlier.
                if (Hex(hidV.Mem[0][0][61]) != "01 01 2C 00" || Hex(hidV.Mem[0][1][1]) != "01 01 3A 00" || Hex(hidV.Mem[0][0][62]) != "01 01 E6 00" || restored.Written != 3)
                    fails.Add($"还原原厂不对:written {restored.Written}");
            }
            finally
            {
                // Clearing the override and deleting the folder in finally keeps a failed check
                // from leaving the redirect or files behind; delete errors are ignored.
                OnboardBackups.DirOverride = null;
                try { Directory.Delete(dir, true); } catch { }
            }
        }
        catch (Exception e) { fails.Add("假键盘流程:" + e.Message); }
        return fails;
    }
}
