/*
 * Collects the onboard keymap drivers of two keyboard protocols into one array and merges their
 * self-test messages under protocol prefixes.
 */
namespace DeviceBattery;

/// <summary>Xsyd 和 eVision 两家键盘的板载改键驱动汇总。</summary>
internal static class OnboardXsydEvision
{
    public static IOnboardKeymapDriver[] Drivers =
        [.. XsydOnboardDriver.All, .. EvOnboardDriver.All];

    /// <summary>两家协议的纯逻辑自检汇总。</summary>
    public static List<string> SelfTest() =>
        [.. XsydKM.SelfTest().Select(s => "xsyd:" + s), .. EvKM.SelfTest().Select(s => "evision:" + s)];
}
