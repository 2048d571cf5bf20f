/*
 * Builds the driver list for the other MCHOSE models, loads key-name tables from an embedded
 * resource or a res folder JSON file, and maps table positions to device slots using the HID
 * usages found in the default layer. It also carries the self-test for these drivers. Loaded
 * tables are shared in a cache guarded by a lock. ByModel and G5Psd are assignable hooks that
 * return null until replaced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DeviceBattery;

/// <summary>官方键名表的读取、按默认层把键名表对到键位上,以及本组驱动的自检。</summary>
internal static class OnboardMchoseMore {
    /// <summary>
    /// Keyed by table name. Failed or empty loads are cached as empty arrays too, so they are not
    /// retried.
    /// </summary>
    static readonly Dictionary<string, (int Slot, int Code, string Name)[]> cache = new();

    /// <summary>
    /// Creates one driver per model entry, in the order CZ wired, then BY, then Qhw.
    /// </summary>
    public static IOnboardKeymapDriver[] Drivers = MchoseCz.Wired.Select(m => (IOnboardKeymapDriver)new MchoseCzDriver(m))
        .Concat(MchoseBy.Models.Select(m => (IOnboardKeymapDriver)new MchoseByDriver(m)))
        .Concat(MchoseQhw.Models.Select(m => (IOnboardKeymapDriver)new MchoseQhwDriver(m)))
        .ToArray();
    public static Func<int, int, int?> ByModel = (_, _) => null;
    public static Func<int, int, byte[]?> G5Psd = (_, _) => null;
    /// <summary>
    /// Filler for table positions with no matching device slot. Its Type of 250 keeps it apart from
    /// Type 16 HID keys.
    /// </summary>
    public static readonly MKKey Unmapped = new(250, 0, 0);

    /// <summary>键名表:先找内嵌资源,再从程序目录往上找 res 目录里的同名 json;读不到就是空表。结果缓存。</summary>
    public static (int Slot, int Code, string Name)[] PelderaKeys(string name) {
        // Only the lookup is locked, so two threads can load the same name at once. The last one
        // to store its result wins.
        lock (cache) if (cache.TryGetValue(name, out var hit)) return hit;
        string? text = null;
        try {
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name + ".json");
            if (s != null) text = new StreamReader(s).ReadToEnd();
        } catch { }
        // Walks from the program directory up through each parent to the root and stops at the
        // first res/<name>.json found.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); text == null && dir != null; dir = dir.Parent) {
            var path = Path.Combine(dir.FullName, "res", name + ".json");
            if (File.Exists(path)) text = File.ReadAllText(path);
        }
        (int Slot, int Code, string Name)[] keys = [];
        try {
            if (text != null) {
                var root = JsonNode.Parse(text);
                // Accepts either a bare array or an object holding a "keys" array.
                var arr = root as JsonArray ?? root!["keys"]!.AsArray();
                // Entries without a slot are dropped, a missing code becomes 0 and a missing name
                // becomes "". Any parse error leaves the table empty.
                keys = arr.Where(k => k?["slot"] != null)
                    .Select(k => (k!["slot"]!.GetValue<int>(), k["code"]?.GetValue<int>() ?? 0, k["name"]?.GetValue<string>() ?? ""))
                    .ToArray();
            }
        } catch { }
        lock (cache) cache[name] = keys;
        return keys;
    }

    /// <summary>
    /// Accepts codes 1 through 231 inclusive.
    /// </summary>
    public static bool IsHID(int code) => code > 0 && code < 232;

    /// <summary>键名表的位置 → 设备键位:按默认层里每格的 HID 用法对上;同一用法有多格时只认位置相同的那格,每格只认一次。
    /// 返回 (对照表, 对上的数量, 表里 HID 键的总数)。</summary>
    public static (Dictionary<int, int>, int, int) BuildIndex(MKKey[] defaults, (int Slot, int Code, string Name)[] keys) {
        // A Type 16 key with only Code2 set yields Code2. A key with only a single bit of Code1
        // set yields a modifier usage: Code1 = 4 is bit 2, giving 226. Anything else yields null.
        static int? Usage(MKKey o) {
            if (o.Type != 16) return null;
            if (o.Code1 == 0 && o.Code2 != 0) return o.Code2;
            if (o.Code2 == 0) for (int p = 0; p < 8; p++) if (o.Code1 == 1 << p) return 224 + p;
            return null;
        }
        var byUsage = new Dictionary<int, List<int>>();
        // Lists every default-layer slot for each usage, in ascending slot order.
        for (int i = 0; i < defaults.Length; i++) if (Usage(defaults[i]) is int u) {
            if (!byUsage.TryGetValue(u, out var list)) byUsage[u] = list = new List<int>();
            list.Add(i);
        }
        var index = new Dictionary<int, int>(); var used = new HashSet<int>(); int total = 0;
        foreach (var k in keys) {
            if (!IsHID(k.Code)) continue;
            total++;
            if (!byUsage.TryGetValue(k.Code, out var at)) continue;
            int? slot = null;
            // With several slots sharing a usage, only the slot equal to the table's own Slot is
            // accepted. Example: usage 4 at slots 10 and 40 matches table slot 40 but not table
            // slot 12.
            if (at.Count == 1) slot = at[0];
            else if (at.Contains(k.Slot)) slot = k.Slot;
            // Each device slot is claimed once, so a later table entry for an already-used slot
            // stays unmatched.
            if (slot is int s && !used.Contains(s)) { index[k.Slot] = s; used.Add(s); }
        }
        // Total counts every HID entry in the table, whether it matched or not.
        return (index, index.Count, total);
    }

    /// <summary>按对照表把设备键位排成键名表的顺序,没对上的格子填 <see cref="Unmapped"/>。</summary>
    public static MKKey[] ToSlots(MKKey[] dev, Dictionary<int, int> index, int count) {
        var slots = Enumerable.Repeat(Unmapped, count).ToArray();
        // Entries pointing past count or past the device array are skipped and keep the Unmapped
        // value.
        foreach (var (slot, at) in index) if (slot < count && at < dev.Length) slots[slot] = dev[at];
        return slots;
    }

    public static List<string> SelfTest() {
        var errors = MchoseCz.SelfTest().Select(x => "CZ:" + x)
            .Concat(MchoseBy.SelfTest().Select(x => "BY:" + x))
            .Concat(MchoseQhw.SelfTest().Select(x => "qhw:" + x))
            .ToList();
        (int vid, int pid)[] foreign = [(14391, 12339), (14391, 8224), (14391, 8229), (14391, 4117)];
        string[] products = ["", "MCHOSE K99 V3 2.4G", "MCHOSE G87 V2 2.4G", "MCHOSE G75 V2 2.4G", "MCHOSE G98 V3 (8K)"];
        foreach (var (v, p) in foreign) foreach (var n in products)
            if (Drivers.Any(d => d.Matches(v, p, n))) errors.Add($"{v:X4}:{p:X4}「{n}」被本组抢了");
        // Ids must start with "mchose-" and must not reuse "k99v3" or "g98v3".
        if (Drivers.Any(d => d.Id is "k99v3" or "g98v3" || !d.Id.StartsWith("mchose-"))) errors.Add("驱动 id 不对");
        if (Drivers.Select(d => d.Id).Distinct().Count() != Drivers.Length) errors.Add("驱动 id 重复");
        return errors;
    }
}
