using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;

namespace DeviceBattery;

/// <summary>存在电脑上的「常用组合」—— 包含每块键盘正在用什么灯效、什么参数和什么颜色。
/// 所有人都能在这台电脑上切换。</summary>
internal static class PresetStore
{
    static readonly object lk = new();
    static List<PelderaPreset>? items;
    static bool unreadable; // presets.json 在但读不出：不拿空表覆盖它
    static string FilePath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "presets.json");
        }
    }

    public static int Version { get; private set; }

    /// <summary>
    /// ToString(3) keeps major.minor.build, e.g. "1.4.2". It falls back to "0" when the assembly
    /// has no version.
    /// </summary>
    public static string AppVersion => typeof(PresetStore).Assembly.GetName().Version?.ToString(3) ?? "0";

    public static List<PelderaPreset> Items
    {
        get
        {
            lock (lk)
            {
                // items is assigned before the file is read, so a missing or unparsable file
                // leaves an empty list for the rest of the process; Save does not overwrite a file
                // that exists but could not be read.
                // Entries that PresetCodec.Parse rejects are dropped one by one.
                if (items != null) return items;
                items = new List<PelderaPreset>();
                try
                {
                    using var doc = JsonDocument.Parse(FxRename.ReadFile(FilePath));
                    if (doc.RootElement.TryGetProperty("presets", out var arr) && arr.ValueKind == JsonValueKind.Array)
                        foreach (var e in arr.EnumerateArray())
                            if (PresetCodec.Parse(e) is { } p) items.Add(p);
                }
                catch (Exception e) { unreadable = e is not FileNotFoundException; }
                return items;
            }
        }
    }

    public static void Save()
    {
        // Version goes up on every Save call, before the write and even if the write then fails.
        Version++;
        lock (lk)
        {
            // Items takes lk again inside this lock. That works because C# lock is re-entrant on
            // the same thread. A failed write is swallowed. Nothing is written while the existing
            // file cannot be read.
            try { var list = Items; if (!unreadable) File.WriteAllBytes(FilePath, PresetCodec.Encode(list, AppVersion, false)); } catch { }
        }
    }

    public static HashSet<string> Names => Items.Select(p => p.Name).ToHashSet();

    public static void Add(IEnumerable<PelderaPreset> ps)
    {
        // Inserting at 0 shifts every existing index by the number added, so list indices sent
        // earlier to the web page are stale afterwards.
        Items.InsertRange(0, ps);
        Save();
        LightsWebForm.AutoTargetsChanged();
    }

    public static void Rename(int i, string n)
    {
        if (i < 0 || i >= Items.Count) return;
        var cleaned = PresetCodec.CleanName(n);
        if (cleaned.Length == 0 || cleaned == Items[i].Name) return;
        var old = Items[i].Name;
        // Names builds a new set, so removing from it leaves the store alone. Dropping this
        // entry's own name keeps it from counting as taken.
        var names = Names; names.Remove(old);
        Items[i].Name = PresetCodec.UniqueName(cleaned, names);
        Save();
        // The old name is sent with the new one. Remove sends null to mean the combination is
        // gone.
        Lights.AutoComboRenamed(old, Items[i].Name);
    }

    public static void Remove(int i)
    {
        if (i < 0 || i >= Items.Count) return;
        var old = Items[i].Name;
        Items.RemoveAt(i);
        Save();
        Lights.AutoComboRenamed(old, null);
    }

    /// <summary>组合里是分区灯效时，按分区定义链成<b>现行</b>内置副本再用（改名不断链），
    /// 内置没了再用文件里的那份补。
    /// 连出来的名称跟快照不同就改过来存回去。</summary>
    public static void Relink(PelderaPreset p)
    {
        if (p.Base.Kind != "custom") return;
        // The live built-in copy is tried first. Only when none matches is the copy carried in the
        // preset installed. It saves only when the linked name changes.
        if ((PresetSync.ResolveCustom(p, CustomFxStore.Defs) ?? (p.Custom != null ? CustomFxStore.Install(p.Custom) : null)) is { } fix && fix != p.Base.Effect)
        {
            p.Base.Effect = fix;
            if (p.Custom != null) p.Custom.Name = fix;
            Save();
        }
    }

    /// <summary>分区灯效改正：用到它的组合一并改。
    /// <paramref name="old"/> 为 null = 内置副本被删了。</summary>
    public static void SyncCustom(string? old, CustomDef? c)
    {
        if (PresetSync.CustomRenamed(Items, old, c)) Save();
    }

    static string LayerText(PelderaPreset p)
    {
        var fx = ReactiveEffect.Family(p.Base.Effect);
        string zh() => (p.Base.Kind == "custom" ? "分区 · " + p.Base.Effect : fx != null ? fx.Value.Item2 + " · " + fx.Value.Item3 : p.Base.Effect) +
            (p.Overlay.Effect != null ? " ＋ 叠加 " + p.Overlay.Effect : "") + (p.Overlay.Exclusive && p.Overlay.Effect != null ? "（仅叠加）" : "");
        if (L10n.Zh) return zh();
        var head = p.Base.Kind == "custom" ? L10n.L("分区 · {0}", p.Base.Effect) : L10n.FxTitle(p.Base.Effect);
        return p.Overlay.Effect == null ? head : L10n.L(p.Overlay.Exclusive ? "{0} ＋ 叠加 {1}（仅叠加）" : "{0} ＋ 叠加 {1}", head, L10n.FxTitle(p.Overlay.Effect));
    }

    /// <summary>网页端要的列表（序号 / 名称 / 内容摘要 / 这块键盘能不能用）。</summary>
    public static object List(Lights l) => Items.Select((p, i) =>
    {
        var usable = l.PresetUsable(p);
        return new
        {
            i,
            name = p.Name,
            sub = usable ? LayerText(p) : L10n.L("这块键盘没有「{0}」", L10n.FxTitle(p.Base.Effect)),
            ok = usable,
        };
    }).ToList();

    /// <summary>PresetSave / PresetApply / PresetUpdate / PresetRename / PresetDelete /
    /// PresetExport / PresetImport。回 (提示, 是否按错误显示, 名单)。改了名称由
    /// names 带名单。</summary>
    public static (string? hint, bool ok, string? names) Handle(Lights l, string t, JsonElement m, IWin32Window? owner)
    {
        // A missing or non-number "i" gives -1. The range checks then reject it, and export treats
        // it as "all".
        int I() => m.TryGetProperty("i", out var e) && e.ValueKind == JsonValueKind.Number ? e.GetInt32() : -1;
        string? S(string k) => m.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
        switch (t)
        {
            case "presetSave":
                var cap = PresetCodec.CleanName(S("name"));
                var cp = l.CapturePreset(cap);
                if (cp == null) return (L10n.L("先在左边选一个灯效再保存"), true, null);
                // An empty name falls back to the layer summary, made unique against existing
                // names.
                cp.Name = PresetCodec.UniqueName(cap.Length == 0 ? LayerText(cp) : cap, Names);
                Add(new[] { cp });
                return (L10n.L("已保存「{0}」", cp.Name), false, null);
            case "presetApply":
            {
                var i = I();
                if (i < 0 || i >= Items.Count) return (null, false, null);
                var p = Items[i];
                Relink(p); // 分区特效链回「我的灯效」的副本
                var hint = l.ApplyPreset(p, out var names, false);
                // The second value means "show as error". It is true when ApplyPreset gave a hint
                // or a rename list.
                return (hint ?? L10n.L("已应用「{0}」", p.Name), hint != null || names != null, names);
            }
            case "presetUpdate":
            {
                var i = I();
                if (i < 0 || i >= Items.Count) return (null, false, null);
                var cp2 = l.CapturePreset(Items[i].Name);
                if (cp2 == null) return (L10n.L("先在左边选一个灯效再保存"), true, null);
                // The captured preset replaces the entry but keeps its old name, so references by
                // name still match.
                cp2.Name = Items[i].Name; Items[i] = cp2;
                Save();
                LightsWebForm.AutoTargetsChanged();
                return (L10n.L("已保存到「{0}」", cp2.Name), false, null);
            }
            case "presetRename":
                Rename(I(), S("name") ?? "");
                return (null, false, null);
            case "presetDelete":
            {
                var i = I();
                if (i < 0 || i >= Items.Count) return (null, false, null);
                var nm = Items[i].Name;
                Remove(i);
                return (L10n.L("已删除「{0}」", nm), false, null);
            }
            case "presetExport":
            {
                // i 在范围内：单个组合；否则整份
                var i = I();
                var list = (i >= 0 && i < Items.Count) ? new List<PelderaPreset> { Items[i] } : Items.ToList();
                if (list.Count == 0) return (L10n.L("还没有可导出的组合"), true, null);
                var nm = list.Count == 1 && i >= 0 ? list[0].Name : L10n.L("Peldera 灯效组合");
                // Each character Windows forbids in file names becomes '-'.
                foreach (var ch in Path.GetInvalidFileNameChars()) nm = nm.Replace(ch, '-');
                using var dlg = new SaveFileDialog
                {
                    Filter = L10n.L("Peldera 灯效组合 (*.lumofx)|*.lumofx"),
                    DefaultExt = "lumofx",
                    FileName = nm + ".lumofx",
                    AddExtension = true,
                };
                if (dlg.ShowDialog(owner) != DialogResult.OK) return (null, false, null);
                try
                {
                    // 组合用到的自定义分区定义随文件走。
                    var deps = list.Where(x => x.Custom != null).Select(x => x.Custom!);
                    File.WriteAllBytes(dlg.FileName, ZoneShows.Embed(PresetCodec.Encode(list, AppVersion, false), deps, ShowStore.Def));
                    return (L10n.L("已导出 {0} 个组合到「{1}」", list.Count, Path.GetFileName(dlg.FileName)), false, null);
                }
                catch (Exception ex) { return (L10n.L("导出失败：{0}", ex.Message), true, null); }
            }
            case "presetImport":
            {
                using var dlg = new OpenFileDialog
                {
                    Filter = L10n.L("Peldera 灯效组合 (*.lumofx;*.json)|*.lumofx;*.json|所有文件|*.*"),
                    Multiselect = true,
                };
                if (dlg.ShowDialog(owner) != DialogResult.OK) return (null, false, null);
                var blobs = new List<(string name, byte[] data)>();
                var bads = new List<string>();
                foreach (var fn in dlg.FileNames)
                    try { blobs.Add((Path.GetFileName(fn), File.ReadAllBytes(fn))); }
                    catch { bads.Add(L10n.L("「{0}」读不出来", Path.GetFileName(fn))); }
                // Unreadable file notes are passed as extra, so they come first in the result and
                // force the failure flag.
                var (hint, fail) = ImportBlobs(l, blobs, bads);
                return (hint, fail, null);
            }
            default:
                return (null, false, null);
        }
    }

    /// <summary>导入若干个 .lumofx 格式的字节内容。
    /// <paramref name="extra"/> 是放在前面的结果行；<paramref name="installed"/> 对每个解出的组合调一次
    /// （第二个参数 = 这份内容只带分区灯效）。</summary>
    public static (string hint, bool fail) ImportBlobs(Lights l, IEnumerable<(string name, byte[] data)> blobs, IEnumerable<string>? extra = null, Action<PelderaPreset, bool>? installed = null)
    {
        var added = new List<PelderaPreset>();
        var notes = new List<string>(extra ?? Enumerable.Empty<string>());
        var customAdded = new List<string>();
        int ranked = 0;
        foreach (var (name, blob) in blobs)
        {
            try
            {
                // This holds the stored names plus names decoded from earlier blobs in this same
                // batch. Nothing is stored until the end, so without it, two files carrying the
                // same name would not be made unique.
                var after = Names; after.UnionWith(added.Select(x => x.Name));
                var data = AgentFxDependencies.Install(FxRename.Data(blob));
                var pr = PresetCodec.Decode(data, after, l.PresetResolve, l.OverlayKnown, CustomFxStore.ZoneKnown);
                ranked += ZoneShows.Install(data, pr.Presets.Where(x => x.Custom != null).Select(x => x.Custom!).ToList(), ShowStore.Shows, ShowStore.Import, pr.Notes);
                notes.AddRange(pr.Notes.Select(L10n.Msg));
                notes.AddRange(pr.Skipped.Select(x => L10n.L("跳过{0}", L10n.Msg(x))));
                // 组合里带着的分区灯效存为「我的灯效」，组合指回装好的那份副本。
                foreach (var p in pr.Presets)
                    if (p.Base.Kind == "custom" && p.Custom != null)
                    {
                        var nm = CustomFxStore.Install(p.Custom);
                        p.Base.Effect = nm;
                        p.Custom.Name = nm;
                        customAdded.Add(nm);
                    }
                // A zone-effect-only file installs its zone effects, but its presets are not added
                // to the list.
                if (!pr.CustomOnly) added.AddRange(pr.Presets);
                if (installed != null) foreach (var p in pr.Presets) installed(p, pr.CustomOnly);
            }
            catch (PresetCodec.FormatException) { notes.Add(L10n.L("「{0}」不是 Peldera 灯效组合文件", name)); }
            catch { notes.Add(L10n.L("「{0}」读不出来", name)); }
        }
        // All presets from the batch go in with one Add, so Save runs once. They land at the front
        // in file order.
        if (added.Count > 0) Add(added);
        var hint = L10n.L("导入了 {0} 个组合", added.Count) + (customAdded.Count > 0 ? L10n.L("，{0} 个分区灯效（在灯效列表「我的灯效」里）", customAdded.Count) : "") + (ranked > 0 ? L10n.L("，{0} 场分区里用到的灯光秀", ranked) : "");
        if (ranked > 0) LightsWebForm.ShowsImported();
        // && binds tighter than ||. The result counts as failed when nothing at all was imported,
        // or when any note (skip, unreadable, format) was collected.
        return (string.Join("\n", new[] { hint }.Concat(notes)), added.Count == 0 && customAdded.Count == 0 || notes.Count > 0);
    }
}
