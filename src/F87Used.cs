namespace DeviceBattery;

/// <summary>
/// 狼蛛 F87 Pro 一代链路里和「灯号」有关的纯逻辑。
/// </summary>
internal static class F87Used
{
    public const int Max = 126;

    /// <summary>
    /// 把要写的键灯号、校准灯号和其他灯号合并去重（只留 0..Max-1），并数出每一组新增了几个。
    /// </summary>
    public static (int[] Slots, int Keys, int Calibration, int Extra) Union(
        IEnumerable<int> keySlots, IEnumerable<int> calSlots, IEnumerable<int> extraSlots)
    {
        bool Ok(int s) => s >= 0 && s < Max;
        // Counts are new distinct slots per group, taken in the order keys, calibration, extra.
        // For example, keys {1,2}, cal {2,3} and extra {3,200} give [1,2,3] with counts 2, 1, 0;
        // 200 is out of range.
        var u = new SortedSet<int>(keySlots.Where(Ok));
        var nKeys = u.Count;
        foreach (var s in calSlots.Where(Ok)) u.Add(s);
        var nCal = u.Count - nKeys;
        foreach (var s in extraSlots.Where(Ok)) u.Add(s);
        var nExtra = u.Count - nKeys - nCal;
        return (u.ToArray(), nKeys, nCal, nExtra);
    }

    /// <summary>把合并结果写成一行说明。</summary>
    public static string Note((int[] Slots, int Keys, int Calibration, int Extra) u) =>
        $"写的灯号 {u.Slots.Length} 个(键 {u.Keys} + 校准 {u.Calibration} + 副灯 {u.Extra})";

    /// <summary>
    /// 把头和 126 个灯位的 RGB 拼成一个包。
    ///
    /// order 给出每个灯位里 r、g、b 三个分量的摆放位置；不传或长度不对时按 r,g,b 来。
    /// </summary>
    public static byte[] Pack(byte[] head, IReadOnlyList<int>? lights, byte[] rgb, int[]? order = null)
    {
        var h = head.Length;
        var p = new byte[h + Max * 3];
        head.CopyTo(p, 0);
        // order[k] is the offset of component k inside each 3-byte light, e.g. {1,0,2} lays bytes
        // out as g, r, b.
        var o = order is { Length: 3 } ? order : new[] { 0, 1, 2 };
        void One(int li)
        {
            // Lights outside 0..125, or without three bytes in rgb, are skipped and stay zero.
            if (li < 0 || li >= Max || rgb.Length < (li + 1) * 3) return;
            p[h + o[0] + li * 3] = rgb[li * 3];
            p[h + o[1] + li * 3] = rgb[li * 3 + 1];
            p[h + o[2] + li * 3] = rgb[li * 3 + 2];
        }
        // lights == null 时把 126 个灯位全写上
        if (lights == null) for (var li = 0; li < Max; li++) One(li);
        else foreach (var li in lights) One(li);
        return p;
    }
}
