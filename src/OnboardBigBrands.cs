/*
 * Collects the ASUS and G813 self-test messages into one list and builds one keymap driver per
 * ASUS model, plus one G813 driver.
 */
namespace DeviceBattery;

internal static class OnboardBigBrands
{
    public static List<string> SelfTest() => [.. AsusOnboard.SelfTest(), .. G813Onboard.SelfTest()];

    public static IOnboardKeymapDriver[] Drivers =
        [.. AsusOnboard.Models.Select(m => (IOnboardKeymapDriver)new AsusOnboardDriver(m)), new G813OnboardDriver()];
}
