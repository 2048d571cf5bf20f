using System;
using System.Drawing;
using System.Windows.Forms;

namespace DeviceBattery;

/// <summary>A pill-shaped button in chip, primary or secondary style:
/// 34px tall, 8px corner radius, outlined only when secondary; color tracks base/hover/pressed.</summary>
internal sealed class FbPill : Button
{
    public enum Kinds { Chip, Primary, Secondary }
    private readonly Kinds kind;
    private bool hover;
    private bool down;
    private bool selected;

    /// <summary>True paints the accent.</summary>
    public bool Selected { get => selected; set { if (selected == value) return; selected = value; Invalidate(); } }

    private float S => this.DeviceDpi / 96f;   // CSS pixels → device pixels at this DPI

    public FbPill(Kinds k, string text)
    {
        kind = k;
        Text = text;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
        BackColor = FbColors.Bg;
        Cursor = Cursors.Hand;
        if (k == Kinds.Chip) { Height = 34; }
        else { AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; }
    }

    public override Size GetPreferredSize(Size proposed)
    {
        if (kind == Kinds.Chip) return Size;    // chips keep their fixed size
        Size text = TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
        // At 144 DPI S is 1.5, so the pill is at least 132px wide, the text plus 48px of padding,
        // and 51px tall.
        return new Size(Math.Max((int)Math.Round(88f * S), text.Width + (int)Math.Round(32f * S)), (int)Math.Round(34f * S));
    }

    /// <summary>Height this pill needs in its current width — for single/multi-line text: the fixed
    /// 34px minimum, grown to the wrapped text plus 7px top/bottom padding.</summary>
    public int NeededHeight()
    {
        // This matches the 10px padding on each side that chips use when painted.
        int mainW = Width - (int)Math.Round(20f * S);
        int box = (int)Math.Round(34f * S);
        // Before the width is laid out there is nothing to wrap, so the 34px minimum is returned.
        if (mainW <= 0) return box;
        Size text = TextRenderer.MeasureText(Text, Font, new Size(mainW, int.MaxValue), TextFormatFlags.NoPadding | TextFormatFlags.WordBreak);
        // 14px covers the 7px padding top and bottom. At 96 DPI, 40px of text gives 54.
        return Math.Max(box, text.Height + (int)Math.Round(14f * S));
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears the pressed look, so dragging off the pill does not leave it stuck down.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { hover = down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { down = true; Invalidate(); } base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }   // focus ring on keyboard arrival
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        float s = S;
        g.Clear(Parent?.BackColor ?? FbColors.Bg);   // pill corners show the page's bg
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        bool primary = kind == Kinds.Primary || selected;   // a selected chip shares the primary's colors
        Color fill, ink;
        if (primary)
        {
            fill = !Enabled ? FbColors.AccentOff : down ? FbColors.AccentDown : hover ? FbColors.AccentHover : FbColors.Accent;
            ink = Enabled ? Color.White : FbColors.AccentOffInk;
        }
        else
        {
            // A resting secondary pill takes the page background, so only its outline shows.
            fill = kind == Kinds.Secondary && !down && !hover ? FbColors.Bg
                 : down ? FbColors.ChipDown : hover ? FbColors.ChipHover : FbColors.Chip;
            ink = Enabled ? FbColors.Ink : FbColors.Mute;
        }
        // The half-pixel inset puts a 1px outline on pixel centers, so the edges are not clipped.
        using (var path = FbColors.Round(new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), 8f * s))
        {
            using (var b = new SolidBrush(fill)) g.FillPath(b, path);
            if (kind == Kinds.Secondary) using (var pen = new Pen(FbColors.Line, 1f)) g.DrawPath(pen, path);
        }
        // keyboard focus: a ring following the pill's rounded shape, white inside accent pills.
        if (Focused && ShowFocusCues)
        {
            // The ring is inset 2.5px into accent pills so the white stroke sits inside the fill.
            // Elsewhere it is inset by half the pen plus 0.5 so it stays within bounds; at 96 DPI
            // that is 1.5.
            float w = 2f * s, off = primary ? 2.5f * s : w / 2f + 0.5f;
            // The radius shrinks by the inset so the ring stays concentric with the pill, but
            // never below 2px.
            using (var path = FbColors.Round(new RectangleF(off, off, Width - 2f * off, Height - 2f * off), Math.Max(2f, 8f * s - off)))
            using (var pen = new Pen(primary ? Color.White : FbColors.Accent, w)) g.DrawPath(pen, path);
        }
        int padX = (int)Math.Round((kind == Kinds.Chip ? 10 : 16) * s);
        var flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding
              | (kind == Kinds.Chip ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine);
        // Passing the fill as the back color lets the text blend against the pill rather than the
        // control's BackColor.
        TextRenderer.DrawText(g, Text, Font, new Rectangle(padX, 0, Width - 2 * padX, Height), ink, fill, flags);
    }
}

/// <summary>White rounded input with an accent border while focused.
/// Single-line fields hug their text; multiline fields keep a fixed height.</summary>
internal sealed class FbField : Panel
{
    public readonly TextBox Box;

    public FbField(bool multi)
    {
        Box = new TextBox { BorderStyle = BorderStyle.None, Dock = DockStyle.Fill };
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = FbColors.Bg;       // area around the rounded corners
        Cursor = Cursors.IBeam;        // text cursor over the padding too
        Padding = multi ? new Padding(10, 8, 6, 8) : new Padding(10, 7, 10, 7);
        Box.Multiline = multi;
        Box.WordWrap = true;
        Box.BackColor = FbColors.FieldBg;
        Box.ForeColor = FbColors.Ink;
        if (multi) Height = 84;
        // The inner box holds the focus, so the panel repaints on its events to switch the border
        // color.
        Box.GotFocus += (_, _) => Invalidate();
        Box.LostFocus += (_, _) => Invalidate();
        Click += (_, _) => Box.Focus();
        Controls.Add(Box);
    }

    /// <summary>Single-line: grow/shrink to the text box's preferred height + padding, recalculated on
    /// every layout pass. Multiline keeps its fixed height.</summary>
    protected override void OnLayout(LayoutEventArgs e)
    {
        if (!Box.Multiline)
        {
            // With the 7px top and bottom padding, a 23px box gives a 37px field.
            int wanted = Box.PreferredHeight + Padding.Vertical;
            // Height is only set when it changes, because each change triggers another layout
            // pass.
            if (Height != wanted) Height = wanted;
        }
        // The height is settled before base layout, so the docked box fills the final size.
        base.OnLayout(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        float s = this.DeviceDpi / 96f;
        g.Clear(Parent?.BackColor ?? FbColors.Bg);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        bool focused = Box.Focused;
        float w = focused ? 1.5f * s : 1f, off = w / 2f;
        using (var path = FbColors.Round(new RectangleF(off, off, Width - 2f * off, Height - 2f * off), 8f * s))
        using (var b = new SolidBrush(FbColors.FieldBg)) g.FillPath(b, path);
        using var pen = new Pen(focused ? FbColors.Accent : FbColors.Line, w);
        using var path2 = FbColors.Round(new RectangleF(off, off, Width - 2f * off, Height - 2f * off), 8f * s);
        g.DrawPath(pen, path2);
    }
}
