/*
 * Holds per-board descriptor and probe records for assorted keyboards, and gathers the drivers and
 * self-tests of each misc keyboard family into one place. SelfTest runs the shared misc checks
 * first, then each family's checks in a fixed order, and prefixes every message with that family's
 * tag. Drivers flattens every family's driver array, plus the single RainyKMDriver instance, into
 * one array built when the class is first used.
 */
namespace DeviceBattery;

internal sealed class MiscBoardInfo
{
    public string Id;
    public string Title;
    public int Vid, Pid;
    public int UsagePage, Usage;
    /// <summary>
    /// Packs the page into the high 16 bits and the usage into the low 16 bits. For example, page
    /// 0xFF60 with usage 0x61 gives 0xFF600061.
    /// </summary>
    public uint UsageKey => (uint)(UsagePage << 16 | Usage);
    public int MinReport;
    public string[] LayerNames;
    public string[] Pause;
    public bool HasDefaults;
    public string[] NameContains = Array.Empty<string>(), NameExcludes = Array.Empty<string>();
    public int[] MacLayers = Array.Empty<int>();
    public string Note = "只支持插线";
    public int Confidence;
    public bool Registered;
}

internal sealed class MiscProbe
{
    public int CurrentProfile, Profiles = 1;
    public string Firmware = "", Serial = "";
    public Dictionary<int, int> Slots = new();
    public byte[] Info = Array.Empty<byte>();
    public string[] LayerNames;
}

internal static class OnboardMisc
{
    public static List<string> SelfTest()
    {
        var o = MiscCommonTest.SelfTest().Select(x => "misc 公共:" + x).ToList();
        foreach (var (n, f) in new (string, Func<List<string>>)[]
                     {("rdr", MiscRdr.SelfTest), ("ry", MiscRy.SelfTest), ("flalpha", MiscFlAlpha.SelfTest),
                      ("rkby", MiscRkBy.SelfTest), ("dareu", MiscDareu.SelfTest), ("st63", MiscSt63.SelfTest),
                      ("z60", MiscZ60.SelfTest), ("fgg", MiscFgg.SelfTest), ("hive", MiscHive.SelfTest)})
            o.AddRange(f().Select(x => "misc " + n + ":" + x));
        return o;
    }

    public static IOnboardKeymapDriver[] Drivers = new IOnboardKeymapDriver[][]
    {
        MiscRdr.Drivers, MiscRy.Drivers, MiscFlAlpha.Drivers, MiscRkBy.Drivers, MiscDareu.Drivers,
        MiscSt63.Drivers, MiscZ60.Drivers, MiscFgg.Drivers, MiscHive.Drivers, new IOnboardKeymapDriver[] { RainyKMDriver.Instance }
    }.SelectMany(x => x).ToArray();
}
