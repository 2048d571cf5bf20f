/*
 * Runs every keymap operation inside OnboardKeymap.Held with this keyboard's pause names, opening
 * a fresh QhwKeymapLink each time and disposing it at the end. ReadFull snapshots all profiles for
 * EnsureFactory, Save and RestoreFull. The factory copy is taken once, and each write first saves
 * a before-change snapshot. Save checks that the device still holds what the editor read, writes
 * only differing cells, then reads back each touched layer. Any cell that fails the read-back gets
 * its original value written again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery {

// G98 V3 改键的全过程:备份、读整套、写、回读校验、失败回滚、板载档切换。
// 每一步都在 OnboardKeymap.Held 里做,暂停这张键盘的其它 HID 活。
internal static class QhwKeymapFlow {
	// 暂停这张键盘时用的名字,别的键盘不碰。
	static readonly string[] Pause = new[] { "mchose-g98v3", "mchose-g98v3rx" };
	static T Held<T>(System.Func<T> body) => OnboardKeymap.Held(Pause, body);

	static QhwKeymapLink Open(System.Action<string>? log) {
		var l = new QhwKeymapLink { Log = log };
		l.Open();
		return l;
	}

	static bool Same(byte[] a, byte[] b) => OnboardCmp.Bytes(a, b);

	// 把整套读出来:Base 加每档 4 层。
	public static QhwBackup ReadFull(QhwKeymapLink l, string kind) {
		// BaseInfo gives the profile count and the base block; each profile is always read as four
		// layers.
		var (n, bse) = l.BaseInfo();
		var cells = new List<byte[][][]>();
		for (int p = 0; p < n; p++)
			cells.Add(Enumerable.Range(0, 4).Select(x => l.ReadLayer(p, x)).ToArray());
		return new QhwBackup { Kind = kind, Device = l.Name, Created = DateTime.UtcNow, Base = bse, Cells = cells.ToArray() };
	}

	// 原厂备份。没有才读,两遍必须一样才存。读出来的内容得像一整套键表
	// (第一档第一层至少 50 格是 0x11 / 0x12 类型),否则报错不存。
	public static (QhwBackup f, bool made) EnsureFactory(System.Action<string>? log) {
		// An existing valid factory backup is returned without opening the device.
		if (QhwBackup.Factory() is { } ex) return (ex, false);
		return Held(() => {
			using var l = Open(log);
			var a = ReadFull(l, "factory");
			var b = ReadFull(l, "factory");
			if (!a.SameData(b)) throw OnboardException.Refused("两遍读出来的内容不一样,读得不稳定,先不开放写进键盘");
			var first = a.Cells?.FirstOrDefault()?.FirstOrDefault();
			// Checks profile 0, layer 0: an empty read, or fewer than 50 cells starting with 0x11
			// or 0x12, refuses to save.
			if (first == null || first.Count(x => x.Length > 0 && (x[0] == 0x11 || x[0] == 0x12)) < 50)
				throw OnboardException.Refused("读出来的键位不像完整的键表,先不开放写进键盘");
			var p = a.Save();
			log?.Invoke($"[改键] G98 V3 原厂备份已存:{p}({a.Cells!.Length} 个板载配置)");
			return (a, true);
		});
	}

	public static (string name, MKKey[][] layers) ReadAll(int profile, System.Action<string>? log) =>
		Held(() => {
			using var l = Open(log);
			var layers = Enumerable.Range(0, 4).Select(x => l.ReadLayer(profile, x).Select(QhwKeymap.ToMK).ToArray()).ToArray();
			return (l.Name, layers);
		});

	public static OnboardResult Save(int profile, Dictionary<int, Dictionary<int, MKKey>> changes,
		MKKey[][] expected, System.Action<string>? log) => Held(() => {
			var res = new OnboardResult();
			if (QhwBackup.Factory() == null) throw OnboardException.Refused("还没有原厂备份,不写");
			using var l = Open(log);
			var before = ReadFull(l, "before");
			// The before snapshot is saved only once the profile index is known to exist.
			if (profile >= before.Cells!.Length) throw OnboardException.Refused($"板载配置 {profile + 1} 不存在");
			res.Backup = before.Save();
			var orig = before.Cells[profile];

			// 读出来还是编辑列表里那个值才写;不一样就让人重新读取
			foreach (var (layer, cols) in changes)
				foreach (int col in cols.Keys)
					if (QhwKeymap.ToMK(orig[layer][col]) != expected[layer][col])
						throw OnboardException.Refused("键盘里的键位和读取时不一样了(可能被 M HUB 改过),请重新读取");

			// All conflict checks finish before any write, so a stale edit list writes nothing.
			// Writes run in ascending layer, then column order; a failed write is recorded and the
			// loop goes on.
			foreach (var (layer, cols) in changes.OrderBy(x => x.Key))
				foreach (var (col, nv) in cols.OrderBy(x => x.Key)) {
					byte[]? b = QhwKeymap.FromMK(nv);
					if (b == null) { res.Failures.Add($"层 {layer + 1} 格 {col}:不支持的值"); continue; }
					// Unchanged cells count as neither written nor failed, but are still verified
					// below.
					if (Same(b, orig[layer][col])) continue;
					try { l.WriteCell(profile, layer, col, orig[layer][col], b); res.Written++; }
					catch (Exception e) { res.Failures.Add($"层 {layer + 1} 格 {col}:{e.Message}"); }
				}

			// 回读校验,不一致就把原来的值写回去
			foreach (var (layer, cols) in changes) {
				// Each changed layer is read once; a cell counts as verified only if it now equals
				// the requested value.
				var now = l.ReadLayer(profile, layer);
				foreach (var (col, nv) in cols) {
					byte[]? want = QhwKeymap.FromMK(nv);
					if (want != null && Same(now[col], want)) { res.Verified++; continue; }
					res.Failures.Add($"层 {layer + 1} 格 {col} 读回不一致");
					// The rollback passes the value just read as the current cell, and is skipped
					// when the cell already holds the original.
					if (!Same(now[col], orig[layer][col])) {
						try { l.WriteCell(profile, layer, col, now[col], orig[layer][col]); res.RolledBack++; }
						catch { /* 回滚再失败就留给总体失败列表 */ }
					}
				}
			}
			return res;
		});

	public static int? CurrentProfile(System.Action<string>? log) =>
		Held(() => { using var l = Open(log); return l.CurrentProfile(); });

	public static void SwitchProfile(int p, System.Action<string>? log) =>
		Held<int>(() => { using var l = Open(log); l.SwitchProfile(p); return 0; });

	// 还原:整套写回备份(板载档数对不上就不还)。onlyFirmware 为真就只写固件 Fn 绑定
	public static OnboardResult RestoreFull(QhwBackup b, System.Action<string>? log, bool onlyFirmware = false) => Held(() => {
		var res = new OnboardResult();
		using var l = Open(log);
		int now = l.BaseInfo().cfg;
		if (now != b.Cells!.Length) throw OnboardException.Refused($"键盘现在有 {now} 个板载配置,备份里是 {b.Cells.Length} 个,对不上,不还原");
		// A snapshot of the current device is saved before anything is written.
		res.Backup = ReadFull(l, "before").Save();
		for (int p = 0; p < b.Cells.Length; p++)
			for (int x = 0; x < b.Cells[p].Length && x < 4; x++) {
				var want = b.Cells[p][x]; var hw = l.ReadLayer(p, x);
				var dirty = new List<int>();
				for (int i = 0; i < Math.Min(hw.Length, want.Length); i++) {
					if (Same(hw[i], want[i])) continue;
					// With onlyFirmware, differing cells whose wanted value is not a firmware type
					// are left alone.
					if (onlyFirmware && !(want[i] is { Length: > 0 } w && QhwKeymap.FwTypes.Contains(w[0]))) continue;
					if (!QhwKeymap.CellWritable(hw[i]) || !QhwKeymap.CellWritable(want[i])) { res.Failures.Add($"配置 {p + 1} 层 {x + 1} 格 {i} 是特殊键,跳过(可用 M HUB 恢复)"); continue; }
					try { l.WriteCell(p, x, i, hw[i], want[i]); res.Written++; dirty.Add(i); }
					catch (Exception e) { res.Failures.Add($"配置 {p + 1} 层 {x + 1} 格 {i}:{e.Message}"); }
				}
				// Each layer that had writes is read back once, and only cells written
				// successfully are checked.
				if (dirty.Count > 0) {
					var back = l.ReadLayer(p, x);
					foreach (int i in dirty)
						if (Same(back[i], want[i])) res.Verified++; else res.Failures.Add($"配置 {p + 1} 层 {x + 1} 格 {i} 读回不一致");
				}
			}
		return res;
	});
}
}
