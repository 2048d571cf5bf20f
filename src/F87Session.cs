namespace DeviceBattery;

/// <summary>F87 接口会话的缓存整理。</summary>
internal static class F87Session
{
    /// <summary>缓存里的接口路径中,已不在当前 HID 列表(live,不分大小写)里的那些。</summary>
    public static List<string> Gone(IEnumerable<string> known, HashSet<string> live)
        => known.Where(p => !live.Contains(p)).ToList();
}
