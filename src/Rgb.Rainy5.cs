namespace DeviceBattery;

static class RainyFx {
    public const string DefColor = "#009CFF";
    const double TAU=6.283185307179586;
    public const double REACT_T=1.2;
    public static double Clamp(double x,double a=0,double b=1)=>Math.Min(b,Math.Max(a,x));
    static double Sm(double a,double b,double x){double c=Clamp((x-a)/(b-a));return c*c*(3-2*c);}
    static (double,double,double) Mix((double R,double G,double B) a,(double R,double G,double B) b,double t)=>(a.R+(b.R-a.R)*t,a.G+(b.G-a.G)*t,a.B+(b.B-a.B)*t);
    static double Fract(double x)=>x-Math.Floor(x);
    /// <summary>
    /// Result is always in [0,b); a tiny negative a can round m+b up to exactly b, which is
    /// returned as 0 instead.
    /// </summary>
    public static double Fm(double a,double b){double m=a%b;m=m<0?m+b:m;return m>=b?0:m;}
    static double Hy(double a,double b)=>Math.Sqrt(a*a+b*b);
    static readonly (double,double,double) WHITE=(1,1,1);
    /// <summary>
    /// Clamps to ±1e15 before the cast so it cannot overflow long; NaN and infinities give 0.
    /// </summary>
    static long Fl(double x)=>double.IsFinite(x)?(long)Math.Floor(Math.Max(-1e15,Math.Min(1e15,x))):0;
    /// <summary>
    /// 固定的「随机数」：同样的输入永远得到同一个 0~1 的值。
    /// 用它生成「第 n 个色槽」的随机颜色 —— 所以色彩跟着槽位走。
    /// </summary>
    public static double H(long a,long b=0,long c=0){uint h=(uint)a*2654435761u^(uint)b*2246822519u^(uint)c*3266489917u;h=(h^(h>>16))*0x7feb352d;h=(h^(h>>15))*0x846ca68b;return ((h^(h>>16))&0xffffffffu)/4294967296.0;}
    /// <summary>HSV → RGB（h、s、v 都在 0~1）；h 超出范围会自动绕回圈子。</summary>
    public static (double,double,double) Hsv(double h0,double s0,double v0){
        // Fract of a tiny negative can round to 1, making h exactly 6; the Min keeps that in
        // sector 5.
        double h=Fract(h0)*6,x=Math.Min(5,(int)h),f=h-x,s=Clamp(s0),v=Clamp(v0);
        double p=v*(1-s),q=v*(1-s*f),t=v*(1-s*(1-f));
        return x switch{0=>(v,t,p),1=>(q,v,p),2=>(p,v,t),3=>(p,q,v),4=>(t,p,v),_=>(v,p,q)};
    }
    /// <summary>RGB → HSV（色相 h∈0~1、饱和 s、亮度 v∈0~1）。</summary>
    public static (double h,double s,double v) ToHsv((double R,double G,double B)c){
        double mx=Math.Max(c.R,Math.Max(c.G,c.B)),mn=Math.Min(c.R,Math.Min(c.G,c.B)),d=mx-mn,h=0;
        if(d>0){
            if(mx==c.R)h=(c.G-c.B)/d;
            else if(mx==c.G)h=(c.B-c.R)/d+2;
            else h=(c.R-c.G)/d+4;
            h=Fract(h/6);
        }
        return (h,mx>0?d/mx:0,mx);
    }
    /// <summary>
    /// Zero at ph=0, rising to full by .08, then a slow decay: a sharp leading edge with a fading
    /// tail.
    /// </summary>
    static double Blade(double ph)=>Math.Pow(1-ph,1.3)*Sm(0,.08,ph);
    /// <summary>第 kind 种花样在时刻 t 的取色函数：(u,v,slot) → RGB。</summary>
    public static Func<double,double,long,(double,double,double)> Px(int kind,double t,Geo g,Opt o){switch(kind){
        case 0:{var hw=Math.Max(2.5,g.W*.2);double cyc=g.W+2*hw;
            // The band starts hw left of x0 and sweeps W+2hw every 3.2 s, so it fully enters and
            // leaves. pc changes once per sweep.
            var pos=g.x0-hw+Fm(t*cyc/3.2,cyc);var pc=o.cm.mode==2||o.cm.mode==4?FxCMode.Pick(o.cm,Fl(Math.Floor(t/3.2)),0,31):o.col;
            return (u,a,l)=>{var c=Clamp(1-Math.Abs(u-pos)/hw);var m=c*c*(3-2*c);
                var cc=o.cm.mode==3?FxCMode.Grad(o.col,o.cm.b,(u-g.x0)/g.W)
                    :o.cm.mode!=0?pc
                    :o.mono?o.col
                    :Hsv((u-g.x0)/g.W*.75+t*.06,1,1);
                return Mix(WHITE,cc,m);};}
        case 1:
            return (u,v,l)=>{var ang=Math.Atan2(v-g.cy,u-g.cx)/TAU;var ph=Fract(3*ang-t*.3);
                var c=o.cm.mode==3?FxCMode.Grad(o.col,o.cm.b,Hy(u-g.cx,v-g.cy)/Math.Max(1,.5*Hy(g.W,g.H)))
                    :o.cm.mode!=0?FxCMode.Timed(o.cm,t,(Fl(Math.Floor(3*ang-t*.3))%3+3)%3,41)
                    :o.mono?o.col
                    :Hsv(ang+t*.05,1,1);
                return Mix(WHITE,c,Blade(ph));};
        case 2:{var lam=Math.Max(6,g.W*.55);
            return (u,v,l)=>{double dx=u-g.cx,dy=v-g.cy;var ang=Math.Atan2(dy,dx)/TAU;var r=Hy(dx,dy);
                var ph=Fract(ang+r/lam-t*.3);
                var c=o.cm.mode==3?FxCMode.Grad(o.col,o.cm.b,r/Math.Max(1,.5*Hy(g.W,g.H)))
                    :o.cm.mode!=0?FxCMode.Timed(o.cm,t,0,51)
                    :o.mono?o.col
                    :Hsv(ang+r/lam*.5+t*.05,1,1);
                return Mix(WHITE,c,Blade(ph));};}
        case 3:{var cl=g.x0+g.W*.25;var cr=g.x0+g.W*.75;var q=Math.Max(2,g.W*.25);
            return (u,v,l)=>Hsv(Math.Min(Hy(u-cl,v-g.cy),Hy(u-cr,v-g.cy))/q*.55+t*.25,1,1);}
        case 4:{var cl=g.x0+g.W*.25;var cr=g.x0+g.W*.75;
            // Right half uses a mirrored angle, so the two windmills are mirror images.
            return (u,v,l)=>Hsv((u<g.cx?Math.Atan2(v-g.cy,u-cl):Math.Atan2(v-g.cy,cr-u))/TAU+t*.3,1,1);}
        case 5:
            // Top and bottom halves scroll hue in opposite directions.
            return (u,v,l)=>{var s=v<g.cy?1.0:-1.0;
                return Hsv((u-g.x0)/g.W*.8+Math.Abs(v-g.cy)/g.H*.35+s*t*.18,1,1);};
        default:{
            var hsv=ToHsv(o.col);double bh=hsv.h,bs=hsv.s,bv=hsv.v;bool mono=o.mono;var cm=o.cm;var ca=o.col;
            (double,double,double)Star(long slot,long n){
                double rt=2.2+2.6*RainyFx.H(slot,1);
                // (n-offset)*rt is roughly t, so every slot moves to the next hue about every 10
                // s, in step with its own changes.
                var(sh,ss)=FxCMode.SeqHS(Fl(Math.Floor((n-RainyFx.H(slot,2)*7)*rt/10)),61,cm.tone);
                return Hsv(sh+(RainyFx.H(slot,n,3)-.5)*.06,ss*(.7+.3*RainyFx.H(slot,n,4)),1);}
            (double,double,double)Fr(long slot,long n){
                if(cm.mode==3)return FxCMode.Grad(ca,cm.b,RainyFx.H(slot,n,3));
                if(cm.mode==2)return Star(slot,n);
                if(cm.mode==4)return FxCMode.Pal(cm,Fl(RainyFx.H(slot,n,3)*64));
                return mono?Hsv(bh+(RainyFx.H(slot,n,3)-.5)*.3,bs*(.75+.25*RainyFx.H(slot,n,4)),bv):Hsv(RainyFx.H(slot,n,3),1,1);}
            // Each slot has its own period rt in [2.2,4.8) s and a phase offset of up to 7. isl
            // counts its changes, and the first 12% of each period fades in from the previous
            // colour.
            return (u,v,slot)=>{double rt=2.2+2.6*RainyFx.H(slot,1),ph=t/rt+RainyFx.H(slot,2)*7,ip=Math.Floor(ph);long isl=Fl(ip);
                return Mix(Fr(slot,isl-1),Fr(slot,isl),Sm(0,.12,ph-ip));};}
    }}
    /// <summary>
    /// 按键反应的颜色：amt（0~1）越大，色相偏移越多（最多半圈）；amt≤0 时取原色。
    /// </summary>
    public static (double,double,double)React(double u,double amt,double t,Geo g,Opt o){
        if(o.cm.mode!=0){
            var c=o.cm.mode==3?FxCMode.Grad(o.col,o.cm.b,(u-g.x0)/g.W):FxCMode.Timed(o.cm,t,0,71);
            if(amt<=0)return c;
            var(h,s,v)=ToHsv(c);return Hsv(h+.5*amt,s,v);}
        double bh,bs,bv;
        if(!o.mono){bh=Fract((u-g.x0)/g.W*.5+t*.04);bs=1;bv=1;}
        else (bh,bs,bv)=ToHsv(o.col);
        // Mono with no reaction returns o.col exactly, without a round trip through HSV.
        if(amt<=0)return o.mono?o.col:Hsv(bh,bs,bv);
        return Hsv(bh+.5*amt,bs,bv);
    }
    /// <summary>按键反应衰减：age 跑完 dur 秒 → 0。</summary>
    public static double ReactAmt(double age,double dur)=>Math.Pow(Clamp(1-age/dur),1.5);

    // ───── 花样表 ─────
    public static readonly string[] Names={"常亮浪潮","常亮风车","浓淡漩涡","双虹聚心","双生风车","繁花盛开","星雨慢闪","一触即发"};
    /// <summary>
    /// Ids, HasDir and HasColor are indexed by the same kind as Names.
    /// </summary>
    public static readonly string[] Ids={"wave","mill","spiral","dualin","twins","bloom","rain","react"};
    public static readonly bool[] HasDir={true,true,true,true,true,true,false,false};
    public static readonly bool[] HasColor={true,true,true,false,false,false,true,true};

    public readonly record struct Geo(double x0,double x1,double y0,double y1,double W,double H,double cx,double cy);
    public struct Opt{public double dir;public bool mono;public (double R,double G,double B)col;public FxCMode.Cfg cm;
        /// <summary>
        /// Only new Opt() sets these defaults; default(Opt) leaves every field zero.
        /// </summary>
        public Opt(){dir=1;mono=true;col=(0,.61,1);cm=new FxCMode.Cfg();}}
}

/// <summary>
/// FX 的颜色模式（单色/彩色/随机色/渐变/色组）与取色工具。
/// </summary>
public static class FxCMode {
    /// <summary>按时间轮换的颜色每 EPOCH 秒换下一种。</summary>
    public const double EPOCH=8;
    /// <summary>随机色每 REPOCH 秒换下一种。</summary>
    public const double REPOCH=6;
    /// <summary>星雨随机色的颜色更迭周期（秒）。</summary>
    public const double STAR_EPOCH=10;

    static double Fract(double x)=>x-Math.Floor(x);
    static double Clamp(double x)=>Math.Min(1,Math.Max(0,x));
    static double Sm(double a,double b,double x){double c=RainyFx.Clamp((x-a)/(b-a));return c*c*(3-2*c);}
    static long Fl(double x)=>double.IsFinite(x)?(long)Math.Floor(Math.Max(-1e15,Math.Min(1e15,x))):0;
    static (double,double,double)Mix((double R,double G,double B) a,(double R,double G,double B) b,double t)=>(a.R+(b.R-a.R)*t,a.G+(b.G-a.G)*t,a.B+(b.B-a.B)*t);

    /// 第 n 个色的色相与饱和度，按调性（全部/冷/暖）取值。
    public static (double,double) SeqHS(long n,long salt,int tone){
        // Golden-ratio steps spread consecutive n apart, with ±.1 jitter; the salt term shifts the
        // whole sequence. Saturation ends up in [.8,1).
        double h=Fract(n*.618034+.2*(RainyFx.H(n,salt,1)-.5)+RainyFx.H(salt,9,9)),s=RainyFx.H(n,salt,2),r;
        switch(tone){
            case 1:r=.45+.33*h;break;
            // Warm range wraps across zero: [.93,1) or [0,.13).
            case 2:r=Fract(.93+.2*h);break;
            // Maps h into [0,.92) and shifts values from .17 up by .08, so the band [.17,.25) is
            // never returned.
            default:r=.92*h;if(r>=.17)r+=.08;break;
        }
        return (r,.8+.2*s);
    }
    /// 逐槽第 n 个色：调性（全部/冷/暖）。
    public static (double R,double G,double B) Seq(long n,long salt,int tone){var(h,s)=SeqHS(n,salt,tone);return RainyFx.Hsv(h,s,1);}
    /// 第 floor(s/len) 个色（按 c.tone 调性）。
    public static (double,double,double)At(Cfg c,double s,double len,long salt)=>Seq(Fl(Math.Floor(s/len)),salt,c.tone);
    /// 两色之间按 p0（0~1）在 HSV 空间过渡，色相走近路。
    public static (double,double,double)Grad((double,double,double)a,(double,double,double)b,double p0){
        double p=Clamp(p0);
        var A=RainyFx.ToHsv(a);var B=RainyFx.ToHsv(b);
        double ha=A.h,hb=B.h;
        if(A.s<.08)ha=hb; else if(B.s<0.08)hb=ha; // 中性色的色相不可靠，跟随另一端
        double d=hb-ha;
        // Take the short way round the hue circle. Example: ha=.9 and hb=.1 give d=.2, not -.8.
        if(d>.5)d--;else if(d<-.5)d++;
        return RainyFx.Hsv(ha+d*p,A.s+(B.s-A.s)*p,A.v+(B.v-A.v)*p);
    }
    /// 色组调色板，按 i（任意整数；可为负）环绕访问。
    public static (double,double,double) Pal(Cfg c,long i)=>c.pal is null or[]?(1,1,1):c.pal[((i%c.pal.Length)+c.pal.Length)%c.pal.Length];
    /// 第 n 个色：色组按 n+k 取调色板，其余按调性取随机色。
    public static (double,double,double) Pick(Cfg c,long n,long k,long salt)=>c.mode==4?Pal(c,n+k):Seq(n,salt,c.tone);
    /// 时间性颜色：随机色每 REPOCH 秒、其余每 EPOCH 秒换下一色，每段末尾渐变过渡。
    public static (double,double,double) Timed(Cfg c,double t,long k,long salt){
        bool rb=c.mode==2;
        // f stays 0 for the first 75% (random) or 85% of each period, then eases to 1. Example:
        // REPOCH 6 s, t=5 gives u≈.833 and f≈.26.
        double u=t/(rb?REPOCH:EPOCH),i=Math.Floor(u),f=Sm(rb?.75:.85,1,u-i);
        long j=Fl(i);
        // Random mode blends hue the short way in HSV at full value instead of mixing RGB.
        if(rb&&f>0){(double h0,double s0)=SeqHS(j,salt,c.tone);(double h1,double s1)=SeqHS(j+1,salt,c.tone);
            double hd=h1-h0;if(hd>.5)hd--;else if(hd< -.5)hd++;return RainyFx.Hsv(h0+hd*f,s0+(s1-s0)*f,1);}
        var a=Pick(c,j,k,salt);return f<=0?a:Mix(a,Pick(c,j+1,k,salt),f);
    }
    public static readonly string[] Names={"单色","彩色","随机色","渐变","色组"};
    public static readonly string[] Hints={"用「颜色」里选的颜色","多种颜色同时出现（彩虹色）","同一时刻只有一种颜色，隔一阵随机换下一种，可只要冷色或暖色","在「颜色」和「第二色」之间过渡","从一组精选配色里取色，按时间轮换"};
    public static readonly string[] Tones={"全部","冷色","暖色"};
    /// 调色板预设名。
    public static readonly string[] Pals={"霓虹","赛博","糖果","日落","海洋","极光","樱花","森林","冰火","热带"};
    public struct Cfg{public int mode;public int tone;public (double,double,double)b;public (double,double,double)[] pal;
        /// <summary>
        /// default(Cfg) leaves pal null, which Pal treats like an empty palette and answers white.
        /// </summary>
        public Cfg(){mode=0;tone=0;b=(1,.18,.62);pal=Array.Empty<(double,double,double)>();}}
}
