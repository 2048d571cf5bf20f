/*
 * Builds and checks 64-byte HID packets that read and write the onboard key map of the K99 V3, and
 * runs an editing session over a HidSharp stream. MchoseKeymap holds the command whitelist, the
 * offset arithmetic, packet building, reply matching, cmd 4 parsing and a self test against sample
 * packets. MchoseKeymapLink finds the device and opens it. Every packet goes through Transact,
 * which checks the whitelist again, adds a report id and waits for a matching reply. Open must
 * come before any read or write. Reads go in chunks of at most 56 bytes, and a key write sends 3
 * bytes. A profile switch uses cmd 14 on its own path and is checked by reading it back.
 */
using System.Text.Json.Serialization;

namespace DeviceBattery;


/* ================================================================
   K99 V3 的键位编辑 - 读写板载键位。

   发送包:55 cmd 00 校验和,随后 len、偏移低字节、偏移高字节、00,再跟数据。
   返回包以 AA 开头,靠 cmd 和偏移辨认。
   写键位只写要改的那 3 字节。
   ================================================================ */
internal static class MchoseKeymap
{
    public const byte CmdInfo = 3, CmdBase = 4, CmdReadDefault = 7, CmdReadUser = 8,
        CmdWriteKey = 9, CmdReadMacro = 12;
    public const int MacroBytes = 4096;
    public const int AreaSize = 512;                       // 每层 512 字节,每个配置 4 层
    /// <summary>
    /// Each layer uses 128 keys × 3 bytes = 384 of its 512 bytes.
    /// </summary>
    public const int MaxLayer = 4, MaxProfile = 4, MaxKeys = 128;

    /// <summary>
    /// Packet and Transact both check this whitelist. CmdSetBase is not in it, so cmd 14 can only
    /// go out through the setBase path in Transact.
    /// </summary>
    public static readonly HashSet<byte> Allowed =
        [CmdInfo, CmdBase, CmdReadDefault, CmdReadUser, CmdWriteKey, CmdReadMacro];
    /// <summary>
    /// This list is checked as well as Allowed in both Packet and Transact.
    /// </summary>
    public static readonly HashSet<byte> Forbidden = [238];

    /* 有线 0x2020,接收器 0x3033。 */
    public const int Vid = 0x3837, RxPid = 0x3033, WiredPid = 0x2020;

    /// <summary>
    /// Layout: byte 0 is the current position in the slot table, byte 1 is the enabled count, and
    /// bytes 2–5 are the slot table. Example: 0,3,2,0,1,3 gives slots [2,0,1,3], count 3 and
    /// current slot slots[0] = 2.
    /// </summary>
    public static (int profile, int activeSlot, int[] slots)? ParseBase(byte[] b)
    {
        if (b == null || b.Length < 6) return null;
        var slots = Enumerable.Range(0, 4).Select(i => (int)b[2 + i]).ToArray();
        var sorted = (int[])slots.Clone();
        Array.Sort(sorted);
        // Refused when the slot table is not a permutation of 0–3, the count is outside 1–4, or
        // the current position is not below the count.
        if (!sorted.SequenceEqual(Enumerable.Range(0, 4)) || b[1] is < 1 or > 4 || b[0] >= b[1])
            return null;
        return (b[1], slots[b[0]], slots);
    }

    /* 把 cmd 4 读回的包改成"切到板载配置 p":只改 [0],其余逐字节照抄。*/
    public static (byte[] pkt, byte[] body)? SwitchBasePacket(byte[] bas, int p)
    {
        // Only a full 56-byte cmd 4 reply that ParseBase accepts can be turned into a switch
        // packet.
        if (bas is not { Length: 56 } || ParseBase(bas) is not { } parsed) return null;
        // The new byte 0 is the position of profile p in the slot table. Example: with slots
        // [2,0,1,3] and 3 enabled, p = 1 gives si = 2, which is accepted because 2 < 3.
        int si = Array.IndexOf(parsed.slots, p);
        // 启用了几个配置就允许切到几号
        if (si < 0 || si >= parsed.profile) return null;
        byte[] body = (byte[])bas.Clone();
        body[0] = (byte)si;
        // Every byte after the first is compared with the source, and any difference means
        // refusal.
        for (int i = 1; i < body.Length; i++) if (body[i] != bas[i]) return null;   // 再认一遍:只该改 [0]

        // The 4-byte header says 56 bytes at offset 0. The header and 56 body bytes make 60 bytes,
        // which fits after the 4 leading packet bytes.
        var d = Enumerable.Concat<byte>([56, 0, 0, 0], body).ToArray();
        var pkt = new byte[64];
        // The checksum is the low byte of the sum of the header and body, the same rule Packet
        // uses.
        pkt[0] = 0x55; pkt[1] = CmdSetBase; pkt[2] = 0; pkt[3] = (byte)(d.Sum(x => x) & 0xFF);
        Array.Copy(d, 0, pkt, 4, d.Length);
        return (pkt, body);
    }

    public const byte CmdSetBase = 14;

    /// <summary>
    /// A key counts as writable if MKKey marks it editable or MchoseFn accepts it as a changeable
    /// firmware function.
    /// </summary>
    public static bool Writable(MKKey k) => k.Editable || MchoseFn.Editable(k);


    /// <summary>
    /// Example: profile 1, layer 3 gives 512 × (4 + 3) = 3584.
    /// </summary>
    public static int LayerOffset(int profile, int layer) => AreaSize * (4 * profile + layer);
    /// <summary>
    /// This equals LayerOffset plus 3 × index. The largest value, for profile 3, layer 3 and key
    /// 127, is 7680 + 381 = 8061, which fits the 16-bit offset.
    /// </summary>
    public static int KeyOffset(int profile, int layer, int index) => AreaSize * layer + 3 * index + profile * AreaSize * 4;

    /* 组一个 64 字节的发送包。数据直接跟在包头后面,校验和从 len 起算。*/
    public static byte[]? Packet(byte cmd, int offset, byte[]? data = null, int readLen = 0)
    {
        // Every refusal here returns null instead of throwing, and callers turn null into Refused.
        if (!Allowed.Contains(cmd) || Forbidden.Contains(cmd)) return null;
        if (offset is < 0 or > 0xFFFF) return null;                  // 偏移只有 16 位
        byte[] d;
        if (cmd == CmdWriteKey)
        {
            // A write always carries exactly 3 data bytes, so its length byte is fixed at 3.
            if (data == null || data.Length != 3) return null;
            d = Enumerable.Concat(new byte[] { 3, (byte)(offset & 0xFF), (byte)(offset >> 8), 0 }, data).ToArray();
        }
        else
        {
            // A read carries no data and asks for 1–56 bytes, because the reply's data starts at
            // byte 8 of 64.
            if (data != null || readLen is <= 0 or > 56) return null;
            d = new byte[] { (byte)readLen, (byte)(offset & 0xFF), (byte)(offset >> 8), 0 };
        }
        var b = new byte[64];
        b[0] = 0x55; b[1] = cmd; b[2] = 0;
        // Example: a read of 56 bytes at 0x438 gives 56 + 0x38 + 4 + 0 = 0x74.
        b[3] = (byte)(d.Sum(x => x) & 0xFF);
        Array.Copy(d, 0, b, 4, d.Length);
        return b;
    }

    /// <summary>
    /// The reply must start with AA, echo the command and both offset bytes, and report no more
    /// than was asked for. A shorter reply passes, and ReadRaw treats it as the end of the data.
    /// </summary>
    public static bool Matches(byte[] r, byte cmd, int offset, int len) =>
        r.Length >= 8 && r[0] == 0xAA && r[1] == cmd && r[4] <= len
        && r[5] == (byte)(offset & 0xFF) && r[6] == (byte)(offset >> 8);

    /* 自检:逐包对样本。*/
    public static List<string> SelfTest()
    {
        string Hex(byte[]? a) => a == null ? "null" : string.Join(" ", a.Select(x => x.ToString("X2")));
        var bad = new List<string>();
        // Pads the expected bytes with zeros to 64 and records a hex dump of the actual packet on
        // mismatch.
        void Eq(byte[]? a, byte[] f, string what)
        {
            var t = Enumerable.Concat(f, new byte[64 - f.Length]).ToArray();
            if (a == null || !a.SequenceEqual(t)) bad.Add($"{what}: {Hex(a)}");
        }
        Eq(Packet(CmdReadUser, 0, null, 56), [0x55, 8, 0, 56, 56, 0, 0, 0],                      "读用户键位首包");
        Eq(Packet(CmdReadDefault, LayerOffset(0, 2) + 56, null, 56), [0x55, 7, 0, 0x74, 56, 56, 4, 0], "读默认键位");
        int kidx = KeyOffset(0, 0, 3);
        if (kidx != 9) bad.Add($"KeyOffset(0,0,3) = {kidx},应为 9");
        Eq(Packet(CmdWriteKey, kidx, [0x10, 0x01, 0x00]),
           [0x55, 9, 0, 0x1D, 3, 9, 0, 0, 0x10, 0x01, 0x00],                                // 3+9+16+1 = 0x1D
           "写单键");
        if (KeyOffset(1, 3, 127) != 1 * 512 * 4 + 512 * 3 + 3 * 127) bad.Add("KeyOffset(1,3,127) 错");
        if (LayerOffset(1, 3) != 512 * (4 * 1 + 3)) bad.Add("LayerOffset(1,3) 错");
        // Each command outside the whitelist must be refused both as a 3-byte write and as a read.
        foreach (byte bad2 in new byte[] { 238, 6, 11, 13, 14, 221, 0, 5 })
            if (Packet(bad2, 0, new byte[3]) != null || Packet(bad2, 0, null, 8) != null) bad.Add($"命令 {bad2} 没被拦");
        if (Packet(CmdWriteKey, 0, [1, 2, 3, 4]) != null) bad.Add("cmd 9 写了 4 字节");
        if (Packet(CmdWriteKey, 0, null, 3) != null) bad.Add("cmd 9 没带数据");
        if (Packet(CmdReadUser, 0, [1, 2, 3]) != null) bad.Add("cmd 8 带了数据");
        if (Packet(CmdReadUser, 0, null, 57) != null) bad.Add("读超过 56 字节");
        if (Packet(CmdReadUser, 0x10000, null, 8) != null) bad.Add("偏移越界没拦");
        foreach (byte b in new byte[] { CmdInfo, CmdBase, CmdReadMacro })
            if (Packet(b, 0, null, 56) == null) bad.Add($"只读命令 {b} 被拦了");
        if (Packet(CmdBase, 0, [1, 2, 3]) != null) bad.Add("cmd 4 带了数据");
        if (!MKKey.Disabled.Bytes.SequenceEqual(new byte[] { 0x10, 0x00, 0x00 }) || !MKKey.Disabled.Editable) bad.Add("禁用编码");
        if (!Matches(Enumerable.Concat(new byte[] { 0xAA, 8, 0, 0, 56, 56, 4, 0 }, new byte[56]).ToArray(), CmdReadUser, 0x438, 56))
            bad.Add("应答匹配");
        if (Matches([0xAA, 9, 0, 0, 3, 9, 1, 0], CmdWriteKey, 9, 3)) bad.Add("偏移不同的应答被当成匹配");
        var mkTest = MKKey.Media(0xE2);
        if (!mkTest.Bytes.SequenceEqual(new byte[] { 0x30, 0xE2, 0x00 })) bad.Add("静音编码");
        var k4 = MKKey.Key(0x04, 0x08);
        if (!k4.Bytes.SequenceEqual(new byte[] { 0x10, 0x08, 0x04 })) bad.Add("Win+A 编码");
        // 切换板载配置
        var bas = new byte[56];
        // Sample slot table [2,0,1,3]. Byte 9 is set so that the check of the copied tail covers a
        // nonzero byte.
        bas[0] = 0; bas[1] = 3; bas[2] = 2; bas[3] = 0; bas[4] = 1; bas[5] = 3;   // 当前第一个,启用 3 个
        bas[9] = 90;
        {
            var p0 = ParseBase(bas);
            if (p0 == null || p0.Value.activeSlot != 2 || p0.Value.profile != 3) bad.Add("cmd 4 当前配置换算");
            // Profile 1 sits at position 2 of the slot table, so byte 0 should become 2.
            var sw = SwitchBasePacket(bas, 1);
            if (sw is { } s1)
            {
                if (s1.body[0] != 2
                    || !s1.body.Skip(1).SequenceEqual(bas.Skip(1))) bad.Add("切换只该改 [0]");
                var hd = new byte[] { 0x55, CmdSetBase, 0, 0, 56, 0, 0, 0 };
                hd[3] = (byte)(56 + s1.body.Sum(x => x) & 0xFF);
                if (!s1.pkt.Take(8).SequenceEqual(hd) || !s1.pkt.Skip(8).SequenceEqual(s1.body))
                    bad.Add($"cmd 14 包格式:{Hex(s1.pkt)}");
            }
            else bad.Add("切到配置 2 被拒");
            // 配置没启用的不切
            if (SwitchBasePacket(bas, 3) != null) bad.Add("切到没启用的配置 4 没拦");
            if (SwitchBasePacket(bas.Take(55).ToArray(), 1) != null) bad.Add("cmd 4 不满 56 字节还切");
            // The slot table becomes [2,2,1,3], which is no longer a permutation.
            var swx = (byte[])bas.Clone(); swx[3] = 2;            // 弄坏顺序表
            if (SwitchBasePacket(swx, 1) != null) bad.Add("顺序表坏了还切");
        }
        // 切换是写设备状态:走专用路径,普通的读写途径不认 cmd 14
        if (Packet(CmdSetBase, 0, [1, 2, 3]) != null || Packet(CmdSetBase, 0, null, 8) != null)
            bad.Add("cmd 14 走普通 Packet 没拦");
        if (Allowed.Contains(CmdSetBase) || !Forbidden.Contains(238)) bad.Add("cmd 14 进了白名单 / 238 没在黑名单");
        // 固件功能键哪些可改
        var layerReads = new[] {
            (k: new MKKey(240, 0xFF, 0x01), writable: false),   (k: new MKKey(240, 0x08, 0x00), writable: false),
            (k: new MKKey(240, 0x07, 0x00), writable: false),   (k: new MKKey(240, 0xF1, 0xF1), writable: false),
            (k: new MKKey(240, 0x32, 0x00), writable: true),    (k: new MKKey(240, 0x04, 0x00), writable: true),
            (k: new MKKey(0x70, 0x00, 0x00), writable: false),  (k: new MKKey(0x90, 0x00, 0x00), writable: false) };
        // Each firmware key must get the expected answer from MchoseFn.Editable.
        foreach (var (k, w) in layerReads)
            if (MchoseFn.Editable(k) != w) bad.Add($"固件功能可改判断 {k}");
        if (MchoseFn.Name(new MKKey(240, 5, 0))?.Item1 != "Mac"
            || MchoseFn.Name(new MKKey(240, 31, 2))?.Item1 != "蓝牙2") bad.Add("固件功能名");
        // MKKey 以 type / code1 / code2 存盘,不带 raw 字段
        if (System.Text.Json.JsonSerializer.Serialize(MKKey.Key(0x04, 0), OnboardBackups.Json).Contains("raw")
            || System.Text.Json.JsonSerializer.Deserialize<MKKey>("{\"type\":16,\"code1\":0,\"code2\":4}", OnboardBackups.Json) != MKKey.Key(0x04, 0))
            bad.Add("K99 MKKey raw 字段");
        // The list is empty when every check passes.
        return bad;
    }
}

/// <summary>K99 V3 的键位编辑会话。</summary>
internal sealed class MchoseKeymapLink : IDisposable
{
    /// <summary>
    /// The stream is null before Open and after Dispose, and Transact then throws NoDevice.
    /// </summary>
    private HidSharp.HidStream? s;
    private byte[] rbuf = null!;

    public string Name { get; private set; } = "";
    /// <summary>
    /// Logging does nothing until a caller replaces this delegate.
    /// </summary>
    public Action<string> Log = _ => { };


    /* 依次按两种 usage、再按接口号找键位接口。*/
    internal static HidSharp.HidDevice? FindInterface(int pid, Func<HidSharp.HidDevice, bool>? w = null)
        => OnboardHid.Find(MchoseKeymap.Vid, pid, 0x10000u, null, w)
        ?? OnboardHid.Find(MchoseKeymap.Vid, pid, 0xFF000001u, null, w)
        ?? OnboardHid.Find(MchoseKeymap.Vid, pid, null, 0x41, w);

    /* 设备在线:只枚举不打开(判断该不该挂菜单项)*/
    public static (HidSharp.HidDevice dev, string name)? FindDevice()
    {
        // The wired interface is tried first. A receiver match also needs "K99" in the device
        // name, compared in upper case.
        if (FindInterface(MchoseKeymap.WiredPid) is { } w) return (w, "K99 V3 · 有线");
        if (FindInterface(MchoseKeymap.RxPid, x => OnboardHid.Name(x).ToUpperInvariant().Contains("K99")) is { } r)
            return (r, "K99 V3 · 2.4G");
        return null;
    }
    /// <summary>
    /// Any enumeration error counts as not present.
    /// </summary>
    public static bool IsPresent { get { try { return FindDevice() != null; } catch { return false; } } }

    public void Open()
    {
        var f = FindDevice() ?? throw OnboardException.NoDevice("K99 V3(接收器或有线)");
        try { s = f.dev.Open(); } catch { throw OnboardException.OpenFailed(); }
        // Reads time out after 50 ms so that Transact can keep polling against its own 800 ms
        // deadline.
        s.ReadTimeout = 50; s.WriteTimeout = 500;
        // At least 65 bytes, enough for the report id plus a 64-byte reply.
        rbuf = new byte[Math.Max(65, f.dev.GetMaxInputReportLength())];
        Name = f.name;
        Log($"[改键] 打开 {Name}");
    }

    /// <summary>
    /// Dispose ignores errors and clears the stream, so calling it again does nothing, and any
    /// later Transact throws NoDevice.
    /// </summary>
    public void Dispose() { try { s?.Dispose(); } catch { } s = null; }

    /// <summary>发一包、等对应的返回包。dev[0] 是报告 ID,包头永远是 0x55。</summary>
    private byte[] Transact(byte[] pkt, byte cmd, int offset, int len, bool setBase = false)
    {
        if (s == null) throw OnboardException.NoDevice("K99 V3(接收器或有线)");
        // The packet is checked again here: 64 bytes, a 0x55 header, a whitelisted command, or cmd
        // 14 only when setBase is set, and never a forbidden one.
        if (pkt == null || pkt.Length != 64 || !(MchoseKeymap.Allowed.Contains(pkt[1]) || setBase && pkt[1] == MchoseKeymap.CmdSetBase)
            || pkt[0] != 0x55 || MchoseKeymap.Forbidden.Contains(pkt[1]))
            throw OnboardException.Refused("命令不在白名单");
        // Byte 0 stays zero as the report id, and the packet fills bytes 1–64.
        var dev = new byte[65];
        Array.Copy(pkt, 0, dev, 1, 64);
        // There are up to 3 sends, each with an 800 ms window. Replies that do not match are
        // dropped, and Timeout follows after the last window.
        for (int i = 0; i < 3; i++)                               // 重试:前面可能有别的包没读掉
        {
            try { s.Write(dev); } catch (Exception ex) { throw OnboardException.SendFailed(ex.Message); }
            var end = DateTime.UtcNow.AddMilliseconds(800);
            while (DateTime.UtcNow < end)
            {
                int n;
                try { n = s.Read(rbuf); }
                catch (TimeoutException) { continue; }
                catch (Exception ex) { throw OnboardException.SendFailed(ex.Message); }
                if (n <= 1) continue;
                // Drops the report id byte so that reply offsets line up with Matches.
                byte[] r = rbuf.AsSpan(1, n - 1).ToArray();
                if (MchoseKeymap.Matches(r, cmd, offset, len)) return r;
            }
        }
        throw OnboardException.Timeout($"cmd {cmd} offset {offset}");
    }

    /// <summary>读一层的 128 个键位(384 字节,分 6 包 + 一包的尾巴)。</summary>
    public MKKey[] ReadLayer(int profile, int layer, bool defaults = false)
    {
        if (profile is < 0 or >= MchoseKeymap.MaxProfile || layer is < 0 or >= MchoseKeymap.MaxLayer)
            throw OnboardException.Refused("层号越界");
        byte cmd = defaults ? MchoseKeymap.CmdReadDefault : MchoseKeymap.CmdReadUser;
        int baseOff = MchoseKeymap.LayerOffset(profile, layer);
        // 384 bytes take six 56-byte requests plus a final request of 48.
        const int total = MchoseKeymap.MaxKeys * 3;               // 384
        var buf = new List<byte>(total);
        for (int off = 0; off < total;)
        {
            int len = Math.Min(56, total - off);
            var pkt = MchoseKeymap.Packet(cmd, baseOff + off, null, len) ?? throw OnboardException.Refused("组包失败");
            var r = Transact(pkt, cmd, baseOff + off, len);
            int n = r[4];
            // An exact length is required here. A short reply is an error, unlike in ReadRaw.
            if (n != len || r.Length < 8 + n) throw OnboardException.Timeout($"应答长度 {n},应为 {len}");
            buf.AddRange(r.AsSpan(8, len).ToArray());
            off += len;
        }
        // Every 3 bytes in a row become one MKKey, in order.
        return Enumerable.Range(0, MchoseKeymap.MaxKeys)
            .Select(k => new MKKey(buf[k * 3], buf[k * 3 + 1], buf[k * 3 + 2])).ToArray();
    }

    /// <summary>读 cmd 3 / 4 / 12 的原始数据。</summary>
    public byte[] ReadRaw(byte cmd, int offset, int length)
    {
        // Only the read-only commands 3, 4 and 12 are allowed. Key reads go through ReadLayer.
        if (cmd != MchoseKeymap.CmdInfo && cmd != MchoseKeymap.CmdBase && cmd != MchoseKeymap.CmdReadMacro)
            throw OnboardException.Refused("ReadRaw 只读 3 / 4 / 12");
        var buf = new List<byte>();
        for (int off = 0; off < length;)
        {
            int len = Math.Min(56, length - off);
            var pkt = MchoseKeymap.Packet(cmd, offset + off, null, len) ?? throw OnboardException.Refused("组包失败");
            var r = Transact(pkt, cmd, offset + off, len);
            int n = r[4];
            if (n <= 0 || r.Length < 8 + n) throw OnboardException.Timeout($"cmd {cmd} 应答长度 {n}");
            buf.AddRange(r.AsSpan(8, Math.Min(n, len)).ToArray());
            // A short reply ends the loop, so the result can be shorter than the length asked for.
            // Callers such as SwitchProfile check the length themselves.
            if (n < len) break;                                   // 设备给的比我们要的少 - 读完了
            off += len;
        }
        return buf.ToArray();
    }

    /// <summary>板载配置信息:(已启用的配置数, 当前配置在顺序表里的位置从 0 数, 原始信息包)。
    /// 注意这是 cmd 4 报的"启用数",当前在线那个由 <c>byte[0]</c> 指向,见 <see cref="CurrentProfile"/>。</summary>
    public (int num, int active, byte[] raw) ProfileInfo()
    {
        var bas = ReadRaw(MchoseKeymap.CmdBase, 0, 56);
        // Byte 1 is taken as the enabled count, and any value outside 1–4 becomes 1. Byte 0 is
        // returned as it is, without ParseBase. An empty reply gives (1, 0, empty).
        int active = bas.Length > 1 ? bas[1] : 0;
        int num = active is >= 1 and <= 4 ? active : 1;
        return (num, bas.Length > 0 ? bas[0] : 0, bas);
    }

    /// <summary>当前板载配置号,从 0 数(顺序表里 byte[0] 指向的那个)。</summary>
    public int? CurrentProfile() => MchoseKeymap.ParseBase(ReadRaw(MchoseKeymap.CmdBase, 0, 56)) is var b && b.HasValue
        ? b.Value.activeSlot : null;

    /// <summary>切换板载配置(cmd 14),只改 byte[0];p 从 0 数。
    /// 切换后读回核对,不对就尝试切回原来的配置。</summary>
    public void SwitchProfile(int p)
    {
        // The current state is read fresh, so the switch packet copies exactly what the device
        // reported.
        var bas = ReadRaw(MchoseKeymap.CmdBase, 0, 56);
        if (bas.Length != 56) throw OnboardException.Refused($"cmd 4 只回了 {bas.Length} 字节,不切换");
        if (MchoseKeymap.ParseBase(bas) is not (int n, int cur, _)) throw OnboardException.Refused("板载配置信息格式不认识,不切换");
        // Switching to the profile that is already current sends nothing.
        if (cur == p) return;
        // This fails when p is not in the slot table or sits at or after the enabled count.
        if (MchoseKeymap.SwitchBasePacket(bas, p) is not (var pkt, _)) throw OnboardException.Refused($"板载配置 {p + 1} 没启用");
        Log($"[改键] 切换当前板载配置 {cur + 1} → {p + 1}(cmd 14,只改 [0])");
        Transact(pkt, MchoseKeymap.CmdSetBase, 0, 56, setBase: true);
        // Success needs the new current slot to equal p, and bytes 1–5 (the count and slot table)
        // to be unchanged.
        var back = ReadRaw(MchoseKeymap.CmdBase, 0, 56);
        if (MchoseKeymap.ParseBase(back) is var np && np.HasValue && np.Value.activeSlot == p
            && back.Length == 56 && back.AsSpan(1, 5).SequenceEqual(bas.AsSpan(1, 5))) return;
        // Otherwise the code tries to switch back to the old profile from the read-back bytes,
        // ignores any error in that attempt, and then always throws.
        if (back.Length == 56 && MchoseKeymap.SwitchBasePacket(back, cur) is { } bs)
        {
            try { Transact(bs.pkt, MchoseKeymap.CmdSetBase, 0, 56, setBase: true); } catch { }
        }
        throw OnboardException.Refused($"切换后读回不对,已尝试切回板载配置 {cur + 1}");
    }

    /// <summary>改一个键位:只写这个键的 3 字节。</summary>
    public void WriteKey(int profile, int layer, int index, MKKey old, MKKey nw)
    {
        if (profile is < 0 or >= MchoseKeymap.MaxProfile || layer is < 0 or >= MchoseKeymap.MaxLayer
            || index is < 0 or >= MchoseKeymap.MaxKeys) throw OnboardException.Refused("键号越界");
        // Both the old and the new key must be writable, so a firmware-only key is neither
        // overwritten nor put in place.
        if (!MchoseKeymap.Writable(old) || !MchoseKeymap.Writable(nw))
            throw OnboardException.Refused($"键 {index} 不是普通键 / 多媒体键 / 可改的固件功能键,不写");
        int off = MchoseKeymap.KeyOffset(profile, layer, index);
        var pkt = MchoseKeymap.Packet(MchoseKeymap.CmdWriteKey, off, nw.Bytes)
            ?? throw OnboardException.Refused("组包失败");
        Log($"[改键] 写 profile {profile} 层 {layer} 键 {index}:{old} → {nw}");
        // The reply must echo this offset and report at most 3 bytes.
        Transact(pkt, MchoseKeymap.CmdWriteKey, off, 3);
    }
}
