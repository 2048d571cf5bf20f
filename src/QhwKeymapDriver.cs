/*
 * Adapts the keymap flow to IOnboardKeymapDriver for one wired keyboard, matched only by vendor
 * and product id. Most members forward to QhwKeymapFlow, which opens the device and does the reads
 * and writes. The rest read the factory backup through QhwBackup. The firmware has no defaults, so
 * ReadAll returns null defaults, and per-slot factory values come from the first-read backup.
 */
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery {

// 迈从 G98 V3:Win / Mac 各有默认层和 Fn 层,只支持插线。
internal sealed class QhwKeymapDriver : IOnboardKeymapDriver {
	public static readonly QhwKeymapDriver G98V3 = new();

	public string Id => "g98v3";
	public string Title => "迈从 G98 V3";
	public string Note => "只支持插线(有线 3837:2025);固件没有出厂默认表,原厂备份就是第一次读到的整套";
	public bool HasDefaults => false;
	public string FactoryPath => QhwBackup.FactoryPath;
	public string[] LayerNames { get; } = { "Win 默认层", "Win Fn 层", "Mac 默认层", "Mac Fn 层" };
	// Fn 层 → 对应的默认层
	public IReadOnlyDictionary<int, int> FnLayers { get; } = new Dictionary<int, int> { [1] = 0, [3] = 2 };

	public bool Matches(int vid, int pid, string product) => vid == QhwKeymap.Vid && pid == QhwKeymap.Pid;

	public (int Layers, bool Created) EnsureFactory(System.Action<string>? log) {
		var (f, made) = QhwKeymapFlow.EnsureFactory(log);
		// The number of onboard profiles in the backup is reported as Layers.
		return (f.Cells!.Length, made);
	}

	public (string Title, MKKey[][] Keys, MKKey[][]? Defaults) ReadAll(int profile, System.Action<string>? log) {
		var (name, layers) = QhwKeymapFlow.ReadAll(profile, log);
		return (name, layers, null);
	}

	public OnboardResult Save(int profile, Dictionary<int, Dictionary<int, MKKey>> changes,
		MKKey[][] expected, System.Action<string>? log) => QhwKeymapFlow.Save(profile, changes, expected, log);

	public OnboardResult RestoreFactory(System.Action<string>? log) =>
		QhwKeymapFlow.RestoreFull(QhwBackup.Factory() ?? throw OnboardException.Refused("还没有原厂备份"), log);

	/// <summary>
	/// Any load or format error becomes null, so Restore can refuse with its own message and
	/// Inspect can return null.
	/// </summary>
	static QhwBackup? Load(string p) {
		try { return QhwBackup.Load(p); } catch { return null; }
	}
	public OnboardResult Restore(string path, System.Action<string>? log) =>
		QhwKeymapFlow.RestoreFull(Load(path) ?? throw OnboardException.Refused("这不是 G98 V3 的备份"), log);
	public (string Kind, int Layers)? Inspect(string path) => Load(path) is { } b ? (b.Kind!, b.Cells!.Length) : null;

	public bool CanSwitchProfile => true;

	// 固件 Fn 绑定也能改、能还(写回原值就是还)
	public bool FirmwareFnEditable => true;
	public (string Param, string Label, bool Firmware)? FirmwareFn(MKKey k) {
		if (!(k.Raw is { Length: > 0 } r && QhwKeymap.FnName(r) is { } fn)) return null;
		// The third value is true only when the first raw byte is a firmware type and the cell
		// passes CellWritable; empty or unnamed cells give null.
		return (fn.Item1, fn.Item2, QhwKeymap.FwTypes.Contains(r[0]) && QhwKeymap.CellWritable(r));
	}
	public MKKey? FactoryValue(int profile, int layer, int slot) {
		// Returns null when there is no factory backup or the slot lies outside it.
		if (QhwBackup.Factory()?.Cells is { } c && profile < c.Length && layer < c[profile].Length && slot >= 0 && slot < c[profile][layer].Length)
			return QhwKeymap.ToMK(c[profile][layer][slot]);
		return null;
	}
	/// <summary>
	/// Collects writable firmware-Fn cells from every profile and layer of the factory backup, with
	/// duplicates removed by MKKey equality; the result is empty without a backup.
	/// </summary>
	public MKKey[] FactoryFirmwareFns() =>
		(QhwBackup.Factory()?.Cells ?? new byte[0][][][]).SelectMany(p => p).SelectMany(l => l)
			.Where(c => c != null && c.Length > 0 && QhwKeymap.FwTypes.Contains(c[0]) && QhwKeymap.CellWritable(c))
			.Select(QhwKeymap.ToMK).Distinct().ToArray();
	/// <summary>
	/// Same full restore, but it only touches cells whose factory value is a firmware Fn binding.
	/// </summary>
	public OnboardResult RestoreFirmwareFns(System.Action<string>? log) =>
		QhwKeymapFlow.RestoreFull(QhwBackup.Factory() ?? throw OnboardException.Refused("还没有原厂备份"), log, onlyFirmware: true);

	public int? CurrentProfile(System.Action<string>? log) => QhwKeymapFlow.CurrentProfile(log);
	public void SwitchProfile(int p, System.Action<string>? log) => QhwKeymapFlow.SwitchProfile(p, log);

	// 暂停这张键盘的 HID 活:主设备和 2.4G 接收器接口
	public string[] PauseBoardIds { get; } = { "mchose-g98v3", "mchose-g98v3rx" };
}
}
