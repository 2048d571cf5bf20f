using System.Drawing.Drawing2D;
using System.Windows.Forms;
using HidSharp;

namespace DeviceBattery;
/// <summary>
/// 键盘键位校准拾取器：按键位表画出各键，左键点选一个键即触发 <see cref="Picked"/>。
/// </summary>
sealed class CalibKeyPicker : Control
{
	/// <summary>盘面键位；设为 null 时换成空表。控件自身不改 List。</summary>
	public List<CalibPickKey> KeyList { get => keys; set { keys = value ?? new(); Invalidate(); } }
	public event Action<CalibPickKey> Picked;
	/// <summary>某键是否已被分配——已分配的键以选中色填充。</summary>
	public Func<CalibPickKey, bool> IsAssigned = _ => false;
	private List<CalibPickKey> keys = new();
	private int hover = -1;
	public CalibKeyPicker()
	{ SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true); SetStyle(ControlStyles.Selectable, false); TabStop = false; Cursor = Cursors.Hand; }
	/// <summary>键位在控件内的整体变换：等比缩放并居中，四周各留 2px。</summary>
	private (float sc, PointF off) Layout()
	{
		if (keys.Count == 0) return (1f, PointF.Empty);
		var bounds = keys.Select(k => k.Rect).Aggregate(RectangleF.Union);
		// A zero-area union would divide by zero.
		if (bounds.Width <= 0 || bounds.Height <= 0) return (1f, PointF.Empty);
		// Example: a width of 404 px and a board 20 units wide give 20 px per unit.
		float sc = Math.Min((Width - 4) / bounds.Width, (Height - 4) / bounds.Height);
		return (sc, new PointF((Width - bounds.Width * sc) / 2 - bounds.Left * sc,
			(Height - bounds.Height * sc) / 2 - bounds.Top * sc));
	}
	/// <summary>某键在控件坐标中的框，四边各内缩 1.5px。</summary>
	private RectangleF Frame(CalibPickKey k, float sc, PointF off)
	{
		var r = new RectangleF(off.X + k.Rect.Left * sc, off.Y + k.Rect.Top * sc, k.Rect.Width * sc, k.Rect.Height * sc);
		r.Inflate(-1.5f, -1.5f); return r;
	}
	protected override void OnPaint(PaintEventArgs e)
	{
		var g = e.Graphics;
		g.SmoothingMode = SmoothingMode.AntiAlias;
		g.Clear(Theme.Panel);
		var (sc, off) = Layout();
		// Example: at sc 30 the size is 6.6. The size is always held between 6.5 and 9.
		using var font = new Font(Font.FontFamily, Math.Clamp(sc * 0.22f, 6.5f, 9));
		using var pen = new Pen(Theme.LineSolid);
		using var hov = new Pen(Color.FromArgb(0, 120, 215), 2);
		using var frame = new SolidBrush(Theme.Panel2);
		using var chosen = new SolidBrush(Theme.Sel);
		using var ink = new SolidBrush(Theme.Ink);
		using var mute = new SolidBrush(Theme.Mute);
		var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.None, FormatFlags = StringFormatFlags.NoWrap };
		for (int i = 0; i < keys.Count; i++)
		{
			var c = keys[i]; var r = Frame(c, sc, off);
			bool assigned = IsAssigned(c);
			g.FillRectangle(assigned ? chosen : frame, r);
			g.DrawRectangle(i == hover ? hov : pen, r.X, r.Y, r.Width, r.Height);
			string name = c.Name;
			// If the label is too wide, only its last word is kept.
			if (g.MeasureString(name, font).Width > r.Width - 2)
			{ int sp2 = name.LastIndexOf(' '); if (sp2 > 0) name = name[(sp2 + 1)..]; }
			g.DrawString(name, font, assigned ? ink : mute, r, sf);
		}
	}
	private int IndexAt(Point p)
	{
		var (sc, off) = Layout();
		for (int i = 0; i < keys.Count; i++)
			if (Frame(keys[i], sc, off).Contains(p)) return i;
		return -1;
	}
	protected override void OnMouseMove(MouseEventArgs e)
	{ int i = IndexAt(e.Location); if (i != hover) { hover = i; Invalidate(); } base.OnMouseMove(e); }
	protected override void OnMouseLeave(EventArgs e) { hover = -1; Invalidate(); base.OnMouseLeave(e); }
	protected override void OnMouseClick(MouseEventArgs e)
	{
		base.OnMouseClick(e);
		if (e.Button != MouseButtons.Left) return;
		int i = IndexAt(e.Location);
		// Repaints after the handler runs, so any assignment change shows up.
		if (i >= 0) { Picked?.Invoke(keys[i]); Invalidate(); }
	}
}
/// <summary>
/// 键盘原始输入的登记路由：按优先级把键盘输入登记到校准窗、重映射窗或常规窗。
/// 不依赖窗体与硬件，登记动作由委托注入。
/// </summary>
internal sealed class KeyboardInputRoute(nint normal, Func<nint, int, bool> register)
{
	private nint remap;
	private volatile nint calibration, receiver;
	private int epoch;
	// RawInput 登记标志（RIDEV_INPUTSINK、RIDEV_NOLEGACY、RIDEV_NOHOTKEYS、RIDEV_DEVNOTIFY）。
	internal const int InputSink = 0x100, NoLegacy = 0x30, NoHotKeys = 0x200, DeviceNotify = 0x2000;
	public nint Calibration => calibration;
	public int Epoch => Volatile.Read(ref epoch);
	/// <summary>
	/// 校准进行中且 <paramref name="window"/> 是当前接收者时返回当前代际，否则返回 -1。
	/// </summary>
	public int CalibrationEpochFor(nint window)
	{
		// This lock-free read of the volatile field is only a fast exit. The result is checked
		// again under the lock.
		if (calibration == 0) return -1;
		lock (gate) return calibration != 0 && window == receiver ? epoch : -1;
	}
	private readonly object gate = new();
	/// <summary>
	/// 依次尝试登记校准窗、重映射窗、常规窗；返回实际接收输入的窗口，全部失败为 0。
	/// 调用方须持有 <see cref="gate"/>。
	/// </summary>
	private nint RegisterCurrent()
	{
		// The calibration window has priority. It takes keys with legacy messages and hotkeys
		// suppressed, then the remap window, then the normal window.
		if (calibration != 0 && register(calibration, InputSink | NoLegacy | NoHotKeys)) return receiver = calibration;
		if (remap != 0 && register(remap, InputSink | DeviceNotify)) return receiver = remap;
		// When every registration fails, receiver becomes 0, so CalibrationEpochFor returns -1.
		return receiver = register(normal, InputSink) ? normal : 0;
	}
	public bool Refresh() { lock (gate) return RegisterCurrent() != 0; }
	public bool SetRemap(nint target)
	{ lock (gate) { remap = target; var h = RegisterCurrent(); return h == remap || (h != 0 && h == calibration); } }
	public bool RemoveRemap(nint target)
	{ lock (gate) { if (remap != target) return false; remap = 0; RegisterCurrent(); return true; } }
	public bool BeginCalibration(nint target)
	{ lock (gate) { calibration = target; Interlocked.Increment(ref epoch); return RegisterCurrent() == target; } }
	public void EndCalibration(nint target)
	{ lock (gate) { if (calibration != target) return; calibration = 0; Interlocked.Increment(ref epoch); RegisterCurrent(); } }
}
/// <summary>
/// 顺序校准的状态与规则——与窗体脱钩，可单测。
/// 逐格记录按键码，跳过空白格；间隔小于 <see cref="MacroGap"/> 秒的连续按键视为宏连击，
/// 撤销上一次记下的格。</summary>
internal sealed class CalibrationSteps(int count)
{
	public readonly int Count = count;
	public const double MacroGap = 0.12;
	public int First, Slot;
	public readonly Dictionary<int, int> Map = new();
	public readonly Stack<int> History = new();
	public readonly HashSet<int> Blank = new();
	/// <summary>手动指派的格及其键名。</summary>
	public readonly Dictionary<int, string> Manual = new();
	/// <summary>最近一次由 <see cref="Press"/> 记下的格，宏连击时据此撤销。</summary>
	private int? lastKeySlot;
	/// <summary>
	/// Starting at negative infinity means the first press is never a macro.
	/// </summary>
	private double lastPressAt = double.NegativeInfinity, macroUntil = double.NegativeInfinity;
	/// <summary>可在多格重复出现的按键码（HID 用法：空格、回车、退格、Tab、反斜杠、大写锁定、左右 Ctrl/Shift）。</summary>
	public static readonly HashSet<int> LongKeys = [44, 40, 42, 43, 49, 57, 225, 229, 224, 228];
	public int Owner(int code)
	{
		// Codes of 0 or below are never owned. A code held by several slots belongs to the lowest
		// one.
		if (code <= 0 || !Map.Any(kv => kv.Value == code)) return -1;
		return Map.Where(kv => kv.Value == code).Min(kv => kv.Key);
	}
	/// <summary>该按键（无键码时按键名）是否已记在某一格。</summary>
	public bool Assigned(int code, string name) => code <= 0 ? Manual.ContainsValue(name) : Map.ContainsValue(code);
	/// <summary>记下当前格的读数：0 表示该格不留键码；之后前移并跳过空白格。</summary>
	public void Record(int code, string manual = null)
	{
		if (Slot >= Count) return;
		// 0 removes the slot's entry. Assign passes -1 instead, which keeps an entry that Owner
		// ignores.
		if (code != 0) Map[Slot] = code; else Map.Remove(Slot);
		if (manual != null) Manual[Slot] = manual; else Manual.Remove(Slot);
		History.Push(Slot);
		Slot++;
		while (Blank.Contains(Slot)) Slot++;
		lastKeySlot = null;
	}
	/// <summary>
	/// 处理一次按键：宏连击撤销上一格；未就绪返回 Wait；按键码已占别的格（长键除外）
	/// 返回 Already 与那一格；否则记入当前格。</summary>
	public Outcome Press(int code, double t, bool ready = true)
	{
		// Once every slot is filled, presses return Done and leave the macro timing alone.
		if (Slot >= Count) return new(Kind.Done);
		// A press is a macro repeat if it comes under 0.12 s after the previous press, e.g.
		// presses at 1.00 s and 1.08 s. Each macro press moves the window to t + 0.12.
		bool macro = t - lastPressAt < MacroGap || t < macroUntil;
		// The timestamp updates even for presses that end up as Wait or Already, so those still
		// count toward spotting a repeat.
		lastPressAt = t;
		if (macro)
		{
			macroUntil = t + MacroGap;
			int undone = -1;
			// Undo happens only when the last Press-recorded slot is still on top of History.
			// Record and Back clear lastKeySlot, so one burst undoes at most one slot.
			if (lastKeySlot is { } ly && History.Count > 0 && History.Peek() == ly)
			{ History.Pop(); Map.Remove(ly); Manual.Remove(ly); Slot = ly; undone = ly; }
			lastKeySlot = null;
			return new(Kind.Macro, undone);
		}
		if (!ready)
		{
			return new(Kind.Wait);
		}
		int existing = Owner(code);
		if (existing >= 0 && !LongKeys.Contains(code))
			return new(Kind.Already, At: existing);
		int host = Slot;
		Record(code);                              // 可能是 0：无感应的这一格留空白
		lastKeySlot = host;
		return new(Kind.Recorded);
	}
	/// <summary>
	/// 把按键指派给当前格。若同一按键码（长键除外）已占另一格，先清除那一格；
	/// 返回被清除的旧格，没有则为 -1。
	/// </summary>
	public int Assign(int code, string name)
	{
		int displaced = -1;
		if (code > 0 && !LongKeys.Contains(code))
		{
			int old = Owner(code);
			if (old >= 0) { Map.Remove(old); Manual.Remove(old); displaced = old; }
		}
		// Keys without a code are stored as -1, not 0, so the slot keeps a Map entry.
		Record(code > 0 ? code : -1, name);
		return displaced;
	}
	/// <summary>退回最近记下的一格并清除其读数。</summary>
	public bool Back()
	{
		if (History.Count == 0) return false;
		int s = History.Pop();
		Slot = s; Map.Remove(s); Manual.Remove(s); lastKeySlot = null;
		return true;
	}
	public readonly record struct Outcome(Kind Kind, int At = -1);
	public enum Kind { Recorded, Already, Macro, Wait, Done }
}
/// <summary>
/// 校准中的原始按键去重：按住不放的重复按下返回 Repeat；新按下时依灯是否就绪
/// 返回 Accept 或 WaitForLight。
/// </summary>
internal sealed class CalibrationPresses
{
	private readonly HashSet<int> held = new();
	public enum Result { Repeat, WaitForLight, Accept }
	public Result Press(int usage, bool ready)
	{
		// Add fails while the key is still held, which filters out auto-repeat until Release.
		if (!held.Add(usage)) return Result.Repeat;
		return ready ? Result.Accept : Result.WaitForLight;
	}
	public void Release(int usage) => held.Remove(usage);
	public void Reset() => held.Clear();
}
/// <summary>校准拾取器上的一个键：名称、按键码与键位矩形。</summary>
internal readonly record struct CalibPickKey(string Name, int Code, RectangleF Rect)
{
	/// <summary>
	/// 由键位表生成拾取键：丢掉无面积的键，按键码（无码时按名称）去重；
	/// 表里没有无码的 Fn 键时，在整盘右下角外侧补一个 1u 的 Fn。
	/// </summary>
	public static List<CalibPickKey> From(IEnumerable<KeySlot> slots)
	{
		var seen = new HashSet<string>();
		var list = new List<CalibPickKey>();
		foreach (var s in slots ?? [])
		{
			if (s.Rect.Width <= 0 || s.Rect.Height <= 0) continue;
			// The prefixes keep codes and names apart. Code 44 becomes "c44", and a name like "44"
			// becomes "n44".
			string id = s.Code > 0 ? "c" + s.Code : "n" + s.Name;
			if (!seen.Add(id)) continue;
			list.Add(new(s.Name, s.Code, s.Rect));
		}
		if (list.Count > 0 && !list.Any(k => k.Code <= 0 && k.Name.StartsWith("fn", StringComparison.OrdinalIgnoreCase)))
		{
			var span = list.Select(k => k.Rect).Aggregate(RectangleF.Union);
			float unit = list.Min(k => k.Rect.Height);
			// Example: with a unit of 1 and the board spanning right 15, bottom 6, Fn sits at
			// (15.25, 5) with size 1×1.
			list.Add(new("Fn", 0, new(span.Right + unit * .25f, span.Bottom - unit, unit, unit)));
		}
		return list;
	}
}
/// <summary>
/// Cherry 键盘的灯光帧：128 灯 × RGB。
/// </summary>
static class Cherry20Frame
{
	/// <summary>
	/// 按型号（PID）列出的成对灯位：帧里 hide 位复制 show 位的颜色。
	/// </summary>
	public const int Bytes = 128 * 3;
	public static readonly Dictionary<int, (int hide, int show)[]> Twins = new() { [121] = [(23, 91)] };
	public static byte[] Build(byte[] rgb, int pid)
	{
		var f = new byte[Bytes];
		// A short rgb leaves the remaining lights black. Anything past 384 bytes is dropped.
		Array.Copy(rgb, f, Math.Min(Bytes, rgb.Length));
		if (Twins.TryGetValue(pid, out var pairs))
			foreach (var (hide, show) in pairs)
			{
				// A pair is used only if both lights fit in the frame. (23, 91) needs 92 × 3 = 276
				// ≤ 384 bytes.
				if ((Math.Max(hide, show) + 1) * 3 > Bytes) continue;
				for (int k = 0; k < 3; k++) f[hide * 3 + k] = f[show * 3 + k];
			}
		return f;
	}
}
/// <summary>
/// Cherry 键盘（VID 0x046A）的型号表、设备查找与灯光板登记。
/// </summary>
static class Cherry20
{
	public const int Vid = 0x046A;
	public static HidDevice Find(int pid)
	{
		// Unknown PIDs return null without scanning HID.
		if (!Array.Exists(Models, m => m.Pid == pid) && !EvisionV2Generic.CherryPids.Contains(pid)) return null;
		return HidFind.Find(Vid, pid, 0xFF1C0092u, null, 4, null);
	}
	private static bool Present(int pid)
	{
		// Any failure while probing counts as absent.
		try { return HidFind.Present(Vid, pid) && Find(pid) is not null; }
		catch { return false; }
	}
	public static readonly (int Pid, string Id, string Title, string Map)[] Models =
	[
		(196, "cherry-mx20s", "MX BOARD 2.0S", "cherry20s_map.json"),
		(229, "cherry-mx82", "CHERRY MX 8.2 TKL · 测试", "cherry_mx82_map.json"),
		(450, "cherry-mx82-xaga", "CHERRY MX 8.2 TKL XAGA · 测试", "cherry_mx82_map.json"),
		(121, "cherry-mx30s", "CHERRY MX BOARD 3.0S RGB · 测试", "cherry30s_map.json"),
	];
	public static readonly Board[] Boards = Array.ConvertAll(Models, m => new Board
	{
		Id = m.Id,
		Title = m.Title,
		P = "lights." + m.Id + ".",
		DeviceTag = $"VID_046A&PID_{m.Pid:X4}",
		Keys = UnitMap.Load(m.Map).Item1,
		Leds = 128,
		MakeLink = () => new Cherry20Link(m.Pid),
		Present = () => Present(m.Pid),
	});
}
