using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace DeviceBattery {

// 自定义灯效的定义：若干区域，每块一种灯效、一组键位与自己的调色板；
// 另有 rest（没被区域覆盖时的样子）与可选的再来一个灯（overlay）。
sealed class CustomDef {
	public string Name = "";      // 定义名（= 灯效名）
	public List<Zone> Zones = new();
	public string Rest = "black"; // black / dim / light / color

	// rest 的颜色：每套一个字段，不是每块一个——定义 JSON 的「rest」段只有 color 与 mode 两键。
	public string RestColor = "#000000";
	public static readonly string[] Rests = { "black", "dim", "light", "color" };

	public const int MaxZones = 8;

	// 定义带的再来一个灯：复用 PelderaPreset.OverlayLayer 的字段集，写死在定义里。
	// 序列化：定义 JSON 顶层一段 overlay（与 rest/zones 并列；没它=无再来一个灯）。
	public ZoneOverlay Overlay;

	public sealed class ZoneOverlay {
		public string Mode = "replace";
		public PelderaPreset.OverlayLayer Ov = new PelderaPreset.OverlayLayer();
		public List<int> Zones; // 只叠在这几块上（块下标，不是区域 id）；null=每块都带
		public static readonly string[] Modes = { "replace", "none" };

		/// <summary>
		/// Zones, Opts and the overlay layer are copied, so edits to the clone do not reach the
		/// original.
		/// </summary>
		public ZoneOverlay Clone() => new ZoneOverlay {
			Mode = Mode,
			Zones = Zones == null ? null : Zones.ToList(),
			Ov = new PelderaPreset.OverlayLayer {
				Effect = Ov.Effect, Speed = Ov.Speed, Brightness = Ov.Brightness,
				Saturation = Ov.Saturation, Rise = Ov.Rise, Fall = Ov.Fall,
				FollowBase = Ov.FollowBase, ColorOn = Ov.ColorOn, KeyRamp = Ov.KeyRamp,
				Exclusive = Ov.Exclusive, Color = Ov.Color, Blend = Ov.Blend,
				Opts = new SortedDictionary<string, string>(Ov.Opts, StringComparer.Ordinal),
			},
		};

		// effect 没选时写 JSON null；mode 与参数恒写——定义是自包含的作品。
		public void Write(Utf8JsonWriter w) {
			// The effect key is always present; an unchosen effect is written as JSON null.
			w.WriteStartObject("overlay");
			if (Ov.Effect != null) w.WriteString("effect", Ov.Effect);
			else w.WriteNull("effect");
			w.WriteString("mode", Mode);
			PresetCodec.WriteOvParams(w, Ov);
			if (Zones != null) {
				w.WriteStartArray("zones");
				foreach (var z in Zones) w.WriteNumberValue(z);
				w.WriteEndArray();
			}
			w.WriteEndObject();
		}
		public static ZoneOverlay Parse(JsonElement d, Dictionary<int, int> map) {
			if (d.ValueKind != JsonValueKind.Object) return null;
			var o = new ZoneOverlay {
				Mode = d.TryGetProperty("mode", out var mo) && mo.ValueKind == JsonValueKind.String && Modes.Contains(mo.GetString())
					? mo.GetString() : "replace",
				Ov = PresetCodec.ParseOverlay(d),
			};
			// 块下标→解析后下标映射；指向被丢掉那块的条件跟着丢、全落空=每块都带。
			if (d.TryGetProperty("zones", out var ozs) && ozs.ValueKind == JsonValueKind.Array) {
				var zs = new SortedSet<int>();
				foreach (var n in ozs.EnumerateArray())
					if (n.ValueKind == JsonValueKind.Number && n.TryGetDouble(out var f) && double.IsFinite(f)
						&& map.TryGetValue((int)f, out var i)) zs.Add(i);
				// The sorted set also removes duplicate indices.
				o.Zones = zs.Count == 0 ? null : zs.ToList(); // 全被删=退化为「每块都带」
			}
			return o;
		}
		public string Summary => Mode + "|" + PresetCodec.OvSummary(Ov)
			+ (Zones != null ? "|z=" + string.Join(",", Zones) : "");
		// 区域条件对一次删（第 i 块被删）的更新：i 自身不带了，其后整体下标减一；
		// 全没了=降级为「每块都带」。
		public void Removed(int i) {
			if (Zones == null) return;
			// For example, with Zones {0,2,3}, removing 2 gives {0,2}: 2 is dropped and 3 shifts
			// down to 2.
			var z2 = Zones.Where(z => z != i).Select(z => z > i ? z - 1 : z).ToList();
			Zones = z2.Count == 0 ? null : z2;
		}
	}

	public sealed class Zone {
		public string Name = "";
		public string Effect = "";
		public List<KeyId> Keys = new();
		public double Speed = 1.0;
		public string Tint;
		public string Fit = "board";
		public List<ZonePalette.Stop> Palette = new();
		// effect / static / flow；省略字段或未知值都按 effect。
		public string PaletteMode = "effect";
		public bool PaletteReverse;
		// 双活动模式：null=单活动。
		public ZoneDual Dual;

		/// <summary>
		/// The `is "static" or "flow"` pattern binds to PaletteMode before `&amp;&amp;` applies. So
		/// a zone is spatial only with at least two stops and one of those two modes.
		/// </summary>
		public bool Spatial => Palette.Count >= 2 && PaletteMode is "static" or "flow";

		// 有 palette 字段才读（可能是空数组）；paletteMode/paletteReverse 跟着读。
		public void ReadPalette(JsonElement obj) {
			if (!obj.TryGetProperty("palette", out var p)) return;
			Palette = ZonePalette.Parse(p);
			if (obj.TryGetProperty("paletteMode", out var pm) && pm.ValueKind == JsonValueKind.String
				&& pm.GetString() is "static" or "flow") PaletteMode = pm.GetString();
			// Only a JSON true sets reverse. A missing key or any other value clears it.
			PaletteReverse = obj.TryGetProperty("paletteReverse", out var pr) && pr.ValueKind == JsonValueKind.True;
		}
	}

	/// <summary>双活动组合参数：preset 名（1–40 字符），top/bot 为 0–100，缺省 100。</summary>
	public sealed record ZoneDual(string Preset, int Top = 100, int Bot = 100) {
		public static ZoneDual Parse(JsonElement p) {
			if (!p.TryGetProperty("dual", out var d) || d.ValueKind != JsonValueKind.Object) return null;
			if (!d.TryGetProperty("preset", out var pr) || pr.ValueKind != JsonValueKind.String
				|| pr.GetString() is not { Length: > 0 and <= 40 } presetId) return null;
			int Pc(string k) => d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number
				&& double.IsFinite(v.GetDouble()) ? (int)Math.Clamp(Math.Round(v.GetDouble(), MidpointRounding.AwayFromZero), 0, 100) : 100;
			return new ZoneDual(presetId, Pc("top"), Pc("bot"));
		}
	}

	public readonly record struct KeyId(int Hid, string Name) : IComparable<KeyId> {
		public static KeyId Of(int hid) => new(hid, null);
		public static KeyId Named(string n) => new(0, n);
		public string Text => Name == null ? Hid.ToString(CultureInfo.InvariantCulture) : "n:" + Name;
		/// <summary>
		/// Numeric keys sort before named ones, and named ones compare ordinally.
		/// </summary>
		public int CompareTo(KeyId o) => Name == null && o.Name == null ? Hid.CompareTo(o.Hid)
			: Name == null ? -1 : o.Name == null ? 1 : string.CompareOrdinal(Name, o.Name);

		public static KeyId? From(JsonElement v) {
			// Numeric ids must be positive because Hid 0 is what named keys carry.
			if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var h) && h > 0) return Of(h);
			if (v.ValueKind == JsonValueKind.String) {
				var s = v.GetString();
				// A bare "n:" is rejected instead of becoming an empty name.
				if (s.StartsWith("n:") && s.Length > 2) return Named(s[2..]);
				if (int.TryParse(s, out var n) && n > 0) return Of(n); // 老数字字符串照旧侦测
			}
			return null;
		}
	}

	public CustomDef Clone() => new() {
		Name = Name, Rest = Rest, RestColor = RestColor, Overlay = Overlay?.Clone(),
		// Keys/Palette 各拷一份；Dual 是不可变的 record，直接共享引用。
		Zones = Zones.Select(z => new Zone { Name = z.Name, Effect = z.Effect,
			Keys = z.Keys.ToList(), Speed = z.Speed, Tint = z.Tint, Fit = z.Fit,
			Palette = z.Palette.ToList(), PaletteMode = z.PaletteMode, PaletteReverse = z.PaletteReverse,
			Dual = z.Dual }).ToList(),
	};

	public void Write(Utf8JsonWriter w) {
		w.WriteStartObject();
		Overlay?.Write(w);
		w.WriteStartObject("rest"); w.WriteString("color", RestColor); w.WriteString("mode", Rest); w.WriteEndObject();
		w.WriteStartArray("zones");
		foreach (var z in Zones) {
			w.WriteStartObject();
			w.WriteString("effect", z.Effect);
			w.WriteStartArray("keys");
			foreach (var k in z.Keys) { if (k.Name != null) w.WriteStringValue("n:" + k.Name); else w.WriteNumberValue(k.Hid); }
			w.WriteEndArray();
			w.WriteString("name", z.Name);
			w.WriteStartObject("params");
			ZonePalette.Write(w, z.Palette);
			// paletteMode/paletteReverse 只在色快 ≥2 时写；paletteReverse 只在 true 时写。
			if (z.Palette.Count >= 2) {
				w.WriteString("paletteMode", z.PaletteMode);
				if (z.PaletteReverse) w.WriteBoolean("paletteReverse", true);
			}
			// dual：仅在非 null 时写。
			if (z.Dual != null) {
				w.WriteStartObject("dual");
				w.WriteNumber("bot", z.Dual.Bot);
				w.WriteString("preset", z.Dual.Preset);
				w.WriteNumber("top", z.Dual.Top);
				w.WriteEndObject();
			}
			// The default "board" is omitted and restored by NormFit on read.
			if (z.Fit != "board") w.WriteString("fit", z.Fit);
			// Speed is rounded to four decimals, so 1.23456 is written as 1.2346. The summary
			// compares only three decimals.
			w.WriteNumber("speed", Math.Round(z.Speed * 1E4, MidpointRounding.AwayFromZero) / 1E4);
			if (z.Tint != null) w.WriteString("tint", z.Tint);
			w.WriteEndObject();
			w.WriteEndObject();
		}
		w.WriteEndArray();
		w.WriteEndObject();
	}

	// 宽容读取：一块定义有效 = 声明了已知的灯效；满足不了就在这一块上去掉，其余照旧。
	public static CustomDef Parse(JsonElement? v, string name, Func<string, bool> zoneKnown, List<string> notes) {
		if (v is not { ValueKind: JsonValueKind.Object }) return null;
		var d = new CustomDef { Name = name };
		// This set is shared by every zone. A key that appears again, in the same zone or a later
		// one, is silently dropped, so each key belongs to the first zone that lists it.
		var seen = new HashSet<KeyId>();
		// 原下标 → 解析后下标——再来一个灯的区域条件按它重映射。
		var map = new Dictionary<int, int>();
		int src = -1;
		if (v.Value.TryGetProperty("zones", out var zs) && zs.ValueKind == JsonValueKind.Array)
			foreach (var zo in zs.EnumerateArray()) {
				// src counts every array entry, including ones skipped below. The overlay's zone
				// indices therefore refer to positions in the original JSON array.
				src++;
				if (zo.ValueKind != JsonValueKind.Object) continue;
				if (!zo.TryGetProperty("effect", out var e) || e.ValueKind != JsonValueKind.String) continue;
				var eff = e.GetString();
				if (eff is not { Length: > 0 }) continue;
				if (!zoneKnown(eff)) { notes.Add($"「{name}」：没有灯效「{eff}」，这一块去掉了"); continue; }
				// This check runs after the unknown-effect check, so dropped zones do not count
				// toward the limit. The break discards every later entry, valid or not.
				if (d.Zones.Count >= MaxZones) { notes.Add($"「{name}」：最多 {MaxZones} 块，多出来的去掉了"); break; }
				var z = new Zone { Name = PresetCodec.CleanName(zo.TryGetProperty("name", out var zn) && zn.ValueKind == JsonValueKind.String ? zn.GetString() : ""), Effect = eff };
				if (zo.TryGetProperty("params", out var zp) && zp.ValueKind == JsonValueKind.Object) {
					if (zp.TryGetProperty("speed", out var zsp) && zsp.ValueKind == JsonValueKind.Number && double.IsFinite(zsp.GetDouble())) z.Speed = Math.Clamp(zsp.GetDouble(), PresetCodec.SpeedR.Item1, PresetCodec.SpeedR.Item2);
					if (zp.TryGetProperty("tint", out var zt) && zt.ValueKind == JsonValueKind.String) z.Tint = PresetCodec.NormHex(zt.GetString());
					z.ReadPalette(zp);
					z.Dual = ZoneDual.Parse(zp);
					z.Fit = ZoneCore.NormFit(zp.TryGetProperty("fit", out var zft) && zft.ValueKind == JsonValueKind.String ? zft.GetString() : null);
				}
				if (zo.TryGetProperty("keys", out var ks) && ks.ValueKind == JsonValueKind.Array)
					foreach (var k in ks.EnumerateArray()) { var id = KeyId.From(k); if (id != null && seen.Add(id.Value)) z.Keys.Add(id.Value); }
				// The fallback number counts kept zones, not original array positions.
				if (z.Name.Length == 0) z.Name = $"第 {d.Zones.Count + 1} 块";
				// Only kept zones get a map entry. Overlay conditions pointing at a dropped or
				// skipped zone find no match and disappear.
				map[src] = d.Zones.Count;
				d.Zones.Add(z);
			}
		// 再来一个灯的区域条件：原下标 → 解析后下标
		if (v.Value.TryGetProperty("overlay", out var dov)) d.Overlay = ZoneOverlay.Parse(dov, map);
		if (v.Value.TryGetProperty("rest", out var rs) && rs.ValueKind == JsonValueKind.Object) {
			if (rs.TryGetProperty("mode", out var m) && m.ValueKind == JsonValueKind.String && Rests.Contains(m.GetString())) d.Rest = m.GetString();
			// A colour that does not normalise falls back to black instead of keeping the previous
			// value.
			if (rs.TryGetProperty("color", out var c) && c.ValueKind == JsonValueKind.String) d.RestColor = PresetCodec.NormHex(c.GetString()) ?? "#000000";
		}
		return d;
	}

	/// <summary>
	/// Keys are sorted here, so the summary ignores key order. SameAs adds the order check.
	/// </summary>
	public string Summary => Name + "{" + string.Join(";", Zones.Select(z => $"{z.Name}:{z.Effect}@{z.Speed.ToString("0.000", CultureInfo.InvariantCulture)}{z.Tint ?? ""}{ZonePalette.Summary(z.Palette)}{(z.Spatial ? "~" + z.PaletteMode : "")}{(z.Palette.Count >= 2 && z.PaletteReverse ? "~reverse" : "")}{(z.Fit == "board" ? "" : "~" + z.Fit)}{(z.Dual != null ? $"~dual:{z.Dual.Preset}/{z.Dual.Top}/{z.Dual.Bot}" : "")}[{string.Join(" ", z.Keys.OrderBy(k => k).Select(k => k.Text))}]")) + "}rest=" + Rest + RestColor
			+ (Overlay != null ? "|zov=" + Overlay.Summary : ""); // zov= 前缀防与 zone 段混淆

	// 指纹一致之外，每块键位按原顺序也要一致。
	public bool SameAs(CustomDef o) => o != null
		&& Summary == o.Summary
		&& Zones.Select(z => string.Join(",", z.Keys.Select(k => k.Text)))
			.SequenceEqual(o.Zones.Select(z => string.Join(",", z.Keys.Select(k => k.Text))));

	// 只看内容，名字不算。
	public bool SameContent(CustomDef o) => o != null && Summary[Name.Length..] == o.Summary[o.Name.Length..];
}

static class PresetSync {
	// 定义改名：仍用旧名、内容一样的方案跟着改名。
	public static bool CustomRenamed(List<PelderaPreset> ps, string old, CustomDef c) {
		bool changed = false;
		// A rename to the same name changes nothing and reports false.
		if (old == c.Name) return false;
		foreach (var p in ps) {
			// Only presets whose embedded copy still matches the new content follow the rename.
			// Presets with different content keep the old name.
			if (p.Base.Kind == "custom" && p.Base.Effect == old && p.Custom != null && p.Custom.SameContent(c)) {
				p.Base.Effect = c.Name;
				p.Custom.Name = c.Name;
				changed = true;
			}
		}
		return changed;
	}

	// 找方案对应的定义：先按名且内容一致，再只按内容；方案没带定义时只按名。
	public static string ResolveCustom(PelderaPreset p, IEnumerable<CustomDef> defs) {
		var list = defs.ToList();
		// Without an embedded definition, the name alone decides, and the result may be null.
		if (p.Custom == null) return list.FirstOrDefault(d => d.Name == p.Base.Effect)?.Name;
		var hit = list.FirstOrDefault(d => d.Name == p.Base.Effect && d.SameContent(p.Custom))
			?? list.FirstOrDefault(d => d.SameContent(p.Custom));
		return hit?.Name;
	}
}
}
