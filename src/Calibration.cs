using System.Text.Json;

namespace DeviceBattery;

/// <summary>
/// Recorder's measured matrix overlaid on a device's template.
/// </summary>
internal static class Calibration
{
    /// <summary>Boards whose template was rebuilt: a saved file only counts once
    /// it postdates that time, else it is ignored.</summary>
    private static readonly Dictionary<string, string> Folded = new()
    {
        ["galaxy600"] = "2026-11-24 21:11",
        ["atk-rs6v2"] = "2026-11-24 15:34",
        ["mix87"] = "2026-10-23 12:47",
        ["vgn98"] = "2026-10-24 16:33",
        ["wobkey-rainy75"] = "2026-10-28 19:24",
        ["ace75"] = "2026-10-29 18:02",
        ["pmo-wave75"] = "2026-11-11 21:46",
        ["razer-bw-v4pro"] = "2026-11-18 14:55",
        ["langtu-t98"] = "2026-11-18 18:59",
        ["dareu-ek87pro"] = "2026-11-19 12:22",
        ["lamparray-38a6-2759"] = "2026-11-22 23:59",
        ["asus-scope2-96"] = "2026-11-23 20:02",
        ["weikav-vega108-24g"] = "2026-12-02 13:15",
    };

    /// <summary>Per-device built-in extra slots, never reported as extras again.</summary>
    private static readonly Dictionary<string, HashSet<int>> Builtin = new()
    {
        ["ex60"] = Ex60.Map.Item3.Select(e => e.Item1).ToHashSet(),
        [Ex60.Locus61Pro.Id] = Ex60.Locus61Pro.Map.Item3.Select(e => e.Item1).ToHashSet(),
    };

    public static string PathOf(string boardId) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera", $"{boardId}-calibration.json");

    /// <summary>The device's measured matrix • null when there is none. A saved
    /// file that has fallen below the current usable layout is discarded.</summary>
    public static Dictionary<int, int>? Load(string boardId)
    {
        // Any read or parse failure, such as missing "slots" or a non-numeric key, ends in the
        // catch and yields null.
        try
        {
            var path = PathOf(boardId);
            if (!File.Exists(path)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // The stamps are "yyyy-MM-dd HH:mm", so ordinal comparison orders them by time. A file
            // stamped at or before its board's stamp is discarded, but a file with no "time" is
            // kept.
            if (Folded.TryGetValue(boardId, out var foldedAt)
                && doc.RootElement.TryGetProperty("time", out var time)
                && string.CompareOrdinal(time.GetString(), foldedAt) <= 0)
                return null;
            var cal = new Dictionary<int, int>();
            foreach (var p in doc.RootElement.GetProperty("slots").EnumerateObject())
                cal[int.Parse(p.Name)] = p.Value.GetInt32();
            if (boardId == "atk-fuzzy63v2")
                AtkFuzzy63V2.MigrateCalibration(cal,
                    doc.RootElement.TryGetProperty("leds", out var l) && l.TryGetInt32(out var li) ? li : null);
            // A Made84 file whose overlay would drop any template key is discarded whole.
            if (LosesMade84Keys(boardId, cal)) return null;
            if (boardId == "blockboy-fk680prov2" &&
                ApplyMeasured(boardId, BlockboyFK680.Map.Item1, cal).Length != BlockboyFK680.Map.Item1.Length) return null;
            if (boardId is "fl980" or "fl980mac")
            {
                if (!FL980.CalibrationUsable(cal))
                {
                    // Tested failed measurement: keep the old file on disk,
                    // but do not color a different device with these slots.
                    KMLog.Write("忽略异常FL980校准：重复空格/回车超过实际灯珠数；原文件保留，使用默认灯表", "[校准]");
                    return null;
                }
            }
            // Several S96 space LEDs measured as 44: all of them are cleared. Slot 53 takes 44
            // only when no other slot already carries it.
            if (AsusKb.IsS96(boardId) &&
                cal.Count(x => x.Value == 44 && AsusKb.S96SpaceLeds.Contains(x.Key)) > 1)
            {
                bool hasAux = cal.Any(x => x.Value == 44 && !AsusKb.S96SpaceLeds.Contains(x.Key));
                foreach (var s in AsusKb.S96SpaceLeds)
                    if (cal.TryGetValue(s, out var c) && c == 44) cal.Remove(s);
                if (!hasAux) cal[53] = 44;
            }
            if (boardId == "ex60")
                Ex60.NormalizeSpaceCalibration(cal);
            // Any measured Flash75 space slot collapses the whole set into slot 111 carrying 44.
            if (boardId == "ipi-flash75" && Eweadn.Flash75Space.Any(cal.ContainsKey))
            {
                foreach (var s in Eweadn.Flash75Space) cal.Remove(s);
                cal[111] = 44;
            }
            SpaceSegments.For(boardId)?.Normalize(cal);
            // Nut75 is discarded if any key would change slot. An empty map also becomes null, so
            // callers keep the template.
            return boardId == "nut75" && MovesNut75Keys(cal) ? null : cal.Count > 0 ? cal : null;
        }
        catch { }
        return null;
    }

    public static KeySlot[] Apply(string boardId, KeySlot[] template) =>
        ApplySlots(boardId, template, Load(boardId));

    /// <summary>Apply an already-loaded calibration map to a template (null = none).</summary>
    internal static KeySlot[] ApplySlots(string boardId, KeySlot[] template, Dictionary<int, int>? cal) =>
        cal == null ? template : ApplyMeasured(boardId, template, cal);

    private static bool MovesNut75Keys(Dictionary<int, int> cal)
    {
        var built = NUT75.Map.cells;
        var applied = ApplyMeasured("nut75", built, cal);
        // With duplicate names, only the first applied slot is compared.
        var slot = applied.GroupBy(k => k.Name).ToDictionary(g => g.Key, g => g.First().Slot);
        return applied.Length != built.Length ||
               built.Any(k => !slot.TryGetValue(k.Name, out var s) || s != k.Slot);
    }

    public static bool LosesMade84Keys(string boardId, Dictionary<int, int> cal)
    {
        if (boardId != "brabenor-made84v2") return false;
        var built = BrabenorMade84V2.Map.Item1;
        return ApplyMeasured(boardId, built, cal).Length != built.Length;
    }

    /// <summary>The per-slot overlay of a measured matrix on a template.</summary>
    private static KeySlot[] ApplyMeasured(string boardId, KeySlot[] template, Dictionary<int, int> cal)
    {
        // The skn-qinglong3-usb measured matrix and its rectified board fixes (SknQinglong3.cs).
        if (boardId == "skn-qinglong3-usb")
            return SknQinglong3.Measured(template, cal);

        // ATK RS6 V2: slots 14 and 29 measured as Ins (73) and Del (76) take those keys.
        if (boardId == "atk-rs6v2" &&
            cal.TryGetValue(14, out var a) && cal.TryGetValue(29, out var b) &&
            ((a == 73 && b == 76) || (a == 76 && b == 73)))
        {
            template = template.Select(k => k.Slot is 14 or 29
                ? k with { Code = cal[k.Slot], Name = cal[k.Slot] == 73 ? "Ins" : "Del" }
                : k).ToArray();
        }

        var tplCode = template.Select(k => k.Code).ToHashSet();
        // 224–231 are the eight modifier codes. A measured modifier may replace a template
        // modifier, such as a left/right swap, even though the template already has that code.
        static bool Mod(int c) => c >= 224 && c <= 231;

        // a measured code replaces the template's when the template lacks it,
        // or when both are modifiers.
        var keep = new Dictionary<int, int>();
        // Example: template slot 5 has code 224 and cal[5] is 228. Then keep[5] = 228 and the key
        // stays at slot 5.
        foreach (var k in template)
            if (cal.TryGetValue(k.Slot, out var c) && c > 0 && c != k.Code &&
                ((Mod(c) && Mod(k.Code)) || !tplCode.Contains(c))) keep[k.Slot] = c;

        // first slot per code wins, slots matching the template first, then by slot;
        // slots >= 128 are skipped.
        var first = new Dictionary<int, int>(); // code -> slot
        var tplCode2 = template.GroupBy(k => k.Slot).ToDictionary(g => g.Key, g => g.First().Code);
        // Entries agreeing with the template go first, so a key measured at its own slot beats a
        // duplicate capture elsewhere. Example: with {3:44, 10:44} and template slot 10 as 44,
        // first[44] is 10.
        foreach (var (s, c) in cal.OrderBy(kv => tplCode2.TryGetValue(kv.Key, out var t) && t == kv.Value ? 0 : 1).ThenBy(kv => kv.Key))
            if (c > 0 && s < 128 && !first.ContainsKey(c) && !keep.ContainsKey(s)) first[c] = s;

        var used = new HashSet<int>(first.Values.Concat(keep.Keys));
        var orphan = OrphanSlot(cal, template, used, first);
        // Priority: orphan move, then recode in place, then move to the winning slot of its code.
        // Otherwise the key is dropped if another key claimed its slot. Dropped keys shrink the
        // array, which the length checks in Load rely on.
        return template
            .Select(k => orphan.HasValue && orphan.Value.code == k.Code && orphan.Value.slot == k.Slot
                ? new KeySlot(orphan.Value.target, k.Name, k.Code, k.Rect)
                : keep.TryGetValue(k.Slot, out var c) ? k with { Code = c }
                : k.Code > 0 && first.TryGetValue(k.Code, out var s) ? new KeySlot(s, k.Name, k.Code, k.Rect)
                : used.Contains(k.Slot) ? null : k)
            .Where(k => k != null).ToArray()!;
    }

    /// <summary>A single template key whose code was never measured and whose slot was taken,
    /// paired with a single unplaced -1 capture: the key moves to that slot.</summary>
    private static (int code, int slot, int target)? OrphanSlot(Dictionary<int, int> cal, KeySlot[] template, HashSet<int> used, Dictionary<int, int> first)
    {
        var measured = cal.Values.Where(c => c > 0).ToHashSet();
        var orphan = template.Where(k => (k.Code <= 0 || !measured.Contains(k.Code)) && used.Contains(k.Slot)).ToArray();
        var stays = template.Where(k => !used.Contains(k.Slot) && (k.Code <= 0 || !first.ContainsKey(k.Code))).Select(k => k.Slot).ToHashSet();
        // Only unused -1 captures that no staying key occupies count. A move happens only when
        // exactly one orphan and one capture exist.
        var foreign = cal.Where(kv => kv.Value == -1 && !used.Contains(kv.Key) && !stays.Contains(kv.Key)).Select(kv => kv.Key).ToArray();
        return orphan.Length == 1 && foreign.Length == 1 ? (orphan[0].Code, orphan[0].Slot, foreign[0]) : null;
    }

    /// <summary>Measured slots the template does not cover, each paired with the slot whose LED it mirrors.</summary>
    public static (int slot, int code)[] Extras(string boardId, KeySlot[]? template = null)
    {
        var cal = Load(boardId);
        if (cal == null) return Array.Empty<(int, int)>();
        // Without a template every calibrated slot counts as uncovered.
        var tpl = (template ?? Array.Empty<KeySlot>()).GroupBy(k => k.Slot).ToDictionary(g => g.Key, g => g.First().Code);
        var measured = cal.Values.Where(c => c > 0).ToHashSet();
        var codeSlot = new Dictionary<int, int>();
        foreach (var (s, c) in cal.OrderBy(kv => tpl.TryGetValue(kv.Key, out var t) && t == kv.Value ? 0 : 1).ThenBy(kv => kv.Key))
            if (c > 0 && !codeSlot.ContainsKey(c)) codeSlot[c] = s;
        var space = template == null ? new HashSet<int>()
            : Apply(boardId, template).Where(k => k.Code <= 0 || !measured.Contains(k.Code)).Select(k => k.Slot).ToHashSet();
        var extras = new List<(int, int)>();
        foreach (var (s, c) in cal)
            if ((!tpl.TryGetValue(s, out var t) || (t > 0 && t != c && measured.Contains(t))) && !space.Contains(s))
                if (c > 0 && codeSlot[c] != s) extras.Add((s, codeSlot[c]));
                else if (c == -1 && codeSlot.Count > 0 && !(Builtin.TryGetValue(boardId, out var b) && b.Contains(s)))
                    extras.Add((s, codeSlot.Values.OrderBy(m => Math.Abs(m - s)).First()));
        return extras.ToArray();
    }

    /// <summary>Wrap an adapter's link so each extra slot mirrors its paired LED.</summary>
    public static IFrameLink Wrap(string boardId, IFrameLink inner, KeySlot[]? template = null)
    {
        var extra = Extras(boardId, template);
        var lamps = SpaceSegments.For(boardId);
        // Space-segment slots, wires and pairs are driven by the segment logic, not mirrored.
        if (lamps != null) extra = extra.Where(e => !lamps.Slots.Contains(e.slot) &&
            !lamps.WireSlots.Contains(e.slot) && !lamps.Pairs.Any(p => p.Target == e.slot)).ToArray();
        var space = SpaceSegments.For(boardId);
        if (space != null && space.CanSplit(Apply(boardId, template!)))
        {
            // Look through one ExtraLink layer to reach the segment-capable link.
            if ((inner is ExtraLink ? ((ExtraLink)inner).Inner : inner) is ISpaceSegmentLink segmented)
                segmented.Space = space;
            extra = extra.Where(e => !space.LegacyMirror(e.slot, e.code)).ToArray();
            // Legacy space mirrors are removed from the existing wrapper too, so they are not
            // copied twice.
            if (inner is ExtraLink existing)
                inner = existing.WithoutSpaceMirrors(space);
        }
        if (boardId == "atk-rs8air") extra = AtkRs8Air.FilterExtras(extra);
        else if (boardId == "titan-ultra63x") extra = extra.Where(e => !Ultra63XCore.SpaceLeds.Contains(e.slot)).ToArray();
        else if (AsusKb.IsS96(boardId)) extra = AsusKb.S96FilterExtras(extra);
        // With no extras the inner link is returned unwrapped.
        return extra.Length > 0 ? new ExtraLink(inner, extra) : inner;
    }
}
/// <summary>Forwards frames to the inner link, copying each paired LED's
/// color onto its extra slot.</summary>
internal sealed class ExtraLink(IFrameLink inner, (int slot, int code)[] extra) : IFrameLink, IDualLedLink, IMultiLEDFrameLink
{
    public readonly IFrameLink Inner = inner;
    /// <summary>
    /// These optional capabilities pass through, and are null when the inner link lacks them.
    /// </summary>
    public int[]? PreviewLEDOrder => (Inner as IMultiLEDFrameLink)?.PreviewLEDOrder;
    public byte[]? PreviewLEDFrame => (Inner as IMultiLEDFrameLink)?.PreviewLEDFrame;
    public (double Dx, double Dy)? DualDy => (Inner as IDualLedLink)?.DualDy;
    public byte[]? AltFrame
    {
        get => (Inner as IDualLedLink)?.AltFrame;
        set { if (Inner is IDualLedLink d) d.AltFrame = value; }
    }

    public IFrameLink WithoutSpaceMirrors(SpaceSegments space)
    {
        var filtered = extra.Where(e => !space.LegacyMirror(e.slot, e.code)).ToArray();
        // Returns Inner when nothing remains, and this same instance when nothing was filtered.
        return filtered.Length == 0 ? Inner : filtered.Length == extra.Length ? this : new ExtraLink(Inner, filtered);
    }

    public bool Connected => Inner.Connected;
    public string? OfflineNote => Inner.OfflineNote;
    public void Release() => Inner.Release();
    public void Reset() => Inner.Reset();
    public int FrameMs => Inner.FrameMs;
    public bool SelfPaced => Inner.SelfPaced;
    public bool TypingYieldUsesActivity => Inner.TypingYieldUsesActivity;
    public void Hint(bool keysChanged) => Inner.Hint(keysChanged);
    public bool BeforeRender(System.Threading.WaitHandle wake) => Inner.BeforeRender(wake);
    public bool Send(byte[] rgb)
    {
        // each extra slot takes its paired LED's color
        var f = (byte[])rgb.Clone();
        foreach (var (slot, code) in extra)
            if ((slot + 1) * 3 <= f.Length && (code + 1) * 3 <= f.Length)
                Array.Copy(rgb, code * 3, f, slot * 3, 3);
        return Inner.Send(f);
    }
}
