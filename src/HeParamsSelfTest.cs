/*
 * Runs the self-test for per-key actuation parameters and either returns a pass summary or throws
 * one exception listing every failed check. Run loads a JSON file of reference vectors and checks
 * the packet builders, the command whitelist, advanced-key write sequences and readback parsing,
 * and DKS stroke-table encoding against it. It then drives HESession against FakeZ60, an in-memory
 * device that answers by command byte and logs every packet in Sent. Every check goes through Add
 * into the shared bad list, so one failure never stops later checks. The session steps share one
 * fake and one backup directory, so each step starts from the state the previous steps left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DeviceBattery;

/// 磁轴键盘按键手感参数的自检。
///
/// 逐键组包对比 Hub 向量、白名单、高级键 SOCD/RS/DKS/MT/TGL 的写包序列(设置 / 修改 / 删除)与读回解析、
/// DKS 行程表编码,以及会话流程:读两遍确认 / 备份不覆盖 / 试手感只往内存写 / 保存只剩一次 41 00 /
/// 写前核对 / 回读回滚 / 高级键 / 恢复原厂 / 切配置要拒绝。设备用一个假 Hub 应答。
public static class HeParamsSelfTest
{
    /// <summary>
    /// vectorsPath must name a JSON file with "key", "save", "units", "advWrite" and "advRead"
    /// members. GetProperty throws KeyNotFoundException when one is missing, and that exception
    /// leaves Run before any result is returned.
    /// </summary>
    public static string Run(string vectorsPath)
    {
        // Lowercase hex, because the vectors store packets as lowercase hex strings.
        string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();
        // 包固定 32 字节,不足补 0
        byte[] Z(byte[] h) => h.Concat(new byte[Math.Max(0, 32 - h.Length)]).ToArray();
        // Failure messages. The list is empty at the end only if every check passed.
        var bad = new List<string>();

        // The JsonDocument is disposed when Run returns, so no JsonElement taken from it may
        // outlive Run.
        using var doc = JsonDocument.Parse(File.ReadAllText(vectorsPath));
        var r = doc.RootElement;

        // ---- 单位:原始值 / 1000 = mm ----
        var cap = Z60HE.Caps;
        // The unit conversions below are read from cap.
        var ex = Z60HE.Ex60;
        Z60HE.Board board = Z60HE.Locus61Pro;
        // Position sets for the two layouts. Check validates packet coordinates only against the
        // set it is given.
        var exKeys = ex.Keys.Select(k => k.Key).ToHashSet();
        var fullKeys = board.Keys.Select(k => k.Key).ToHashSet();

        // 1) 逐键组包 vs Hub
        foreach (var c in r.GetProperty("key").EnumerateArray())
        {
            // "in" holds the user-facing values, with apc in mm. "raw" holds device units. The
            // "sw" byte goes into the opaque bytes of HEKeyParams.
            var inp = c.GetProperty("in");
            var raw = c.GetProperty("raw");
            var key = new HEKey(inp.GetProperty("row").GetInt32(), inp.GetProperty("col").GetInt32());
            var p = new HEKeyParams(inp.GetProperty("rt").GetBoolean(), raw.GetProperty("apc").GetInt32(),
                raw.GetProperty("rp").GetInt32(), raw.GetProperty("rr").GetInt32(),
                raw.GetProperty("top").GetInt32(), raw.GetProperty("btm").GetInt32(), new byte[] { (byte)inp.GetProperty("sw").GetInt32() });

            var set = Z60HE.PkSetKey(key, p);
            // The built set packet must match the vector hex byte for byte, including the zero
            // padding.
            bad.Add(Hex(set) == c.GetProperty("set").GetString(),
                $"19 组包 {key.Id}: {Hex(set)} ≠ Hub {c.GetProperty("set").GetString()}");
            bad.Add(Hex(Z60HE.PkGetKey(key)) == c.GetProperty("get").GetString(), $"1A 组包 {key.Id}");
            // Check returns null when it accepts a packet and a message when it rejects one.
            bad.Add(Z60HE.Check(set, exKeys) == null, $"19 白名单 {key.Id}");

            // 1A 回包里命令号不同,其余逐字节相同
            var g = (byte[])set.Clone(); g[0] = 0x1A;
            // ParseKey must rebuild exactly the params the packet was built from, so the build and
            // parse directions are tested against each other.
            bad.Add(p.Equals(Z60HE.ParseKey(g, key)), $"1A 解析 {key.Id}");

            double apc = c.GetProperty("in").GetProperty("apc").GetDouble();
            int raw16 = c.GetProperty("raw").GetProperty("apc").GetInt32();
            // Raw 1500 gives 1.5 mm. The 0.0011 tolerance allows for rounding in the mm value
            // stored in the vector.
            bad.Add(cap.Mm(raw16) == raw16 / 1000.0 && Math.Abs(cap.Mm(raw16) - apc) < 0.0011, $"单位 apc {apc}");
        }

        // 2) 保存 41 00
        bad.Add(Hex(Z60HE.PkSave()) == r.GetProperty("save").GetString(), "41 00 组包");

        // 3) 单位:(原始值,mm)对照表
        foreach (var u in r.GetProperty("units").EnumerateArray())
            bad.Add(cap.Mm(u.GetProperty("raw").GetInt32()) == u.GetProperty("mm").GetDouble(), $"单位 {u.GetProperty("raw")}");
        // Trailing zeros are dropped: 1500 shows as "1.5", 50 as "0.05" and 1 as "0.001".
        bad.Add(cap.Text(1500) == "1.5" && cap.Text(50) == "0.05" && cap.Text(100) == "0.1" && cap.Text(1) == "0.001" && cap.Text(3400) == "3.4", "mm 显示");
        bad.Add(cap.Raw(0.6) == 600 && cap.Raw(0.15) == 150 && cap.Raw(1.005) == 1005, "mm → 原始值");

        // 4) 高级键:逐包对比 Hub 的写包序列 + 每种的设置 / 修改 / 删除三个方向 + 读回解析 + 白名单
        var seen = new Dictionary<HEAdvKind, HashSet<string>>();
        int advWrite = 0, advRead = 0;
        foreach (var w in r.GetProperty("advWrite").EnumerateArray())
        {
            var kind = HEName.Kind(w.GetProperty("kind").GetString())!.Value;
            var what = w.GetProperty("what").GetString()!;
            // Two statements on one line. The Add runs every time, not only when the set is
            // created.
            if (!seen.ContainsKey(kind)) seen[kind] = new(); seen[kind].Add(what);
            var entries = GetEntries(w, kind);
            // The whole sequence is compared in order, so an extra, missing or reordered packet
            // also fails.
            var seq = Z60HE.WriteSequence(kind, entries).Select(Hex).ToList();
            var hub = w.GetProperty("packets").EnumerateArray().Select(x => x.GetString()!).ToList();
            bad.Add(seq.SequenceEqual(hub), $"{HEName.Raw(kind)} {what} 发包序列:{string.Join(",", seq)} ≠ Hub {string.Join(",", hub)}");
            // Every generated packet must also pass the whitelist for the 61-key layout.
            foreach (var p in Z60HE.WriteSequence(kind, entries))
                bad.Add(Z60HE.Check(p, exKeys) == null, $"{HEName.Raw(kind)} {what} 白名单 {Hex(p)}");
            advWrite++;
        }
        foreach (HEAdvKind k in HEName.AllKinds)
            bad.Add(seen.TryGetValue(k, out var s) && s.SetEquals(new[] { "set", "modify", "delete" }),
                $"{HEName.Raw(k)} 设置 / 修改 / 删除 三种都要有向量");

        foreach (var c in r.GetProperty("advRead").EnumerateArray())
        {
            var kind = HEName.Kind(c.GetProperty("kind").GetString())!.Value;
            var replies = c.GetProperty("replies").EnumerateArray().Select(x => Hex16(x.GetString()!)).ToList();
            var parsed = c.GetProperty("parsed").EnumerateArray().ToList();
            // The loop below stops at the shorter list, so a count mismatch is reported here
            // rather than as an index error.
            bad.Add(replies.Count == parsed.Count, $"{HEName.Raw(kind)} 读:组数");
            for (int i = 0; i < replies.Count && i < parsed.Count; i++)
            {
                var e = Z60HE.ParseEntry(replies[i], kind, i, exKeys);
                // The plain List.Add records the failure unconditionally. continue skips the field
                // checks for that entry only.
                if (e == null) { bad.Add($"{HEName.Raw(kind)} 读第 {i} 组解析失败"); continue; }
                var exp = parsed[i];
                var eKeys = exp.GetProperty("keys").EnumerateArray().Select(x => new HEKey(x[0].GetInt32(), x[1].GetInt32())).ToArray();
                var eCfg = exp.GetProperty("config").EnumerateArray().Select(x => x.GetInt32()).ToArray();
                var eCode = exp.GetProperty("code").EnumerateArray().Select(x => (ushort)x.GetInt32()).ToArray();
                bad.Add(e.Keys.SequenceEqual(eKeys), $"{HEName.Raw(kind)} 读键位");
                // What "config" holds in the vector depends on the kind: SOCD has one mode, RS has
                // nothing, MT and TGL have one time plus codes, and DKS (the default case) has the
                // stroke masks plus codes.
                switch (kind)
                {
                    case HEAdvKind.Socd: bad.Add(eCfg.SequenceEqual(new[] { e.Mode }), "socd 读模式"); break;
                    case HEAdvKind.Rs:   bad.Add(eCfg.Length == 0, "rs 读"); break;
                    case HEAdvKind.Mt: case HEAdvKind.Tgl:
                        bad.Add(eCfg.SequenceEqual(new[] { e.TimeMs }) && eCode.SequenceEqual(e.Codes),
                            $"{HEName.Raw(kind)} 读时间 / 键值"); break;
                    default:
                        bad.Add(eCfg.SequenceEqual(e.Masks.Select(m => (int)m)) && eCode.SequenceEqual(e.Codes), "dks 读行程表 / 键值"); break;
                }
                // 读回来再写回去,整份包还原
                var back = (byte[])replies[i].Clone(); back[0] = Z60HE.AdvCmd[kind].Set;
                if (kind == HEAdvKind.Rs) back[6] = 30;     // 设置方向使用类型指示 30
                // i is passed as the slot index, which PkSetData places in the packet.
                bad.Add(Z60HE.PkSetData(i, e).SequenceEqual(back), $"{HEName.Raw(kind)} 读写一圈");
                advRead++;
            }
        }

        // 删光 = 个数 0,发两次
        var deleteOne = "2f" + new string('0', 62);
        // An empty RS list must produce that same packet twice.
        bad.Add(Z60HE.WriteSequence(HEAdvKind.Rs, new List<HEAdvEntry>()).Select(Hex).SequenceEqual(new[] { deleteOne, deleteOne }),
            "删光 = 个数 0 发两次(同 Hub)");

        // 白名单外的命令必须拦住
        foreach (byte cmd in new byte[] { 0x0A, 0x0B, 0x14, 0x3a, 0x3b, 0x40, 0x43, 0x4a, 0xe1, 0xe2, 0xe3,
                                          0x05, 0x06, 0x07, 0x09, 0x5f, 0x6a, 0x6b, 0x65, 0x67, 0x69, 0x6d, 0x6f, 0xa0, 0x33, 0x13, 0x0f })
            if (Z60HE.Check(Z(new[] { cmd }), exKeys) == null) bad.Add($"0x{cmd:X2} 没拦住");
        // 41 01 拦、41 00 放
        bad.Add(Z60HE.Check(Z(new byte[] { 0x41, 0x01 }), exKeys) != null, "41 01(存灯色)要拦");
        bad.Add(Z60HE.Check(Z(new byte[] { 0x41, 0x00 }), exKeys) == null, "41 00 要放");
        // (3,12) 是 EX60 的空位、Locus 的 RShift — 两块板子各拦各的
        bad.Add(Z60HE.Check(Z(new byte[] { 0x1A, 3, 12 }), exKeys) != null && Z60HE.Check(Z(new byte[] { 0x1A, 3, 12 }), fullKeys) == null,
            "EX60 的 (3,12) 是空位、Locus 的 RShift 在 (3,12)");
        bad.Add(Z60HE.Check(Z(new byte[] { 0x1A, 3, 13 }), fullKeys) != null && Z60HE.Check(Z(new byte[] { 0x1A, 3, 13 }), exKeys) == null,
            "Locus 的 (3,13) 是空位");
        // 1A 尾部必须全 0
        bad.Add(Z60HE.Check(Z(new byte[] { 0x1A, 0, 0, 1 }), exKeys) != null, "1A 尾部非 0 要拦");
        // RS 末尾必须是 1E
        bad.Add(Z60HE.Check(Z(new byte[] { 0x31, 0, 2, 1, 2, 3, 0 }), exKeys) != null, "RS 末尾不是 1E 要拦");
        // Each of these malformed advanced packets must get a non-null message from Check. The
        // labels name the rule each packet breaks.
        bad.Add(Z60HE.Check(Z(new byte[] { 0x21, 0, 2, 1, 2, 3, 4 }), exKeys) != null, "SOCD 模式 4 要拦");
        // 编号 < 20、个数 ≤ 20 以外的写入拦掉
        bad.Add(Z60HE.Check(Z(new byte[] { 0x21, 20, 2, 1, 2, 3, 0 }), exKeys) != null && Z60HE.Check(Z(new byte[] { 0x1F, 21 }), exKeys) != null, "高级键序号 / 个数越界要拦");
        bad.Add(Z60HE.Check(Z(new byte[] { 0x25, 0, 3, 0, 0, 200, 0x7c, 0, 0, 4 }), exKeys) != null, "MT 写 QK_BOOT 要拦");
        bad.Add(Z60HE.Check(Z(new byte[] { 0x2d, 0, 4, 6, 0, 44, 4, 0 }), exKeys) != null, "DKS 行程表 > 10 位要拦");
        // 包长不对要拦
        bad.Add(Z60HE.Check(Z(new byte[] { 0x19, 0, 0 }).Append((byte)1).ToArray(), exKeys) != null
                && Z60HE.Check(new byte[] { 0x19 }, exKeys) != null, "包长要拦");
        // No command may be both allowed and forbidden.
        bad.Add(!Z60HE.ReadCmds.Overlaps(Z60HE.Forbidden) && !Z60HE.WriteCmds.Overlaps(Z60HE.Forbidden), "白名单和黑名单有交集");

        // Comparing the set counts with the array lengths also proves that no position repeats
        // within a layout.
        bad.Add(ex.Keys.Length == 61 && board.Keys.Length == 61 && exKeys.Count == 61 && fullKeys.Count == 61, "61 键");

        // Only the listed codes are checked. The rejected ones are the codes used in the
        // validation tests below.
        bad.Add(Z60HE.CodeWritable(0x04) && Z60HE.CodeWritable(0xe1) && Z60HE.CodeWritable(0xa9)
                && !Z60HE.CodeWritable(0x5221) && !Z60HE.CodeWritable(0x7c00) && !Z60HE.CodeWritable(0x7705), "键值白名单");

        // ---- 轴体行程 ----
        bad.Add(Z60HE.Travel(5) == 3500 && Z60HE.Travel(255) == 3400 && Z60HE.Travel(0) == 4000, "轴体行程");

        // ---- DKS 行程表编码(逐档对齐 Hub)----
        for (int a = 0; a <= 3; a++)
            for (int b2 = a; b2 <= 3; b2++)
            {
                var st = HEDks.Encode(new[] { new HEDks.Seg(a, b2) });
                // On a null encode, the message prints 0 in binary for the encoder's side.
                bad.Add(st == Hub(a, b2), $"DKS {a}→{b2}:{Convert.ToString(st ?? 0, 2)} ≠ Hub {Convert.ToString(Hub(a, b2), 2)}");
                var back = HEDks.Decode(Hub(a, b2));
                bad.Add(back != null && back.Count == 1 && back[0] == new HEDks.Seg(a, b2), $"DKS 解码 {a}→{b2}");
            }
        // Seg(0,0) is Hub 1 and Seg(1,1) is Hub 8, so two taps OR to 9. Likewise 3 | 24 gives 27.
        bad.Add(HEDks.Encode(new[] { new HEDks.Seg(0, 0), new HEDks.Seg(1, 1) }) == 9, "两次点按");
        bad.Add(HEDks.Encode(new[] { new HEDks.Seg(0, 1), new HEDks.Seg(1, 2) }) == 27, "按住 0→1 再按住 1→2");
        // Seg(0,2) covers bits 0–4 and Seg(1,1) covers bit 3, so the segments overlap and Encode
        // must return null.
        bad.Add(HEDks.Encode(new[] { new HEDks.Seg(0, 2), new HEDks.Seg(1, 1) }) == null, "重叠要拒");
        // 2 has bit 1 without bit 0, and 0x400 is bit 10. Neither matches any segment, so Decode
        // gives null.
        bad.Add(HEDks.Decode(2) == null && HEDks.Decode(0x400) == null, "不规则的行程表原样保留(解码 null)");

        // ---- HESession:会话流程(读两遍确认 / 备份不覆盖 / 试手感只进内存 / 保存一次 41 00 /
        //      写前核对 / 回读回滚 / 高级键 / 恢复原厂 / 切配置)。用一个假 Hub ----
        var dir = Path.Combine(Path.GetTempPath(), $"he-selftest-{Environment.ProcessId}-{Guid.NewGuid().ToString("N")[..6]}");
        var store = new HEBackupStore(dir);
        // k2 and k4 are the two keys of the fake's initial SOCD entry, (2,1) and (2,3).
        var W = new HEKey(1, 2);
        var k2 = new HEKey(2, 1);
        var k3 = new HEKey(2, 2);
        var k4 = new HEKey(2, 3);
        var sD = new HEKey(4, 6);         // DKS 键
        try
        {
            // The fake starts every key at apc 1200, RT off, 150/150, switch byte 5, with one SOCD
            // entry.
            var f = new FakeZ60(ex.Keys);
            var s = Sess(f);
            s.Load(store);
            bad.Add(s.BackupCreated && s.Saved.Keys.Count == 61 && s.Saved.Entries(HEAdvKind.Socd).Count == 1, "load:61 键 + 1 组 SOCD,新建备份");
            // 读两遍
            bad.Add(f.Sent.Count(p => p[0] == 0x1A) == 122, "load:每键读两遍");
            bad.Add(!f.Sent.Any(p => Z60HE.WriteCmds.Contains(p[0])), "load 不许发任何写命令");
            // The expected key shows the serial "SN-01" stored as SN_01, and p0 for profile 0.
            bad.Add(s.Identity.BackupKey == "z60-aa96-ab1f-SN_01-p0", $"备份身份 {s.Identity.BackupKey}");
            // Kept to prove that the second Load leaves this file byte-identical.
            var bytesFirst = File.ReadAllBytes(store.PathOf(s.Identity));

            // ---- 试手感:只往 Hub 内存写,flash 不动 ----
            var p = s.Working.Keys[W.Id].Clone();
            p.Apc = 600; p.Rt = true; p.RtPress = 150; p.RtRelease = 150;
            s.Working.Keys[W.Id] = p.Clone();
            f.Sent.Clear();
            // FlushLive(null) writes changed keys to device RAM and returns how many it wrote.
            bad.Add(s.FlushLive(null) == 1, "试手感写 1 颗");
            bad.Add(f.Sent.Count(x => x[0] == 0x19) == 1 && f.Saves == 0, "试手感只发 19、不发 41");
            bad.Add(f.RamParams(W).Apc == 600 && f.FlashParams(W).Apc == 1200, "试手感:内存变了、flash 没变");
            // The working set now matches what was flushed, so nothing is resent.
            bad.Add(s.FlushLive(null) == 0, "没变化不重复写");
            // 放弃:Hub 内存写回已保存那份,不保存
            f.Sent.Clear();
            // Discard puts the saved values back into device RAM and resets Working.
            s.Discard();
            bad.Add(f.RamParams(W).Apc == 1200 && f.Saves == 0 && s.Working.Equals(s.Saved), "放弃:内存写回、不保存");

            // ---- 保存:只剩一次 41 00 ----
            s.Working.Keys[W.Id] = p.Clone();
            var k2p = s.Working.Keys[k2.Id].Clone(); k2p.Apc = 2000; s.Working.Keys[k2.Id] = k2p;
            // Only W is flushed here. Save must then write just k2 before its single commit.
            s.FlushLive(new HashSet<HEKey> { W });              // W 已经试过,k2 还没
            f.Sent.Clear();
            var res = s.Save();
            bad.Add(f.Saves == 1 && res.Committed && res.KeysWritten == 1,
                $"保存:写剩下的 1 颗 + 一次 41 00(实际 {res.KeysWritten} 颗,41 ×{f.Saves})");
            bad.Add(f.FlashParams(W).Apc == 600 && f.FlashParams(k2).Apc == 2000 && !s.Dirty, "保存后 flash 对");
            // The first packet of Save is the profile query, before any write.
            bad.Add(f.Sent.FirstOrDefault()?[0] == 0x39, "保存先核对板载配置");

            // ---- 写前核对:有人在外面改过就拒绝,一条都不发 ----
            var d2 = (byte[])f.Ram[k3].Clone(); d2[7] = 0x11; f.Ram[k3] = d2;       // 装着外面在动
            var p3 = s.Working.Keys[k4.Id].Clone(); p3.Apc = 900; s.Working.Keys[k4.Id] = p3;
            f.Sent.Clear();
            try { s.Save(); bad.Add(false, "外部改过还保存了"); }
            catch (HEError) { bad.Add(!f.Sent.Any(p => Z60HE.WriteCmds.Contains(p[0])), "写前核对失败时一条写都不能发"); }
            // Restores k3 so that later Loads see the device state the steps below expect.
            f.Ram[k3] = f.Flash[k3];   // 把"外面改的"改回去

            // ---- 第二次打开:备份不覆盖 ----
            var s2 = Sess(f);
            s2.Load(store);
            var bytesSecond = File.ReadAllBytes(store.PathOf(s2.Identity));
            // The backup was made by the first Load, so this Load must not create or rewrite it.
            bad.Add(!s2.BackupCreated && bytesSecond.SequenceEqual(bytesFirst), "第二次打开:备份不覆盖");

            // ---- 回读对应不上就回滚:flash 退回备份 ----
            var p4 = s2.Working.Keys[k4.Id].Clone(); p4.Apc = 777; s2.Working.Keys[k4.Id] = p4;
            // The fake echoes the write but keeps the old RAM value, so readback after the write
            // differs.
            f.DropWriteFor = k4;                      // 固件假装接收了、其实没写进去
            try { s2.Save(); bad.Add(false, "回读对不上还算成功"); }
            catch (HEError) { bad.Add(f.FlashParams(k4).Apc == 1200, "回读失败后 flash 还是原来的"); }
            f.DropWriteFor = null;

            // ---- 高级键 ----
            var s3 = Sess(f);
            s3.Load(store);
            // 改 SOCD(键 2 优先)并保存:只写改了的那一种
            var entries = s3.Working.Entries(HEAdvKind.Socd).Select(x => x.Clone()).ToList();
            entries[0].Mode = 3;
            s3.Working.Replace(HEAdvKind.Socd, entries);
            s3.Working.Replace(HEAdvKind.Rs, new[] { new HEAdvEntry { Kind = HEAdvKind.Rs, Keys = new[] { new HEKey(1, 1), new HEKey(1, 3) } } });
            // Seg(0,3) encodes to 255 and Seg(1,1) to 8, following the Hub trace.
            s3.Working.Replace(HEAdvKind.Dks, new[] { new HEAdvEntry {
                Kind = HEAdvKind.Dks, Keys = new[] { sD }, Codes = new ushort[] { 0x2c, 4, 0, 0 },
                Masks = new ushort[] { HEDks.Encode(new[] { new HEDks.Seg(0, 3) })!.Value,
                                        HEDks.Encode(new[] { new HEDks.Seg(1, 1) })!.Value, 0, 0 },
                Tail  = (ushort[])Z60HE.DksTail.Clone() } });
            f.Sent.Clear();
            var sAdv = s3.Save();
            // Exactly the three changed kinds, in this order, with no per-key write and no commit
            // packet.
            bad.Add(sAdv.AdvancedKinds.SequenceEqual(new[] { HEAdvKind.Socd, HEAdvKind.Rs, HEAdvKind.Dks }) && sAdv.KeysWritten == 0 && !sAdv.Committed,
                $"高级键保存:只写改了的种类,不碰逐键 / 41({string.Join(",", sAdv.AdvancedKinds)})");
            // Reads the fake's stored SOCD slot back through the normal parser.
            bad.Add(Rd(f, HEAdvKind.Socd, 0)?.Mode == 3, "SOCD 改成键 2 优先");
            bad.Add(f.Adv.GetValueOrDefault(HEAdvKind.Rs)?.Count == 1 && f.Adv.GetValueOrDefault(HEAdvKind.Dks)?.Count == 1, "");
            // 删光一整类
            s3.Working.Replace(HEAdvKind.Rs, Array.Empty<HEAdvEntry>());
            s3.Save();
            bad.Add(f.Adv.GetValueOrDefault(HEAdvKind.Rs)?.Count == 0, "删除 RS");
            // 上限 20
            s3.Working.Replace(HEAdvKind.Tgl, Enumerable.Range(0, 21).Select(Tgl));
            bad.Add(s3.Validate(s3.Working) != null, "21 组要拦(上限 20)");
            // 同一个键不允许两种功能;TGL 绑层切换键、时间越界
            s3.Working.Replace(HEAdvKind.Tgl, new[] { new HEAdvEntry { Kind = HEAdvKind.Tgl, Keys = new[] { k2 }, Codes = new ushort[] { 0x16 }, TimeMs = 200 } });
            bad.Add(s3.Validate(s3.Working)?.Contains("一个键只能") == true, "同一个键不能既 SOCD 又 TGL");
            s3.Working.Replace(HEAdvKind.Tgl, new[] { new HEAdvEntry { Kind = HEAdvKind.Tgl, Keys = new[] { W }, Codes = new ushort[] { 0x5221 }, TimeMs = 200 } });
            bad.Add(s3.Validate(s3.Working) != null, "TGL 绑层键要拦");
            s3.Working.Replace(HEAdvKind.Tgl, new[] { new HEAdvEntry { Kind = HEAdvKind.Tgl, Keys = new[] { W }, Codes = new ushort[] { 0x16 }, TimeMs = 600 } });
            bad.Add(s3.Validate(s3.Working) != null, "TGL 时间 600ms 超范围");
            // 行程 3.5mm,触发点 3.6 要拦
            s3.Working.Replace(HEAdvKind.Tgl, Array.Empty<HEAdvEntry>());
            // Switch byte 5 gives a travel of 3500, so an apc of 3600 lies past the bottom of the
            // key travel.
            var wbad = s3.Working.Keys[W.Id].Clone(); wbad.Apc = 3600; s3.Working.Keys[W.Id] = wbad;
            bad.Add(s3.Validate(s3.Working) != null, "八宝轴 3.5mm 行程,触发点 3.6 要拦");
            // Drops the invalid edits so the next steps start from Saved.
            s3.Working = s3.Saved.Clone();

            // ---- 恢复原厂 = 备份里的样子(逐键 + 高级键)----
            var back = s3.RestoreFactory();
            bad.Add(f.FlashParams(W).Apc == 1200 && f.FlashParams(k2).Apc == 1200 && back.Committed, "恢复原厂:逐键回到备份");
            // The backup holds one SOCD entry with mode 0 and no DKS, so the mode 3 and the added
            // DKS entry must both be gone.
            bad.Add(f.Adv[HEAdvKind.Socd].Count == 1 && Rd(f, HEAdvKind.Socd, 0)?.Mode == 0 && (f.Adv.GetValueOrDefault(HEAdvKind.Dks)?.Count ?? 0) == 0, "");

            // ---- 切配置(板载配置)时不写 ----
            var p5 = s3.Working.Keys[W.Id].Clone(); p5.Apc = 500; s3.Working.Keys[W.Id] = p5;
            // The profile query now answers 1 while the session loaded profile 0, so any live
            // write must be refused with HEError.
            f.Profile = 1;
            try { s3.FlushLive(null); bad.Add(false, "切了板载配置还写"); } catch (HEError) { }
            f.Profile = 0;
            // Restores the profile and the working set, leaving no pending change.
            s3.Working = s3.Saved.Clone();

            // ---- 两遍读出来不一样就不备份 ----
            {
                // The flip starts once more than 61 reads have happened, so W reads differently in
                // the second pass and Load must refuse.
                var f2 = new FakeZ60(ex.Keys) { FlipOnRead = W };
                try { Sess(f2).Load(new HEBackupStore(Path.Combine(dir, "b"))); bad.Add(false, "两遍不一样还开放了"); }
                catch (HEError) { }
            }
            // ---- 读不全就不备份 ----
            {
                // The fake gives no reply to the read command that TimeoutCmd names, so the one
                // stored DKS entry can never be read in full.
                var f3 = new FakeZ60(ex.Keys) { TimeoutCmd = 0x2C };     // 那组 DKS 读不全
                f3.Adv[HEAdvKind.Dks] = new List<byte[]> { Z60HE.PkSetData(0, new HEAdvEntry {
                    Kind = HEAdvKind.Dks, Keys = new[] { sD }, Codes = new ushort[] { 0x2c, 0, 0, 0 },
                    Masks = new ushort[] { 1, 0, 0, 0 }, Tail = (ushort[])Z60HE.DksTail.Clone() }) };
                try { Sess(f3).Load(new HEBackupStore(Path.Combine(dir, "c"))); bad.Add(false, "读不全还开放了"); }
                catch (HEError) { }
                // Both failed Loads used their own subdirectories. Neither may exist afterwards,
                // so a backup is only written after a complete, matching read.
                bad.Add(!Directory.Exists(Path.Combine(dir, "b")) && !Directory.Exists(Path.Combine(dir, "c")), "读失败不能留备份");
            }
            // ---- Locus 61 Pro 板载 61 位,(3,12) 是右 Shift、(3,13) 是空位 ----
            {
                var f4 = new FakeZ60(board.Keys);
                var s4 = Sess(f4, board);
                s4.Load(store);
                // The other layout has (3,12) and lacks (3,13), and its identity carries a
                // different product part.
                bad.Add(s4.Saved.Keys.ContainsKey("3,12") && !s4.Saved.Keys.ContainsKey("3,13") && s4.Identity.BackupKey.Contains("ab1a"), "Locus 61 Pro 键位 / 身份");
            }

            // ---- 备份 JSON 的写法跟 Mac 一致(小写枚举、opaque 数字数组)----
            {
                var text = File.ReadAllText(store.PathOf(s.Identity));
                foreach (var name in new[] { "\"identity\"", "\"protocolID\"", "\"backupKey\"" })
                    bad.Add(name == "\"backupKey\"" ? !text.Contains(name) : text.Contains(name), $"备份 JSON 字段 {name}");
                bad.Add(text.Contains("\"opaque\": [") && text.Contains("\"storage\": \"ramThenCommit\"")
                        && text.Contains("\"kind\": \"socd\"") && text.Contains("\"timeRange\": [")
                        && text.Contains("\"hasRT\": true") && text.Contains("\"rawReads\""),
                    "备份 JSON 写法同 Mac(opaque 数字数组 / 枚举小写 / timeRange 数组)");
                // Loads the backup written by the first session.
                var rb = store.Load(s.Identity);
                // timeRange 进备份,读回来还在
                bad.Add(rb != null && rb.Snapshot.Equals(s.Backup.Snapshot)
                        && rb.Caps.Adv(HEAdvKind.Mt) is { } age && (age.TimeRange?.SequenceEqual(new[] { 0, 500 }) ?? false), "");
                // Backup text in the same layout written by another client. It must deserialize
                // with the shared Json options.
                var m = JsonSerializer.Deserialize<HEBackup>(
                    "{\"caps\":{\"advanced\":[{\"codesPerEntry\":2,\"keysPerEntry\":1,\"kind\":\"mt\",\"limitSource\":\"hub-ui\",\"maxEntries\":20,\"modes\":[],\"storage\":\"flashEveryWrite\",\"timeRange\":[0,500],\"writable\":true}],\"decimals\":3,\"fields\":[\"apc\",\"rtPress\"],\"hasRT\":true,\"profileScoped\":true,\"protocolID\":\"z60\",\"ranges\":{\"apc\":{\"max\":4000,\"min\":100,\"step\":1}},\"scale\":1000,\"storage\":\"ramThenCommit\"},\"created\":\"2026-12-03T01:02:03Z\",\"identity\":{\"firmware\":\"1.0.\",\"model\":\"ex60\",\"pid\":43807,\"profile\":0,\"protocolID\":\"z60\",\"serial\":\"MAC1\",\"vid\":43670},\"rawReads\":[\"01\"],\"snapshot\":{\"advanced\":[{\"codes\":[4,5],\"keys\":[{\"col\":1,\"row\":2}],\"kind\":\"mt\",\"masks\":[],\"mode\":0,\"tail\":[],\"timeMs\":200}],\"keys\":{\"0,0\":{\"apc\":1200,\"bottomDz\":0,\"opaque\":[5],\"rt\":false,\"rtPress\":150,\"rtRelease\":150,\"topDz\":0}}},\"version\":1}",
                    HEBackupStore.Json);
                // The expected key joins protocol ID, vid 43670 and pid 43807 in lowercase hex
                // (aa96, ab1f), the serial and the profile.
                bad.Add(m?.Identity.BackupKey == "z60-aa96-ab1f-MAC1-p0"
                        && m.Snapshot.Keys["0,0"].Opaque.SequenceEqual(new byte[] { 5 })
                        && m.Snapshot.Advanced[0].Kind == HEAdvKind.Mt && m.Snapshot.Advanced[0].Keys[0] == new HEKey(2, 1)
                        && m.Caps.Storage == HEStorage.RamThenCommit && m.Caps.Fields[1] == HEField.RtPress, "Mac 写的备份能读");
            }
        }
        catch (Exception e) { bad.Add($"会话流程抛错:{e}"); }
        finally { try { Directory.Delete(dir, recursive: true); } catch { } }

        // ---- 预设(游戏 / 打字 / 恢复原厂)----
        var p0 = new HEKeyParams(false, 1200, 300, 300, 0, 0, new byte[] { 5 });
        // Presets are applied against cap and a travel of 3500.
        var g8 = HEPresets.Apply(HEPreset.Game, p0, cap, 3500);
        var t8 = HEPresets.Apply(HEPreset.Typing, p0, cap, 3500);
        bad.Add(g8.Apc == 600 && g8.Rt && g8.RtPress == 150 && g8.RtRelease == 150, "游戏预设");
        bad.Add(t8.Apc == 2000 && !t8.Rt, "打字预设");
        // The fifth argument is the factory source. Applying Factory to the game result must give
        // p0 back.
        bad.Add(HEPresets.Apply(HEPreset.Factory, g8, cap, 3500, p0).Equals(p0), "原厂预设");
        var wide = p0.Clone(); wide.BottomDz = 2000;
        // The expected 1500 is the 3500 travel minus the typing apc of 2000.
        bad.Add(HEPresets.Apply(HEPreset.Typing, wide, cap, 3500).BottomDz == 1500, "打字预设把下死区让出来");

        // ---- 门控:有按键手感入口的磁轴键盘 ----
        bad.Add(HEGate.Allowed(Z60HE.Ex60.Id), "EX60 要有按键手感入口");
        bad.Add(HEGate.Allowed(Z60HE.Locus61Pro.Id), "Locus 61 Pro 要有按键手感入口");
        // Every model in KeychronHE.Models must pass the gate.
        foreach (var (m, _, _, _, _) in KeychronHE.Models)
            bad.Add(HEGate.Allowed(m), $"{m} 要有按键手感入口");
        // The empty string and lookalike IDs must be refused.
        foreach (var m in new[] { "", "k99v3", "su66", "keychron-tuner-0530", "ex60-x" })
            bad.Add(!HEGate.Allowed(m), $"{m} 不能有按键手感入口");
        bad.Add(HeParams.Supported(Z60HE.Locus61Pro.Id) && KeychronHE.Models.All(m => HeParams.Supported(m.Item1)),
                "Locus / Keychron HE Supported");
        bad.Add(!HeParams.Supported("k99v3") && !HeParams.Supported("su66") && HeParams.BoardFor("k99v3") == null,
                "非磁轴键盘 BoardFor / Supported 必须为空");
        bad.Add(HeParams.Supported(Z60HE.Ex60.Id), "EX60 Supported");

        // The second suite returns its own failure list, which joins this one.
        bad.AddRange(HeParamsKeychronSelfTest.Run());

        // One exception carries the failure count and every message, one per line.
        if (bad.Count > 0)
            throw new Exception($"HE params FAIL ({bad.Count}):\n" + string.Join("\n", bad));
        return $"HE params selftest PASS: Hub 向量(逐键 5 + 高级键 {advWrite} 写 / {advRead} 读)、白名单、DKS、会话流程(读两遍 / 备份不覆盖 / 试手感只进内存 / 保存一次 41 00 / 写前核对 / 回读回滚 / 高级键 / 恢复原厂 / 切配置)、备份 JSON 两端互认、预设、Keychron HE(位域 / 组包 / 白名单 / 会话 / SOCD 排槽)";

        // Every session in the tests talks to the fake through f.Io. board defaults to the ex
        // layout, and WriteGapMs 0 removes the wait between writes.
        HESession Sess(FakeZ60 f, Z60HE.Board? board = null)
            => new(new Z60HeDriver(board ?? ex, "SN-01", f.Io) { WriteGapMs = 0 });

        // Reads slot i straight from the fake's storage. Only the command byte is swapped to the
        // read command, so the check covers exactly what was written.
        HEAdvEntry? Rd(FakeZ60 f, HEAdvKind kind, int i)
        {
            var b = (byte[])f.Adv[kind][i].Clone();
            b[0] = Z60HE.AdvCmd[kind].Get;   // 只换命令号,内容原样读回
            return Z60HE.ParseEntry(b, kind, i, exKeys);
        }

        // i is not read, so all entries are the same one-key TGL entry on W with a 200 ms time.
        HEAdvEntry Tgl(int i) => new() { Kind = HEAdvKind.Tgl, Keys = new[] { W }, Codes = new ushort[] { 0x16 }, TimeMs = 200 };
    }

    /// <summary>
    /// Records what only when ok is false. Calling Add with a single string uses List.Add and
    /// records the message unconditionally.
    /// </summary>
    static void Add(this List<string> bad, bool ok, string what)
    {
        if (!ok) bad.Add(what);
    }

    static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

    static byte[] Hex16(string s) => Convert.FromHexString(s);

    /// <summary>
    /// Reference stroke-table builder that the DKS checks compare HEDks against. Each step owns
    /// three bits starting at 3 × from. For example, Hub(0,2) has travel 100 and v ≈ 1.67: the loop
    /// adds 3, the remaining 0.67 adds 1, so bits 0–4 are set (31). Hub(0,0) has travel 30 and v =
    /// 0.5, which adds nothing, so only bit 0 is set (1).
    /// </summary>
    static ushort Hub(int from, int to, double l = 60)
    {
        double travel = to == from ? 30 : (to - from) * l - 20;
        int vals = 0;
        double v = travel / l;
        double bits = v;
        // One pass for each whole step beyond the first. Each pass adds three bits.
        for (double i = 0; i < v - 1; i++) { vals += 3; bits -= 1; }
        // A remainder strictly between 0.5 and 1 adds one more bit. Exactly 0.5 adds none, which
        // is why a tap sets a single bit.
        if (bits < 1 && bits > 0.5) vals += 1;
        int bit = 0;
        // Bits 10 and above are dropped, so a result never exceeds ten bits.
        for (int i = 3 * from; i <= 3 * from + vals; i++) if (i < 10) bit |= 1 << i;
        return (ushort)bit;
    }

    // 补到 32 字节
    static byte[] Z(byte[] h) => h.Concat(new byte[Math.Max(0, 32 - h.Length)]).ToArray();

    /// <summary>
    /// Builds the advanced entries of one vector, keeping only the fields that matter for its kind.
    /// The DKS tail is cloned so that no entry shares the DksTail array.
    /// </summary>
    static List<HEAdvEntry> GetEntries(JsonElement w, HEAdvKind kind) => w.GetProperty("entries").EnumerateArray().Select(e => {
        var keys = e.GetProperty("keys").EnumerateArray().Select(x => new HEKey(x[0].GetInt32(), x[1].GetInt32())).ToArray();
        var codes = e.GetProperty("codes").EnumerateArray().Select(x => (ushort)x.GetInt32()).ToArray();
        var masks = e.GetProperty("masks").EnumerateArray().Select(x => (ushort)x.GetInt32()).ToArray();
        return kind switch
        {
            HEAdvKind.Socd => new HEAdvEntry { Kind = kind, Keys = keys, Mode = e.GetProperty("mode").GetInt32() },
            HEAdvKind.Rs => new HEAdvEntry { Kind = kind, Keys = keys },
            HEAdvKind.Mt or HEAdvKind.Tgl => new HEAdvEntry { Kind = kind, Keys = keys, Codes = codes, TimeMs = e.GetProperty("time").GetInt32() },
            _ => new HEAdvEntry { Kind = kind, Keys = keys, Codes = codes, Masks = masks, Tail = (ushort[])Z60HE.DksTail.Clone() },
        };
    }).ToList();

    // ---- 会话流程用的假 Hub:按命令号应答 ----
    sealed class FakeZ60
    {
        /// <summary>
        /// Device RAM per key, stored as read-reply packets. The 0x19 branch of Io updates it, and
        /// only a 41 00 copies it to Flash.
        /// </summary>
        public Dictionary<HEKey, byte[]> Ram = new();
        public Dictionary<HEKey, byte[]> Flash = new();
        /// <summary>
        /// Stored advanced entries per kind, kept as set packets in slot order.
        /// </summary>
        public Dictionary<HEAdvKind, List<byte[]>> Adv = new();
        /// <summary>
        /// Every packet Io received, in order. The tests clear it before each step they count.
        /// </summary>
        public List<byte[]> Sent = new();
        public byte Profile;                     // 当前板载配置
        public HEKey? FlipOnRead;                // 第一遍跟第二遍读出来不一样
        public HEKey? DropWriteFor;              // 收了 19 但没写进去
        public byte? TimeoutCmd;                 // 读到这个命令就不回(读不全)
        /// <summary>
        /// Counts reads across both passes. FlipOnRead compares it with 61.
        /// </summary>
        int readCount;

        /// <summary>
        /// Set packets received before their count packet, indexed by slot.
        /// </summary>
        readonly Dictionary<HEAdvKind, Dictionary<int, byte[]>> pending = new();   // 写到一半的高级键

        static byte[] Z(params byte[] h) => h.Concat(new byte[Math.Max(0, 32 - h.Length)]).ToArray();

        /// <summary>
        /// Each key's RAM and Flash start equal, as separate arrays, so a RAM write never changes
        /// Flash.
        /// </summary>
        public FakeZ60(IEnumerable<HEKeyInfo> keys)
        {
            foreach (var k in keys)
            {
                var ram = Z60HE.PkSetKey(k.Key, new HEKeyParams(false, 1200, 150, 150, 0, 0, new byte[] { 5 }));
                ram[0] = 0x1A;
                Ram[k.Key] = ram;
                Flash[k.Key] = (byte[])ram.Clone();
            }
            Adv[HEAdvKind.Socd] = new() { Z60HE.PkSetData(0, new HEAdvEntry {
                Kind = HEAdvKind.Socd, Keys = new[] { new HEKey(2, 1), new HEKey(2, 3) }, Mode = 0 }) };
        }

        /// <summary>
        /// Answers one packet and returns null for no reply. The session reads a null as a timeout.
        /// </summary>
        public byte[]? Io(byte[] p)
        {
            Sent.Add(p);
            if (p[0] == TimeoutCmd) return null;
            switch (p[0])
            {
                case 0x01:
                    // A version reply followed by the ASCII text "1.0.", which the identity
                    // reports as the firmware.
                    byte[] v = { 0x01, 0x04 }, name = "1.0."u8.ToArray();
                    return Z(v.Concat(name).ToArray());
                case 0x39: return Z(new byte[] { 0x39, Profile });
                case 0x1A:
                    var k = new HEKey(p[1], p[2]);
                    readCount++;
                    // An unknown position returns a bare read header with no parameters.
                    if (!Ram.TryGetValue(k, out var d)) return Z(new byte[] { 0x1A });
                    var copy = (byte[])d.Clone();
                    // With 61 keys, the first pass ends at read 61, so only second-pass reads of
                    // FlipOnRead differ, at bit 0 of byte 7.
                    if (FlipOnRead == k && readCount > 61) copy[7] ^= 1;   // 第一遍读完以后读出来就不一样
                    return copy;
                case 0x19:
                    var key = new HEKey(p[1], p[2]);
                    // The stored RAM value is the written packet with the read command byte,
                    // matching what ParseKey expects.
                    if (DropWriteFor != key) { var echo = (byte[])p.Clone(); echo[0] = 0x1A; Ram[key] = echo; }
                    return p;                                   // 设备回传的长度跟送的一样
                case 0x41:
                    // Only 41 00 commits. Deep copies keep later RAM writes out of Flash.
                    if (p[1] == 0)
                        Flash = Ram.ToDictionary(kv => kv.Key, kv => (byte[])kv.Value.Clone());
                    return p;
                default:
                    // Finds the kind whose count-read, count-write, read or write command matches
                    // the first byte. An unmatched command gets no reply.
                    var adv = Z60HE.AdvCmd.Where(kv => p[0] == kv.Value.GetNum || p[0] == kv.Value.SetNum || p[0] == kv.Value.Get || p[0] == kv.Value.Set).ToList();
                    if (adv.Count == 0) return null;
                    var (kind, a) = adv[0];
                    // Returns the entry count in byte 1.
                    if (p[0] == a.GetNum) return Z(new byte[] { p[0], (byte)(Adv.GetValueOrDefault(kind)?.Count ?? 0) });
                    if (p[0] == a.SetNum)               // 头:个数
                    {
                        int n = p[1];
                        // A count of 0 empties the kind. Any other count takes slots 0..n−1 from
                        // pending, so every slot must have been written before its count arrives,
                        // or the lookup throws.
                        if (n == 0) { Adv[kind] = new(); if (!pending.ContainsKey(kind)) pending[kind] = new(); }
                        else { Adv[kind] = Enumerable.Range(0, n).Select(i => pending[kind][i]).ToList(); pending[kind] = new(); }
                        return p;
                    }
                    // Byte 1 is the slot index. The reply is the stored set packet with the read
                    // command byte.
                    if (p[0] == a.Get) { var reply = (byte[])Adv[kind][p[1]].Clone(); reply[0] = p[0]; return reply; }
                    (pending.TryGetValue(kind, out var m) ? m : pending[kind] = new())[p[1]] = p;
                    return p;
            }
        }

        /// <summary>
        /// Counts every 0x41 packet, including 41 01.
        /// </summary>
        public int Saves => Sent.Count(p => p[0] == 0x41);
        public HEKeyParams FlashParams(HEKey k) => Z60HE.ParseKey(Flash[k], k);
        public HEKeyParams RamParams(HEKey k) => Z60HE.ParseKey(Ram[k], k);
    }
}
