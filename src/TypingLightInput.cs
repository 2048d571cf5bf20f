namespace DeviceBattery;

/// <summary>
/// 打字让灯的板子查按键用的口子:KeyInput.Start 把自己的查询接上;没接上时当成没按过键。
/// </summary>
internal static class TypingLightInput
{
    /// <summary>板 id → 距上次按键多少毫秒。</summary>
    public static Func<string, long> KeyAgoMs = _ => long.MaxValue / 2;
    /// <summary>板 id → 上次按键的时刻(毫秒);没按过是 0。</summary>
    public static Func<string, long> KeyStampMs = _ => 0;
    /// <summary>板 id → 此刻有没有键按着。</summary>
    public static Func<string, bool> HasHeldKey = _ => false;
}
