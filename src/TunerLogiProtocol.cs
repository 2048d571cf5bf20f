namespace DeviceBattery;

/// <summary>老款逐键 RGB 罗技键盘(G410/G810/G910/PRO/G512)的 HID++ 报文:长报文(64 字节)写一组键色,
/// 短报文(20 字节)提交。</summary>
internal static class TunerLogiProtocol
{
    public const int PerGroup = 14;

    /// <summary>已知型号各自的 (feature, 写色操作, 提交操作);提交操作都是写色操作 + 32。</summary>
    private static readonly Dictionary<int, (byte Feature, byte Write, byte Apply)> known = new()
    {
        [0xC339] = (0x0C, 0x3D, 0x5D), [0xC33C] = (0x0C, 0x3D, 0x5D), [0xC342] = (0x0C, 0x3D, 0x5D),
        [0xC330] = (0x0C, 0x3D, 0x5D), [0xC331] = (0x0C, 0x3D, 0x5D), [0xC337] = (0x0C, 0x3D, 0x5D),
        [0xC335] = (0x0F, 0x3B, 0x5B), [0xC32B] = (0x0F, 0x3B, 0x5B),
    };

    /// <summary>这个 pid 认得,且给的 feature / 操作正是它的那一套。</summary>
    public static bool Supported(int pid, byte feature, byte writeOp, byte applyOp)
        => known.TryGetValue(pid, out var k) && k == (feature, writeOp, applyOp);

    /// <summary>一组键色:12 FF feature 写色 00 01(按键组) 00 颗数,后面每键 {zone, r, g, b},最多 14 键。</summary>
    public static byte[] Group(byte feature, byte writeOp, byte[][] keys)
    {
        if (keys.Length > PerGroup) throw new ArgumentException("at most 14 keys per group");
        var m = new byte[64];
        m[0] = 0x12; m[1] = 0xFF; m[2] = feature; m[3] = writeOp; m[5] = 0x01; m[7] = (byte)keys.Length;
        for (int i = 0; i < keys.Length; i++) Array.Copy(keys[i], 0, m, 8 + i * 4, 4);
        return m;
    }

    /// <summary>提交:11 FF feature 提交操作,其余补零到 20 字节。</summary>
    public static byte[] Commit(byte feature, byte applyOp)
    {
        var m = new byte[20];
        m[0] = 0x11; m[1] = 0xFF; m[2] = feature; m[3] = applyOp;
        return m;
    }
}
