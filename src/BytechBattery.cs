namespace DeviceBattery;

/// <summary>Bytech 方案键盘的 0x87 电量查询:有线口直接发 64 字节命令包(报告 9,带校验),
/// 接收器那边把同一包按 0x66 分片转发;回包数据第 0 字节是电量百分比,第 1 字节非 0 = 在充电。</summary>
internal static class BytechBatteryProto
{
    public const byte Cmd = 0x87;

    public static byte[] Query() => HpGt06Protocol.EncodeValidatedPacket(Cmd, 0, Array.Empty<byte>())[0];

    /// <summary>白名单:只放原样的 0x87 查询包。</summary>
    public static bool IsQuery(byte[]? q) => q != null && q.AsSpan().SequenceEqual(Query());

    /// <summary>经接收器转发的 0x87 查询(分片同 HpGt06RxProtocol)。</summary>
    public static List<byte[]> Tunnel(ref int sync) => HpGt06RxProtocol.Pieces(Query(), ref sync);

    /// <summary>白名单:分片拼回来正好是 0x87 查询包。</summary>
    public static bool IsTunnelQuery(List<byte[]>? frames)
    {
        if (frames is not { Count: > 0 }) return false;
        var whole = new List<byte>();
        foreach (var f in frames)
        {
            if (f is not { Length: >= 6 } || f[0] != 9 || f[1] != 0x66) return false;
            int n = f[4] & 0x7F;
            if (5 + n > f.Length) return false;
            whole.AddRange(f.Skip(5).Take(n));
        }
        return IsQuery([.. whole]);
    }

    /// <summary>0x87 回包(63 或 64 字节,校验对)里的电量;不是 0x87 回包或百分比超过 100 给 null。</summary>
    public static BatteryValue? Any(byte[]? r)
    {
        var data = r == null ? null : HpGt06Protocol.ReadReply(r, r.Length, Cmd, 0);
        if (data is not { Length: >= 1 } || data[0] > 100) return null;
        return new BatteryValue(data[0], data.Length > 1 && data[1] != 0);
    }
}

/// <summary>哪些板推流时由有线链路自己顺带读 Bytech 电量。</summary>
internal static class BytechBattery
{
    public static readonly HashSet<string> Direct = ["hp-gt06"];
}
