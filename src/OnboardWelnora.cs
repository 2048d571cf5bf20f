/*
 * Collects the keymap drivers of four scheme families into one Drivers array and runs a self test
 * over them. The test gathers each family's own checks, then adds checks on key-table parsing, on
 * backup JSON writing, reading and compatibility, and on picking a driver from VID/PID plus
 * product name. WelnoraOB holds small byte and timing helpers shared by the drivers. WelnoraOBHid
 * finds HID interfaces by VID/PID, filtered by report lengths, usage and normalized product name.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using HidSharp;

namespace DeviceBattery;

// WELNORA 组的板载改键驱动(HFD / K916 / BYV3 / Photon)。
// 通用部分在 OnboardKeymap.cs / OnboardBackups.cs。
static class OnboardWelnora
{
    /// <summary>
    /// Returns one message per failed check, so an empty list means every check passed.
    /// </summary>
    public static List<string> SelfTest()
    {
        var outp = new List<string>();
        outp.AddRange(WelnoraHfd.SelfTest());
        outp.AddRange(WelnoraK916.SelfTest());
        outp.AddRange(WelnoraByv3.SelfTest());
        outp.AddRange(WelnoraPhoton.SelfTest());
        // A Distinct count smaller than the array length means two drivers share an Id.
        if (Drivers.Select(d => d.Id).Distinct().Count() != Drivers.Length)
            outp.Add("WELNORA 组驱动 Id 重复");
        // Every driver's Title must end with the experimental marker.
        foreach (var d in Drivers)
            if (!d.Title.EndsWith("(实验)"))
                outp.Add(d.Id + " Title 没带(实验)");

        // The entries arrive in slot order 0, 5, 3, and Slots must come back sorted as 0, 3, 5.
        var map = WelnoraOBMap.Parse("{\"keys\":[{\"slot\":0,\"name\":\"Esc\",\"code\":41},{\"slot\":5,\"name\":\"Fn\",\"code\":0},{\"slot\":3,\"name\":\"A\",\"code\":4}]}");
        if (map == null || !map.Slots.SequenceEqual(new[] { 0, 3, 5 }) || map.Codes[3] != 4)
            outp.Add("键表解析");
        else
        {
            // The reader returns 41 for slot 0 and 5 for the rest, so only slot 0 matches. The
            // expected total of 2 out of three slots shows that the code-0 entry is left out of
            // the count.
            var (hit, total) = map.MatchRatio(s => s == 0 ? 41 : 5);
            if (hit != 1 || total != 2) outp.Add("键表核对比例");
        }

        // A fixed sample backup used by the writing, round-trip and compatibility checks below.
        var bak = new WelnoraOBBackup
        {
            Scheme = "k916", Kind = "factory", Driver = "welnora-k916", Model = "010b", Device = "x",
            Vid = 0x258A, Pid = 0x010C, Serial = "",
            Created = DateTimeOffset.FromUnixTimeSeconds(1800000000).UtcDateTime,
            Width = 4, SlotCount = 2, Info = new byte[] { 1, 2 },
            Layers = new List<WelnoraOBLayerRec>
            {
                new WelnoraOBLayerRec { Code = 0, Name = "Win 主层", Data = new byte[] { 0, 0, 0, 41, 0, 0, 0, 0 } },
            },
            Defaults = null,
            Extras = new List<WelnoraOBBlob>(),
        };
        var json = JsonSerializer.Serialize(bak, OnboardBackups.Json);
        // Checks camelCase names, a UTC timestamp ending in Z, and byte arrays written as number
        // lists rather than the library's default base64.
        foreach (var want in new[] { "\"scheme\"", "\"slotCount\"", "\"layers\"", "\"code\"", "\"created\": \"2027-01-15T08:00:00Z\"", "\"data\": [" })
            if (!json.Contains(want))
                outp.Add("备份 JSON 缺 " + want);
        // Reads back the JSON just written; SameData must report the same content.
        var back = JsonSerializer.Deserialize<WelnoraOBBackup>(json, OnboardBackups.Json);
        if (back == null || !back.SameData(bak))
            outp.Add("备份 JSON 往返");

        // Same backup, but with alphabetical keys, a space before each colon and a blank line
        // inside an empty array; OnboardBackups.Json must read this form too.
        var mac =
            "{\n" +
            "  \"created\" : \"2027-01-15T08:00:00Z\",\n" +
            "  \"defaults\" : null,\n" +
            "  \"device\" : \"x\",\n" +
            "  \"driver\" : \"welnora-k916\",\n" +
            "  \"extras\" : [\n" +
            "\n" +
            "  ],\n" +
            "  \"info\" : [\n" +
            "    1,\n" +
            "    2\n" +
            "  ],\n" +
            "  \"kind\" : \"factory\",\n" +
            "  \"layers\" : [\n" +
            "    {\n" +
            "      \"code\" : 0,\n" +
            "      \"data\" : [\n" +
            "        0,\n" +
            "        0,\n" +
            "        0,\n" +
            "        41,\n" +
            "        0,\n" +
            "        0,\n" +
            "        0,\n" +
            "        0\n" +
            "      ],\n" +
            "      \"name\" : \"Win 主层\"\n" +
            "    }\n" +
            "  ],\n" +
            "  \"model\" : \"010b\",\n" +
            "  \"pid\" : 268,\n" +
            "  \"scheme\" : \"k916\",\n" +
            "  \"serial\" : \"\",\n" +
            "  \"slotCount\" : 2,\n" +
            "  \"vid\" : 9610,\n" +
            "  \"width\" : 4\n" +
            "}";
        try
        {
            var t = JsonSerializer.Deserialize<WelnoraOBBackup>(mac, OnboardBackups.Json);
            // Created is compared separately in addition to SameData.
            if (t == null || !t.SameData(bak) || t.Created != bak.Created)
                outp.Add("读不了 Mac 写的备份");
        }
        catch (Exception e)
        {
            // A throwing read is turned into a failure message so the remaining checks still run.
            outp.Add("读 Mac 备份出错:" + e.Message);
        }

        // Exactly one HFD model listing PID 0x8006 must accept each normalized name; a model with
        // no Name filter accepts any name.
        foreach (var (name, want) in new[] { ("X87", "x87"), ("X75 Pro", "x75pro"), ("NE0108 Gaming Keyboard", "neo108"), ("Langtu T87-USB", "langtu-t87") })
        {
            var got = WelnoraHfd.Models
                .Where(x => x.Pids.Contains(0x8006) && (x.Name == null || x.Name(WelnoraOBHid.Norm(name))))
                .Select(x => x.Id).ToArray();
            if (got.Length != 1 || got[0] != want)
                outp.Add("0C45:8006「" + name + "」认成 " + string.Join(",", got));
        }
        // The same VID/PID must resolve to different drivers, or to none, depending on the product
        // name passed.
        if (OnboardKeymap.For(0x0C45, 0x800A, "WELNORA F98")?.Id.StartsWith("welnora-hfd") == true)
            outp.Add("F98 有线(Sonix)被 HFD 认领");
        if (OnboardKeymap.For(0x0C45, 0x800A, "WELNORA F99 MAX")?.Id != "welnora-hfd-f99max")
            outp.Add("F99 MAX 没匹配上");
        // The second condition requires an unlisted product name on this VID/PID to resolve to no
        // driver.
        if (OnboardKeymap.For(0x372E, 0x103E, "HERO 84 HE")?.Id != "byv3-hero84he"
            || OnboardKeymap.For(0x372E, 0x103E, "WIN68HE Ultra") != null)
            outp.Add("HERO 系按产品名分");
        if (OnboardKeymap.For(0x372E, 0x103E, "HERO 99 HE")?.Id != "byv3-hero99he"
            || OnboardKeymap.For(0x372E, 0x103E, "HERO 99")?.Id != "byv3-hero99he"
            || OnboardKeymap.For(0x372E, 0x103E, "HERO 84 HE")?.Id != "byv3-hero84he"
            || OnboardKeymap.For(0x372E, 0x103E, "HERO 68 HE")?.Id != "byv3-hero68he")
            outp.Add("HERO 99 按产品名分");
        if (OnboardKeymap.For(0x258A, 0x029B, "Kzzi-i98")?.Id != "kzzi-i98")
            outp.Add("i98 没匹配上");
        return outp;
    }

    /// <summary>
    /// Order is HFD models, the two K916 instances, then BYV3 and Photon models.
    /// </summary>
    public static IOnboardKeymapDriver[] Drivers =
        WelnoraHfd.Models.Select(m => (IOnboardKeymapDriver)new WelnoraHfdDriver(m))
            .Concat(new IOnboardKeymapDriver[] { WelnoraK916Driver.K916, WelnoraK916Driver.I98 })
            .Concat(WelnoraByv3.Models.Select(m => (IOnboardKeymapDriver)new WelnoraByv3Driver(m)))
            .Concat(WelnoraPhoton.Models.Select(m => (IOnboardKeymapDriver)new WelnoraPhotonDriver(m)))
            .ToArray();
}

static class WelnoraOB
{
    /// <summary>
    /// Formats the first n bytes as space-separated hex, so {1, 0xAB} gives "01 AB".
    /// </summary>
    public static string Hex(IEnumerable<byte> b, int n = 16) =>
        string.Join(" ", b.Take(n).Select(x => x.ToString("X2")));

    /// <summary>
    /// Takes seconds, where 0.25 sleeps 250 ms; zero or negative values return at once.
    /// </summary>
    public static void Sleep(double s) { if (s > 0) Thread.Sleep((int)(s * 1000)); }

    /// <summary>
    /// Copies the w bytes of one slot. With 8 bytes and w of 4, slot 1 gives bytes 4 to 7 and slot
    /// 2 gives an empty array.
    /// </summary>
    public static byte[] Cell(byte[] d, int slot, int w) =>
        slot * w + w <= d.Length ? d.AsSpan(slot * w, w).ToArray() : Array.Empty<byte>();

    /// <summary>
    /// Compares contents byte by byte; arrays of different lengths are unequal.
    /// </summary>
    public static bool Eq(byte[] a, byte[] b) => a.AsSpan().SequenceEqual(b);

    public static object FeatureLock = new();

    /// <summary>VID/PID → 型号提示,默认没有。</summary>
    public static Func<int, int, int?> ModelHint = (_, _) => null;
}

static class WelnoraOBHid
{
    /// <summary>
    /// Returns the first interface of the VID/PID that passes every non-null filter: exact max
    /// output length, at least minFeature feature length, a descriptor containing usage, and the
    /// name test on the normalized product name. An interface that throws is skipped, and a failed
    /// enumeration gives null.
    /// </summary>
    public static HidDevice? Find(int vid, int pid, uint? usage, int? outLen = null, int? minFeature = null, Func<string, bool>? name = null)
    {
        try
        {
            foreach (var d in DeviceList.Local.GetHidDevices(vid, pid))
            {
                try
                {
                    if (outLen.HasValue && d.GetMaxOutputReportLength() != outLen.Value) continue;
                    if (minFeature.HasValue && d.GetMaxFeatureReportLength() < minFeature.Value) continue;
                    if (usage.HasValue && !d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(usage.Value))) continue;
                    if (name != null && !name(Norm(OnboardHid.Name(d)))) continue;
                    return d;
                }
                catch { }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Collects the normalized names of every interface whose descriptor has usage, keeping
    /// duplicates.
    /// </summary>
    public static IEnumerable<string> Names(int vid, int pid, uint usage)
    {
        var outp = new List<string>();
        try
        {
            foreach (var d in DeviceList.Local.GetHidDevices(vid, pid))
            {
                try
                {
                    if (d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(usage)))
                        outp.Add(Norm(OnboardHid.Name(d)));
                }
                catch { }
            }
        }
        catch { }
        return outp;
    }

    /// <summary>
    /// Uppercases and drops spaces, hyphens and underscores, so "X75 Pro" becomes "X75PRO" and null
    /// becomes "".
    /// </summary>
    public static string Norm(string s) =>
        new string((s ?? "").ToUpperInvariant().Where(c => c != ' ' && c != '-' && c != '_').ToArray());

    /// <summary>
    /// An empty string stands for both no serial and a failed read.
    /// </summary>
    public static string Serial(HidDevice d) { try { return d.GetSerialNumber() ?? ""; } catch { return ""; } }

    /// <summary>设备描述符里唯一的非 0 输出报告 ID(没有/不唯一时返回 null)。</summary>
    public static byte? OutputReportID(HidDevice d) =>
        ((Func<byte?>)(() => { try { var ids = d.GetReportDescriptor().OutputReports.Select(r => r.ReportID).Where(i => i != 0).Distinct().ToArray(); return ids.Length == 1 ? ids[0] : null; } catch { return null; } }))();
}
