using System.Text.Json;

namespace DeviceBattery;

/// Per-board calibration: a measured map of keyslot → scan code, stored as JSON under
/// LocalApplicationData, applied on top of a board's drawn key template.
internal static class Calibration
{
    public static string PathOf(string boardId) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Peldera", boardId + "-calibration.json");

    public static Dictionary<int, int>? Load(string boardId)
    {
        // A missing file, bad JSON, a missing "slots" object or a non-numeric slot all make Load
        // return null, the same as having no calibration.
        try
        {
            string p = PathOf(boardId);
            if (!File.Exists(p)) return null;
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(p));
            // A calibration without a "time" stamp always applies. A non-string stamp throws and
            // is treated as no calibration.
            if (Folded.TryGetValue(boardId, out string? built)
                && doc.RootElement.TryGetProperty("time", out var tm) && string.CompareOrdinal(tm.GetString(), built) <= 0)
                return null; // stale — not newer than the board's built-in map
            Dictionary<int, int> map = new();
            foreach (JsonProperty kv in doc.RootElement.GetProperty("slots").EnumerateObject())
                map[int.Parse(kv.Name)] = kv.Value.GetInt32();
            // An empty slot map counts as no calibration, so Apply returns the template unchanged.
            return map.Count > 0 ? map : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Refit a template to the measured map: keyslots follow the measurement, layout
    /// (name, rect) stays as drawn. A key never lands twice: keeps claim their slot first,
    /// then moved keys; a single homeless key may take a single slot that measured -1;
    /// a drawn key whose slot was claimed by another is dropped.
    /// </summary>
    public static KeySlot[] Apply(string boardId, KeySlot[] template)
    {
        Dictionary<int, int>? cal = Load(boardId);
        if (cal == null) return template;
        HashSet<int> tplCodes = template.Select(k => k.Code).ToHashSet();
        static bool Mod(int r) => r is >= 224 and <= 231; // HID modifier usages
        Dictionary<int, int> keep = new();
        foreach (KeySlot k in template)
            if (cal.TryGetValue(k.Slot, out int c) && c > 0 && c != k.Code
                // only a modifier↔modifier swap or a code the template doesn't draw overrides a key in place
                && (Mod(c) && Mod(k.Code) || !tplCodes.Contains(c)))
                keep[k.Slot] = c;
        Dictionary<int, int> first = new();
        // slots matching the template first, then ascending slot
        Dictionary<int, int> tplCode = template.GroupBy(k => k.Slot).ToDictionary(g => g.Key, g => g.First().Code);
        // This ordering lets a slot whose measurement matches the drawn code claim that code's
        // home first, so a code measured at several slots stays on its drawn slot. Slots at 128 or
        // above are never homes here.
        foreach ((int s, int c) in cal.OrderBy(kv => tplCode.TryGetValue(kv.Key, out int t) && t == kv.Value ? 0 : 1).ThenBy(kv => kv.Key))
            if (c > 0 && s < 128 && !first.ContainsKey(c) && !keep.ContainsKey(s))
                first[c] = s;
        HashSet<int> used = new(first.Values.Concat(keep.Keys));
        (int Code, int Slot, int At)? orphan = OrphanSlot(cal, template, used, first);
        // The order of precedence is the orphan move, then an in-place override, then a move to
        // the code's home, then dropping a key on a claimed slot.
        return template.Select(k =>
                orphan.HasValue && orphan.Value.Code == k.Code && orphan.Value.Slot == k.Slot ? new KeySlot(orphan.Value.At, k.Name, k.Code, k.Rect)
                : keep.TryGetValue(k.Slot, out int kc) ? k with { Code = kc }
                : first.TryGetValue(k.Code, out int s) ? new KeySlot(s, k.Name, k.Code, k.Rect)
                : used.Contains(k.Slot) ? null : k) // collided → vanish, don't dupe
            .Where(k => k != null).Cast<KeySlot>().ToArray();
    }

    /// When exactly one drawn key lost its slot without being measured elsewhere, and exactly
    /// one unclaimed slot measured -1, pair them: (code, drawn slot, new slot).
    static (int Code, int Slot, int At)? OrphanSlot(Dictionary<int, int> cal, KeySlot[] template,
        HashSet<int> used, Dictionary<int, int> first)
    {
        HashSet<int> measured = cal.Values.Where(c => c > 0).ToHashSet();
        // A homeless key is one whose code is measured nowhere and whose drawn slot another key
        // has claimed.
        KeySlot[] homeless = template.Where(k => (k.Code <= 0 || !measured.Contains(k.Code)) && used.Contains(k.Slot)).ToArray();
        // Drawn slots that keep their own key are not free for the homeless key.
        HashSet<int> stays = template.Where(k => !used.Contains(k.Slot) && (k.Code <= 0 || !first.ContainsKey(k.Code)))
            .Select(k => k.Slot).ToHashSet();
        int[] orphans = cal.Where(kv => kv.Value == -1 && !used.Contains(kv.Key) && !stays.Contains(kv.Key))
            .Select(kv => kv.Key).ToArray();
        // The pairing happens only when it is unambiguous. Two homeless keys, or two free -1
        // slots, move nothing.
        return homeless.Length == 1 && orphans.Length == 1 ? (homeless[0].Code, homeless[0].Slot, orphans[0]) : null;
    }

    /// Extra slots to mirror, as (slot, source slot) pairs. A measured code's first slot is its
    /// home and every further slot with that code mirrors it; a slot measured -1 mirrors the
    /// nearest home, unless the board's built-in map covers it. Slots the template already
    /// resolves, and slots kept by Apply, are skipped.
    public static (int Slot, int Code)[] Extras(string boardId, KeySlot[]? template = null)
    {
        Dictionary<int, int>? cal = Load(boardId);
        if (cal == null) return Array.Empty<(int, int)>();
        Dictionary<int, int> tpl = (template ?? Array.Empty<KeySlot>())
            .GroupBy(k => k.Slot).ToDictionary(g => g.Key, g => g.First().Code);
        HashSet<int> measured = cal.Values.Where(c => c > 0).ToHashSet();
        bool Duplicate(Dictionary<int, int> t, int slot, int code) =>
            t.TryGetValue(slot, out int a) && (a <= 0 || a == code || !measured.Contains(a));
        Dictionary<int, int> first = new();
        List<int> unknown = new();
        // This uses the same ordering as Apply, so both pick the same home for each code. For
        // example, code 41 measured at slots 5 and 90, with 5 drawn as 41, gives home 5 and extra
        // (90, 5).
        foreach ((int s, int c) in cal.OrderBy(kv => tpl.TryGetValue(kv.Key, out int t) && t == kv.Value ? 0 : 1).ThenBy(kv => kv.Key))
            if (c > 0 && !first.ContainsKey(c))
            {
                first[c] = s;
                unknown.Add(s);
            }
        // Keys whose code was never measured stay on their drawn slot, so their slots get no
        // mirror.
        HashSet<int> keeps = template == null ? new() : Apply(boardId, template)
            .Where(k => k.Code <= 0 || !measured.Contains(k.Code)).Select(k => k.Slot).ToHashSet();
        List<(int, int)> extra = new();
        foreach ((int slot, int code) in cal)
        {
            if (Duplicate(tpl, slot, code) || keeps.Contains(slot)) continue;
            // Every positive code has a home in first, so this lookup cannot miss.
            if (code > 0 && first[code] != slot) extra.Add((slot, first[code]));
            else if (code == -1 && unknown.Count > 0 && (!Builtin.TryGetValue(boardId, out HashSet<int>? bi) || !bi.Contains(slot)))
                extra.Add((slot, unknown.OrderBy(m => Math.Abs(m - slot)).First()));
        }
        return extra.ToArray();
    }

    /// Wraps a transport so the board's extra slots are mirrored; returns it unchanged when
    /// there is nothing to mirror.
    public static IFrameLink Wrap(string boardId, IFrameLink inner, KeySlot[]? template = null)
    {
        (int, int)[] extra = Extras(boardId, template);
        return extra.Length == 0 ? inner : new ExtraLink(inner, extra);
    }

    /// Boards whose built-in map supersedes measured ones — the value is that map's stamp,
    /// so a calibration stamped at or before it is ignored; a newer measurement applies again.
    /// Stamps compare with ordinal string ops.
    static readonly Dictionary<string, string> Folded = new()
    {
        ["mix87"] = "2026-10-23 12:47",
        ["vgn98"] = "2026-10-24 16:33",
        ["wobkey-rainy75"] = "2026-10-28 19:24",
        ["ace75"] = "2026-10-29 18:02",
        ["pmo-wave75"] = "2026-11-11 21:46",
    };

    /// Slots a board's built-in map already covers; a -1 slot there gets no extra.
    static readonly Dictionary<string, HashSet<int>> Builtin = new()
    {
        ["ex60"] = Ex60.Map.Item3.Select(e => e.Item1).ToHashSet(),
        [Ex60.Locus61Pro.Id] = Ex60.Locus61Pro.Map.Item3.Select(e => e.Item1).ToHashSet(),
    };
}

/// Rides on whichever transport and copies each extra slot's colour from its source slot
/// before forwarding the frame.
internal sealed class ExtraLink(IFrameLink inner, (int Slot, int Code)[] extra) : IFrameLink, IDualLedLink
{
    public readonly IFrameLink Inner = inner;
    public bool Connected => Inner.Connected;
    public void Release() => Inner.Release();
    public void Reset() => Inner.Reset();
    public int FrameMs => Inner.FrameMs;
    public bool SelfPaced => Inner.SelfPaced;
    public void Hint(bool keysChanged) => Inner.Hint(keysChanged);
    public bool BeforeRender(System.Threading.WaitHandle wake) => Inner.BeforeRender(wake);

    // Overlay plumbing passes straight through.
    public (double, double)? DualDy => (Inner as IDualLedLink)?.DualDy;
    public byte[]? AltFrame { get => (Inner as IDualLedLink)?.AltFrame; set { if (Inner is IDualLedLink d) d.AltFrame = value; } }

    public bool Send(byte[] rgb)
    {
        // Colours are copied from the untouched input into a clone, so the caller's buffer is
        // never modified.
        byte[] work = (byte[])rgb.Clone();
        // A pair is skipped unless both the slot and its source fit whole in the frame. Slot 100
        // needs at least 303 bytes.
        foreach ((int slot, int code) in extra)
            if ((slot + 1) * 3 <= work.Length && (code + 1) * 3 <= work.Length)
                Array.Copy(rgb, code * 3, work, slot * 3, 3);
        return Inner.Send(work);
    }
}
