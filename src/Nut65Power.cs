/*
 * Reads the NUT65 power-guard switch and its cap from Settings; Cap is the stored value (0.5 by
 * default) while On is true, otherwise null.
 */
namespace DeviceBattery;

/// <summary>NUT65 供电保护:打开时整板亮度总和超过上限就等比例压暗(SignalRgbLink 按 Cap 压),普通线供电不够时防掉线。</summary>
internal static class Nut65Power
{
    const string Key = "lights.nut65.powerGuard";
    public static bool On { get => Settings.Bool(Key); set => Settings.Set(Key, value); }
    /// <summary>每颗灯占满白的比例上限;关着时为 null(不压)。</summary>
    public static double? Cap => On ? Settings.Double("lights.nut65.powerCap", 0.5) : null;
}
