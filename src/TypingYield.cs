/*
 * Reads the switch from settings, on by default, and ties it to recent key activity per board.
 */
namespace DeviceBattery;

/// <summary>「打字时让路」开关:开着时,键盘刚有按键的那一阵灯效降帧,把带宽让给按键。</summary>
static class TypingYield
{
    public static bool Enabled
    {
        get => Settings.Bool("lights.typingYield", true);
        set => Settings.Set("lights.typingYield", value);
    }
}

/// <summary>让路窗口:开关开着,且这块板最近 600ms 内有按键(或有键按住)。</summary>
static class TypingYieldWindow
{
    public const long WindowMs = 600;

    /// <summary>
    /// A missing shared key input counts as no key held.
    /// </summary>
    public static bool Active(string id)
        => TypingYield.Enabled && (KeyInput.KeyAgoMs(id) < WindowMs || (KeyInput.Shared?.HasHeldKey(id) ?? false));
}
