/*
 * Describes a group of wired keyboards that share one onboard keymap protocol, and checks that
 * protocol's packet builders and key codecs against fixed reference bytes. Boards lists each
 * device with its USB ids and a confidence score, built through B. Spec picks, by board id, how
 * device cells are matched to logical slots and which slot/code table applies. Drivers wraps each
 * registered board. SelfTest exercises MiscFlAlphaProto and the tables here and returns one
 * message per failed check, so an empty list means every check passed. The static fields must keep
 * their order, because Drivers is built from Boards during type initialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace DeviceBattery;
internal static class MiscFlAlpha
{
    /// <summary>
    /// Builds one board record with the settings every board here shares: usage page 1, usage 0, a
    /// 64-byte minimum report, macro layers 2 and 3, and the protocol's layer names. The title
    /// always gets the fixed suffix that SelfTest requires. Pause falls back to the board's own id,
    /// and a null name list becomes an empty array, so later Contains checks need no null test.
    /// </summary>
    private static MiscBoardInfo B(string id, string title, int vid, int pid, int conf, bool reg,
        bool defaults = true, string[] name = null, string pause = null) =>
        new()
        {
            Id = id, Title = title + "(实验)", Vid = vid, Pid = pid,
            UsagePage = 1, Usage = 0, NameContains = name ?? System.Array.Empty<string>(),
            MinReport = 64, LayerNames = MiscFlAlphaProto.LayerNames,
            MacLayers = new[] { 2, 3 }, Pause = new[] { pause ?? id },
            HasDefaults = defaults, Note = "只支持插线", Confidence = conf,
            Registered = reg
        };
    public const double MinHitRate = 0.8; // 可编辑格命中门槛
    public const double MinDirectRate = 0.6; // 直配命中下限
    /// <summary>
    /// Chooses, by board id, how key cells are aligned to slots and which slot/code table to use.
    /// Ids that share a case share a layout. Any id not listed, including the last entry of Boards,
    /// falls to the default and gets Unsupported. SelfTest requires that no registered board lands
    /// there, so registering a new board needs a case here.
    /// </summary>
    public static MiscFlAlphaSpec Spec(string id)
    {
        switch (id)
        {
            // Only this pair allows four profiles; every other case that sets MaxProfiles uses 1.
            case "fl-alpha75he":
            case "fl-alpha75he-fb93":
                return new MiscFlAlphaSpec
                {
                    Slots = MiscFlAlphaSlots.From07, Keys = KAlpha75,
                    MaxProfiles = 4, ProbeInfo = true
                };
            case "rk-k99":
            case "rk-k99-a049":
                return new MiscFlAlphaSpec
                {
                    Slots = MiscFlAlphaSlots.From07, Keys = KRkK99,
                    MaxProfiles = 1, ProbeInfo = true
                };
            case "rk-r87prov2":
                return new MiscFlAlphaSpec
                {
                    Slots = MiscFlAlphaSlots.From07, Keys = KR87,
                    MaxProfiles = 1, ProbeInfo = true
                };
            case "hacker75m":
                return new MiscFlAlphaSpec
                {
                    Slots = MiscFlAlphaSlots.From07, Keys = KHacker,
                    MaxProfiles = 1, ProbeInfo = true
                };
            case "agx60":
                return new MiscFlAlphaSpec
                {
                    Slots = MiscFlAlphaSlots.From07, Keys = KAgx60,
                    MaxProfiles = 1, ProbeInfo = true
                };
            // The 2011 variant shares this table. The 2009 variant below keeps the same Keys but
            // is Unsupported, which is why Boards leaves it unregistered.
            case "vgn-flash68":
            case "vgn-flash68-2011":
                return new MiscFlAlphaSpec
                {
                    Slots = MiscFlAlphaSlots.Direct, Keys = KFlash68,
                    MaxProfiles = 1, ProbeInfo = true
                };
            // Keys stays set on this entry, but Why gives the refusal reason, and SelfTest checks
            // that this id is never registered.
            case "vgn-flash68-2009":
                return new MiscFlAlphaSpec
                {
                    Slots = MiscFlAlphaSlots.Unsupported,
                    Why = "Flash68+ 的键位布局没导出,键号对不上",
                    Keys = KFlash68
                };
            default:
                return new MiscFlAlphaSpec
                {
                    Slots = MiscFlAlphaSlots.Unsupported,
                    Why = "赤暴 HW108 的键表布局还没确认(疑似两层交错 768 字节)"
                };
        }
    }
    // ----- 自检 -----
    public static List<string> SelfTest()
    {
        var bad = new List<string>();
        // Compares a built packet with an expected 64-byte packet made by zero-padding head, so
        // each test only lists the meaningful prefix. A null packet, meaning the builder refused,
        // also fails and prints as nil.
        void Lut(byte[] got, byte[] head, string what)
        {
            byte[] r = new byte[64];
            head.CopyTo(r, 0);
            if (got == null || !got.SequenceEqual(r))
                bad.Add(what + ": " + Hex(got));
        }
        // 读包参考值
        Lut(MiscFlAlphaProto.ReadPacket(0x08, 0, 56),
            Bytes(0x55, 8, 0, 56, 56, 0, 0, 0), "08 首包");
        Lut(MiscFlAlphaProto.ReadPacket(0x03, 0, 32),
            Bytes(0x55, 3, 0, 32, 32), "03 固件信息");
        // Packet layout: byte 0 is 0x55, byte 1 the command, byte 3 the low byte of the sum of
        // bytes 4 onward, byte 4 the length, and bytes 5-6 a little-endian offset. Here 56 + 4*256
        // = 1080, so LayerBase(0,2) is 1024; the checksum is 56+56+4 = 116.
        Lut(MiscFlAlphaProto.ReadPacket(0x07, MiscFlAlphaProto.LayerBase(0, 2) + 56, 56),
            Bytes(0x55, 7, 0, 116, 56, 56, 4, 0), "07 层 2 第二包");
        // Offset 2048 is read back as bytes 0,8 and is profile 1's start under a 2048-byte profile
        // stride; the checksum is 56+0+8 = 64.
        Lut(MiscFlAlphaProto.ReadPacket(0x0C, 2048, 56),
            Bytes(0x55, 12, 0, 64, 56, 0, 8, 0), "0C 配置 1 宏首包");
        // 80 + 31*256 = 8016 = 7680 + 336, and 7680 = 3*2048 + 3*512, which fits 2048 bytes per
        // profile and 512 per layer. The checksum is 48+80+31 = 159.
        Lut(MiscFlAlphaProto.ReadPacket(0x08, MiscFlAlphaProto.LayerBase(3, 3) + 336, 48),
            Bytes(0x55, 8, 0, 159, 48, 80, 31, 0), "08 配置 3 层 3 末包");
        // 写包参考值
        Lut(MiscFlAlphaProto.WriteKeyPacket(0, 0, 3, Bytes(0x10, 1, 0)),
            Bytes(0x55, 0x09, 0, 29, 3, 9, 0, 0, 16, 1, 0), "09 单键写");
        // Single-key writes place the 3-byte cell at LayerBase + key*3, with arguments profile,
        // layer, key, value. 7680 + 127*3 = 8061 = 125 + 31*256, and 3+125+31+48+226 = 433, whose
        // low byte is 177.
        Lut(MiscFlAlphaProto.WriteKeyPacket(3, 3, 127, Bytes(0x30, 0xE2, 0)),
            Bytes(0x55, 0x09, 0, 177, 3, 125, 31, 0, 48, 0xE2, 0), "09 配置 3 层 3 键 127 静音");
        // 2048 + 2*512 + 5*3 = 3087.
        if (MiscFlAlphaProto.KeyOffset(1, 2, 5) != 3087)
            bad.Add("KeyOffset");
        // 命令面
        int[] R = { 0x03, 0x07, 0x08, 0x0C }, W = { 0x03, 0x07, 0x08, 0x09, 0x0C };
        // Scans every command byte. Only 03, 07, 08 and 0C may be built as reads, and CmdOK must
        // accept exactly those plus 09. Command 03 is probed with length 32 because that is the
        // only length it accepts.
        for (int c = 0; c < 256; c++)
        {
            bool read = MiscFlAlphaProto.ReadPacket((byte)c, 0, c == 3 ? 32 : 8) != null;
            if (R.Contains(c))
            {
                if (!read) bad.Add($"只读命令 {c:X2} 被拦");
            }
            else if (read) bad.Add($"命令 {c:X2} 能当读发");
            if (MiscFlAlphaProto.CmdOK((byte)c) != W.Contains(c))
                bad.Add($"命令 {c:X2} 白名单不对");
        }
        // Sampled commands outside the whitelist must also appear in Forbidden, not merely be
        // absent from CmdOK.
        foreach (byte bad_c in new byte[] { 0xEE, 0x04, 0x06, 0x0B, 0x0D, 0x0E, 0x5F, 0x80, 0xDD })
        {
            if (MiscFlAlphaProto.CmdOK(bad_c) || !MiscFlAlphaProto.Forbidden.Contains(bad_c))
                bad.Add($"黑名单 {bad_c:X2}");
        }
        if (MiscFlAlphaProto.ReadPacket(0x09, 0, 3) != null) bad.Add("09 当读发了");
        // A read must end at or before byte 8192, the size of four 2048-byte profiles: 8136 + 56
        // ends exactly at 8192 and passes, while 8137 + 56 overruns.
        if (MiscFlAlphaProto.ReadPacket(0x08, 8192 - 55, 56) != null) bad.Add("08 越过 8192");
        if (MiscFlAlphaProto.ReadPacket(0x08, 8192 - 56, 56) == null) bad.Add("08 末包被拦");
        // Read length must be 1 to 56 and the offset must not be negative.
        if (MiscFlAlphaProto.ReadPacket(0x08, 0, 57) != null
            || MiscFlAlphaProto.ReadPacket(0x08, 0, 0) != null
            || MiscFlAlphaProto.ReadPacket(0x08, -1, 8) != null) bad.Add("08 长度 / 偏移没拦");
        // Command 03 is accepted only at offset 0 with length 32.
        if (MiscFlAlphaProto.ReadPacket(0x03, 0, 8) != null
            || MiscFlAlphaProto.ReadPacket(0x03, 3, 32) != null) bad.Add("03 参数没拦");
        // 单键写 · 白名单
        foreach (var (l, k, v) in new[] { (4, 0, 0), (0, 4, 0), (0, 0, 128), (-1, 0, 0), (0, 0, -1) })
            if (MiscFlAlphaProto.WriteKeyPacket(l, k, v, Bytes(0x10, 0, 4)) != null)
                bad.Add($"09 越界 {l}/{k}/{v}");
        // The loop above requires profile and layer in 0..3 and key in 0..127. Values are a type
        // byte and two data bytes. Rejected here: Fn and macro cells, type 0x10 with modifier 0xFF
        // or a code above 231, all-zero and all-0xFF cells, types 0x40, 0x80, 0x90 and 0xE0, and
        // any length other than 3.
        foreach (byte[] badv in new[]
        {
            Bytes(0xF0, 0xFF, 1), Bytes(0x10, 0xFF, 0), Bytes(0x70, 1, 0),
            Bytes(0, 0, 0), Bytes(0x10, 0, 232), Bytes(0x90, 1, 2),
            Bytes(0x40, 1, 0), Bytes(0x80, 0, 0), Bytes(0xE0, 0, 0),
            Bytes(0xFF, 0xFF, 0xFF), Bytes(0x10, 0, 4, 0)
        })
            if (MiscFlAlphaProto.WriteKeyPacket(0, 0, 0, badv) != null)
                bad.Add("值 " + Hex(badv) + " 没拦");
        // Accepted values: type 0x10 as modifier byte then HID code (10 00 00 is a disabled key),
        // and type 0x30 with two data bytes.
        foreach (byte[] okv in new[] { Bytes(0x10, 0, 4), Bytes(0x10, 0, 0), Bytes(0x10, 2, 0), Bytes(0x10, 9, 6), Bytes(0x30, 0xE9, 0), Bytes(0x30, 0x23, 2) })
            if (MiscFlAlphaProto.WriteKeyPacket(0, 0, 0, okv) == null)
                bad.Add("值 " + Hex(okv) + " 被拦");
        // ----- 分块回写 -----
        byte[][] cur = System.Linq.Enumerable.Range(0, 128)
            .Select(_ => Bytes(0x10, 0, 4)).ToArray(); // HID 4
        // Cells 5 and 41 are special, not editable. The checks below expect chunk writes to carry
        // them back unchanged and to refuse any change to them.
        cur[5] = Bytes(0xF0, 0xFF, 1); // Fn
        cur[41] = Bytes(0x70, 2, 0); // 宏
        byte[][] target = System.Linq.Enumerable.Select(cur, x => (byte[])x.Clone()).ToArray();
        target[0] = Bytes(0x10, 0, 5); // 改格
        target[40] = Bytes(0x30, 0xE2, 0); // 静音
        target[127] = Bytes(0x10, 0, 0);
        // Layer 1 of profile 0 starts at 512 and spans 128*3 = 384 bytes, cut into 56-byte blocks;
        // only blocks holding a change are sent. Cell 0 is in block 0 (offset 512), cell 40 at
        // byte 120 is in block 2 (512+112 = 624), and cell 127 at byte 381 is in block 6 (512+336
        // = 848), whose length is 384-336 = 48.
        var P = MiscFlAlphaProto.ChunkPackets(0, 1, cur, target);
        if (P != null)
        {
            var offs = P.Select(x => x[5] | (x[6] << 8)).ToArray();
            var lens = P.Select(x => (int)x[4]).ToArray();
            if (!offs.SequenceEqual(new[] { 512, 624, 848 })
                || !lens.SequenceEqual(new[] { 56, 56, 48 }))
                bad.Add("分块偏移 " + string.Join(",", offs) + " 长度 " + string.Join(",", lens));
            // Every packet must start 0x55 with command 09, and byte 3 must equal the low byte of
            // the sum of bytes 4 to the end.
            if (P.Any(x => x[1] != 0x09 || x[0] != 0x55 || x[3] != (byte)(x.Skip(4).Sum(b => b) & 0xFF)))
                bad.Add("分块包头 / 校验");
            // Each block is copied whole from target. Packet byte 8 is cell 0, and the Fn cell 5
            // at layer bytes 15-17 lands unchanged at packet bytes 23-25.
            if (!P[0].Skip(8).Take(6).SequenceEqual(Bytes(0x10, 0, 5, 0x10, 0, 4))
                || !P[0].Skip(23).Take(3).SequenceEqual(Bytes(0xF0, 0xFF, 1))) // Fn
                bad.Add("分块内容(特殊格要原样带回)");
            // Cell 40 sits 8 bytes into block 2, so at packet byte 16. Cell 127 is 45 bytes into
            // block 6, so at packet byte 53.
            if (!P[1].Skip(16).Take(3).SequenceEqual(Bytes(0x30, 0xE2, 0))
                || !P[2].Skip(53).Take(3).SequenceEqual(Bytes(0x10, 0, 0)))
                bad.Add("分块内容 2");
        }
        else bad.Add("分块回写被拦");
        // 跨过特殊格拒绝。
        var di = (byte[][])target.Clone(); di[5] = Bytes(0x10, 0, 4);
        // Changing a special cell, here turning Fn into a plain key or renumbering the macro, must
        // make the whole chunk write return null rather than skip that cell.
        if (MiscFlAlphaProto.ChunkPackets(0, 0, cur, di) != null) bad.Add("分块改了 Fn 格没拦");
        di = (byte[][])target.Clone(); di[41] = Bytes(0x70, 3, 0);
        if (MiscFlAlphaProto.ChunkPackets(0, 0, cur, di) != null) bad.Add("分块改了宏格没拦");
        // 新写序列越界 / 格数不对拒绝。
        if (MiscFlAlphaProto.ChunkPackets(4, 0, cur, target) != null
            || MiscFlAlphaProto.ChunkPackets(0, 0, cur.Take(127).ToArray(), target) != null)
            bad.Add("分块越界没拦");
        // 没改就空着。
        if (MiscFlAlphaProto.ChunkPackets(0, 0, cur, cur)?.Count != 0) bad.Add("没改也发了块");
        // 应答匹配
        byte[] rep = Bytes(0xAA, 0x08, 0, 0, 56, 56, 4, 0).Concat(new byte[56]).ToArray();
        // Replies start with 0xAA and must repeat command, length and offset (56 + 4*256 = 1080).
        // For reads, the reply must also hold the 8-byte header plus the data, so the 10-byte
        // packet below fails.
        if (!MiscFlAlphaProto.Matches(rep, 8, 1080, 56, true)) bad.Add("应答匹配");
        if (MiscFlAlphaProto.Matches(rep, 8, 1080, 48, true)
            || MiscFlAlphaProto.Matches(rep, 7, 1080, 56, true)
            || MiscFlAlphaProto.Matches(rep, 8, 56, 56, true)) bad.Add("对不上的应答被当成匹配");
        if (MiscFlAlphaProto.Matches(Bytes(0xAA, 0x08, 0, 0, 56, 56, 4, 0, 1, 2), 8, 1080, 56, true))
            bad.Add("短包被当成匹配");
        // When the last argument is false, an 8-byte write reply is enough, but a 0x55 first byte
        // is still refused.
        if (!MiscFlAlphaProto.Matches(Bytes(0xAA, 0x09, 0, 0, 3, 9, 0, 0), 9, 9, 3, false)
            || MiscFlAlphaProto.Matches(Bytes(0x55, 0x09, 0, 0, 3, 9, 0, 0), 9, 9, 3, false)) bad.Add("写应答匹配");
        // ----- 键值编解码 -----
        Func<byte[], MKKey> ML = MiscFlAlphaProto.ToMK;
        // Decoding: 10 FF 00 and F0 FF 01 both give type 240. Macros keep type 112 and their
        // bytes. All-zero and all-0xFF cells give Empty. Unknown type 0x90 becomes type 251. A
        // 0x10 cell with code 240 decodes but is not editable.
        if (ML(Bytes(0x10, 0xFF, 0)).Type != 240 || ML(Bytes(0xF0, 0xFF, 1)).Type != 240
            || ML(Bytes(0x70, 3, 0)) != new MKKey(112, 3, 0) || ML(new byte[3]) != MKKey.Empty
            || ML(Bytes(0xFF, 0xFF, 0xFF)) != MKKey.Empty || ML(Bytes(0x90, 1, 2)) != new MKKey(251, 144, 1)
            || ML(Bytes(0x10, 0, 240)).Editable)
            bad.Add("特殊键解码");
        // MKKey.Key takes the code first and the modifiers second, so 10 02 00 is Key(0, 2), and
        // Key(41, 8) encodes as 10 08 29.
        if (ML(Bytes(0x10, 2, 0)) != MKKey.Key(0, 2) || ML(Bytes(0x30, 0xE2, 0)) != MKKey.Media(0xE2)
            || ML(Bytes(0x10, 0, 0)) != MKKey.Disabled)
            bad.Add("普通键解码");
        // The round trip must be exact for every 0x10 cell with modifier 0..254 and code 0..231
        // (255*232 cells), and for all 65536 0x30 cells. miss counts failures, so one message
        // reports them all.
        int miss = 0;
        for (int i = 0; i < 255; i++)
            for (int j = 0; j <= 231; j++)
            {
                var bk = Bytes(0x10, i, j); var back = MiscFlAlphaProto.FromMK(ML(bk));
                if (back == null || !back.SequenceEqual(bk)) miss++;
            }
        for (int m = 0; m < 256; m++)
            for (int n = 0; n < 256; n++)
            {
                var bm = Bytes(0x30, m, n); var back = MiscFlAlphaProto.FromMK(ML(bm));
                if (back == null || !back.SequenceEqual(bm)) miss++;
            }
        if (miss > 0) bad.Add($"FromMK(ToMK(x)) != x 共 {miss} 个");
        // For any type byte, a cell that decodes as editable must encode back to the same bytes,
        // so an editable cell can never be rewritten differently.
        for (int t = 0; t < 256; t++)
            foreach (byte[] r in new[] { Bytes(t, 0, 4), Bytes(t, 255, 0) })
                if (ML(r).Editable)
                {
                    var back = MiscFlAlphaProto.FromMK(ML(r));
                    if (back == null || !back.SequenceEqual(r)) bad.Add("可改格来回不一致 " + Hex(r));
                }
        // FromMK must return null for Fn, macro, Empty and the 0x10 modifier-0xFF form, so none of
        // these can be written.
        if (MiscFlAlphaProto.FromMK(new MKKey(240, 255, 1)) != null
            || MiscFlAlphaProto.FromMK(new MKKey(112, 1, 0)) != null
            || MiscFlAlphaProto.FromMK(MKKey.Empty) != null
            || MiscFlAlphaProto.FromMK(new MKKey(16, 255, 0)) != null)
            bad.Add("特殊键能编码");
        {
            var dis = MiscFlAlphaProto.FromMK(MKKey.Disabled);
            if (dis == null || !dis.SequenceEqual(Bytes(0x10, 0, 0))
                || MiscFlAlphaProto.FromMK(MKKey.Key(41, 8))?.SequenceEqual(Bytes(0x10, 8, 41)) != true
                || MiscFlAlphaProto.FromMK(MKKey.Media(0xE9))?.SequenceEqual(Bytes(0x30, 0xE9, 0)) != true)
                bad.Add("编码");
        }
        // HID 07 配槽。
        byte[][] K = System.Linq.Enumerable.Range(0, 128).Select(_ => Bytes(0, 0, 0)).ToArray();
        // Cell 0 holds code 41 and cell 1 code 4. Cells 2 and 9 both hold 57. Cell 3 has modifiers
        // 3, cell 4 modifier 2, cell 5 the 10 FF 00 form, and cell 6 modifier 64. The rest are 00
        // 00 00.
        K[0] = Bytes(0x10, 0, 41); K[1] = Bytes(0x10, 0, 4); K[2] = Bytes(0x10, 0, 0x39); K[9] = Bytes(0x10, 0, 57);
        K[4] = Bytes(0x10, 2, 0); K[5] = Bytes(0x10, 255, 0); K[6] = Bytes(0x10, 64, 0); K[3] = Bytes(0x10, 3, 0);
        // The second argument is slot/code pairs, and each code is searched for among the cells.
        // The test expects a modifier-only cell to match HID usage 224 + bit index: value 2 (bit
        // 1) gives 225 at cell 4, and 64 (bit 6) gives 230 at cell 6. Code 255 matches cell 5.
        // Code 5 is nowhere, so 6 of 7 pairs hit, and cell 3 with two modifier bits matches
        // nothing.
        var S = MiscFlAlphaProto.SlotsFrom07(K, new[] { 31, 41, 7, 4, 9, 57, 50, 225, 22, 255, 60, 230, 61, 5 });
        // Code 57 is in cells 2 and 9. Slot 9 is still expected to map to cell 9, while the next
        // check expects slot 8 to get no cell.
        var want = new Dictionary<int, int> { [31] = 0, [7] = 1, [9] = 9, [50] = 4, [22] = 5, [60] = 6 };
        if (S.Item1.Count != want.Count || want.Any(kv => !S.Item1.TryGetValue(kv.Key, out int g) || g != kv.Value)
            || S.Item2 != 6 || S.Item3 != 7 || !S.Item4)
            bad.Add("07 配槽号");
        if (MiscFlAlphaProto.SlotsFrom07(K, new[] { 8, 57 }).Item1.ContainsKey(8))
            bad.Add("同码多格时乱配");
        // Slots 1 and 2 both ask for code 4, but cell 1 may go to only one slot.
        if (MiscFlAlphaProto.SlotsFrom07(K, new[] { 1, 4, 2, 4 }).Item1.Count != 1)
            bad.Add("同一设备键号配给了两个槽");
        // Here pairs are read as cell/code and compared at that index. Cells 0 and 1 agree; cell 2
        // holds 57, not 5, so there are 2 hits.
        if (MiscFlAlphaProto.DirectHits(K, new[] { 0, 41, 1, 4, 2, 5 }) != 2)
            bad.Add("直配对照");
        // Eighteen all-zero or all-0xFF cells must not count as a key table, while the 128-cell
        // layer from the chunk test does.
        if (!MiscFlAlphaProto.LooksLikeKeys(cur)
            || MiscFlAlphaProto.LooksLikeKeys(System.Linq.Enumerable.Range(0, 18).Select(_ => Bytes(0, 0, 0)).ToArray())
            || MiscFlAlphaProto.LooksLikeKeys(System.Linq.Enumerable.Range(0, 18).Select(_ => Bytes(0xFF, 0xFF, 0xFF)).ToArray()))
            bad.Add("像不像键表");
        // ----- 键表 -----
        static int? Lk(int[] M, int slot)
        {
            // Linear lookup in a flat slot/code array. A missing slot returns null, which the
            // checks below treat as unequal.
            for (int i = 0; i + 1 < M.Length; i += 2)
                if (M[i] == slot) return M[i + 1];
            return null;
        }
        // Split cuts bytes into 3-byte cells and drops a trailing partial cell, so 7 bytes give
        // two cells.
        var half = MiscFlAlphaProto.Split(Bytes(1, 2, 3, 4, 5, 6, 7));
        if (half.Length != 2 || !half[0].SequenceEqual(Bytes(1, 2, 3))
            || !half[1].SequenceEqual(Bytes(4, 5, 6))) bad.Add("Split");
        // Each table check pins one code-41 pair, one code-255 pair and the pair count, so an edit
        // that shifts or drops a pair is caught.
        if (Lk(KAlpha75, 31) != 41 || Lk(KAlpha75, 22) != 255 || KAlpha75.Length != 2 * 83)
            bad.Add("Alpha75 键表");
        if (Lk(KRkK99, 0) != 41 || Lk(KRkK99, 101) != 255 || KRkK99.Length != 2 * 101)
            bad.Add("RK K99 键表");
        if (Lk(KR87, 0) != 41 || Lk(KR87, 81) != 255 || KR87.Length != 2 * 87)
            bad.Add("R87 键表");
        if (Lk(KHacker, 0) != 41 || Lk(KHacker, 76) != 255 || KHacker.Length != 2 * 80)
            bad.Add("Hacker75M 键表");
        if (Lk(KAgx60, 0) != 41 || Lk(KAgx60, 67) != 255 || KAgx60.Length != 2 * 61)
            bad.Add("AGX60 键表");
        if (Lk(KFlash68, 22) != 41 || Lk(KFlash68, 43) != 255 || Lk(KFlash68, 34) != 40 || KFlash68.Length != 2 * 67)
            bad.Add("Flash68 键表");
        // Slot numbers must be unique and within 0..127, the 128 cells of a layer.
        foreach (int[] T in new[] { KAlpha75, KRkK99, KR87, KHacker, KAgx60, KFlash68 })
        {
            int[] slots = System.Linq.Enumerable.Range(0, T.Length / 2).Select(j => T[2 * j]).ToArray();
            if (slots.Distinct().Count() != slots.Length || slots.Any(x => x < 0 || x >= 128))
                bad.Add("键表槽号重复 / 越界");
        }
        if (Boards.Select(b => b.Id).Distinct().Count() != Boards.Length) bad.Add("板子 id 重复");
        foreach (MiscBoardInfo b in Boards)
        {
            if (!b.Title.EndsWith("(实验)")) bad.Add(b.Id + " 标题没带(实验)");
            if (b.Id.Contains("-factory") || b.Id.Contains("-before-") || b.Id.Contains('/'))
                bad.Add(b.Id + " id 不合法");
            // Registration needs confidence 55 or more; both unregistered boards sit below that
            // (50 and 45).
            if (b.Registered && b.Confidence < 55) bad.Add(b.Id + " 把握不够还注册了");
            if (b.Pause.Length == 0 || b.UsagePage != 1 || b.Usage != 0 || b.MinReport != 64)
                bad.Add(b.Id + " 接口 / 挂起");
            // Ties Boards to Spec: a registered id that falls to Spec's default case fails here.
            if (b.Registered && Spec(b.Id).Slots == MiscFlAlphaSlots.Unsupported) bad.Add(b.Id + " 注册了却不支持");
            if (b.Vid == 0x3837 || b.Vid == 0x41E4) bad.Add(b.Id + " 迈从的板子不归这组");
        }
        // These two boards are found by id, so renaming either id makes First throw instead of
        // reporting a message.
        if (Boards.First(b => b.Id == "readson-hw108").Registered) bad.Add("HW108 不该注册");
        if (Boards.First(b => b.Id == "vgn-flash68-2009").Registered) bad.Add("Flash68+ 不该注册");
        // Drivers must hold exactly one entry per registered board.
        if (Drivers.Length != Boards.Count(b => b.Registered)) bad.Add("Drivers 数量");
        // The sorted PIDs under VID 0x19F5 must equal this set, so adding or removing such a board
        // needs this list updated.
        if (!Boards.Where(b => b.Vid == 0x19F5).Select(b => b.Pid).OrderBy(x => x)
            .SequenceEqual(new[] { 0xA01C, 0xA021, 0xA049, 0xFB84, 0xFB93, 0xFC20 }))
            bad.Add("19F5 PID 列表");
        return bad;
    }
    // ----- 板载键表 -----
    public static readonly int[] KAlpha75 = {
        0,52, 1,49, 2,56, 3,71, 4,47, 5,12, 6,69, 7,67, 8,76, 9,20, 10,82, 11,30,
        13,44, 14,33, 15,13, 16,6, 17,16, 18,57, 19,23, 21,64, 22,255,
        24,229, 26,68, 27,65, 28,46, 29,18, 30,78, 31,41,
        32,81, 33,59, 34,32, 35,9, 36,62, 37,5, 39,15, 40,225, 41,63, 43,24, 44,51,
        45,48, 46,40, 48,19, 49,37, 50,42, 51,38, 52,228, 53,43, 54,79, 55,31,
        56,8, 57,10, 58,61, 59,17, 60,224, 61,54, 62,226, 63,21, 64,230,
        65,28, 66,55, 67,70, 68,80, 69,73, 70,45, 71,66,
        73,39, 74,75, 75,53, 77,58, 78,60, 79,25, 80,34, 81,11, 82,27, 83,14, 84,227, 85,35,
        86,29, 87,36, 88,4, 89,22, 90,26, 91,7 };
    /// <summary>
    /// Each table is flat pairs of device slot (0..127) and HID usage. Modifiers appear as
    /// 224..231, and 255 is the code matched against the Fn-type cell. Missing slot numbers are
    /// slots with no key.
    /// </summary>
    public static readonly int[] KRkK99 = {
        0,41, 1,53, 2,43, 3,57, 4,225, 5,224, 6,76, 7,71, 8,58, 9,30, 10,20, 11,4,13,227,
        14,74, 15,83, 16,59, 17,31, 18,26, 19,22, 20,29, 21,226,
        23,84, 24,60, 25,32, 26,8, 27,7, 28,27, 29,88, 30,75, 31,85,
        32,61, 33,33, 34,21, 35,9, 36,6, 38,78, 39,73, 40,62, 41,34, 42,23, 43,10, 44,25,
        47,77, 48,63, 49,35, 50,28, 51,11, 52,5, 53,44, 54,95 ,55,92,
        56,64, 57,36, 58,24, 59,13, 60,17, 62,96, 63,93, 64,65, 65,37, 66,12, 67,14,
        68,16, 70,97, 71,94, 72,66, 73,38, 74,18, 75,15, 76,54, 78,86, 79,87, 80,67, 81,39,82,19,83,51,
        84,55, 85,230, 86,82, 87,81, 88,68, 89,45, 90,47, 91,52, 92,56, 94,89, 95,79, 96,69, 97,46,
        98,48, 101,255, 102,90, 103,98, 104,70, 105,42, 106,49, 107,40, 108,229, 109,80, 110,91, 111,99 };
    public static readonly int[] KR87 = {
        0,41, 1,58, 2,59, 3,60, 4,61, 5,62, 6,63, 7,64, 8,65, 9,66, 10,67, 11,68, 12,69, 13,70, 14,71, 15,72, 16,53,
        17,30, 18,31, 19,32, 20,33, 21,34, 22,35, 23,36, 24,37, 25,38, 26,39, 27,45, 28,46, 29,42, 30,73, 31,74, 32,75,
        33,43, 34,20, 35,26, 36,8, 37,21, 38,23, 39,28, 40,24, 41,12, 42,18, 43,19, 44,47, 45,48, 46,49, 47,76, 48,77, 49,78,
        50,57, 51,4, 52,22, 53,7, 54,9, 55,10, 56,11, 57,13, 58,14, 59,15, 60,51, 61,52, 62,40, 63,225, 64,29, 65,27, 66,6,
        67,25, 68,5, 69,17, 70,16, 71,54, 72,55, 73,56, 74,229, 75,82, 76,224, 77,227, 78,226, 79,44, 80,230, 81,255,
        82,101, 83,228, 84,80, 85,81, 86,79 };
    public static readonly int[] KHacker = {
        0,41, 1,58, 2,59, 3,60, 4,61, 5,62, 6,63, 7,64, 8,65, 9,66, 10,67, 11,68, 12,69, 13,73, 14,53,
        15,30, 16,31, 17,32, 18,33, 19,34, 20,35, 21,36, 22,37, 23,38, 24,39, 25,45, 26,46, 27,42, 28,76,
        29,43, 30,20, 31,26, 32,8, 33,21, 34,23, 35,28, 36,24, 37,12, 38,18, 39,19, 40,47, 41,48, 42,49, 43,75,
        44,57, 45,4, 46,22, 47,7, 48,9, 49,10, 50,11, 51,13, 52,14, 53,15, 54,51, 55,52, 56,40, 57,78, 58,225, 59,29,
        60,27, 61,6, 62,25, 63,5, 64,17, 65,16, 66,54, 67,55, 68,56, 69,229, 70,82, 71,224, 72,227, 73,226, 74,44, 75,230, 76,255,
        77,80, 78,81, 79,79 };
    public static readonly int[] KAgx60 = {
        0,41, 13,30, 14,31, 15,32, 16,33, 17,34, 18,35, 19,36, 20,37, 21,38, 22,39, 23,45, 24,43, 25,20,
        26,26, 27,8, 28,21, 29,23, 30,28, 31,24, 32,12, 33,18, 34,19, 35,47, 36,57, 37,4, 38,22, 39,7, 40,9,
        41,10, 42,11, 43,13, 44,14, 45,15, 46,51, 47,52, 48,225, 49,29, 50,27, 51,6, 52,25, 53,5, 54,17, 55,16, 56,54,
        57,55, 58,56, 59,229, 60,224, 61,227, 62,226, 63,44, 64,230, 65,101, 66,228, 67,255, 71,40, 73,46, 74,42, 76,48,
        77,49 };
    /// <summary>
    /// Unlike the other tables, code 41 (HID Escape) sits at slot 22 here, not at slot 0.
    /// </summary>
    public static readonly int[] KFlash68 = {
        0,16, 1,9, 2,17, 3,226, 4,5, 5,227, 6,44, 7,224, 8,25, 9,29, 10,6, 11,225,
        12,27, 13,57, 14,13, 15,11, 16,20, 17,32, 18,43, 19,33, 20,30, 21,34, 22,41, 23,35,
        24,31, 25,36, 26,8, 27,28, 28,21, 29,23, 30,24, 31,10, 32,78, 33,14, 34,40, 35,79, 36,82, 37,81, 38,229,
        39,80, 40,56, 41,228, 42,55, 43,255, 44,54, 45,230, 46,52, 47,51, 48,47, 49,39, 50,48, 51,45, 52,49, 53,46,
        54,75, 55,42, 56,12, 57,76, 58,37, 59,19, 60,38, 61,18, 63,15, 64,4, 65,22, 66,26, 67,7 };
    // ----- 注册表 -----
    public static readonly MiscBoardInfo[] Boards = new[]
    {
        B("fl-alpha75he",        "腹灵 Alpha75 HE", 0x19F5, 0xFB84, 80, reg: true),
        B("fl-alpha75he-fb93",   "腹灵 Alpha75 HE", 0x19F5, 0xFB93, 70, reg: true),
        B("rk-k99",              "RK K99 星刃", 0x19F5, 0xA01C, 72, reg: true),
        B("rk-k99-a049",          "RK K99 星刃", 0x19F5, 0xA049, 65, reg: true),
        B("rk-r87prov2",          "RK R87 Pro V2", 0x19F5, 0xA021, 70, reg: true),
        B("hacker75m",            "Hacker75M", 0x19F5, 0xFC20, 60, reg: true),
        B("agx60", "CNCLVTT AGX60", vid: 0xFEED, pid: 0x5EE4, conf: 70, reg: true, name: new[] { "AGX60" }),
        B("vgn-flash68", "VGN Flash68", 0x391D, 0x2007, 70, reg: true, defaults: false),
        B("vgn-flash68-2011", "VGN Flash68", 0x391D, 0x2011, 65, reg: true, defaults: false),
        B("vgn-flash68-2009", "VGN Flash68+", 0x391D, 0x2009, 50, reg: false, defaults: false),
        B("readson-hw108", "赤暴 HW108", 0x258A, 0x0049, 45, reg: false, defaults: true,
          name: new[] { "ZXW" }),
    };
    /// <summary>
    /// This must stay below Boards, because static initializers run in text order and Boards would
    /// still be null here. Each registered board gets a MiscOnboard with a factory lambda, so its
    /// MiscFlAlphaCore is created only when that factory is invoked.
    /// </summary>
    public static readonly IOnboardKeymapDriver[] Drivers = Boards
        .Where(b => b.Registered).Select(b => (IOnboardKeymapDriver)new MiscOnboard(b,
            () => new MiscFlAlphaCore(b))).ToArray();
    /// <summary>
    /// Formats bytes as space-separated uppercase hex for failure messages; null prints as nil.
    /// </summary>
    internal static string Hex(byte[] a) => a == null ? "nil"
        : string.Join(" ", a.Select(x => x.ToString("X2")));
    /// <summary>
    /// Each int is cast to byte unchecked, so values outside 0..255 keep only their low 8 bits; the
    /// tests pass only values in 0..255.
    /// </summary>
    internal static byte[] Bytes(params int[] x) => x.Select(i => (byte)i).ToArray();
}
