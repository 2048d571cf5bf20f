using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

/// <summary>用户设定的灯光帧率上限(0 = 不限)。</summary>
internal static class FpsCap
{
	// 0(不限)之后是 60 到 5,每档差 5
	public static readonly int[] Choices = new[] { 0 }.Concat(Enumerable.Range(1, 12).Select(i => 65 - i * 5)).ToArray();

	/// <summary>
	/// Keys include the settings prefix with its trailing dot, so Key gives
	/// "lights.gravastar-k98.fpsCap".
	/// </summary>
	private static readonly Dictionary<string, int> defaults = new() { ["lights.gravastar-k98."] = 12 };

	public static string Key(string p) => p + "fpsCap";

	/// <summary>该设备的推荐上限,没有时为 0</summary>
	public static int Default(string? p) => p != null && defaults.TryGetValue(p, out var d) ? d : 0;

	/// <summary>用户没设过时:打字窗口活动时用推荐值,否则不限</summary>
	public static int Get(string p)
		=> Settings.Has(Key(p)) ? Clamp(Settings.Int(Key(p))) : TypingYieldWindow.Active("gravastar-k98") ? Default(p) : 0;
	public static void Set(string p, int v) => Settings.Set(Key(p), Clamp(v));

	/// <summary>下拉选项;推荐值不在列表里时按从高到低插进去</summary>
	public static int[] ChoicesFor(string? p)
	{
		int d = Default(p);
		// Example: default 12 is not in the list, so it gives 0, 60, …, 15, 12, 10, 5.
		return d <= 0 || Choices.Contains(d) ? Choices : Choices.Take(1).Concat(Choices.Skip(1).Append(d).OrderByDescending(x => x)).ToArray();
	}

	/// <summary>
	/// 0 or below means unlimited; otherwise 5..240, e.g. 3 → 5 and 300 → 240.
	/// </summary>
	public static int Clamp(int v) => v <= 0 ? 0 : Math.Clamp(v, 5, 240);

	/// <summary>两帧之间的最小间隔(毫秒):取节能间隔、场景间隔和用户上限对应间隔中最大者</summary>
	public static long GapMs(long eco, long scene, int user)
	{
		int u = Clamp(user);
		// Example: a user cap of 30 gives 33 ms, used only if larger than the eco and scene gaps.
		return Math.Max(Math.Max(eco, scene), u > 0 ? (long)Math.Round(1000.0 / u) : 0);
	}

	/// <summary>要显示的有效上限;没有上限或硬件上限更低时为 0</summary>
	public static int Shown(int user, long sceneMs, int hw)
	{
		int cap = Clamp(user) > 0 ? Clamp(user) : int.MaxValue;
		if (sceneMs > 0) cap = Math.Min(cap, (int)Math.Round(1000.0 / sceneMs));
		// Example: scene 40 ms gives 25 fps; a hardware limit of 20 is lower, so 0 is shown.
		return cap == int.MaxValue || hw > 0 && hw <= cap ? 0 : cap;
	}
}
