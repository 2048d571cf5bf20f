using System.Text.Json;

namespace DeviceBattery;

internal static class OnboardWelnora
{
    // 各方案的自检,返回失败项
    public static List<string> SelfTest()
    {
        var fails = new List<string>();
        fails.AddRange(WelnoraHfd.SelfTest());
        fails.AddRange(WelnoraK916.SelfTest());
        fails.AddRange(WelnoraByv3.SelfTest());
        fails.AddRange(WelnoraPhoton.SelfTest());
        // Driver Ids must be unique across all four schemes.
        if (Drivers.Select(d => d.Id).Distinct().Count() != Drivers.Length) fails.Add("WELNORA 组驱动 Id 重复");
        foreach (var d in Drivers) if (!d.Title.EndsWith("(实验)")) fails.Add(d.Id + " Title 没带(实验)");
        var m = WelnoraOBMap.Parse("{\"keys\":[{\"slot\":0,\"name\":\"Esc\",\"code\":41},"
            + "{\"slot\":5,\"name\":\"Fn\",\"code\":0},{\"slot\":3,\"name\":\"A\",\"code\":4}]}");
        // Slots are expected in ascending order, with Codes indexed by slot. The Fn entry with
        // code 0 must be left out of the count, leaving two tested and one hit.
        if (m is null || !m.Slots.SequenceEqual(new[] { 0, 3, 5 }) || m.Codes[3] != 4) fails.Add("键表解析");
        else { var (hit, tested) = m.MatchRatio(c => c == 0 ? 41 : 5); if (hit != 1 || tested != 2) fails.Add("键表核对比例"); }
        // The fixed timestamp makes the "created" text predictable, so it can be matched below.
        var b = new WelnoraOBBackup { Scheme = "k916", Kind = "factory", Driver = "welnora-k916", Model = "010b",
            Device = "x", Vid = 0x258a, Pid = 0x010c, Serial = "", Created = DateTimeOffset.FromUnixTimeSeconds(1800000000).UtcDateTime,
            Width = 4, SlotCount = 2, Info = new byte[] { 1, 2 }, Layers = new List<WelnoraOBLayerRec> { new() { Code = 0, Name = "Win 主层", Data = new byte[] { 0, 0, 0, 41, 0, 0, 0, 0 } } }, Defaults = null, Extras = new List<WelnoraOBBlob>() };
        var json = JsonSerializer.Serialize(b, OnboardBackups.Json);
        // The probes need camelCase names, "key": value spacing and byte arrays written as number
        // lists rather than base64.
        foreach (var k in new[] { "\"scheme\"", "\"slotCount\"", "\"layers\"", "\"code\"", "\"created\": \"2027-01-15T08:00:00Z\"", "\"data\": [" })
            if (!json.Contains(k)) fails.Add("备份 JSON 缺 " + k);
        var back = JsonSerializer.Deserialize<WelnoraOBBackup>(json, OnboardBackups.Json);
        if (back is null || !back.SameData(b)) fails.Add("备份 JSON 往返");
        // Mac 版写出的备份格式也要能读
        const string mac = """
        {
          "created" : "2027-01-15T08:00:00Z",
          "defaults" : null,
          "device" : "x",
          "driver" : "welnora-k916",
          "extras" : [
        
          ],
          "info" : [
            1,
            2
          ],
          "kind" : "factory",
          "layers" : [
            {
              "code" : 0,
              "data" : [
                0,
                0,
                0,
                41,
                0,
                0,
                0,
                0
              ],
              "name" : "Win 主层"
            }
          ],
          "model" : "010b",
          "pid" : 268,
          "scheme" : "k916",
          "serial" : "",
          "slotCount" : 2,
          "vid" : 9610,
          "width" : 4
        }
        """;
        try
        {
            // This sample uses " : " spacing, sorted keys and decimal ids. 9610 and 268 are 0x258a
            // and 0x010c. It must read back equal, Created included.
            var bm = JsonSerializer.Deserialize<WelnoraOBBackup>(mac, OnboardBackups.Json);
            if (bm is null || !bm.SameData(b) || bm.Created != b.Created) fails.Add("读不了 Mac 写的备份");
        }
        catch (Exception e) { fails.Add("读 Mac 备份出错:" + e.Message); }
        // 0C45:8006 按产品名分型号
        (string name, string id)[] probe =
        {
            ("X87", "x87"), ("X75 Pro", "x75pro"), ("NE0108 Gaming Keyboard", "neo108"),
            ("Langtu T87-USB", "langtu-t87"),
        };
        foreach (var (name, id) in probe)
        {
            // A model with no Name test matches any product name. Each probe must land on exactly
            // one model.
            var got = WelnoraHfd.Models.Where(x => x.Pids.Contains(0x8006) && (x.Name?.Invoke(WelnoraOBHid.Norm(name)) ?? true)).Select(x => x.Id).ToArray();
            if (got.Length != 1 || got[0] != id) fails.Add("0C45:8006「" + name + "」认成 " + string.Join(",", got));
        }
        // On 0C45:800A the F98 must not go to an HFD driver, while the F99 MAX must.
        if (OnboardKeymap.For(0x0c45, 0x800a, "WELNORA F98") is { } f98 && f98.Id.StartsWith("welnora-hfd")) fails.Add("F98 有线(Sonix)被 HFD 认领");
        if (OnboardKeymap.For(0x0c45, 0x800a, "WELNORA F99 MAX")?.Id != "welnora-hfd-f99max") fails.Add("F99 MAX 没匹配上");
        // 372E:103E is told apart only by product name. "WIN68HE Ultra" must match no driver.
        if (OnboardKeymap.For(0x372E, 0x103E, "HERO 84 HE")?.Id != "byv3-hero84he" || OnboardKeymap.For(0x372E, 0x103E, "WIN68HE Ultra") != null) fails.Add("HERO 系按产品名分");
        if (OnboardKeymap.For(0x372E, 0x103E, "HERO 99 HE")?.Id != "byv3-hero99he" || OnboardKeymap.For(0x372E, 0x103E, "HERO 99")?.Id != "byv3-hero99he"
            || OnboardKeymap.For(0x372E, 0x103E, "HERO 84 HE")?.Id != "byv3-hero84he" || OnboardKeymap.For(0x372E, 0x103E, "HERO 68 HE")?.Id != "byv3-hero68he") fails.Add("HERO 99 按产品名分");
        // The name tests must tell XS from other HERO 68 names, yet "HERO 68 XS" still resolves to
        // the hero68he driver.
        if (!K98Proto.Hero68XsName("HERO 68 XS") || K98Proto.Hero68Name("HERO 68 XS") || !K98Proto.Hero68Name("HERO 68 HE") || !K98Proto.Hero68Name("HERO68 MINI Air") || K98Proto.Hero68XsName("HERO 68 Air")
            || OnboardKeymap.For(0x372E, 0x103E, "HERO 68 XS")?.Id != "byv3-hero68he") fails.Add("HERO 68 XS 按产品名分");
        if (OnboardKeymap.For(0x258a, 0x029b, "Kzzi-i98")?.Id != "kzzi-i98") fails.Add("i98 没匹配上");
        return fails;
    }

    public static IOnboardKeymapDriver[] Drivers = WelnoraHfd.Models.Select(m => (IOnboardKeymapDriver)new WelnoraHfdDriver(m))
        .Concat(new IOnboardKeymapDriver[] { WelnoraK916Driver.K916, WelnoraK916Driver.I98 })
        .Concat(WelnoraByv3.Models.Select(m => (IOnboardKeymapDriver)new WelnoraByv3Driver(m)))
        .Concat(WelnoraPhoton.Models.Select(m => (IOnboardKeymapDriver)new WelnoraPhotonDriver(m))).ToArray();
}

internal static class WelnoraOB
{
    public static string Hex(IEnumerable<byte> b, int n = 16) => string.Join(" ", b.Take(n).Select(x => x.ToString("X2")));
    public static void Sleep(double s) { if (s > 0) Thread.Sleep((int)(s * 1000)); }
    /// <summary>
    /// A slot whose cell would run past the end gives an empty array. Slot 3 at width 4 needs at
    /// least 16 bytes.
    /// </summary>
    public static byte[] Cell(byte[] d, int slot, int w) => slot * w + w > d.Length ? Array.Empty<byte>() : d.AsSpan(slot * w, w).ToArray();
    public static bool Eq(byte[] a, byte[] b) => a.AsSpan().SequenceEqual(b);
    public static object FeatureLock = new();
    /// <summary>
    /// The default hint is null for every vid:pid.
    /// </summary>
    public static Func<int, int, int?> ModelHint = (_, _) => null;
}
