using System.Text.Json.Nodes;

namespace DeviceBattery;

/// <summary>
/// EVision / ATK 谱系的板载键位:64 字节命令包(04、校验和、命令、长度、偏移、状态、数据)、放行白名单、
/// 层的编解码(每格 3 字节:20 修饰 键码 = 普通键)和型号表。
/// 型号表读内嵌的 evision_km_boards.json;没有这份表就一块板也不认。
/// </summary>
internal static class EvKM
{
    public const int Size = 64;
    public enum Family { Std, Atk }

    /// <summary>一块板:Names 是设备串名里认型号的片段,PelderaTitles 是直接认的整名。</summary>
    public sealed record Board(string Id, string Title, int Vid, int Pid, Family Family, string Map, string[] PelderaTitles, string[] Names)
    {
        public bool Match(string norm) => Names.Any(n => n.Length > 0 && norm.Contains(Norm(n)));
    }

    public static readonly Board[] Boards = LoadBoards();

    static Board[] LoadBoards()
    {
        try
        {
            using var s = KeyMap.Resource("evision_km_boards.json");
            if (s == null) return Array.Empty<Board>();
            static string[] Strs(JsonNode? n) => n?.AsArray().Select(x => x!.GetValue<string>()).ToArray() ?? Array.Empty<string>();
            return JsonNode.Parse(s)!.AsArray().Select(n => new Board(
                n!["id"]!.GetValue<string>(), n["title"]!.GetValue<string>(), n["vid"]!.GetValue<int>(), n["pid"]!.GetValue<int>(),
                n["family"]?.GetValue<string>() == "atk" ? Family.Atk : Family.Std, n["map"]!.GetValue<string>(),
                Strs(n["titles"]), Strs(n["names"]))).ToArray();
        }
        catch { return Array.Empty<Board>(); }
    }

    /// <summary>设备串名比对用:去空白和 NUL、大写。</summary>
    public static string Norm(string? name) => HidName.Norm(name).ToUpperInvariant();

    public static string FamilyName(Family f) => f == Family.Atk ? "atk" : "std";

    /// <summary>灯位矩阵 128 格,层里每格 3 字节。</summary>
    public static int CellCount(Family f) => 128;
    public static int LayerBytes(Family f) => CellCount(f) * 3;

    /// <summary>ATK 的读写要包在「开始(1)/ 结束(2)」里。</summary>
    public static bool Wraps(Family f) => f == Family.Atk;

    /// <summary>整层按每包 56 字节分段:(长度, 偏移)。</summary>
    public static (int n, int ofs)[] LayerSpans(Family f)
    {
        int total = LayerBytes(f);
        return Enumerable.Range(0, (total + 55) / 56).Select(i => (Math.Min(56, total - i * 56), i * 56)).ToArray();
    }

    /// <summary>只读通道放行的命令:开始、结束、配置记录、出厂表、主层、宏区、灯位矩阵、Fn 层。</summary>
    public static readonly HashSet<byte> ReadCmds = [1, 2, 5, 7, 8, 20, 27, 38];
    /// <summary>写命令只有整层写:9 主层、39 Fn 层。</summary>
    static readonly HashSet<byte> WriteCmds = [9, 39];

    static ushort Sum(byte[] p) { int s = 0; for (int i = 3; i < Size; i++) s += p[i]; return (ushort)s; }

    /// <summary>组一个命令包:字节 3 命令、4 长度、5–6 偏移(小端)、8 起数据,1–2 是 3 起的字节和(小端)。</summary>
    public static byte[] Pkt(byte cmd, int n, int ofs, byte[]? data = null)
    {
        var p = new byte[Size];
        p[0] = 4; p[3] = cmd; p[4] = (byte)n; p[5] = (byte)ofs; p[6] = (byte)(ofs >> 8);
        data?.AsSpan(0, Math.Min(data.Length, Size - 8)).CopyTo(p.AsSpan(8));
        var s = Sum(p); p[1] = (byte)s; p[2] = (byte)(s >> 8);
        return p;
    }

    /// <summary>只放行格式对、校验和对、命令在读或整层写名单里的包。</summary>
    public static bool Allowed(byte[] p)
        => p is { Length: Size } && p[0] == 4 && (ReadCmds.Contains(p[3]) || WriteCmds.Contains(p[3]))
           && p[4] <= Size - 8 && (p[1] | p[2] << 8) == Sum(p);

    /// <summary>回包对应这个请求:命令、长度、偏移都一样。</summary>
    public static bool IsReply(byte[] r, byte[] p)
        => r.Length >= 8 && r[0] == p[0] && r[3] == p[3] && r[4] == p[4] && r[5] == p[5] && r[6] == p[6];

    /// <summary>状态字节 0 是成功。</summary>
    public static bool Ok(byte[] r) => r[7] == 0;

    /// <summary>整层写的包;层长度不对就是 null。</summary>
    public static List<byte[]>? LayerWritePackets(byte cmd, byte[] layer, Family f)
    {
        if (!WriteCmds.Contains(cmd) || layer.Length != LayerBytes(f)) return null;
        return LayerSpans(f).Select(x => Pkt(cmd, x.n, x.ofs, layer.AsSpan(x.ofs, x.n).ToArray())).ToList();
    }

    /// <summary>灯位矩阵:第 i 格写着哪个灯(键位表的槽)。每个槽都得恰好出现一次,否则 null。</summary>
    public static Dictionary<int, int>? SlotPositions(byte[] led, int[] slots, int cells)
    {
        var pos = new Dictionary<int, int>();
        foreach (var s in slots)
        {
            var at = Enumerable.Range(0, Math.Min(cells, led.Length)).Where(i => led[i] == s).Take(2).ToList();
            if (at.Count != 1) return null;
            pos[s] = at[0];
        }
        return pos;
    }

    /// <summary>一格 → 按键:00 00 00 空;20 修饰 键码 普通键;别的是固件功能(不能改)。</summary>
    public static MKKey Decode(ReadOnlySpan<byte> cell)
    {
        var c = cell.ToArray();
        if (c[0] == 0 && c[1] == 0 && c[2] == 0) return MKKey.Empty;
        if (c[0] == 0x20) return c[1] == 0 && c[2] == 0 ? MKKey.Disabled : MKKey.Key(c[2], c[1]);
        return new MKKey(MKKey.Unknown, c[0], c[2]) { Raw = c };
    }

    /// <summary>按键 → 一格;只认普通键(带修饰)和禁用,别的 null。</summary>
    public static byte[]? Encode(MKKey k) => k.Type == MKKey.Keyboard ? new byte[] { 0x20, k.Code1, k.Code2 } : null;

    /// <summary>还原时能整格抄回的:空格和普通键。</summary>
    public static bool Restorable(ReadOnlySpan<byte> cell) { var c = cell.ToArray(); return c[0] == 0x20 || (c[0] == 0 && c[1] == 0 && c[2] == 0); }

    /// <summary>纯逻辑自检:组包、放行、分段、编解码。</summary>
    public static List<string> SelfTest()
    {
        var bad = new List<string>();
        var p = Pkt(8, 56, 56);
        if (!Allowed(p) || p[5] != 56 || p[6] != 0) bad.Add("组包 / 放行");
        var w = (byte[])p.Clone(); w[3] = 0x30; if (Allowed(w)) bad.Add("不在名单的命令被放行");
        var c = (byte[])p.Clone(); c[1] ^= 1; if (Allowed(c)) bad.Add("校验和错的包被放行");
        if (LayerSpans(Family.Std).Sum(x => x.n) != LayerBytes(Family.Std)) bad.Add("分段对不上层长");
        var k = MKKey.Key(4, 2);
        if (Encode(k) is not { } e || Decode(e) != k || Encode(Decode(new byte[] { 0x30, 0, 0 })) != null) bad.Add("编解码");
        if (LayerWritePackets(9, new byte[LayerBytes(Family.Atk) - 1], Family.Atk) != null) bad.Add("短层也组了包");
        return bad;
    }
}
