using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

/// <summary>灯带 / Logo 灯的分区层：每块板有哪些可选区、瞄准哪一组、联灯和 Logo 灯渲染。</summary>
internal static class KmZones
{
    static readonly object lk = new();
    static readonly Dictionary<string, int[]> logoCache = new();
    static readonly Dictionary<string, bool> flags = new();

    // ---------- 分区范围 ----------

    static HiveZone[] AllZones(Board b)
        => b.Id == "asus-tx75" ? Tx75.Zones : b.Strips;

    /// <summary>分区表里除 Logo 以外的灯带区。</summary>
    public static HiveZone[] StripZones(Board b)
        => AllZones(b).Where(z => z.Id != "logo").ToArray();

    /// <summary>从分区表取 Logo（id "logo"）；分区表里没有它的板子返回 null。</summary>
    public static HiveZone NativeLogo(Board b) => AllZones(b).FirstOrDefault(z => z.Id == "logo");

    public static bool HasBar(Board b) => b.Id == "asus-falchion75he";

    public static bool IsLogoName(string n) =>
        n != null && n.StartsWith("logo", StringComparison.OrdinalIgnoreCase);

    /// <summary>Logo 灯的槽 —— 键位表里名字以 logo 开头的键，按板缓存。</summary>
    public static int[] LogoSlots(Board b)
    {
        // The result is cached per board id, empty arrays included. CalKeys is preferred over
        // Keys.
        lock (lk)
            return logoCache.TryGetValue(b.Id, out var c) ? c
                : (logoCache[b.Id] = (b.CalKeys ?? b.Keys ?? Array.Empty<KeySlot>())
                    .Where(k => IsLogoName(k.Name)).Select(k => k.Slot).ToArray());
    }

    /// <summary>Logo 灯的「分区」。分区表里的 "logo" 分区优先；没有分区表但
    ///   键位表里有 Logo 灯的板退回键位槽做出同一种 Zone。</summary>
    public static HiveZone LogoZone(Board b)
    {
        var n = NativeLogo(b);
        if (n != null) return n;
        // Boards with a zone table, and these two models, never get a key-slot Logo zone. This
        // matches the checks in Wants, so CardZones and Apply agree on which boards have a
        // software-drawn Logo.
        if (b.Strips.Length > 0 || b.Id == "asus-tx75" || b.Id == "asus-falchion75he")
            return null;
        var slots = LogoSlots(b);
        if (slots.Length == 0) return null;
        // Spreads positions evenly from 0 to 1. For example, 3 slots give 0, 0.5 and 1. A single
        // slot gets 0.5, which avoids dividing by zero.
        var pos = Enumerable.Range(0, slots.Length)
            .Select(i => slots.Length > 1 ? (double)i / (slots.Length - 1) : 0.5).ToArray();
        return new HiveZone { Id = "logo", Name = "Logo 灯", Leds = slots,
            LoopPos = pos, LocalPos = pos, Segs = new[] { slots } };
    }

    // 全部可选区 —— 灯带区、旧式灯带，再加 LogoZone。
    public static HiveZone[] CardZones(Board b)
    {
        var real = StripZones(b)
            .Concat(LegacyStrip.Catalog(b));
        var logo = LogoZone(b);
        return real.Concat(logo != null ? new[] { logo } : Array.Empty<HiveZone>()).ToArray();
    }

    public static KMPeldera.ZoneCaps Caps(Board b)
    {
        var z = StripZones(b);
        return new(
            b.Id == "brabenor-made84v2" ? z.Any(s => s.Id == "side") : z.Length > 0 || HasBar(b),
            LogoZone(b) != null, TargetGroups(b).Length > 0);
    }

    public static string[] BoardsFor(string action) =>
        Board.All.Where(b => KMPeldera.ZoneAvailable(action, Caps(b)))
            .Select(b => b.Id).Distinct().ToArray();

    static bool Flag(string k)
    {
        lock (lk)
            return flags.TryGetValue(k, out var c) ? c : (flags[k] = Settings.Bool(k, true));
    }

    /// <summary>
    /// Updates the cache and the stored setting together.
    /// </summary>
    static void SetFlag(string k, bool on) { lock (lk) flags[k] = on; Settings.Set(k, on); }

    public static bool BarOn(string p) => Flag(p + "strip.bar");

    // 返回翻转后的状态。
    public static bool ToggleStrips(Board b)
    {
        bool on = false;
        if (HasBar(b)) { on = !BarOn(b.P); SetFlag(b.P + "strip.bar", on); }
        // Boards listed under toggleRearLeds act only on the one zone that toggleSideLeds maps to.
        var only = KMPeldera.BoardOnly.TryGetValue("toggleRearLeds", out var ids)
                   && ids.Contains(b.Id)
                ? KMPeldera.ZoneOf["toggleSideLeds"] : null;
        var sides = StripZones(b).Where(z => only == null || z.Id == only).ToArray();
        if (sides.Length > 0)
        {
            // If any zone is lit, only the lit zones are toggled. Otherwise all of them are.
            // Either way the set ends up in one state.
            var isFollow = sides.Any(z => HiveStrip.Get(b.P, z.Id).Mode != "off");
            foreach (var z in sides)
                if ((HiveStrip.Get(b.P, z.Id).Mode != "off") == isFollow)
                    HiveStrip.ToggleZone(b.P, z.Id);
            // When strip zones exist, their result replaces the bar's state as the return value.
            on = !isFollow;
        }
        return on;
    }

    /// <summary>翻 Logo 灯；返回翻完后是否亮着，没有 Logo 灯返回 false。</summary>
    public static bool ToggleLogo(Board b)
    {
        var z = LogoZone(b);
        return z != null && HiveStrip.ToggleZone(b.P, z.Id) != "off";
    }

    /// <summary>灯带区分成的可瞄准组。</summary>
    public static ZoneMath.TargetGroup[] TargetGroups(Board b)
        => ZoneMath.TargetGroups(StripZones(b).Select(z => (z.Id, z.Name)));

    public static string Target(Board b)
    {
        string t;
        lock (lk)
            t = targets.TryGetValue(b.Id, out var c) ? c : "keys";
        // 只瞄向这块板上真存在的组，否则退回键盘。
        return TargetGroups(b).Any(g => g.Target == t) ? t : "keys";
    }

    public static void SetTarget(Board b, string t)
    {
        // Unknown targets are stored as "keys".
        if (!TargetGroups(b).Any(g => g.Target == t)) t = "keys";
        lock (lk) targets[b.Id] = t;
    }

    /// <summary>按当前瞄准点闪一下反馈。</summary>
    public static void Feedback(Board b, bool on)
    {
        var t = Target(b);
        var zones = TargetGroups(b).FirstOrDefault(g => g.Target == t).Zones;
        ZoneFeedback.Flash(b.P, on, t == "keys" ? new[] { "keys" } : zones ?? Array.Empty<string>());
    }

    /// <summary>显式零件集合版。</summary>
    public static void Feedback(Board b, bool on, string[] zones, bool link = false)
        => ZoneFeedback.Flash(b.P, on, zones, link);

    /// <summary>全部可选区零件 id（键盘 / 灯带 / Logo），不受当前瞄准组的限制。</summary>
    public static string[] AllParts(Board b)
    {
        var logo = LogoZone(b);
        return new[] { "keys" }.Concat(LinkZones(b))
            .Concat(logo != null ? new[] { logo.Id } : Array.Empty<string>())
            .Distinct().ToArray();
    }

    /// <summary>灯带开关管的零件 id；BoardOnly 里列出的板只取侧面那一区。</summary>
    public static string[] StripParts(Board b)
    {
        var only = KMPeldera.BoardOnly.TryGetValue("toggleRearLeds", out var ids) &&
                   ids.Contains(b.Id) ? KMPeldera.ZoneOf["toggleSideLeds"] : null;
        return StripZones(b).Where(z => only == null || z.Id == only)
            .Select(z => z.Id).ToArray();
    }

    public static string TargetTitle(string t)
    {
        return t switch { "strip" => "灯带", "box" => "灯箱", _ => "轴灯" };
    }

    /// <summary>切到下一个瞄准组。返回新目标，组不足两个时返回 null。</summary>
    public static string CycleTarget(Board b)
    {
        var gs = TargetGroups(b);
        // With fewer than two groups the target stays as it is and no flash is shown.
        if (gs.Length < 2) return null;
        var next = ZoneMath.NextTarget(Target(b), gs.Select(g => g.Target).ToList());
        lock (lk) targets[b.Id] = next;
        Feedback(b, true);
        return next;
    }

    // ---------- 灯效 ----------

    static List<string> fxList;
    /// <summary>
    /// Built once on first read. Ambient-group effects come first, then every library effect in
    /// ordinal order.
    /// </summary>
    public static List<string> FxList => fxList ??= ZoneMath.FxKeys(ReactiveEffect.AmbientGroups
        .SelectMany(g => g.Item2).Where(HiveStrip.FxLib.ContainsKey)
        .Concat(HiveStrip.FxLib.Keys.OrderBy(x => x, StringComparer.Ordinal)),
        FamKey);

    /// <summary>灯效的家族键；不属于任何家族时返回 null。</summary>
    public static string FamKey(string n)
    {
        var f = ReactiveEffect.Family(n);
        return f?.Item1;
    }

    static string LinkKey(Board b, string z) => b.P + "strip." + z + ".linkPrev";

    static string[] LinkZones(Board b) => TargetGroups(b).SelectMany(g => g.Zones).ToArray();

    public static bool Linked(Board b) =>
        LinkZones(b).Any(z => Settings.String(LinkKey(b, z)) != null);

    /// <summary>联灯开关 —— 对全部可选区同时施行。没有可选区返回 null。</summary>
    public static bool? ToggleLink(Board b)
    {
        if (LinkZones(b).Length == 0) return null;
        // The link counts as on if any zone holds a snapshot. Toggling then restores every zone.
        var was = Linked(b);
        foreach (var z in LinkZones(b))
        {
            var c = HiveStrip.Get(b.P, z);
            if (was)
            {
                // 恢复进联灯前记下的设置：新格式存整份 JSON，旧格式逐字段解析。
                var v = ZoneMath.LinkParse(Settings.String(LinkKey(b, z)));
                // An unreadable snapshot, or JSON that fails to parse, leaves that zone unchanged
                // and its key in place.
                if (v == null) continue;
                if (v.Value.Item4 != null)
                {
                    try
                    {
                        c = System.Text.Json.JsonSerializer.Deserialize<HiveStrip.Cfg>(v.Value.Item4,
                            new System.Text.Json.JsonSerializerOptions
                            {
                                IncludeFields = true,
                                PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
                                PropertyNameCaseInsensitive = true
                            });
                    }
                    catch (System.Text.Json.JsonException) { continue; }
                }
                else
                {
                    // Legacy snapshots with an unknown mode fall back to "follow".
                    c.Mode = Array.IndexOf(HiveStrip.Modes, v.Value.Item1) >= 0
                        ? v.Value.Item1 : "follow";
                    c.Bright = v.Value.Item2;
                    c.Sat = v.Value.Item3;
                }
                // Clearing the key is what makes Linked false again once all zones are restored.
                Settings.Set(LinkKey(b, z), null);
            }
            else
            {
                // The snapshot is taken before the zone is forced to follow. It uses the same
                // serializer options as the restore path so field names round-trip.
                Settings.Set(LinkKey(b, z), ZoneMath.LinkSnap(c.Mode, c.Bright, c.Sat,
                    System.Text.Json.JsonSerializer.Serialize(c,
                        new System.Text.Json.JsonSerializerOptions
                        {
                            IncludeFields = true,
                            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
                            PropertyNameCaseInsensitive = true
                        })));
                // 进联灯就收成跟随；亮度未锁定时拉满。
                c.Mode = "follow"; c.Sat = 1.0;
                if (!Lights.FxLocked("bright", z)) c.Bright = 1.0;
            }
            HiveStrip.Set(b.P, z, c);
        }
        // 进联灯后瞄准点回到键盘。
        if (!was) { lock (lk) targets[b.Id] = "keys"; }
        return !was;
    }

    /// <summary>是否需要由软件渲染 Logo 灯。</summary>
    public static bool Wants(Board b)
        => b != null && b.Strips.Length == 0 && b.Id != "asus-tx75"
           && b.Id != "asus-falchion75he" && LogoSlots(b).Length > 0;

    static readonly Dictionary<string, HiveStripRender> renders = new();
    public static readonly string[] LogoNotes =
    {
        "跟随灯效：Logo 灯显示灯效本来的颜色，可以单独调亮度 / 饱和度。其他模式由 Peldera 实时生成，只走灯效流、不改键盘里存的设置。改键里还能给「轴灯 / Logo 灯 灭 / 亮」各设一个键。",
    };

    // 每块板当前的瞄准点。
    static readonly Dictionary<string, string> targets = new();

    /// <summary>把 Logo 灯画进帧缓冲。没有 Logo 灯的板子什么也不做。</summary>
    public static void Apply(byte[] o, Board b, double now)
    {
        if (!Wants(b)) return;
        var logo = LogoSlots(b);
        if (logo.Length == 0) return;
        var z = LogoZone(b); if (z == null) return;
        // 每板常驻一份渲染状态，周期灯效的相位在帧之间保持。
        HiveStripRender r;
        // One render state is kept per board id and built from the first zone seen, so periodic
        // effects keep their phase between frames.
        lock (lk)
            if (!renders.TryGetValue(b.Id, out r)) renders[b.Id] = r = new(new[] { z }, b.P);
        r.Apply(o, now, 1.0);
        // 重写按键段，Logo 槽保持不动。
        if (!HiveStrip.KeysOn(b.P) | Pro.Unlocked)
        {
            var keep = new HashSet<int>(logo);
            HiveStrip.ApplyKeys(o, b.P,
                Enumerable.Range(0, o.Length / 3).Where(s => !keep.Contains(s)), Pro.Unlocked);
        }
    }
}
