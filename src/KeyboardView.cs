/*
 * A WinForms control that scales a key layout to fit and paints each key with its slot's RGB from
 * a flat byte frame. Setting Keys repaints the control, but setting Colors alone does not trigger
 * a repaint.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DeviceBattery;

/// <summary>
/// 灯光窗口里的键盘预览：按键位表画出各键，每键填上帧里它那个槽位的颜色(RGB 各一字节，下标 = slot × 3)。
/// 没有颜色(或槽位超出帧长)的键画成底色。
/// </summary>
sealed class KeyboardView : Control
{
	public KeySlot[] Keys { get => keys; set { keys = value ?? []; Invalidate(); } }
	/// <summary>当前帧；设为 null 时按空帧画。</summary>
	public byte[] Colors { get => colors; set => colors = value ?? []; }
	private KeySlot[] keys = [];
	private byte[] colors = [];

	public KeyboardView()
	{ SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true); SetStyle(ControlStyles.Selectable, false); TabStop = false; }

	/// <summary>键位在控件内等比缩放并居中，四周各留 2px。</summary>
	private (float sc, PointF off) Layout()
	{
		// Zero-size keys are ignored both for the bounds and when painting.
		var real = keys.Where(k => k.Rect.Width > 0 && k.Rect.Height > 0).ToArray();
		if (real.Length == 0) return (1f, PointF.Empty);
		var b = real.Select(k => k.Rect).Aggregate(RectangleF.Union);
		// Subtracting 4 leaves the 2 px margin on each side. For example, a 200×60 control with
		// 100×20 bounds gets min(1.96, 2.8) = 1.96.
		float sc = Math.Min((Width - 4) / b.Width, (Height - 4) / b.Height);
		return (sc, new PointF((Width - b.Width * sc) / 2 - b.Left * sc, (Height - b.Height * sc) / 2 - b.Top * sc));
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		var g = e.Graphics;
		g.SmoothingMode = SmoothingMode.AntiAlias;
		g.Clear(Theme.Panel);
		var (sc, off) = Layout();
		using var pen = new Pen(Theme.LineSolid);
		using var idle = new SolidBrush(Theme.Panel2);
		// The frame is read once into a local, so one paint never mixes two frames.
		var c = colors;
		foreach (var k in keys)
		{
			if (k.Rect.Width <= 0 || k.Rect.Height <= 0) continue;
			var r = new RectangleF(off.X + k.Rect.Left * sc, off.Y + k.Rect.Top * sc, k.Rect.Width * sc, k.Rect.Height * sc);
			r.Inflate(-1.5f, -1.5f);
			int i = k.Slot * 3;
			// Slot 5 needs bytes 15–17, so the frame must be at least 18 bytes long.
			if (k.Slot >= 0 && i + 2 < c.Length)
			{
				using var fill = new SolidBrush(Color.FromArgb(c[i], c[i + 1], c[i + 2]));
				g.FillRectangle(fill, r);
			}
			else g.FillRectangle(idle, r);
			g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
		}
	}
}
