using System.Linq;
using System.Text.Json;
namespace DeviceBattery;

/// <summary>
/// K99 V3 环绕灯 / 指示灯。
///
/// 每个配置一块 64 字节:
///   · 环绕灯在基址 44..51
///   · 指示灯在基址 24..31
/// 每路 8 字节:模式、亮度、速度字节、彩色标志、(保留)、R、G、B。
/// 模式 4 是关;速度字节存的是 4 减速度。
/// 写之前的原值留一份内存,退出时由宿主按 Plan(streaming, enabled, saved) 还原或关灯。
/// </summary>
internal static class K99Side
{
    public static readonly Bar[] Bars = { Bar.Ring, Bar.Indicator };
    public const int ModeOff = 4;
    /// <summary>块的长度</summary>
    public const int BlockLen = 64;
    public const byte CmdBase = 4;
    public const byte CmdRead = 5;
    public const byte CmdWrite = 6;
    /// <summary>校验读回时不比较的字节位置</summary>
    public static readonly HashSet<int> Volatile = new() { 32 };
    static readonly int[] Fields = { 0, 1, 2, 3, 5, 6, 7 };
    /// <summary>只放行读基址、读块、写块三条命令(006 是写配置)</summary>
    public static readonly HashSet<byte> Allowed = new() { 4, 5, 6 };
    /// <summary>
    /// Range(0xA0, 18) covers 0xA0..0xB1. None of these is in Allowed, so the set takes effect only
    /// if Allowed grows.
    /// </summary>
    public static readonly HashSet<byte> Forbidden = new byte[] {
        0xEE, 9, 11, 13, 14, 0xDC, 0xDD, 0xDE, 0xDF }
        .Concat(Enumerable.Range(0xA0, 18).Select(i => (byte)i)).ToHashSet();

    public enum Bar { Ring, Indicator }
    /// <summary>一路灯的设置:模式(0..4,4 是关)、亮度(0..100)、速度(0..4)、彩色标志与颜色</summary>
    public record Setting(int Mode, int Bright, int Speed,
                          bool Rainbow, byte R, byte G, byte B);
    public sealed class Saved
    {
        public int Profile { get; set; }
        public byte[] Ring { get; set; } = Array.Empty<byte>();
        public byte[] Indicator { get; set; } = Array.Empty<byte>();
        public DateTime At { get; set; }

        public byte[] Bytes(Bar b) => b == Bar.Ring ? Ring : Indicator;
        public void Set(Bar b, byte[] s8) { if (b == Bar.Ring) Ring = s8; else Indicator = s8; }

        public static Saved? From(byte[]? b, int profile, DateTime? at = null)
        {
            if (Invalid(b) != null || profile < 0 || profile >= K99Side.MaxProfile) return null;
            return new Saved { Profile = profile, Ring = BarBytes(b!, Bar.Ring),
                               Indicator = BarBytes(b!, Bar.Indicator), At = at ?? DateTime.Now };
        }
        /// <summary>配置号有效、两路数据都能解析,才算有效</summary>
        public bool Valid => Profile >= 0 && Profile < K99Side.MaxProfile
                             && K99Side.FromBytes(Ring) != null && K99Side.FromBytes(Indicator) != null;
        public string Encode() => JsonSerializer.Serialize(new
        {
            profile = Profile, ring = Ring.Select(b => (int)b), indicator = Indicator.Select(b => (int)b),
            at = At,
        });
        public static Saved? Decode(string? s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            try
            {
                using var d = JsonDocument.Parse(s);
                var r = d.RootElement;
                byte[] Arr(string k) => r.GetProperty(k).EnumerateArray().Select(i => (byte)i.GetInt32()).ToArray();
                var v = new Saved
                {
                    Profile = r.GetProperty("profile").GetInt32(),
                    Ring = Arr("ring"), Indicator = Arr("indicator"),
                    At = r.TryGetProperty("at", out var a) && a.TryGetDateTime(out var t) ? t : DateTime.Now,
                };
                // Any parse or type error lands in the catch, so Decode returns null instead of
                // throwing.
                return v.Valid ? v : null;
            }
            catch { return null; }
        }
    }

    public const int MaxProfile = 4;
    public static int Base(Bar b) => b == Bar.Ring ? 44 : 24;
    public static string Title(Bar b) => b == Bar.Ring ? "环绕灯" : "指示灯";
    public static string Key(Bar b) => b == Bar.Ring ? "ring" : "indicator";
    public static Bar? Parse(string? k) => k switch { "ring" => Bar.Ring, "indicator" => Bar.Indicator, _ => null };

    /// <summary>环绕灯(基址44)与指示灯(基址24)各模式的界面标题</summary>
    public static string[] ModeTitles(Bar b) =>
        b == Bar.Ring
            ? new[] { "单色流光", "霓虹", "常亮", "呼吸", "关" }
            : new[] { "流光", "霓虹", "常亮", "呼吸", "关" };

    // 模式 0 指示灯用颜色,环绕灯不用
    public static bool UsesColor(Bar b, int mode) =>
        b == Bar.Indicator ? mode is 0 or 2 or 3
                           : mode is 2 or 3;
    public static bool UsesSpeed(int mode) => mode is 0 or 1 or 3;
    // 4 是关,关的时候亮度被忽略,模式 0..3 是开
    public static bool UsesBright(int mode) => mode != ModeOff && mode is >= 0 and <= ModeOff;

    /// <summary>这路灯改动的字节(不含第 4 字节)在块里的偏移</summary>
    public static int[] TargetBytes(Bar b) => Fields.Select(i => Base(b) + i).ToArray();
    /// <summary>
    /// Reports only the first problem found, ring before indicator, or null when the block is
    /// usable.
    /// </summary>
    public static string? Invalid(byte[]? b) =>
        b is not { Length: BlockLen }
            ? $"长度 {b?.Length ?? 0},应为 {BlockLen}"
            : b[2] is var h && (h != 0xAA || b[3] != 0xBB)
                ? $"[2..3] = {b[2]:X2} {b[3]:X2},应为 AA BB"
                : Bars.Select(x => { int o = Base(x);
                    return b[o] > ModeOff ? $"{Title(x)}模式 {b[o]} 超出 0~4"
                         : b[o + 1] > 100 ? $"{Title(x)}亮度 {b[o + 1]} 超出 0~100"
                         : b[o + 2] > ModeOff ? $"{Title(x)}速度字节 {b[o + 2]} 超出 0~4"
                         : b[o + 3] > 1 ? $"{Title(x)}彩色标志 {b[o + 3]} 不是 0 / 1" : null; })
                    .FirstOrDefault(x => x != null);
    public static Setting? FromBytes(byte[]? s) =>
        s is not { Length: 8 } || s[0] > ModeOff || s[1] > 100 || s[2] > ModeOff || s[3] > 1 ? null
        : new Setting(s[0], s[1], ModeOff - s[2], s[3] == 1, s[5], s[6], s[7]);

    /// <summary>
    /// A block of the wrong length yields an empty array, which FromBytes rejects.
    /// </summary>
    public static byte[] BarBytes(byte[] b, Bar bar) =>
        b is { Length: BlockLen } ? b[Base(bar)..(Base(bar) + 8)] : Array.Empty<byte>();
    public static Setting? Read(byte[]? b, Bar bar) => Invalid(b) == null ? FromBytes(BarBytes(b!, bar)) : null;

    /// <summary>改一路灯的八个字节,第 4 字节原样</summary>
    public static byte[]? PatchBar(byte[]? s8, Setting? s)
    {
        if (s8 == null || s8.Length != 8 || s == null || s.Mode is < 0 or > ModeOff
            || s.Bright is < 0 or > 100 || s.Speed is < 0 or > ModeOff) return null;
        var b = (byte[])s8.Clone();
        // Speed is stored inverted, so speed 1 is written as byte 3 and FromBytes turns byte 0
        // back into speed 4.
        b[0] = (byte)s.Mode; b[1] = (byte)s.Bright; b[2] = (byte)(ModeOff - s.Speed);
        b[3] = (byte)(s.Rainbow ? 1 : 0); b[5] = s.R; b[6] = s.G; b[7] = s.B;
        return b;
    }

    public static byte[]? Patch(byte[]? b, Bar bar, Setting? s)
    {
        if (Invalid(b) != null || PatchBar(BarBytes(b!, bar), s) is not { } n) return null;
        var o = (byte[])b!.Clone();
        // Only the seven Fields offsets are copied, so byte 4 of the bar and every byte outside it
        // keep their read values.
        foreach (var i in Fields) o[Base(bar) + i] = n[i];
        return o;
    }
    /// <summary>关灯包:两路灯的模式都改成「关」,其余字节原样</summary>
    public static byte[]? OffPatch(byte[]? b)
    {
        if (Invalid(b) != null) return null;
        var o = (byte[])b!.Clone();
        foreach (var x in Bars) o[Base(x)] = ModeOff;
        return o;
    }
    /// <summary>还原包:把写之前留下的两路灯设置贴回去</summary>
    public static byte[]? RestorePatch(byte[]? b, Saved? saved)
    {
        if (Invalid(b) != null || saved == null) return null;
        var o = (byte[])b!.Clone();
        foreach (var x in Bars)
        {
            var s8 = saved.Bytes(x);
            // If either saved bar fails to parse, nothing is returned, so a restore is never
            // half-applied.
            if (FromBytes(s8) == null) return null;
            foreach (var i in Fields) o[Base(x) + i] = s8[i];
        }
        return o;
    }
    /// <summary>两次读回来不一样的字节位置(长度不同时是全部位置)</summary>
    public static int[] Diff(byte[] a, byte[] b) =>
        a.Length != b.Length ? Enumerable.Range(0, Math.Max(a.Length, b.Length)).ToArray()
                             : Enumerable.Range(0, a.Length).Where(i => a[i] != b[i]).ToArray();
    public static int[] Verify(byte[] expected, byte[] readBack) =>
        Diff(expected, readBack).Where(i => !Volatile.Contains(i)).ToArray();
    public static string Describe(byte[] before, byte[] after)
    {
        var d = Diff(before, after);
        return d.Length == 0 ? "没有字节变化"
            : string.Join(" ", d.Select(i => $"[{i}] {(i < before.Length ? before[i] : 0):X2}→{(i < after.Length ? after[i] : 0):X2}"));
    }
    public static string Hex(byte[] b) => string.Join(" ", b.Select(x => x.ToString("X2")));
    public enum Action { None, TurnOff, Restore }
    /// <summary>退出时要做的事:有留存值且不在推流时还原,没有留存值而在推流时关灯</summary>
    public static Action Plan(bool streaming, bool enabled, Saved? saved) =>
        saved != null ? (streaming && enabled ? Action.None : Action.Restore)
        : streaming && enabled ? Action.TurnOff : Action.None;
    /// <summary>
    /// Profile 2 maps to offset 128; anything outside 0..3 gives null.
    /// </summary>
    public static int? Offset(int p) => p is >= 0 and < MaxProfile ? BlockLen * p : null;

    static byte[] Frame(byte cmd, byte[] h)
    {
        var p = new byte[BlockLen]; p[0] = 0x55; p[1] = cmd; p[2] = 0;
        // The checksum is the low byte of the sum of the header and payload bytes; a read of 8
        // bytes at offset 56 has header {8, 0x38, 0, 0}, so the sum is 64 and the checksum is
        // 0x40.
        p[3] = (byte)(h.Sum(x => x) & 0xFF); Array.Copy(h, 0, p, 4, h.Length); return p;
    }
    public static bool Ok(byte cmd) => Allowed.Contains(cmd) && !Forbidden.Contains(cmd);

    /// <summary>读包:长度 1..56;读基址(4)的偏移只能是 0,读块的范围不超过 256</summary>
    public static byte[]? ReadPacket(byte cmd, int offset, int len)
    {
        // The limit of 56 keeps the 4-byte frame prefix, the 4-byte header and the payload within
        // 64 bytes (4 + 4 + 56), which is why blocks travel as 56 + 8.
        if (!Ok(cmd) || cmd == 6 || len is < 1 or > BlockLen - 8) return null;
        if (cmd == 4) { if (offset != 0) return null; }
        else if (offset < 0 || offset + len > 256) return null;
        return Frame(cmd, new[] { (byte)len, (byte)(offset & 0xFF), (byte)(offset >> 8), (byte)0 });
    }

    /// <summary>写块:落点是配置号对应的偏移(0/64/128/192),分 56 + 8 两包。
    /// 这是唯一写字节的命令</summary>
    public static (int Offset, int Len, byte[] Pkt)[]? WritePackets(int profile, byte[]? b)
    {
        if (!Ok(6) || Invalid(b) != null || Offset(profile) is not { } o) return null;
        return new[] { (0, 56), (56, 8) }.Select(x =>
        {
            var a = o + x.Item1; var h = new byte[4 + x.Item2];
            // The address is little-endian; for profile 3 the second packet lands at 192 + 56 =
            // 248 and ends at 256, the read limit.
            h[0] = (byte)x.Item2; h[1] = (byte)(a & 0xFF); h[2] = (byte)(a >> 8);
            Array.Copy(b!, x.Item1, h, 4, x.Item2);
            return (a, x.Item2, Frame(6, h));
        }).ToArray();
    }

    public static bool Matches(byte[]? r, byte cmd, int offset, int len) =>
        r is { Length: >= 8 } && r[0] == 0xAA && r[1] == cmd && r[4] <= len
            && r[5] == (byte)(offset & 0xFF) && r[6] == (byte)(offset >> 8);

    public static int? CurrentProfile(byte[]? b)
    {
        if (b is not { Length: >= 6 }) return null;
        var l = Enumerable.Range(0, 4).Select(i => (int)b[2 + i]).ToArray();
        // Bytes 2..5 must be a permutation of 0..3, byte 1 a count of 1..4, and byte 0 an index
        // below it; {1, 4, 2, 0, 3, 1} gives l[1] = 0.
        return !l.OrderBy(x => x).SequenceEqual(Enumerable.Range(0, 4)) || b[1] is < 1 or > 4 || b[0] >= b[1] ? null : l[b[0]];
    }
}

/// <summary>K99 V3 有线版的 HID 连接,只发白名单内的命令</summary>
internal sealed class K99SideLink : IDisposable
{
    HidSharp.HidStream? s; byte[]? rbuf;

    /// <summary>先找用途页 0x10000,再找 0xFF000001,最后按用途 0x41 找</summary>
    public static HidSharp.HidDevice? Find() =>
        OnboardHid.Find(MCHOSE.Vid, MCHOSE.WiredPid, 0x10000U)
            ?? OnboardHid.Find(MCHOSE.Vid, MCHOSE.WiredPid, 0xFF000001U)
            ?? OnboardHid.Find(MCHOSE.Vid, MCHOSE.WiredPid, usage: 0x41);

    public void Open()
    {
        var d = Find() ?? throw OnboardException.NoDevice("K99 V3(有线)");
        try { s = d.Open(); } catch { throw OnboardException.OpenFailed(); }
        // The short read timeout lets the loop poll until its 800 ms deadline, and
        // TimeoutException just retries.
        s.ReadTimeout = 50; s.WriteTimeout = 500;
        rbuf = new byte[Math.Max(65, d.GetMaxInputReportLength())];
    }
    /// <summary>
    /// Dispose swallows errors and clears the stream, so calling it twice is harmless and later
    /// transactions throw NoDevice.
    /// </summary>
    public void Dispose() { try { s?.Dispose(); } catch { } s = null; }

    byte[] Transact(byte[] pkt, byte cmd, int offset, int len)
    {
        if (s == null) throw OnboardException.NoDevice("K99 V3(有线)");
        // The whitelist is checked again at the send point, whatever built the packet.
        if (pkt == null || pkt.Length != K99Side.BlockLen || pkt[0] != 0x55 || pkt[1] != cmd || !K99Side.Ok(pkt[1]))
            throw OnboardException.Refused("命令不在白名单");
        // The 65-byte report starts with report ID 0, followed by the 64-byte packet.
        var fr = new byte[65]; Array.Copy(pkt, 0, fr, 1, K99Side.BlockLen);
        for (int i = 0; i < 3; i++)
        {
            try { s.Write(fr); } catch (Exception e) { throw OnboardException.SendFailed(e.Message); }
            var end = DateTime.UtcNow.AddMilliseconds(800);
            while (DateTime.UtcNow < end)
            {
                int n;
                try { n = s.Read(rbuf); } catch (TimeoutException) { continue; } catch (Exception e) { throw OnboardException.SendFailed(e.Message); }
                // A read of one byte or less holds only the report ID.
                if (n <= 1) continue;
                var r = rbuf.AsSpan(1, n - 1).ToArray();
                // The reply must echo the command and offset, so replies left over from an earlier
                // request are skipped rather than returned.
                if (K99Side.Matches(r, cmd, offset, len)) return r;
            }
            // A write is sent only once; only reads are resent, up to three times, each waiting
            // 800 ms for a matching reply.
            if (cmd == 6) break;
        }
        throw OnboardException.Timeout($"cmd {cmd} offset {offset}");
    }
    /// <summary>读基址信息(命令 4),返回应答第 8 字节起的数据,至少 6 字节</summary>
    public byte[] ReadBase()
    {
        var p = K99Side.ReadPacket(4, 0, 56) ?? throw OnboardException.Refused("组包失败");
        var r = Transact(p, 4, 0, 56);
        int n = r[4];
        // CurrentProfile needs at least 6 bytes, and the reply must really hold the n bytes it
        // claims.
        if (n < 6 || r.Length < 8 + n) throw OnboardException.Timeout($"cmd 4 应答长度 {n}");
        return r[8..(8 + n)];
    }
    /// <summary>读出一块配置(分 56 + 8 两次读)</summary>
    public byte[] ReadBlock(int profile)
    {
        if (K99Side.Offset(profile) is not { } o) throw OnboardException.Refused("配置号越界");
        var all = new List<byte>(K99Side.BlockLen);
        var parts = new (int Offset, int Len)[] { (0, 56), (56, 8) };
        foreach (var (off, len) in parts)
        {
            var p5 = K99Side.ReadPacket(5, o + off, len) ?? throw OnboardException.Refused("组包失败");
            var r5 = Transact(p5, 5, o + off, len);
            // Block reads demand the exact length, so the assembled block is always 64 bytes.
            if (r5[4] != len || r5.Length < 8 + len) throw OnboardException.Timeout($"cmd 5 应答长度 {r5[4]},应为 {len}");
            all.AddRange(r5[8..(8 + len)]);
        }
        return all.ToArray();
    }
    /// <summary>写一块配置(配置号 0..3)</summary>
    public void WriteBlock(int profile, byte[] b)
    {
        if (K99Side.WritePackets(profile, b) is not { } ws) throw OnboardException.Refused("块不像样,不写");
        // Packets go in order; an exception on the second stops the loop after the first has
        // already been sent.
        foreach (var (off, len, pkt) in ws) Transact(pkt, 6, off, len);
    }
}
