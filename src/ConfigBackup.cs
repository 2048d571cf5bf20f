using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace DeviceBattery;

/// <summary>
/// The full per-user config — the Settings values plus the files Peldera keeps — as one portable .peldera file,
/// and back again. The layout and the wire format live in ConfigBackupCore; this file is the Windows face of it:
/// folders, the settings file, the merge. The activation key and trial information are not exported.
/// </summary>
static class ConfigBackup
{
    /// <summary>
    /// Shared with Import so that an import cannot start while an export is still writing. It is
    /// set before the first dialog and cleared only in the finally block.
    /// </summary>
    private static bool exporting;
    /// First app version that understands this format.
    public const string NewSince = "1.2.2";

    private static string Local => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");

    /// Where the app keeps each settings folder: the main data in %LOCALAPPDATA%\Peldera, the keymap in Roaming,
    /// the GIF folder under Documents.
    public static CfgDirs Dirs => new()
    {
        Main = Local,
        Look = DeviceBattery.WinLook.LookDir,
        Keymap = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Peldera"),
        Backups = Path.Combine(Local, "keymap-backups"),
        Gif = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Peldera", "GIF"),
    };

    /// The auto-backup folder (restore points taken before an import, newest files with the newest names).
    public static string BackupDir => Path.Combine(Local, "config-backups");

    /// Reads everything the app holds into a bundle, on the calling thread.
    private static CfgBundle Build(bool backups, bool gifs)
    {
        var b = new CfgBundle { Platform = "win", App = Updater.Current, ExportedAt = ConfigBackupCore.Stamp(DateTime.UtcNow) };
        foreach (var (k, v) in Settings.Snapshot())
        {
            if (ConfigBackupCore.Excluded(k)) continue;
            b.Settings[k] = ConfigBackupCore.Clone(v);
        }

        // The background path is read from the already-filtered settings copy. If the key is
        // absent or not a string, this yields null and no background file is collected.
        b.Files = ConfigBackupCore.Collect(Dirs, backups, gifs, (b.Settings["peldera.win.bgImage"] as JsonValue)?.TryGetValue(out string? bg) == true ? bg : null);
        return b;
    }

    /// The Settings panel's export button.
    public static async void Export(IWin32Window owner)
    {
        // A second click while an export is in progress only beeps. Nothing is queued.
        if (exporting) { System.Media.SystemSounds.Beep.Play(); return; }
        exporting = true;
        var title = L10n.L("导出配置");
        try
        {
            // 1) Options first: whether to include the keyboard's factory backups.
            bool backups = false;
            // The question is asked only when at least one .json backup exists; otherwise backups
            // stays false.
            if (Directory.Exists(Dirs.Backups) && Directory.GetFiles(Dirs.Backups, "*.json").Length > 0)
            {
                var r = MessageBox.Show(owner, L10n.L("要同时带上「写进键盘」的原厂备份吗？换一台电脑后还能用它还原键盘。"),
                                        title, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                // Returning here still runs the finally block, so exporting is reset.
                if (r == DialogResult.Cancel) return;
                backups = r == DialogResult.Yes;
            }

            // 2) Where to put it.
            using var dlg = new SaveFileDialog
            {
                Filter = L10n.L("Peldera 配置") + " (*.peldera)|*.peldera",
                DefaultExt = "peldera",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = L10n.L("Peldera-配置-{0}.peldera", DateTime.Now.ToString("yyyyMMdd")),
            };
            if (dlg.ShowDialog(owner) != DialogResult.OK) return;
            string path = dlg.FileName;

            // 3) Build + write off the UI thread — the GIF folder can be large.
            var bundle = await Task.Run(() =>
            {
                // A manual export always includes GIFs, whereas the auto-backup never does.
                var b = Build(backups, gifs: true);
                File.WriteAllBytes(path, ConfigBackupCore.Encode(b));
                return b;
            });

            // If the owner was closed while we were off the UI thread, show the dialog windowless.
            MessageBox.Show(Alive(owner), L10n.L("已导出到「{0}」", Path.GetFileName(path)) + "\n\n" + Contents(bundle)
                + "\n\n" + L10n.L("授权码和试用信息不会导出。"), title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception e)
        {
            // CfgException text is run through L10n; any other exception's message is shown
            // untranslated.
            try { MessageBox.Show(Alive(owner), L10n.L("导出失败：{0}", e is CfgException c ? L10n.L(c.Message) : e.Message), title, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            catch { /* owner torn down mid-flight — the export itself already failed or succeeded quietly */ }
        }
        finally
        {
            exporting = false;
        }
    }

    /// <summary>An owner safe to parent a dialog on: null (windowless, centred on the screen) once it's gone.</summary>
    private static IWin32Window? Alive(IWin32Window owner) =>
        owner is Control c && (c.IsDisposed || !c.IsHandleCreated) ? null : owner;

    /// The "包含：…" summary both dialogs show.
    private static string Contents(CfgBundle b)
    {
        var (settings, byKind) = ConfigBackupCore.Count(b);
        var parts = new List<string> { L10n.L("设置 {0} 项", settings) };
        // Only kinds present in the bundle are listed. presets, customfx and keymap are shown
        // without a count, the rest as "× n". Kinds missing from this list are never shown.
        foreach (var (kind, name) in (IEnumerable<(string, string)>)[
            ("presets", "灯效组合"), ("customfx", "分区灯效"), ("keymap", "改键"),
            ("calibration", "灯位校准"), ("keymapBackup", "键盘原厂备份"), ("gif", "GIF"), ("background", "背景图")])
            if (byKind.TryGetValue(kind, out int n)) parts.Add(L10n.L(name) + (kind is "presets" or "customfx" or "keymap" ? "" : " × " + n));
        return L10n.L("包含：{0}", string.Join(L10n.Zh ? "、" : ", ", parts));
    }

    /// <summary>
    /// Any value other than "mac", including an empty one, is displayed as Windows.
    /// </summary>
    private static string PlatformName(string p) => p == "mac" ? "Mac" : "Windows";

    /// <summary>
    /// The stamp is read as UTC and shown in local time; text that cannot be parsed is displayed
    /// unchanged.
    /// </summary>
    private static string When(string iso)
        => DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
                             System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                             out var t) ? t.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : iso;

    /// The settings panel's import button.
    public static void Import(IWin32Window owner, Action? restart)
    {
        if (exporting) { System.Media.SystemSounds.Beep.Play(); return; }   // mid-export: a second one would interleave its backup with ours
        var title = L10n.L("导入配置");
        using var dlg = new OpenFileDialog
        {
            Filter = L10n.L("Peldera 配置") + " (*.peldera)|*.peldera|" + L10n.L("所有文件") + " (*.*)|*.*",
            CheckFileExists = true,
        };
        if (dlg.ShowDialog(owner) != DialogResult.OK) return;

        CfgBundle bundle;
        try
        {
            var fi = new FileInfo(dlg.FileName);
            // 256 << 20 = 268,435,456 bytes (256 MiB). The length is checked before the whole file
            // is read into memory.
            if (fi.Length > 256 << 20) throw new CfgException("文件太大，不像 Peldera 配置文件。");
            bundle = ConfigBackupCore.Decode(File.ReadAllBytes(dlg.FileName));
        }
        catch (CfgException c)
        {
            MessageBox.Show(owner, L10n.L(c.Message), title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        catch (Exception e)
        {
            MessageBox.Show(owner, L10n.L("读不了这个文件：{0}", e.Message), title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var dirs = Dirs;
        // The plan compares against current values through Settings.Raw; nothing is applied until
        // the user confirms below.
        var plan = ConfigBackupCore.Plan(bundle, "win",
            name => Settings.Raw(name), dirs, null);

        var sb = new System.Text.StringBuilder();
        sb.Append(L10n.L("来源：{0} · Peldera {1}", PlatformName(bundle.Platform), string.IsNullOrEmpty(bundle.App) ? "?" : bundle.App)).Append('\n');
        sb.Append(L10n.L("导出时间：{0}", When(bundle.ExportedAt))).Append('\n');
        sb.Append(Contents(bundle)).Append("\n\n");
        if (plan.CrossPlatform)
            sb.Append(L10n.L("这个文件来自另一个平台：只导入两端通用的设置，平台专有的会跳过。")).Append("\n\n");
        sb.Append(L10n.L("导入前会先把当前配置备份到 Peldera 数据文件夹。授权码和试用信息不会被改动；改键只恢复配置，不会写入键盘。")).Append("\n\n");
        sb.Append(L10n.L("现在导入吗？"));

        if (MessageBox.Show(owner, sb.ToString(), title, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;

        // 1) Restore point first — anything after this can be rolled back by importing it.
        string? backup;
        // The restore point is taken only after the user says OK, so cancelling earlier leaves no
        // backup file behind.
        try { backup = SaveAutoBackup(); }
        catch (Exception e)
        {
            if (MessageBox.Show(owner, L10n.L("当前配置备份失败：{0}", e.Message) + "\n\n" + L10n.L("还要继续导入吗？"),
                                title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // Null leaves out the "backed up to" line from the summary.
            backup = null;
        }

        // 2) Apply.
        int files = 0, failed = 0;
        // Settings are applied before any file. If the merge throws, no file has been written yet,
        // and returning skips the restart prompt.
        try { Settings.Merge(plan.Settings); }
        catch (Exception e) { MessageBox.Show(owner, L10n.L("导入失败：{0}", e.Message), title, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        foreach (var file in plan.Files)
        {
            // Each file succeeds or fails on its own. Files already written stay in place when a
            // later one fails.
            try { ConfigBackupCore.WriteFile(dirs, file); files++; }
            catch { failed++; }
        }

        var sb2 = new System.Text.StringBuilder();
        sb2.Append(L10n.L("已导入：设置 {0} 项、文件 {1} 个。", plan.Settings.Count, files));
        if (plan.SkippedPlatform > 0)
            sb2.Append('\n').Append(L10n.L("跳过另一平台专有的设置 {0} 项。", plan.SkippedPlatform));
        // Entries the plan rejected and files that failed to write are reported as one combined
        // number.
        if (plan.SkippedInvalid + failed > 0)
            sb2.Append('\n').Append(L10n.L("跳过类型不符或损坏的内容 {0} 项。", plan.SkippedInvalid + failed));
        if (plan.SkippedExisting > 0)
            sb2.Append('\n').Append(L10n.L("本机已有的原厂备份 / GIF {0} 个没有覆盖。", plan.SkippedExisting));
        if (backup != null) sb2.Append("\n\n").Append(L10n.L("导入前的配置已备份到：{0}", backup));
        sb2.Append("\n\n").Append(L10n.L("重启 Peldera 后生效，现在重启吗？"));

        // With no restart callback, answering Yes does nothing.
        if (MessageBox.Show(owner, sb2.ToString(), title, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            restart?.Invoke();
    }

    /// Exports the current config (without keyboard backups or GIFs) to %LOCALAPPDATA%\Peldera\config-backups,
    /// keeping the newest 10. The fixed-width yyyyMMdd-HHmmss names make the lexicographic sort below
    /// equal chronological order.
    private static string SaveAutoBackup()
    {
        Directory.CreateDirectory(BackupDir);
        // Names have one-second resolution, so two backups in the same second share one path and
        // the second overwrites the first.
        string path = Path.Combine(BackupDir, $"before-import-{DateTime.Now:yyyyMMdd-HHmmss}.peldera");
        File.WriteAllBytes(path, ConfigBackupCore.Encode(Build(backups: false, gifs: false)));
        try
        {
            // Sorting names newest-first and skipping ten keeps the ten newest; with 12 files, the
            // two oldest are deleted. The file just written sorts first.
            foreach (string old in Directory.GetFiles(BackupDir, "before-import-*.peldera")
                                            .OrderByDescending(x => x, StringComparer.Ordinal).Skip(10))
                File.Delete(old);
        }
        catch { /* rotation is best-effort */ }
        return path;
    }
}

/// One file in a config bundle: Kind says where it belongs, Name is its file name.
public sealed class CfgFile
{
    public string Kind;
    public string Name;   // never a path
    public byte[] Data;
}

public sealed class CfgBundle
{
    /// <summary>
    /// Format version of the bundle; new bundles start at 1.
    /// </summary>
    public int Version = 1;
    public string ExportedAt = "";   // UTC
    public string Platform = "";   // "mac" | "win" — which OS wrote the file
    public string App = "";   // the exporting app version, e.g. "1.2.2"
    public JsonObject Settings = new();
    public List<CfgFile> Files = [];
    public int BadEntries;   // entries skipped on decode
}

public sealed class CfgImportPlan
{
    public readonly Dictionary<string, JsonNode?> Settings = new();   // accepted values
    public readonly List<CfgFile> Files = [];

    /// <summary>
    /// Each count appears as its own line in the import summary only when it is above zero.
    /// </summary>
    public int SkippedPlatform, SkippedInvalid, SkippedExisting;
    public bool CrossPlatform;   // exported by the other OS
}

/// Where each settings folder lives on this OS — bundled so the shared import path takes one parameter, not five.
public sealed class CfgDirs
{
    /// <summary>
    /// Each folder is an absolute path for this OS, built from the special-folder roots in
    /// ConfigBackup.Dirs.
    /// </summary>
    public string Main;   // main settings folder
    public string Keymap;   // keymap settings
    public string Backups;   // keymap restore points (single files)
    public string Gif;   // GIF folder (may not exist yet)
    public string Look;   // fonts + presets + custom effects
}

/// <summary>A user-facing failure (bad file, wrong kind, too new) — Message is shown as-is.</summary>
public sealed class CfgException : Exception
{
    /// <summary>
    /// The message is the untranslated source text; callers pass it through L10n.L when showing it.
    /// </summary>
    public CfgException(string zh) : base(zh) { }
}
