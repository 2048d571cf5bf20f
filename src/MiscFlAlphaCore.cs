/*
 * Reads and writes key tables on this keyboard family over HID, where every request is a 64-byte
 * packet checked before sending, and a reply counts only if it matches the request's command and
 * position. Open must run first, because Ask refuses without a device. Probe should come next: it
 * decides whether writing is allowed and sets the profile count that ReadLayer, ReadExtra and
 * Write check against, which stays 1 until then. Reads are split into pieces of at most 56 bytes.
 * Writes change only key cells, either one key at a time or as chunks rebuilt from the full layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

/// <summary>命令机 FL·ALPHA 套:FL·ESPORTS ONE PRO / ONE 通吃(<see cref="MiscFlAlpha"/> 校过的那份 spec)。写只碰<b>键</b>,按层长度的块(09 起点差 = 键 × 3)。</summary>
internal sealed class MiscFlAlphaCore : IMiscCore
{
    private readonly MiscBoardInfo board;
    private readonly MiscFlAlphaSpec spec;
    private MiscHid? hid;
    public Action<string> Log { get; set; } = _ => { };
    /// <summary>
    /// Set by Probe to the number of profiles that read back like key tables, from 1 to 4.
    /// </summary>
    private int profiles = 1;

    public MiscFlAlphaCore(MiscBoardInfo b) { board = b; spec = MiscFlAlpha.Spec(b.Id); }

    public void Open()
    {
        if (spec.Slots == MiscFlAlphaSlots.Unsupported) throw OnboardException.Refused(spec.Why);
        var hh = new MiscHid(board) { Log = Log };
        hh.Open(); hid = hh;
    }
    public void Dispose() { hid?.Dispose(); hid = null; }

    // ---- 通信:回包按命令、位置对上才算 ----

    private byte[] Ask(byte[] pkt, bool exact, string what)
    {
        if (pkt == null || pkt.Length != 64 || pkt[0] != 0x55 || !MiscFlAlphaProto.CmdOK(pkt[1]) || pkt[2] != 0)
            throw OnboardException.Refused("组包失败 / 命令不在白名单(" + what + ")");
        if (hid == null) throw OnboardException.NoDevice(board.Title);
        // The offset is little-endian in bytes 5 and 6 and the length is byte 4. The reply matcher
        // uses them, together with the command, to reject replies meant for a different request.
        byte cmd = pkt[1]; int off = pkt[5] | (pkt[6] << 8), len = pkt[4];
        return hid.Transact(pkt, r => MiscFlAlphaProto.Matches(r, cmd, off, len, exact), what, 0, 800, 3);
    }

    /// <summary>分包读,每包最多 56 字节。</summary>
    private byte[] ReadBytes(byte cmd, int off, int count)
    {
        var acc = new List<byte>();
        for (int got = 0; got < count;)
        {
            // For example, 384 bytes takes 7 requests: six of 56 bytes and one of 48. The payload
            // of each reply starts at byte 8.
            int want = Math.Min(56, count - got);
            var r = Ask(MiscFlAlphaProto.ReadPacket(cmd, off + got, want), true, $"{cmd:X2} @{off + got}");
            acc.AddRange(r.Skip(8).Take(want)); got += want;
        }
        return acc.ToArray();
    }

    private byte[][] Layer(byte cmd, int p, int l)
    {
        // Profile and layer indexes must both be 0 to 3.
        if (p < 0 || p >= 4 || l < 0 || l >= 4) throw OnboardException.Refused("配置 / 层号越界");
        // Each layer is 384 bytes. The check below requires it to split into exactly 128 entries.
        var raws = MiscFlAlphaProto.Split(ReadBytes(cmd, MiscFlAlphaProto.LayerBase(p, l), 384));
        if (raws.Length != 128) throw OnboardException.Refused("键表长度不对");
        return raws;
    }

    public MiscProbe Probe()
    {
        var p = new MiscProbe { Serial = hid?.Serial ?? "", Profiles = 1, LayerNames = MiscFlAlphaProto.LayerNames };
        if (spec.ProbeInfo)                     // 0x03:只显示不建模
            try
            {
                var r = Ask(MiscFlAlphaProto.ReadPacket(0x03, 0, 32), false, "03");
                // Capped so that a length byte larger than the reply cannot read past its end.
                int len = Math.Min(r[4], r.Length - 8);
                p.Info = len <= 0 ? Array.Empty<byte>() : r.Skip(8).Take(len).ToArray();
                // Firmware keeps only the printable ASCII bytes of Info.
                p.Firmware = new string(p.Info.Where(x => x >= 32 && x < 127).Select(x => (char)x).ToArray());
            }
            catch (OnboardException) { }
        // 先把配置 1 四层各读一小段
        for (int l = 0; l < 4; l++) ReadBytes(0x08, MiscFlAlphaProto.LayerBase(0, l), 56);
        var cur = Layer(0x08, 0, 0);
        if (!MiscFlAlphaProto.LooksLikeKeys(cur))
            throw OnboardException.Refused("配置 1 第 1 层读回不像键表(全 00 / 全 FF),不开放写进键盘");
        switch (spec.Slots)
        {
            case MiscFlAlphaSlots.From07:               // 按出厂表核对 Peldera 键位
                var (slots, hit, need, esc) = MiscFlAlphaProto.SlotsFrom07(Layer(0x07, 0, 0), spec.Keys);
                // Esc must be found and at least 80% of the keys must match. For example, with
                // need 100, at least 80 hits are required.
                if (!esc || hit < need * 0.8)
                    throw OnboardException.Refused($"出厂键表和 Peldera 键位对不上(Esc {(esc ? "有" : "没有")}、对上 {hit} / {need}),不开放写进键盘");
                p.Slots = slots; Log($"[写进键盘] {board.Title}:07 出厂表对上 {hit} / {need} 键");
                break;
            case MiscFlAlphaSlots.Direct:
                // spec.Keys holds pairs, and only the even entries are used. For example, 200
                // entries give n = 100, which needs at least 60 hits to pass the 60% threshold.
                int h = MiscFlAlphaProto.DirectHits(cur, spec.Keys), n = spec.Keys.Length / 2;
                if (h < n * 0.6) throw OnboardException.Refused($"键表和 Peldera 键位对不上({h} / {n}),不开放写进键盘");
                p.Slots = Enumerable.Range(0, n).ToDictionary(j => spec.Keys[2 * j], j => spec.Keys[2 * j]);
                break;
            default: throw OnboardException.Refused(spec.Why);
        }
        // k stops at the first profile that fails to read or is not key-like. For example, with
        // MaxProfiles 3, if profile 2 reads but profile 3 fails, profiles = 2.
        int k = 1;                                  // 读不到的配置(回包不对)一律当没有
        for (; k < Math.Min(spec.MaxProfiles, 4); k++)
        {
            byte[] sig; try { sig = ReadBytes(0x08, MiscFlAlphaProto.LayerBase(k, 0), 56); }
            catch (OnboardException) { break; }
            if (!MiscFlAlphaProto.LooksLikeKeys(MiscFlAlphaProto.Split(sig))) break;
        }
        profiles = k; p.Profiles = k;
        return p;
    }

    public byte[][] ReadLayer(int profile, int layer)
    {
        if (profile >= profiles) throw OnboardException.Refused($"配置 {profile + 1} 不存在");
        return Layer(0x08, profile, layer);
    }
    public byte[][]? ReadDefaults(int profile, int layer) => board.HasDefaults ? Layer(0x07, profile, layer) : null;

    public Dictionary<string, byte[]> ReadExtra()
    {
        var m = new Dictionary<string, byte[]>();
        for (int p = 0; p < profiles; p++)
            try { m[$"macro-p{p}"] = ReadBytes(0x0C, 0x800 * p, 0x800); }
            catch (OnboardException) { Log($"[写进键盘] 配置 {p + 1} 宏区读不全,不进备份"); }
        return m;
    }

    /// <summary>写键。cell 是 Peldera 键表 128 格里改的那些(只收/发普通键与多媒体键),current 是改之前整层读回的键表(拼块上下文)。</summary>
    public void Write(int profile, int layer, Dictionary<int, byte[]> cells, byte[][] current)
    {
        if (profile < 0 || profile >= profiles || layer < 0 || layer >= 4 || current == null || current.Length != 128)
            throw OnboardException.Refused("配置 / 层号越界");
        // Every cell is validated before anything is sent, so one bad old or new value stops the
        // whole write.
        foreach (var (k, v) in cells)
            if (k < 0 || k >= 128 || !MiscFlAlphaProto.ValueOK(v) || !MiscFlAlphaProto.ValueOK(current[k]))
                throw OnboardException.Refused($"键 {k} 的新值 / 原值不是普通键 / 多媒体键,不写");
        if (cells.Count <= 8)                       // 改得少就逐键写
        {
            foreach (var (k, v) in cells.OrderBy(kv => kv.Key))
            {
                Log($"[写进键盘] 写配置 {profile + 1} 层 {layer + 1} 键 {k}:{string.Join(",", current[k])} → {string.Join(",", v)}");
                Ask(MiscFlAlphaProto.WriteKeyPacket(profile, layer, k, v), false, $"09 键 {k}");
            }
            return;
        }
        // Clone each entry so that the caller's current array stays unchanged, because it is still
        // needed as the before-image for ChunkPackets.
        var after = current.Select(x => (byte[])x.Clone()).ToArray();
        foreach (var (k, v) in cells) after[k] = v;
        // A null result means the chunking refused the change, and it is reported as Refused.
        var pkts = MiscFlAlphaProto.ChunkPackets(profile, layer, current, after)
                   ?? throw OnboardException.Refused("分块回写被拦");
        Log($"[写进键盘] 配置 {profile + 1} 层 {layer + 1} 改 {cells.Count} 格,分 {pkts.Count} 块回写");
        foreach (var b in pkts) Ask(b, false, "09 块");
    }

    public MKKey ToMK(byte[] raw) => MiscFlAlphaProto.ToMK(raw);
    public byte[] FromMK(MKKey k, byte[] old) => MiscFlAlphaProto.FromMK(k);

    /// <summary>写完后固定等待的毫秒数。</summary>
    public int SettleMs => 500;
}
