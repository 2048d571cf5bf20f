/*
 * Adapts the K99 V3 keyboard to IOnboardKeymapDriver. Reads, saves, restores and profile switches
 * are all forwarded to MchoseKeymapFlow, and factory-backup lookups go through MKFullBackup. A
 * backup file is recognised by trying the full-backup format first and then the older MKBackup
 * format. Each loader swallows exceptions, so a file that fails to parse only counts as "not this
 * format". K99V3 is the single shared instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

/// <summary>迈从 K99 V3 的 <see cref="IOnboardKeymapDriver"/>:流程在 <see cref="MchoseKeymapFlow"/>,这里只做接口适配和备份文件识别。</summary>
internal sealed class MchoseKeymapDriver : IOnboardKeymapDriver {
    public static readonly MchoseKeymapDriver K99V3 = new();

    public string Id => "k99v3";
    public string Title => "迈从 K99 V3";
    public string Note => "有线和 2.4G 接收器都能用,有线最稳;4 层 = Win 默认 / Win Fn / Mac 默认 / Mac Fn";
    public bool HasDefaults => true;
    public string FactoryPath => MKFullBackup.FactoryPath;
    public string[] LayerNames { get; } = ["Win 默认层", "Win Fn 层", "Mac 默认层", "Mac Fn 层"];
    public string[] PauseBoardIds { get; } = ["k99", "k99wired"];
    /// <summary>
    /// Pairs each Fn layer with its base layer in LayerNames order: layer 1 (Win Fn) maps to 0 (Win
    /// default), and layer 3 (Mac Fn) maps to 2 (Mac default).
    /// </summary>
    public IReadOnlyDictionary<int, int> FnLayers { get; } = new Dictionary<int, int> { [1] = 0, [3] = 2 };

    /// <summary>有线直接认;2.4G 接收器要看产品名里有没有 K99。</summary>
    public bool Matches(int vid, int pid, string product) =>
        vid == MchoseKeymap.Vid && (pid == MchoseKeymap.WiredPid || (pid == MchoseKeymap.RxPid && (product ?? "").Contains("K99", StringComparison.OrdinalIgnoreCase)));

    public (string Title, MKKey[][] Keys, MKKey[][] Defaults) ReadAll(int profile, Action<string> log) => MchoseKeymapFlow.ReadAll(profile, log);
    public OnboardResult Save(int profile, Dictionary<int, Dictionary<int, MKKey>> changes, MKKey[][] expected, Action<string> log) => MchoseKeymapFlow.Save(profile, changes, expected, log);
    /// <summary>
    /// The count returned is User.Length, which is the number of onboard profiles held in the
    /// factory backup, whether that backup was just created or already existed.
    /// </summary>
    public (int Layers, bool Created) EnsureFactory(Action<string> log) { var (b, c) = MchoseKeymapFlow.EnsureFactory(log); return (b.User.Length, c); }
    /// <summary>
    /// Throws Refused when no factory backup exists yet. Passing false restores every key, not only
    /// the firmware Fn keys.
    /// </summary>
    public OnboardResult RestoreFactory(Action<string> log) => MchoseKeymapFlow.RestoreFull(MKFullBackup.Factory() ?? throw OnboardException.Refused("还没有原厂备份"), log, false);
    public OnboardResult Restore(string path, Action<string> log) {
        // Full backups are tried before the older format, so a file that parses as both is
        // restored as a full backup. A file that matches neither is refused.
        var f = Full(path); if (f != null) return MchoseKeymapFlow.RestoreFull(f, log, false);
        var o = Old(path); if (o != null) return MchoseKeymapFlow.Restore(o, log);
        throw OnboardException.Refused("这不是 K99 V3 的备份");
    }
    public (string Kind, int Layers)? Inspect(string path) {
        var f = Full(path); if (f != null) return (f.Kind, f.User.Length);
        // Older backups are reported with kind "old" and a count of 1. Null means the file is
        // neither format.
        if (Old(path) != null) return ("old", 1);
        return null;
    }

    public bool CanSwitchProfile => true;
    public bool FirmwareFnEditable => true;
    /// <summary>
    /// Yields the two name parts from MchoseFn.Name plus its editable flag, or null when MchoseFn
    /// does not name this key.
    /// </summary>
    public (string, string, bool)? FirmwareFn(MKKey k) =>
        MchoseFn.Name(k) is { } n ? (n.Item1, n.Item2, MchoseFn.Editable(k)) : null;

    /// <summary>原厂备份里这一格的值;没有备份或下标越界就是 null。</summary>
    public MKKey? FactoryValue(int profile, int layer, int slot) {
        var u = MKFullBackup.Factory()?.User;
        // Returns null when there is no factory backup or when any index falls past the backup's
        // arrays. A negative slot is also rejected.
        if (u == null || profile >= u.Length || layer >= u[profile].Length || slot < 0 || slot >= u[profile][layer].Length) return null;
        return u[profile][layer][slot];
    }
    public MKKey[] FactoryFirmwareFns() =>
        (MKFullBackup.Factory()?.User ?? Array.Empty<MKKey[][]>()).SelectMany(p => p).SelectMany(l => l).Where(MchoseFn.Editable).Distinct().ToArray();
    /// <summary>
    /// Passing true limits the restore to keys whose backup value MchoseFn marks as editable.
    /// </summary>
    public OnboardResult RestoreFirmwareFns(Action<string> log) => MchoseKeymapFlow.RestoreFull(MKFullBackup.Factory() ?? throw OnboardException.Refused("还没有原厂备份"), log, true);

    public int? CurrentProfile(Action<string> log) => MchoseKeymapFlow.CurrentProfile(log);
    public void SwitchProfile(int p, Action<string> log) => MchoseKeymapFlow.SwitchProfile(p, log);

    private static MKFullBackup Full(string p) {
        // Any load failure becomes null, so Restore and Inspect fall through to the older format.
        try { return MKFullBackup.Load(p); } catch { return null; }
    }
    private static MKBackup Old(string p) {
        // A file that loads but is not marked Valid is treated like a failed load.
        try { var b = OnboardBackups.Load<MKBackup>(p); return b?.Valid == true ? b : null; } catch { return null; }
    }
}
