using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DeviceBattery;

/// <summary>更新记录详情。RichTextBox 会给整块文字铺一层矩形底色,和卡片对不上;
/// 这里用 Panel 自己画,卡片什么底色,它就什么底色。每条更新说明一行,
/// 有关键字的前面画小标签,没有的前面画一个圆点。</summary>
internal sealed class UpdNotes:Panel
{
    [DllImport("uxtheme.dll",CharSet=CharSet.Unicode)]
    private static extern int SetWindowTheme(nint h,string app,string id);
    // 滚动区滚动条走资源管理器深色配色。
    private UpdateCore.LogItem item=null!;
    private float S=>this.DeviceDpi/96f;
    private const TextFormatFlags Flags=TextFormatFlags.NoPadding|TextFormatFlags.SingleLine;
    private const TextFormatFlags TWrap=TextFormatFlags.NoPadding|TextFormatFlags.WordBreak;
    // 换行布局缓存。
    private readonly List<(string Tag,string Tint,string Text,Rectangle Badge,Rectangle Box)> rows=new();
    private int laidW=-1;     // 上次 Relayout 时的客户区宽度

    public UpdNotes()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint|ControlStyles.UserPaint
            |ControlStyles.OptimizedDoubleBuffer|ControlStyles.ResizeRedraw,true);
        AutoScroll=true;
        BackColor=UpdCard.CardBg;
        HandleCreated+=(_,_)=>{if(Theme.Dark)try{SetWindowTheme(Handle,"DarkMode_Explorer",null);}catch{}};
    }

    /// <summary>
    /// Resets laidW so new notes are laid out even when the width is unchanged, then scrolls back
    /// to the top.
    /// </summary>
    public void Set(UpdateCore.LogItem it){item=it;laidW=-1;Relayout();AutoScrollPosition=Point.Empty;Invalidate();}

    protected override void OnResize(EventArgs e){base.OnResize(e);Relayout();}
    private Font TagFont=>L10n.UiFont(8f,FontStyle.Bold);
    private static Size TagSize(string t,Font f,float s)
    {
        Size m=TextRenderer.MeasureText(t,f,Size.Empty,Flags);
        // Example at s=1.25: text measuring 30x14 gives a 45x19 tag.
        return new(m.Width+(int)(12*s),m.Height+(int)(4*s));
    }

    private void Relayout()
    {
        if(item==null)return;
        int w=ClientSize.Width;
        // Runs only when the width changed. Clearing laidW to -1 forces a new layout at the same
        // width.
        if(w<=0||w==laidW)return;
        laidW=w;
        rows.Clear();
        float s=S;
        // 标签列按内容宽的最大值定,正文列从它右边开始;窄窗时正文给最小宽。
        using var tagF=TagFont;
        var tagged=item.Notes.Select(UpdateCore.NoteTag).ToList();
        int col=tagged.Where(p=>p.Item1!="").Select(p=>TagSize(L10n.L(p.Item1),tagF,s).Width)
            .DefaultIfEmpty((int)(12*s)).Max();
        int gap=(int)(8*s);
        // Example at s=1: w=300 and col=50 give 300-50-8-14=228. The text never gets narrower than
        // 40 px.
        int textW=Math.Max(40,w-col-gap-(int)(14*s));
        int y=(int)(2*s);
        foreach(var (tag,tint,text) in tagged)
        {
            int th=TextRenderer.MeasureText(text,Font,new Size(textW,int.MaxValue),TWrap).Height;
            string label=tag==""?"":L10n.L(tag);
            Size tsz=label==""?new((int)(12*s),th):TagSize(label,tagF,s);
            rows.Add((label,tint,text,new Rectangle(0,y,tsz.Width,tsz.Height),
                new Rectangle(col+gap,y+(label==""?0:(int)(1.5f*s)),textW,th)));
            // Each row advances by the taller of text and tag, plus a 9*s gap.
            y+=Math.Max(th,tsz.Height)+(int)(9*s);
        }
        // Width 0 keeps a horizontal scrollbar from appearing. Only the height sets the scroll
        // range.
        AutoScrollMinSize=new Size(0,y);
        // 出现纵向滚动条会从宽里让出一块,已排的换行随即不对,按新宽度再排一轮。
        if(ClientSize.Width!=w){laidW=-1;Relayout();}
    }

    /// <summary>关键字小标签:浅底+实色字。</summary>
    public static void DrawTag(Graphics g,string text,Color tint,Color bg,int x,int midY,float s)
    {
        using var tagF=L10n.UiFont(8f,FontStyle.Bold);
        var sz=TagSize(text,tagF,s);
        var r=new RectangleF(x,midY-sz.Height/2f,sz.Width,sz.Height);
        var fill=UpdateForm.Mix(tint,bg,0.16f);
        using(var path=FbColors.Round(r,4*s))using(var pen=new SolidBrush(fill))g.FillPath(pen,path);
        // The pill fill is passed as the text background, so the glyph edges blend into the tag
        // and not the card.
        TextRenderer.DrawText(g,text,tagF,Rectangle.Round(r),tint,fill,
            Flags|TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g=e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode=SmoothingMode.AntiAlias;
        if(item==null)return;
        float s=S;
        int off=AutoScrollPosition.Y;                 // 负值
        if(item.Notes.Length==0)
        {
            TextRenderer.DrawText(g,L10n.L("这个版本没有写更新说明"),Font,
                new Point(0,(int)(2*s)),FbColors.Mute,BackColor,TextFormatFlags.NoPadding);
            return;
        }
        foreach(var row in rows)
        {
            var r=row.Box;                           // 可见性按正文行框算
            r.Offset(0,off);
            if(r.Bottom<0||r.Top>Height)continue;    // 离开可视区不画
            if(row.Tag!="")DrawTag(g,row.Tag,UpdateForm.Tint(row.Tint),BackColor,
                row.Badge.X,row.Badge.Y+off+row.Badge.Height/2,s);
            else using(var pen=new SolidBrush(FbColors.Mute))      // 没标签的说明,前面点一个圆点
            {
                float d=4*s;
                // Centres the dot on the first text line, not on the whole wrapped block.
                g.FillEllipse(pen,row.Badge.X+2*s,r.Y+Font.Height/2f-d/2,d,d);
            }
            TextRenderer.DrawText(g,row.Text,Font,r,FbColors.Ink,BackColor,TWrap);
        }
    }

    /// <summary>
    /// Rows are painted at offsets taken from AutoScrollPosition, so the whole client area is
    /// redrawn after every scroll or wheel step.
    /// </summary>
    protected override void OnScroll(ScrollEventArgs se){base.OnScroll(se);Invalidate();}
    protected override void OnMouseWheel(MouseEventArgs e){base.OnMouseWheel(e);Invalidate();}
}
