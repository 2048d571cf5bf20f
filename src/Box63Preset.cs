using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

internal static class Box63Preset
{
    public static readonly HashSet<int> Pids = new() { 0x2730, 0x2731, 0x2767 };
    // 可切换的效果编号：0-2 和 4-17，3 是自定义动画
    public static readonly int[] Indices = new[] { 0, 1, 2 }.Concat(Enumerable.Range(4, 14)).ToArray();
    public static readonly Dictionary<int, string> Names = new()
    {
        [0] = "溯光", [1] = "输入", [2] = "律动", [3] = "自定义动画", [4] = "狐狸", [5] = "烟花", [6] = "闪烁",
        [7] = "月亮", [8] = "乱码", [9] = "很酷", [10] = "微笑", [11] = "大哭", [12] = "搞怪",
        [13] = "惊讶", [14] = "箭头", [15] = "斜眼", [16] = "cd", [17] = "弹球",
    };
    // 只读：u=5 cmd=1 type=1 s=0，读取当前预设的指令
    public static readonly byte[] ReadPacket = Pad(5, 1, 1, 0);

    public static byte[] Pad(params byte[] p)
    {
        var d = new byte[Math.Max(64, p.Length)];
        Array.Copy(p, d, p.Length);
        return d;
    }

    /// 返回 r[4..10] 六个字节，原样保留亮度速度方向等参数。
    public static byte[]? Parse(byte[]? r)
    {
        // Requiring at least 10 bytes keeps r[4..10] six bytes long; any other reply, or a field
        // out of range, gives null.
        return r is { Length: >= 10 } && r[0] == 5 && r[1] == 1 && r[2] == 1 && r[3] == 0 && r[4] <= 3 && r[5] <= 48 && r[6] <= 100 && r[7] <= 100
            ? r[4..10]
            : null;
    }

    /// 只换开关 + 效果编号，其余四个字节沿用读回的。
    public static byte[]? PresetPacket(int idx, byte[]? cur) =>
        Indices.Contains(idx) && cur is { Length: 6 } ? Pad(5, 2, 1, 0, 1, (byte)idx, cur[2], cur[3], cur[4], cur[5]) : null;

    public static byte[]? RestorePacket(byte[]? saved) => saved is { Length: 6 } ? Pad(5, 2, 1, 0, saved[0], saved[1], saved[2], saved[3], saved[4], saved[5]) : null;

    public static bool WriteOK(byte[]? p, int pid, byte[]? cur, byte[]? saved)
    {
        // Write packets must be exactly 64 bytes, so a Pad result longer than 64 is refused, and
        // bytes 10 to 63 must stay zero.
        if (!Pids.Contains(pid) || p == null || p.Length != 64 || p[0] != 5 || p[1] != 2 || p[2] != 1 || p[3] != 0) return false;
        for (int i = 10; i < 64; i++) if (p[i] != 0) return false;
        // A restore passes when bytes 4 to 9 match the saved six exactly.
        if (saved is { Length: 6 } && p.AsSpan(4, 6).SequenceEqual(saved)) return true;
        // A switch needs the on flag, an allowed index, and its last four bytes copied from cur.
        return cur is { Length: 6 } && p[4] == 1 && Indices.Contains(p[5]) && p.AsSpan(6, 4).SequenceEqual(cur.AsSpan(2, 4));
    }

    /// 恢复时六字节全比；切换时只比开关和效果编号。
    public static bool Verified(byte[]? want, byte[]? got, bool restore)
        => got is { Length: 6 } && want is { Length: 6 }
           && (restore ? got.AsSpan().SequenceEqual(want) : got[0] == 1 && got[1] == want[1]);

    public static string? Title(byte[]? b)
    {
        if (b is not { Length: 6 }) return null;
        if (b[0] == 0) return "点阵屏关着";
        if (!Names.TryGetValue(b[1], out var n)) return $"效果 {b[1]}";
        // Index 3 is the custom animation, so it gets no built-in prefix.
        return b[1] == 3 ? n : "键盘自带 · " + n;
    }
    public static string Hex(byte[]? b) => b == null || b.Length == 0 ? "无" : BitConverter.ToString(b).Replace('-', ' ');
}
