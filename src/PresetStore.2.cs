/*
 * Keeps the saved light-effect presets as one cached list, read from a JSON file on first use and
 * rewritten in full after each change. Items loads the list once under a lock. Add, Rename, Remove
 * and SyncCustom change that same list and then call Save, which encodes it with PresetCodec.
 * Handle dispatches page requests by their type string, reading an index "i" and string fields
 * from the message. It returns a toast text, an error flag and a report. Export and import go
 * through Windows Forms file dialogs and hand zone effects and their shows to CustomFxStore,
 * ZoneShows and ShowStore.
 */
using System.Text.Json;

namespace DeviceBattery;

// 灯效组合的持久化：%LOCALAPPDATA%\Peldera\presets.json。Lights 页的「灯效组合」栏和托盘菜单用
// 的都是这一份，所以存哪儿只有这里知道（界面不碰路径）。
internal static class PresetStore
{
    /// <summary>
    /// Guards the first load of items and each file write.
    /// </summary>
    private static readonly object lk = new object();
    /// <summary>
    /// Null until Items first runs; nothing here sets it back to null, so the file is read at most
    /// once.
    /// </summary>
    private static List<PelderaPreset> items;
    /// <summary>
    /// Set only by the catch in Items, and nothing in this class clears it, so every later Save
    /// writes nothing.
    /// </summary>
    private static bool unreadable; // presets.json 在但读不出：不拿空表覆盖它

    private static string FilePath
    {
        get
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            // Runs on every access so the folder exists for both the read and the write; it does
            // nothing if the folder is already there.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "presets.json");
        }
    }

    public static string AppVersion
    {
        get { return typeof(PresetStore).Assembly.GetName().Version?.ToString(3) ?? "0"; }
    }

    public static List<PelderaPreset> Items
    {
        get
        {
            lock (lk)
            {
                // Loaded once and cached. A missing or unreadable file, or bad JSON, leaves an
                // empty list cached, and Save does not write over a file that exists but could
                // not be read. Entries that PresetCodec.Parse returns null for are dropped, so the
                // next Save rewrites the file without them.
                if (items != null) return items;
                items = new List<PelderaPreset>();
                // A missing file means nothing has been saved yet, so later saves may create it;
                // any other failure, bad JSON included, marks the file unreadable.
                try
                {
                    using JsonDocument doc = JsonDocument.Parse(File.ReadAllBytes(FilePath));
                    // A root without a "presets" array, such as {}, is not an error: the list
                    // stays empty, unreadable stays false, and the next Save replaces the file.
                    if (doc.RootElement.TryGetProperty("presets", out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
                        foreach (JsonElement e in arr.EnumerateArray()) { PelderaPreset p = PresetCodec.Parse(e); if (p != null) items.Add(p); }
                }
                catch (Exception e) { unreadable = !(e is FileNotFoundException); }
                return items;
            }
        }
    }

    /// <summary>
    /// Items is read inside the same lock it takes itself; Monitor locks are re-entrant, so this
    /// does not deadlock.
    /// </summary>
    public static void Save()
    {
        // Write failures are swallowed; the in-memory list stays changed even when the file is
        // not. Nothing is written while the existing file cannot be read.
        lock (lk) { try { List<PelderaPreset> cur = Items; if (!unreadable) File.WriteAllBytes(FilePath, PresetCodec.Encode(cur, AppVersion, false)); } catch { } }
    }

    /// <summary>
    /// Builds a fresh set on each call, so callers may add to it or remove from it freely.
    /// </summary>
    public static HashSet<string> Names { get { return new HashSet<string>(Items.Select(p => p.Name)); } }

    /// <summary>
    /// New presets go to the top in their given order: existing [A, B] plus [C, D] gives [C, D, A,
    /// B].
    /// </summary>
    public static void Add(IEnumerable<PelderaPreset> ps) { Items.InsertRange(0, ps); Save(); }

    public static void Rename(int i, string n)
    {
        // An out-of-range index is ignored with no save.
        if (i < 0 || i >= Items.Count) return;
        // 名字进 JSON 回 JS（esc 只处理 < > &，p.name 插在引号里），所以这里清掉换行、引号和反斜杠
        string clean = PresetCodec.CleanName(n);
        if (clean.Length == 0 || clean == Items[i].Name) return;
        // The preset's own current name is taken out so that only the other presets count as
        // clashes.
        HashSet<string> names = Names; names.Remove(Items[i].Name);
        Items[i].Name = PresetCodec.UniqueName(clean, names); Save();
    }

    /// <summary>
    /// Later entries shift down by one, so indices handed out earlier by List now point one entry
    /// further on.
    /// </summary>
    public static void Remove(int i) { if (i >= 0 && i < Items.Count) { Items.RemoveAt(i); Save(); } }

    // 灯效的名字也是分区「我的」表里那条的名字（同一份 lumofx 里的 custom.name）；改了灯效名，
    // 指向旧名字的组合和分区位就断了——存着但不亮。PresetSync 连同内置动画的改名一起处理。
    public static void SyncCustom(string old, CustomDef c)
    {
        // Saves only when PresetSync reports that it changed something.
        if (PresetSync.CustomRenamed(Items, old, c)) Save();
    }

    private static string LayerText(PelderaPreset p)
    {
        var fam = ReactiveEffect.Family(p.Base.Effect);
        // A custom base gets a zone prefix; a known family shows two of its tuple parts; otherwise
        // the raw effect name is used. The exclusive marker is added only when there is an overlay
        // effect.
        return (p.Base.Kind == "custom" ? "分区 · " + p.Base.Effect : fam != null ? fam.Value.Item2 + " · " + fam.Value.Item3 : p.Base.Effect)
             + (p.Overlay.Effect != null ? " ＋ 叠加 " + p.Overlay.Effect : "")
             + (p.Overlay.Exclusive && p.Overlay.Effect != null ? "（仅叠加）" : "");
    }

    public static object List(Lights l)
    {
        return Items.Select((p, i) =>
        {
            // A preset still counts as usable on this keyboard if it carries its own custom
            // definition, even when the keyboard cannot resolve the base effect.
            bool ok = l.PresetResolve(p.Base.Kind, p.Base.Effect) != null || p.Custom != null;
            // i is the position in Items, which the page sends back as "i" in later requests.
            return new { i, name = p.Name, sub = ok ? LayerText(p) : "这块键盘没有「" + p.Base.Effect + "」", ok };
        }).ToList();
    }

    // 页面请求：返回 (toast 文字, err 高亮本身, 操作报告)。null 是消息本来就不该有。
    public static (string, bool, string) Handle(Lights l, string t, JsonElement m, System.Windows.Forms.IWin32Window owner)
    {
        // Returns -1 when "i" is missing or not a number, and -1 fails every range check below.
        int I() { JsonElement v; return m.TryGetProperty("i", out v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : -1; }
        string S(string k) { JsonElement v; return m.TryGetProperty(k, out v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null; }

        switch (t)
        {
            case "presetSave":
            {
                string name = PresetCodec.CleanName(S("name"));
                PelderaPreset p = l.CapturePreset(name);
                if (p == null) return ("先在左边选一个灯效再保存", true, null);
                // A blank name falls back to the layer label, which is then made unique among the
                // existing names.
                p.Name = PresetCodec.UniqueName(name.Length == 0 ? LayerText(p) : name, Names);
                Add(new[] { p });
                return ("已保存「" + p.Name + "」", false, null);
            }
            case "presetApply":
            {
                int i = I();
                // A stale index returns no toast at all.
                if (i < 0 || i >= Items.Count) return (null, false, null);
                PelderaPreset p = Items[i];
                // 名字冲突：同一份 lumofx 的 custom.name 和灯效名是一回事。改名存进组合时对不上，
                // 这里按内容认出想要的那份灯效——还没装的现装出来（二维码那条同款，见 LightsWebForm）。
                if (p.Base.Kind == "custom")
                {
                    // First looks for an installed definition that matches by content. Failing
                    // that, it installs the embedded copy. If neither works, fx is null and the
                    // effect is left as it was.
                    string fx = PresetSync.ResolveCustom(p, CustomFxStore.Defs) ?? (p.Custom != null ? CustomFxStore.Install(p.Custom) : null);
                    // Writes the resolved name back, keeps the embedded copy in step and saves, so
                    // the next apply finds the effect directly.
                    if (fx != null && fx != p.Base.Effect) { p.Base.Effect = fx; if (p.Custom != null) p.Custom.Name = fx; Save(); }
                }
                string msg = l.ApplyPreset(p, out string err);
                // The flag is set when ApplyPreset returned a message or an error text.
                return (msg ?? "已应用「" + p.Name + "」", msg != null || err != null, err);
            }
            case "presetRename":
                Rename(I(), S("name") ?? ""); return (null, false, null);
            case "presetDelete":
            {
                int i = I();
                if (i < 0 || i >= Items.Count) return (null, false, null);
                // The name is read before Remove, because afterwards the index points to another
                // entry.
                string n = Items[i].Name; Remove(i);
                return ("已删除「" + n + "」", false, null);
            }
            case "presetExport":
            {
                // 一个选中条就只导它（按名分享）；没选或选中条已不在 → 整份导出
                int n = I();
                // ToList copies the list, so changes made while the dialog is open do not alter
                // the export.
                List<PelderaPreset> ps = n >= 0 && n < Items.Count ? new List<PelderaPreset> { Items[n] } : Items.ToList();
                if (ps.Count == 0) return ("还没有可导出的组合", true, null);
                // 保存框预填「<名>.lumofx」，不然落地是没扩展名的文件，双击只会打开记事本。
                // 名字里的 Windows 非法字符（文件名里含 ":" "/" 等；非法字符还没清掉）换成 -。
                string baseName = ps.Count == 1 && n >= 0 ? ps[0].Name : "Peldera 灯效组合";
                // For example, "A/B" becomes "A-B".
                foreach (char c in Path.GetInvalidFileNameChars()) baseName = baseName.Replace(c, '-');
                using (var dlg = new System.Windows.Forms.SaveFileDialog { Filter = "Peldera 灯效组合 (*.lumofx)|*.lumofx", DefaultExt = "lumofx", FileName = baseName + ".lumofx", AddExtension = true })
                {
                    if (dlg.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK) return (null, false, null);
                    // Any exception, from embedding or from writing, becomes the failure toast.
                    try
                    {
                        // 带上分区引用的灯光秀（见 ZoneShows）；里头的图用 media: 无效，指向它们的域名就坏了
                        File.WriteAllBytes(dlg.FileName, ZoneShows.Embed(PresetCodec.Encode(ps, AppVersion, false),
                            ps.Where(x => x.Custom != null).Select(x => x.Custom), ShowStore.Def));
                        return ("已导出 " + ps.Count + " 个组合到「" + Path.GetFileName(dlg.FileName) + "」", false, null);
                    }
                    catch (Exception e) { return ("导出失败：" + e.Message, true, null); }
                }
            }
            case "presetImport":
            {
                // Each chosen file is handled on its own, so one bad file does not drop the
                // others.
                using (var dlg = new System.Windows.Forms.OpenFileDialog { Filter = "Peldera 灯效组合 (*.lumofx;*.json)|*.lumofx;*.json|所有文件|*.*", Multiselect = true })
                {
                    if (dlg.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK) return (null, false, null);
                    var added = new List<PelderaPreset>();
                    var bad = new List<string>();
                    var customNames = new List<string>();
                    int shows = 0;
                    foreach (string path in dlg.FileNames)
                    {
                        try
                        {
                            // Rebuilt for each file and joined with names added earlier in this
                            // batch, so two files that carry the same preset name still get
                            // distinct names.
                            HashSet<string> names = Names; names.UnionWith(added.Select(x => x.Name));
                            byte[] data = File.ReadAllBytes(path);
                            PresetCodec.ImportResult r = PresetCodec.Decode(data, names,
                                l.PresetResolve, l.OverlayKnown, CustomFxStore.ZoneKnown);
                            // 分区灯效引用的灯光秀（见 ZoneShows）：名字对不上现有秀就装进来——分享的分区
                            // 灯效不带秀就会「半套」，秀而不现；要导入的那份 lumofx 里没有 showDef 就算了。
                            shows += ZoneShows.Install(data, r.Presets.Where(x => x.Custom != null).Select(x => x.Custom).ToList(), ShowStore.Shows, ShowStore.Import, r.Notes);
                            // Notes and skipped entries land in bad, which also raises the error
                            // flag.
                            bad.AddRange(r.Notes);
                            bad.AddRange(r.Skipped.Select(x => "跳过" + x));
                            // 分区灯效（新格式）现在录进「我的灯效」。恢复灯色的进去（见 CustomFxStore.Install
                            // ——分享的那份名字和自己没装过的撞了也照装）；恢复动画的原样录进 AST 栏，组合
                            // 指过去。没点那条导入的组合，这批灯效就这样冒出来——只会让组合表「没找到」没了原因。
                            foreach (PelderaPreset pr in r.Presets)
                                if (pr.Base.Kind == "custom" && pr.Custom != null)
                                {
                                    string fx = CustomFxStore.Install(pr.Custom);
                                    // Install returns the name it actually used, which may differ;
                                    // both the preset and its embedded copy are pointed at it.
                                    pr.Base.Effect = fx; pr.Custom.Name = fx; customNames.Add(fx);
                                }
                            if (!r.CustomOnly) added.AddRange(r.Presets);   // 只带了灯效的不生造空壳组合（见 ImportResult.CustomOnly）
                        }
                        catch (PresetCodec.FormatException) { bad.Add("「" + Path.GetFileName(path) + "」不是 Peldera 灯效组合文件"); }
                        catch { bad.Add("「" + Path.GetFileName(path) + "」读不出来"); }
                    }
                    // All imported presets go in with one Add, so the file is saved once.
                    if (added.Count > 0) Add(added);
                    string msg = "导入了 " + added.Count + " 个组合" + (customNames.Count > 0 ? "，" + customNames.Count + " 个分区灯效（在灯效列表「我的灯效」里）" : "") + (shows > 0 ? "，" + shows + " 场分区里用到的灯光秀" : "")
                        + (bad.Count > 0 ? "\n" + string.Join("\n", bad) : "");
                    if (shows > 0) LightsWebForm.ShowsImported();   // 灯光秀上下文也认这批新装的（见 ShowsImported）
                    // && binds before ||: the flag is set when nothing was imported at all or when
                    // any note, skip or failure was recorded. For example, 2 presets from one file
                    // plus one unreadable file still gives true.
                    return (msg, added.Count == 0 && customNames.Count == 0 || bad.Count > 0, null);
                }
            }
            default:
                return (null, false, null);
        }
    }
}
