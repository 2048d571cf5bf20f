/*
 * Builds several families of ambient lighting effects and the helpers they render through. Rainy
 * effects read their per-kind options on every frame and colour each key from its layout position.
 * Screen effects shrink a captured frame to a 32×18 grid, pick a dominant colour and smooth it
 * over time through a shared history guarded by ScreenGate. Reference, transition and trend
 * effects wrap per-key colour functions into RenderT delegates. Key layouts are cached per key
 * array in refCells and trendLays, and each renderer fills a 384-byte buffer holding three bytes
 * per slot.
 */
using System.Collections.Concurrent;using System.Runtime.CompilerServices;using HidSharp;
namespace DeviceBattery;

public sealed partial class ReactiveEffect
{
    /// <summary>
    /// Built once on first access: one colour option per rainy id, whose key is formed from the id
    /// and which carries a tuple naming the same id's cmode key with the value "0".
    /// </summary>
    static EffectOpt[]ORainyColor=>_oRainyColor??=RainyFx.Ids.Select(id=>new EffectOpt("lights.rainy."+id+".color","颜色",OptKind.Color,"#009CFF",0,1,.05,"",null,("lights.rainy."+id+".cmode","0"),null,"颜色",null,null)).ToArray();
    /// <summary>
    /// For each kind index k, speed is always offered, direction only when HasDir[k], and colour
    /// mode and colour only together when HasColor[k]; all these arrays are indexed by the same k.
    /// </summary>
    static IEnumerable<(string,EffectOpt[])>RainyOpts()
    {
        for(int k=0;k<RainyFx.Names.Length;k++)
        {
            var opts=new List<EffectOpt>{ORainySpeed[k]};
            if(RainyFx.HasDir[k])opts.Add(ORainyDir[k]);
            if(RainyFx.HasColor[k]){opts.Add(ORainyCMode[k]);opts.Add(ORainyColor[k]);}
            yield return (RainyFx.Names[k],opts.ToArray());
        }
    }
    static (double,RainyFx.Opt)RainyOpt(int k)
    {
        var sp=ORainySpeed[k];
        // Speed is clamped into the speed option's own [Min, Max] range.
        double speed=Math.Min(sp.Max,Math.Max(sp.Min,OptNum(sp)));
        var opt=new RainyFx.Opt();
        // A direction value of 1 reverses time (dir = -1); any other value runs forward.
        if(RainyFx.HasDir[k])opt.dir=OptNum(ORainyDir[k])==1?-1:1;
        // Colour mode 1 turns mono off; every other value keeps a single custom colour.
        if(RainyFx.HasColor[k]){opt.mono=OptNum(ORainyCMode[k])!=1;var c=OptColor(ORainyColor[k]);opt.col=(c.R,c.G,c.B);}
        return (speed,opt);
    }
    /// <summary>
    /// The last argument is the vertical midpoint of the layout bounds.
    /// </summary>
    static RainyFx.Geo RainyGeo(TrendFx.G g)=>new(g.x0,g.x1,g.y0,g.y1,g.W,g.H,g.cx,(g.y0+g.y1)/2);
    static IEnumerable<ReactiveEffect>RainyAll()
    {
        for(int kind=0;kind<7;kind++)
        {
            // Copies the loop counter so each lambda keeps its own kind; the for variable itself
            // is shared across iterations.
            int kd=kind;
            yield return TrendAmb(RainyFx.Names[kd],1e6,(t,lay,U,V,_,o)=>
            {
                // Options are read inside the frame callback, so changing them takes effect on the
                // next frame.
                var(speed,opt)=RainyOpt(kd);
                // Time is scaled by speed and signed by direction, so a reversed effect plays its
                // pattern backwards.
                var px=RainyFx.Px(kd,t*speed*opt.dir,RainyGeo(lay.K.g),opt);
                for(int i=0;i<o.Length;i++){var c=px(U[i],V[i],(long)lay.K.I[i]);o[i]=TrendFx.Clamp01(new RGB(c.Item1,c.Item2,c.Item3));}
            });
        }
        // Index 7 is the one rainy kind driven by key presses rather than by time alone.
        yield return new ReactiveEffect(RainyFx.Names[7],RainyReact){Ambient=true};
    }
    /// <summary>
    /// Gives each key a brightness amount from its presses, then lets RainyFx.React colour it. Held
    /// keys get 1 and released keys fade by ReactAmt over span seconds. Example: sp 0.5 with speed
    /// 2 gives rate 1, so span equals ComboGap.
    /// </summary>
    static byte[]RainyReact(double now,IReadOnlyList<Press>ps,ISet<int>held,double sp,KeySlot[]L)
    {
        var o=new RGB[L.Length];
        // With no keys the layout is never built; the buffer comes back all zero.
        if(L.Length==0)return TrendPack(L,o);
        var lay=TrendLayOf(L);
        var geo=RainyGeo(lay.K.g);
        var(speed,opt)=RainyOpt(7);
        double rate=Math.Max(.05,sp)*speed;
        double span=ComboGap/rate;
        // Time wraps at 100000 before scaling, which keeps the phase product bounded.
        double phase=now%100000*rate;
        var amt=new Dictionary<int,double>();
        foreach(var p in ps)
        {
            // Time since release is measured from Up, or from the press time T while Up is null.
            double a=held.Contains(p.Slot)?1:RainyFx.ReactAmt(now-(p.Up??p.T),span);
            // Several presses on one slot keep only the largest amount.
            if(a>(amt.TryGetValue(p.Slot,out var prev)?prev:0))amt[p.Slot]=a;
        }
        // Held keys are forced to full even without a matching press record.
        foreach(int s in held)amt[s]=1;
        for(int i=0;i<L.Length;i++)
        {
            var c=RainyFx.React(lay.K.U[i],amt.TryGetValue(L[i].Slot,out var v)?v:0,phase,geo,opt);
            o[i]=new RGB(RainyFx.Clamp(c.Item1,0,1),RainyFx.Clamp(c.Item2,0,1),RainyFx.Clamp(c.Item3,0,1));
        }
        return TrendPack(L,o);
    }
    public bool Screen{get;private init;}
    public static string[]ScreenNames=>["屏幕跟随","屏幕色带","区域主色","莫奈配色"];
    /// <summary>
    /// Maps a mode to a rectangle in 0..1 screen coordinates. Mode 6 takes percentages: x and y are
    /// clamped to 0..0.95, and width and height are at least 0.05 but never past the right or
    /// bottom edge. Example: x 90 and w 50 give X 0.9 and width min(0.1, 0.5) = 0.1.
    /// </summary>
    internal static System.Drawing.RectangleF ScreenRect(int mode,double x,double y,double w,double h)=>mode switch
    {
        1=>new(.2f,.2f,.6f,.6f),
        2=>new(0,0,1,.5f),
        3=>new(0,.5f,1,.5f),
        4=>new(0,0,.5f,1),
        5=>new(.5f,0,.5f,1),
        6=>new((float)Math.Clamp(x/100,0,.95),(float)Math.Clamp(y/100,0,.95),(float)Math.Min(1-Math.Clamp(x/100,0,.95),Math.Max(.05,w/100)),(float)Math.Min(1-Math.Clamp(y/100,0,.95),Math.Max(.05,h/100))),
        _=>new(0,0,1,1)};
    /// <summary>
    /// Finds a dominant colour. Each pixel is weighted by saturation² × max, so bright vivid pixels
    /// count most, and its hue selects one of 12 bins 30° wide.
    /// </summary>
    internal static RGB ScreenMain(double[]pixels)
    {
        var acc=new(double r,double g,double b,double w)[12];
        double ar=0,ag=0,ab=0,asum=0;
        // Reads RGB triples; a trailing incomplete triple is ignored.
        for(int i=0;i+2<pixels.Length;i+=3)
        {
            double r=pixels[i],g=pixels[i+1],b=pixels[i+2];
            var max=Math.Max(r,Math.Max(g,b));
            var min=Math.Min(r,Math.Min(g,b));
            var c=max-min;
            // Every pixel feeds the plain average, even those too grey to be binned.
            ar+=r;ag+=g;ab+=b;asum++;
            var s=max>0?c/max:0;
            var w=s*s*max;
            if(w<=0.01)continue;
            var h=max==r?((g-b)/c):max==g?(2+(b-r)/c):(4+(r-g)/c);
            if(h<0)h+=6;
            // The clamp keeps a hue that rounds to exactly 6 in bin 11. Example: (0,1,0) gives h =
            // 2, which lands in bin 4.
            int k=Math.Min(11,(int)(h/6*12));
            acc[k].r+=r*w;acc[k].g+=g*w;acc[k].b+=b*w;acc[k].w+=w;
        }
        if(asum==0)return RGB.Black;
        // If too little vivid weight was found, the plain average of all pixels is returned
        // instead.
        if(acc.Sum(a=>a.w)<=asum*CcMinStart)return new(ar/asum,ag/asum,ab/asum);
        // The winning bin is the one with the largest weight plus half of both neighbours' weight;
        // the result averages that bin with its two neighbours.
        int start=Enumerable.Range(0,12).OrderByDescending(k=>acc[k].w+.5*(acc[(k+1)%12].w+acc[(k+11)%12].w)).First();
        double R=0,G=0,B=0,W=0;
        foreach(int k in new[]{start,(start+1)%12,(start+11)%12})
        {
            R+=acc[k].r;G+=acc[k].g;B+=acc[k].b;W+=acc[k].w;
        }
        return new(R/W,G/ W,B/W);
    }
    /// <summary>
    /// Downsamples rect of src into a 32×18 frame, one Avg call per cell. It blends with the last
    /// frame stored under key only when the rectangle matches and that frame is under 2 s old.
    /// alpha = 1 − exp(−dt/ease), with ease floored at 0.05; for example, dt 0.1 with ease 0.1
    /// gives alpha ≈ 0.63. The blended frame is stored back, so smoothing builds up from frame to
    /// frame.
    /// </summary>
    internal static ScreenFrame ScreenSample(ScreenFrame src,System.Drawing.RectangleF rect,double now,double ease,string key)
    {
        if(src.W<1||src.H<1)return src;
        var frame=new ScreenFrame{W=32,H=18,Pixels=new double[32*18*3]};
        for(int yy=0;yy<18;yy++)for(int x=0;x<32;x++)
        {
            var c=src.Avg(rect.X+x/32.0*rect.Width,rect.X+(x+1)/32.0*rect.Width,rect.Y+yy/18.0*rect.Height,rect.Y+(yy+1)/18.0*rect.Height,false);
            int o=(yy*32+x)*3;frame.Pixels[o]=c.R;frame.Pixels[o+1]=c.G;frame.Pixels[o+2]=c.B;
        }
        frame.Main=ScreenMain(frame.Pixels);
        lock(ScreenGate)
        {
            if(ScreenHistory.TryGetValue(key,out var old)&&old.Rect==rect&&now>=old.At&&now-old.At<2)
            {
                var alpha=1-Math.Exp(-(now-old.At)/Math.Max(.05,ease));
                for(int i=0;i<frame.Pixels.Length;i++)frame.Pixels[i]=old.Frame.Pixels[i]+(frame.Pixels[i]-old.Frame.Pixels[i])*alpha;
                frame.Main=new(old.Frame.Main.R+(frame.Main.R-old.Frame.Main.R)*alpha,old.Frame.Main.G+(frame.Main.G-old.Frame.Main.G)*alpha,old.Frame.Main.B+(frame.Main.B-old.Frame.Main.B)*alpha);
            }
            // The history is dropped wholesale once it holds more than 128 keys.
            if(ScreenHistory.Count>128)ScreenHistory.Clear();
            ScreenHistory[key]=(now,rect,frame);
        }
        return frame;
    }
    /// <summary>
    /// Scales each channel's distance from the Rec. 601 luma by k; a k below 1 moves the colour
    /// toward grey.
    /// </summary>
    static RGB ScreenVivid(RGB c,double k){double y=.299*c.R+.587*c.G+.114*c.B;return new(Math.Clamp(y+(c.R-y)*k,0,1),Math.Clamp(y+(c.G-y)*k,0,1),Math.Clamp(y+(c.B-y)*k,0,1));}
    /// <summary>
    /// Dark input becomes black and nearly grey input becomes 55% grey. Otherwise the hue is
    /// shifted by position (±0.06 across x, ±0.0175 across y), saturation is scaled to 0.65× within
    /// 0.28–0.62, and value rises toward the top through CcHaloHold.
    /// </summary>
    internal static RGB ScreenMonet(RGB c,double x,double y)
    {
        var max=Math.Max(c.R,Math.Max(c.G,c.B));
        var min=Math.Min(c.R,Math.Min(c.G,c.B));
        var diff=max-min;
        if(max<=0.015)return RGB.Black;
        var sat=diff/max;
        if(sat<=0.08)return new(max*.55,max*.55,max*.55);
        var hue=((max==c.R?(c.G-c.B)/diff:max==c.G?(2+(c.B-c.R)/diff):(4+(c.R-c.G)/diff))/6+1)%1+(x-.5)*.12+(y-.5)*.035;
        return ColorMath.Hsv(hue,Math.Clamp(sat*.65,.28,.62),max*(.64+CcHaloHold*(1-y)));
    }
    /// <summary>
    /// The mode is the effect's position in ScreenNames, because Select passes each element's
    /// index; when the scope's mode differs, Resting renders instead.
    /// </summary>
    static ReactiveEffect ScreenEffect(string name,int mode)=>new(name,(_,_,_,_,_)=>null)
    {Ambient=true,Screen=true,RenderT=(now,ease,L,tr)=>
        {
            var scope=Scope!();
            if(scope.Mode!=mode)return Resting!(now,ease,L,tr);
            KeyFit.Use(L);
            RGB color;
            if(mode==1){var f=ScreenSample(scope.Frame,new(.2f,.2f,.6f,.6f),now,ease,"center-main");color=ScreenMonet(ScreenMain(f.Pixels),.5,.5);}
            else if(mode==5){var f=ScreenSample(scope.Frame,new(.5f,0,.5f,1),now,ease,"amoled-zone");color=ScreenVivid(f.Avg(0,1,0,1,false),Math.Clamp(scope.Saturation/100,.06,1));}
            else
            {
                // Each sampling branch uses its own history key, and the regions key includes
                // Regions, so changing it restarts the smoothing.
                var f=ScreenSample(scope.Frame,new(0,0,1,1),now,ease,mode==0?"screen":"regions:"+scope.Regions);
                var lit=f.LitPixels();
                // Mode 0 yields black. Mode 2, or mode 4 with no regions, uses the dominant
                // colour; the other modes average the lit pixels, falling back to the dominant
                // colour when none are lit.
                color=mode==0?RGB.Black:mode==2||(mode==4&&scope.Regions==0)?ScreenMonet(ScreenMain(f.Pixels),.5,.5):ScreenMonet(lit.Count==0?new RGB(ScreenMain(f.Pixels).R,ScreenMain(f.Pixels).G,ScreenMain(f.Pixels).B):new(lit.Average(x=>x.R),lit.Average(x=>x.G),lit.Average(x=>x.B)),.5,.5);
            }
            // Every key gets the same colour at byte offset slot × 3.
            var d=new byte[384];foreach(var k in L){var c=RGB.Clamp01(color);d[k.Slot*3]=(byte)(c.R*255);d[k.Slot*3+1]=(byte)(c.G*255);d[k.Slot*3+2]=(byte)(c.B*255);}
            return d;
        }};
    static ReactiveEffect[]ScreenEffects=>ScreenNames.Select(ScreenEffect).ToArray();
    /// <summary>
    /// The lock is released while cells are computed, so two threads can both build them; the later
    /// write wins.
    /// </summary>
    static Dictionary<int,RefCore.Cell>RefCells(KeySlot[]L)
    {
        lock(refCells)if(refCells.TryGetValue(L,out var hit))return hit;
        var fit=KeyFit.For(L);
        var cells=RefCore.Cells(L,fit.Ax,fit.Bx,fit.Ay,fit.By);
        lock(refCells)refCells[L]=cells;
        return cells;
    }
    /// <summary>
    /// Keys without a cell stay black.
    /// </summary>
    static ReactiveEffect RefAmb(string name,Func<double,KeySlot,RefCore.Cell,RGB>f)=>
        new(name,(_,_,_,_,_)=>null){Ambient=true,RenderT=(now,_,L,t)=>{KeyFit.Use(L);var m=RefCells(L);var d=new byte[384];foreach(var k in L)if(m.TryGetValue(k.Slot,out var c)){var o=RGB.Clamp01(f(now,k,c));d[k.Slot*3]=(byte)(o.R*255);d[k.Slot*3+1]=(byte)(o.G*255);d[k.Slot*3+2]=(byte)(o.B*255);}return d;}};
    /// <summary>
    /// Picks four entries at i × length / 4; with 10 hex codes that means indices 0, 2, 5 and 7.
    /// </summary>
    static RGB[]Four(string[]hexes)=>Enumerable.Range(0,4).Select(i=>ColorMath.Hex(hexes[i*hexes.Length/4])).ToArray();
    static IEnumerable<ReactiveEffect>RefAll()
    {
        yield return RefAmb("四色流纹·原版",(t,_,c)=>RefCore.ReplayAt(RefCore.Replay4C,t,c.C,c.R));
        yield return RefAmb("四色流纹·柔和",(t,_,c)=>RefCore.Stripes(RefCore.StripeRef,t,c.C,c.R));
        // Palette colours are converted once, outside the per-frame lambda.
        foreach(var (n,p)in Palettes){var cs=Four(p);yield return RefAmb("四色流纹·"+n,(t,_,c)=>RefCore.Stripes(cs,t,c.C,c.R));}
        foreach(var (n,p)in RefCore.StripeSets){var cs=p.Select(ColorMath.Hex).ToArray();yield return RefAmb("四色流纹·"+n,(t,_,c)=>RefCore.Stripes(cs,t,c.C,c.R));}
        yield return RefAmb("日落光带·原版",(t,_,c)=>RefCore.ReplayAt(RefCore.ReplaySun,t,c.C,c.R));
        yield return RefAmb("日落光带·平滑",(t,_,c)=>RefCore.Sunset(t,c.C,c.R));
        foreach(var (n,st)in RefCore.FireSets)yield return RefAmb("火焰跳动·"+n,(t,k,c)=>RefCore.Fire(st,t,c.Nx,c.Ny,k.Slot));
    }
    static ReactiveEffect TransAmb(string name,double period,
        Func<double,TransFx.K,TransFx.G,RGB>f,bool heart=false)=>
        new(name,(_,_,_,_,_)=>null){Ambient=true,RenderT=(now,_,L,_)=>heart?Hearts(now,L,f):TransFx.Pack(now,L,TransFx.LayGeo(L),f)};
    static IEnumerable<ReactiveEffect>TransAll()
    {
        yield return TransAmb("星门跃迁",11,TransFx.Warp);
        yield return TransAmb("四季换装",12,TransFx.Wipes);
        yield return TransAmb("雷霆蓄能",10,TransFx.Thunder);
        yield return TransAmb("像素重组",12,TransFx.Pixel);
        yield return TransAmb("矩阵解码",11,TransFx.Matrix);
        yield return TransAmb("流星破晓",12,TransFx.Dawn);
        yield return TransAmb("流光织心",20,TransFx.WeaveHeart,true);
        yield return TransAmb("双心流转",24,TransFx.OrbitHearts,true);
        yield return TransAmb("极光幕变",22,TransFx.AuroraCurtain);
        yield return TransAmb("花火绽放",18,TransFx.BloomFirework);
        yield return TransAmb("星环涟漪",24,TransFx.StellarRipple);
    }
    /// <summary>
    /// Fingerprints the count, slots and rectangles, so editing the contents of a cached array
    /// invalidates its layout.
    /// </summary>
    static double TrendSig(KeySlot[]L)
    {double s=L.Length;foreach(var k in L)s=s*1.000001+k.Slot*.37+k.Rect.X*1.3+k.Rect.Y*2.1+k.Rect.Width*.7+k.Rect.Height*RainbowEmit;return s;}
    /// <summary>
    /// Layout units are 1.03 × the median key height (32 with no keys, at least 1); a median of 40
    /// gives 41.2. W and H are floored at 1, and UF/VF place each key centre at 0..1 across the
    /// bounds.
    /// </summary>
    static TrendLay TrendLayOf(KeySlot[] L)
    {
        double sig=TrendSig(L);
        if(trendLays.TryGetValue(L,out var hit)&&hit.Sig==sig&&hit.N==L.Length)return hit;
        double[] sizes=L.Select(k=>k.Rect.Height).OrderBy(v=>v).ToArray();
        double unit=Math.Max(1,(sizes.Length==0?32:sizes[sizes.Length/2])*1.03);
        double x0=double.PositiveInfinity,x1=double.NegativeInfinity,y0=double.PositiveInfinity,y1=double.NegativeInfinity;
        foreach(var k in L){x0=Math.Min(x0,k.Rect.Left/unit);x1=Math.Max(x1,k.Rect.Right/unit);y0=Math.Min(y0,k.Rect.Top/unit);y1=Math.Max(y1,k.Rect.Bottom/unit);}
        // With no keys the bounds default to 0..1.
        if(L.Length==0){x0=y0=0;x1=y1=1;}
        var g=new TrendFx.G(x0,x1,y0,y1,Math.Max(1,x1-x0),Math.Max(1,y1-y0),(x0+x1)/2);
        var lay=new TrendLay{Sig=sig,N=L.Length};
        lay.K.g=g;lay.K.U=L.Select(k=>(k.Rect.Left+k.Rect.Right)/2/unit).ToArray();lay.K.V=L.Select(k=>(k.Rect.Top+k.Rect.Bottom)/2/unit).ToArray();
        lay.K.I=L.Select(k=>(double)k.Slot).ToArray();lay.KW=L.Select(k=>k.Rect.Width/unit).ToArray();lay.KH=L.Select(k=>k.Rect.Height/unit).ToArray();
        lay.UF=lay.K.U.Select(u=>(u-x0)/Math.Max(1,x1-x0)).ToArray();lay.VF=lay.K.V.Select(v=>(v-y0)/Math.Max(1,y1-y0)).ToArray();
        trendLays.AddOrUpdate(L,lay);
        return lay;
    }
    /// <summary>
    /// Slots outside 0–127 are skipped; the uint cast also rejects negative slots.
    /// </summary>
    static byte[]TrendPack(KeySlot[]L,RGB[]o){static byte B(double v)=>(byte)Math.Clamp(v*255,0,255);KeyFit.Use(L);var d=new byte[384];for(int i=0;i<L.Length;i++){int s=L[i].Slot;if((uint)s<128){var c=o[i];d[s*3]=B(c.R);d[s*3+1]=B(c.G);d[s*3+2]=B(c.B);}}return d;}
    static ReactiveEffect TrendAmb(string name,double period,TrendFrame f)=>
        new(name,(_,_,_,_,_)=>null){Ambient=true,RenderT=(now,ease,L,t)=>TrendFx.PerKey(now,ease,L,f)};
    /// <summary>
    /// Same as TrendAmb except the effect is flagged as Music.
    /// </summary>
    static ReactiveEffect TrendMus(string name,double period,TrendFrame f)=>
        new(name,(_,_,_,_,_)=>null){Ambient=true,Music=true,RenderT=(now,ease,L,t)=>TrendFx.PerKey(now,ease,L,f)};
    /// <summary>
    /// Adapts a per-point colour function into a frame callback, clamping each result.
    /// </summary>
    static TrendFrame TrendPer(Func<double,double,double,TrendFx.G,TrendFx.Aud,RGB>px)=>
        (t,lay,U,V,A,o)=>{var g=lay.K.g;for(int i=0;i<o.Length;i++)o[i]=TrendFx.Clamp01(px(t,U[i],V[i],g,A));};
}
