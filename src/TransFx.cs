/*
 * Computes the colour of one key at time t for each of several keyboard lighting animations, each
 * from a time, a key K and the keyboard geometry G. Every effect first turns the key's position
 * into polar and normalised coordinates with Pt. It then stacks time-windowed layers, faded in and
 * out with Sm and combined by per-channel max (Mx) or blending (Mix). Hash gives each key, row or
 * column fixed pseudo-random traits, and LoopHz rounds oscillations to whole cycles per loop. The
 * six-part shows build six layers and let Story crossfade them in turn, while the heart effects
 * also read hx, hy, membership and text flags carried on K.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery {
// Per-key lighting animations: warp, wipes, thunderstorm, scenes, rain, dawn and six-part stories; same shared FX API.
internal static class TransFx {
  // ---- shared constants / helpers ----
  public static double Clamp(double x,double a=0,double b=1)=>Math.Min(b,Math.Max(a,x));
  /// <summary>
  /// Smoothstep: 0 at or before a, 1 at or after b, with an eased S curve between; for example
  /// Sm(0,2,1) gives t=0.5 and 0.5. With a greater than b it falls from 1 below b to 0 above a,
  /// which Dawn relies on.
  /// </summary>
  public static double Sm(double a,double b,double x){double t=Clamp((x-a)/(b-a),0,1);return t*t*(3-2*t);}
  /// <summary>
  /// t is not clamped, so values outside 0..1 extrapolate past either colour.
  /// </summary>
  public static RGB Mix(RGB a,RGB b,double t)=>new RGB(a.R+(b.R-a.R)*t,a.G+(b.G-a.G)*t,a.B+(b.B-a.B)*t);
  /// <summary>
  /// Sc scales every channel by k; Mx keeps the brighter value per channel, so stacked layers add
  /// light without one hiding another.
  /// </summary>
  public static RGB Sc(RGB a,double k)=>new RGB(a.R*k,a.G*k,a.B*k);          public static RGB Mx(RGB a,RGB b)=>new RGB(Math.Max(a.R,b.R),Math.Max(a.G,b.G),Math.Max(a.B,b.B));
  public static double Fm(double a,double b)=>ColorMath.FmodP(a,b);
  /// <summary>
  /// HSV to RGB with the hue wrapped through Fm and cut into six sectors; for example h=0.5, s=1,
  /// v=1 gives g=3, i=3, f=0, so p=0 and q=1, which yields (0,1,1).
  /// </summary>
  public static RGB Hsv(double h,double s,double v){double g=Fm(h,1)*6;int i=(int)g;double f=g-i,p=v*(1-s),q=v*(1-s*f),t=v*(1-s*(1-f));return (i%6) switch{0=>new RGB(v,t,p),1=>new RGB(q,v,p),2=>new RGB(p,v,t),3=>new RGB(p,q,v),4=>new RGB(t,p,v),_=>new RGB(v,p,q)};}
  /// <summary>
  /// Rounds the rate to a whole number n of cycles per period, at least 1, so sin(t*result) repeats
  /// exactly every period; w=1.3 with period 11 gives 1.3*11/2π≈2.28, so n=2 and about 1.142 rad/s.
  /// </summary>
  public static double LoopHz(double w,double period){double n=Math.Max(1,Math.Round(w*period/(2*Math.PI),MidpointRounding.AwayFromZero));return 2*Math.PI*n/period;}
  /// <summary>
  /// Sine-based pseudo-random value whose fractional part lies in 0..1 and is the same for the same
  /// arguments, so a key keeps its traits from frame to frame.
  /// </summary>
  public static double Hash(double a,double b=0){double s=Math.Sin(a*127.1+b*311.7)*43758.5453;return s-Math.Floor(s);}
  /// <summary>
  /// Cyclic gradient: u0 is wrapped to 0..1 and spread over all stops, and the last stop eases back
  /// into the first; with three stops, u0=0.5 gives x=1.5, so stops 1 and 2 mixed at the eased
  /// fraction 0.5.
  /// </summary>
  public static RGB Grad(RGB[] st,double u0){double x=Fm(u0,1)*st.Length;int i=(int)x;double f=x-i;f=f*f*(3-2*f);return Mix(st[i%st.Length],st[(i+1)%st.Length],f);}

  /// <summary>
  /// Pt takes the vertical centre from y0 and y1 and does not read cy.
  /// </summary>
  public record struct G(double x0,double x1,double y0,double y1,double W,double H,double cx,double lineY=.5){public double cy{get;set;}} // keyboard geometry; lineY = the row line's height in 0..1
  /// <summary>
  /// u, v is the key position and i its slot index, the usual Hash seed; hx, hy are heart-space
  /// coordinates, and member and text override the fixed code lists in HeartMember and LoveText
  /// when set.
  /// </summary>
  public readonly record struct K(double u,double v,double i,double hx=99,double hy=99,int code=0,bool? member=null,double? text=null,double? heart=null,double? halo=null,double? tail=null){public double Unit{get;init;}}
  public readonly record struct P(double nx,double ny,double dx,double dy,double r,double a,double R); // per-key unit coords + polar
  /// <summary>
  /// Also resets hx, hy to 99, the same as the record's defaults, and keeps every other field of k,
  /// including Unit.
  /// </summary>
  public static K FromLay(K k,KeySlot s)=>k with{u=s.Cx/k.Unit,v=s.Cy/k.Unit,i=s.Slot,hx=99,hy=99,code=s.Code}; // a layout key in key units
  public static RGB Clamp01(RGB c)=>new(Clamp(c.R),Clamp(c.G),Clamp(c.B));
  /// <summary>
  /// nx, ny run from 0 at x0, y0 to 1 at x1, y1; dy is stretched by 1.1 before r is taken; a is the
  /// angle in turns shifted into 0..1; and R is the distance to a corner of a box W wide and 1.1*H
  /// tall.
  /// </summary>
  public static P Pt(G g,double u,double v){double cy=(g.y0+g.y1)/2;double dx=u-g.cx,dy=(v-cy)*1.1;return new P((u-g.x0)/g.W,(v-g.y0)/g.H,dx,dy,Math.Sqrt(dx*dx+dy*dy),Fm(Math.Atan2(dy,dx)/(2*Math.PI)+1,1),Math.Sqrt(g.W/2*(g.W/2)+(g.H*0.55)*(g.H*0.55)));}
  static double Hypot(double a,double b)=>Math.Sqrt(a*a+b*b);

  // ---- 1. WARP ---- twinkling stars, rings rushing outward, a flash, then an expanding rainbow
  public static RGB Warp(double t,K k,G g){P p=Pt(g,k.u,k.v);RGB c=BLACK;double B=Math.Pow(Math.Max(0,Math.Sin(t*LoopHz(1.3+Hash(k.i,1)*2,11)+Hash(k.i,2)*6)),12)*(Hash(k.i,3)>0.55?1:0);RGB W=Sc(Mix(new RGB(0.6,0.75,1),WHT,Hash(k.i,4)),B*0.7);if(t<2.4||t>8.6)c=Mx(c,Sc(W,t<2.4?1-Sm(1.8,2.4,t):Sm(9.2,10.4,t)));
    // Each of 14 angular sectors gets its own ring phase f, and the speed grows with tt squared so
    // the rings accelerate; mask darkens keys within about 1.2 units of the centre.
    if(t>=2&&t<4.8){double tt=t-2;double f=Hash(Math.Floor(p.a*14),7)*6;double sp=2+tt*tt*4;double ring=Math.Pow(Math.Max(0,Math.Sin(p.r*1.1-tt*sp+f)),4);double mask=Sm(0,0.6,tt)*(0.55+0.45*Sm(0,2.6,tt))*Sm(0.2,1.2,p.r);c=Mx(c,Sc(Mix(CYAN,WHT,0.3+0.7*Sm(1.5,2.6,tt)),ring*mask));}
    // Gaussian flash peaking at 4.7 s with 0.18 s width.
    if(t>=4.6&&t<5.4)c=Mx(c,Sc(WHT,Math.Exp(-Math.Pow((t-4.7)/0.18,2))));
    // The rainbow fills keys within rV=5.5*u (11 units at t=6.8 s) with a hue that shifts with
    // radius and time, and its white rim fades between u=1 and 2.5. After 8.6 s each key drops out
    // once t-8.6 exceeds its Hash(i,9), so all are gone by 9.6 s.
    if(t>=4.8&&t<9.6){double u=t-4.8;double rV=u*5.5;double inn=p.r<rV?1:0;double edg=Math.Exp(-Math.Pow((p.r-rV)/0.9,2));double hw=p.r*0.06-u*0.25;double mix=0.7+0.3*Math.Sin(p.r*0.9-u*4);RGB core=Sc(Hsv(hw,0.9,1),inn*mix);core=Mx(core,Sc(WHT,edg*(1-Sm(1,2.5,u))));double flick=(t>8.6?!(Hash(k.i,9)<(t-8.6)/1):true)?1:0;c=Mx(c,Sc(core,flick*(t>8.6?1-Sm(9.4,9.6,t):1)));}
    return c;}
  // ---- 2. THE WIPES FX ---- four Aurora seasons separated by animated wipe transitions
  public static RGB Wipes(double t,K k,G g){P p=Pt(g,k.u,k.v);const double SEG=3,WIPE=1.8;int seg=(int)Math.Floor(t/SEG);double lt=t-seg*SEG;RGB Look(int m)=>Grad(Seasons[m%4],p.nx*0.7-p.ny*0.2-t/12);if(lt<WIPE)return Look(seg);double f=Sm(WIPE,SEG,lt);int m=seg%4;double d=m switch{0=>p.r/p.R,1=>Fm(p.a+0.25,1),2=>(Math.Abs(p.dx)/(g.W/2)+Math.Abs(p.dy)/(g.H*0.55))/1.6,_=>p.nx*0.55+Fm(ReactiveEffect.RowF(p.ny),2)*0.1+ReactiveEffect.RowF(p.ny)*0.06};double line=Math.Exp(-Math.Pow((d-f)/0.035,2))*((f>0&&f<1)?1:0);return Mx(d<f?Look(seg+1):Look(seg),Sc(WHT,line));}
  // ---- 3. THUNDERSTORM FX ---- row streaks and a pulsing cloud, then lightning bolts, a shockwave and embers
  public static RGB Thunder(double t,K k,G g){P p=Pt(g,k.u,k.v);RGB c=BLACK;
    // Streaks run per rounded row, each row with its own speed and phase, at the same distance in
    // from both side edges, with an exponential tail toward the centre. Under them a central cloud
    // grows while its flicker speeds up from 1.5 to 7.5 Hz, and after 3.6 s keys dim at random by
    // up to 25%, 25 times a second.
    if(t<5){double rowV=Math.Round(k.v,MidpointRounding.AwayFromZero);double speed=3+Hash(rowV,3)*2,phase=Hash(rowV,4)*10;double dx2=Fm(t*speed+phase,g.W/2+2)-1;double dd=(g.W/2-Math.Abs(p.dx))-dx2;double head=(dd>=0&&dd<3.5)?Math.Exp(-dd/1.1):0;c=Mx(c,Sc(Mix(PURP,CYAN,Hash(rowV,5)),head*Sm(0,0.6,t)*(1-Sm(4.4,5,t))));double pulse=Sm(0.5,4.6,t),freq=1.5+6*Sm(3.6,5,t);double fl=0.6+0.4*Math.Sin(t*freq*6.28);double cld=Math.Exp(-Math.Pow(p.r/(0.6+pulse*1.8),2))*pulse*fl;c=Mx(c,Sc(Mix(PURP,WHT,Sm(3,5,t)*0.8),cld));if(t>3.6)c=Sc(c,1-0.25*Hash(k.i,Math.Floor(t*25))*Sm(3.6,5,t));}
    // Four bolts are spaced a quarter turn apart plus a small jitter; each key is rotated into
    // along/across coordinates for each bolt. Keys less than 0.8 along a bolt are skipped for it,
    // and sine jags bend the bolt's line, all decaying with a 0.45 s time constant.
    if(t>=5&&t<6.2){double et=t-5,dec=Math.Exp(-et/0.45);for(int i=0;i<4;i++){double iv=i,ang=(iv/4+0.12+Hash(iv,11)*0.06)*2*Math.PI,ca=Math.Cos(ang),sa=Math.Sin(ang);double u=p.dx*ca+p.dy*sa,vv=-p.dx*sa+p.dy*ca;if(u<0.8)continue;double jag=Math.Sin(u*1.7+iv*3)*0.7+Math.Sin(u*4.3+iv)*0.25;c=Mx(c,Sc(Mix(CYAN,WHT,0.6),Math.Exp(-Math.Pow(Math.Abs(vv-jag)/0.3,2))*dec));}c=Mx(Sc(WHT,Math.Exp(-Math.Pow(et/0.06,2))*0.25),c);}
    // A cyan shockwave spreads at 9 units per second and fades between 0.6 and 1.4 s; keys whose
    // Hash(i,21) exceeds 0.7 keep flickering embers that die linearly over 1.5 to 4 s.
    if(t>=5.2){double rt=t-5.2,rpos=rt*9,bolt=Math.Exp(-Math.Pow((p.r-rpos)/1,2))*(1-Sm(0.6,1.4,rt));c=Mx(c,Sc(CYAN,bolt));double sp=Hash(k.i,21)>0.7?Math.Max(0,1-rt/(1.5+Hash(k.i,22)*2.5))*(0.6+0.4*Math.Sin(t*9+k.i)):0;c=Mx(c,Sc(Mix(ORNG,PURP,Hash(k.i,23)),sp*Sm(0.3,0.8,rt)));}
    return c;}
  public static readonly RGB CYAN=new RGB(0.1,0.85,1),BLUE=new RGB(0.15,0.3,1),PURP=new RGB(0.6,0.2,1),MAG=new RGB(1,0.15,0.7),ORNG=new RGB(1,0.45,0.05),YEL=new RGB(1,0.85,0.2),GRN=new RGB(0.1,1,0.35),WHT=new RGB(1,1,1),BLACK=new RGB(0,0,0);
  /// <summary>
  /// Indexed by Wipes through m%4, three colours per season.
  /// </summary>
  static readonly RGB[][] Seasons={new[]{BLUE,CYAN,new RGB(0.1,0.5,0.9)},new[]{MAG,PURP,new RGB(1,0.3,0.5)},new[]{GRN,new RGB(0.6,1,0.1),new RGB(0.05,0.6,0.4)},new[]{ORNG,MAG,YEL}};
  static readonly RGB[] Sunset={ORNG,MAG,PURP,new RGB(0.3,0.1,0.6)},Ocean={BLUE,CYAN,new RGB(0.1,0.5,0.9),new RGB(0.2,1,0.8)},Sky={new RGB(1,0.35,0.05),new RGB(0.9,0.1,0.35),new RGB(0.45,0.1,0.6),new RGB(0.1,0.05,0.3)};
  // ---- 4. PIXEL SCENES ---- three scenes (sunset, ocean, checkerboard) joined by transitions
  public static RGB Pixel(double t,K k,G g){P p=Pt(g,k.u,k.v);double pu=k.u,pv=k.v;
    // Scene 2 is a checkerboard on whole key cells, magenta and cyan pulsing in opposite phase at
    // a rate that loops every 12 s.
    RGB Scene(int s)=>(s%3) switch{0=>Grad(Sunset,p.ny*0.6+p.nx*0.15-t/12),1=>Grad(Ocean,p.nx*0.5+p.ny*0.5-t/6),_=>(Fm(Math.Floor(pu)+Math.Floor(pv),2)==1)?Sc(MAG,0.9+0.1*Math.Sin(t*LoopHz(4,12))):Sc(CYAN,0.9+0.1*Math.Cos(t*LoopHz(4,12)))};
    // Every 4 s block holds a scene for 3 s, then runs a 1 s transition with f from 0 to 1.
    int seg=(int)Math.Floor(t/4);double lt=t-seg*4;
    if(lt<3)return Scene(seg);double f=lt-3;
    // Sunset to ocean: each key starts after its own delay of up to 0.8 s, then fades through
    // black in 0.15 s, since |1-2x| is 0 at x=0.5, while a white blink peaks at that midpoint.
    if(seg==0){double refl=Hash(k.i,31)*0.8;double x=(f-refl)/0.15;if(x<0)return Scene(0);if(x>1)return Scene(1);
      return Mx(Sc(x<0.5?Scene(0):Scene(1),Math.Abs(1-2*x)),Sc(WHT,Math.Sin(x*Math.PI)*0.8));}
    // Ocean to checkerboard: each column starts up to 0.5 s late, and an eased front moves down
    // from one unit above y0 to H over 0.4 s; keys above the front show the checkerboard.
    if(seg==1){double dd=Hash(Math.Floor(pu),41)*0.5;double o=Clamp((f-dd)/0.4,0,1);double sweep=(1-Math.Pow(1-o,2))*(g.H+1)-1;double line=Math.Exp(-Math.Pow((pv-g.y0-sweep)/0.5,2))*((o>0&&o<1)?1:0);
      return Mx(pv-g.y0<sweep?Scene(2):Scene(1),Sc(WHT,line*0.7));}
    // Horizontal glitch
    double row=Math.Floor(pv),j=(Hash(row,Math.Floor(t*20))-0.5)*6*(1-f);
    // Rows flip between the sunset and checkerboard scenes 12 times a second until f reaches 0.85.
    RGB seg0=(f<0.85&&Hash(row,Math.Floor(t*12)+5)>0.5)?Scene(0):Scene(2);
    // About 30% of keys are tinted with green cut to 30% and blue raised to at least 0.8; from
    // f=0.85 every key settles on scene 0.
    return (Hash(Math.Floor(pu+j),row+Math.Floor(t*20))>0.7&&f<0.85)?new RGB(seg0.R,seg0.G*0.3,Math.Max(seg0.B,0.8)):(f>0.85?Scene(0):seg0);}

  // ---- 5. MATRIX ---- falling green columns, a swept-in rainbow, then the rain returns
  public static RGB Matrix(double t,K k,G g){P p=Pt(g,k.u,k.v);double row=k.v-g.y0,col=Math.Floor(k.u);double speed=3+Hash(col,51)*4,trail=3+Hash(col,52)*3;double wrap=g.H+trail+2;double loopTime=Math.Max(1,Math.Round(speed*11/wrap,MidpointRounding.AwayFromZero));double hz=2*Math.PI*loopTime/11;double head=Fm(t*hz*wrap/(2*Math.PI)+Hash(col,53)*20,wrap)-1-row;
    // Lit for keys from just ahead of the head to trail keys behind it, brightest at the head and
    // falling to 25% down the trail.
    double glyph=Sm(-0.25,0.25,head)*(1-Sm(trail-0.5,trail,head));double fade=(0.25+0.75*Math.Exp(-Math.Max(0,head)/(trail*0.45)))*glyph;
    RGB g1=Sc(Mix(GRN,WHT,Math.Exp(-Math.Pow((head-0.2)/0.35,2))*0.6),fade);RGB neo=Hsv(p.nx*0.8-t*0.2+p.ny*0.1,0.95,1);
    if(t<3.8)return g1;
    // From 3.8 to 5 s a front moves down over the rows and leaves the moving rainbow behind it,
    // with a white line on the front.
    if(t<5){double sweep=((t-3.8)/1.2)*(g.H+2)-1,mask=1-Sm(sweep-0.4,sweep+0.4,row);double line=Math.Exp(-Math.Pow((row-sweep)/0.45,2))*Sm(3.8,4,t)*(1-Sm(4.8,5,t));return Mx(Mix(g1,neo,mask),Sc(WHT,line*0.65));}
    if(t<8.6)return neo;
    // After 8.6 s the rain returns from the bottom row upward over 1.8 s, using the distance from
    // y1.
    double fs=((t-8.6)/1.8)*(g.H+2)-1,inv=1-Sm(fs-0.55,fs+0.55,g.y1-k.v);return Mix(neo,g1,inv);}

  /// <summary>
  /// Night base where keys with Hash(i,61) above 0.6 twinkle; occl rises from 4.5 to 7.5 s, falls
  /// from 10.4 to 12 s, and dims those stars.
  /// </summary>
  public static RGB Dawn(double t,K k,G g){P p=Pt(g,k.u,k.v);double u=k.u,v=k.v;RGB refl=new RGB(0.02,0.04,0.18);double lgt=Hash(k.i,61)>0.6?Math.Pow(Math.Max(0,Math.Sin(t*LoopHz(1+Hash(k.i,62)*2,12)+Hash(k.i,63)*6)),8):0;double occl=Sm(4.5,7.5,t)*(1-Sm(10.4,12,t));refl=Mx(refl,Sc(new RGB(0.8,0.85,1),lgt*(1-occl)*0.8));
    // Three meteors start at 0.4, 1.7 and 3.0 s and each lives 1.2 s, moving right and down; along
    // is measured against the direction of travel, so the glow trails up to 6 units behind the
    // head and narrows across perp.
    for(int w=0;w<3;w++){double iw=w,t0=0.4+iw*1.3,age=t-t0;if(age<0||age>1.2)continue;double cx2=g.x0+(Hash(iw,71)*0.4+age*1.1)*g.W,cy2=g.y0-0.5+age*g.H*0.9;double dx2=u-cx2,dy2=v-cy2,along=-(dx2*0.83+dy2*0.55),perp=Math.Abs(-dx2*0.55+dy2*0.83);if(along<-0.3||along>=6)continue;refl=Mx(refl,Sc(Mix(WHT,new RGB(0.5,0.7,1),Clamp(along/4,0,1)),Math.Exp(-Math.Pow(perp/0.45,2))*Math.Exp(-Math.Max(0,along)/2.2)));}
    // The sky fills from the bottom (disp=1-ny) up to level P; the reversed Sm gives full sky
    // below P-0.25 and none above P+0.05. e picks the colour along the Sky gradient, and the sky
    // is brightest at the bottom.
    if(occl>0){double P=occl*0.95,disp=1-p.ny,e=Clamp(disp/Math.Max(0.05,P),0,1);RGB skyC=Grad(Sky,e*0.75);refl=Mix(refl,Sc(skyC,0.6-0.3*e),Sm(P+0.05,P-0.25,disp));}
    // The sun sits at the horizontal centre 0.2 above y1 with vertical distance stretched 1.3; a
    // Gaussian halo and seven rotating rays share one fade from 7.5 to 11.6 s.
    double sunF=Sm(7.5,9,t)*(1-Sm(10.4,11.6,t));if(sunF>0){double dxs=u-g.cx,dys=(v-(g.y1-0.2))*1.3,dd=Math.Sqrt(dxs*dxs+dys*dys),aa=Math.Atan2(dys,dxs);double halo=Math.Exp(-Math.Pow(dd/1.4,2)),rays=Math.Pow(Math.Max(0,Math.Cos(aa*7+t*1.5)),8)*Math.Exp(-dd/7);refl=Mx(refl,Sc(Mix(YEL,WHT,halo*0.7),sunF*Math.Max(halo,rays)));}
    return refl;}

  // ---- 6. STORY SHOWS ---- six scenes crossfaded in turn: hearts, curtain, firework, ripple
  public static RGB Story(double t,double T,RGB c0,RGB c1,RGB c2,RGB c3,RGB c4,RGB c5)=>
    Mix(Mix(Mix(Mix(Mix(Mix(c0,c1,Sm(T/6-0.55,T/6+0.55,t)),c2,Sm(T*2/6-0.55,T*2/6+0.55,t)),c3,Sm(T*3/6-0.55,T*3/6+0.55,t)),c4,Sm(T*4/6-0.55,T*4/6+0.55,t)),c5,Sm(T*5/6-0.55,T*5/6+0.55,t)),c0,Sm(T-1.1,T,t));
  /// <summary>
  /// 1 for heart radius up to 0.82, 0 from 1.18, with a smooth edge between.
  /// </summary>
  public static double HeartMask(double x,double y)=>1-Sm(0.82,1.18,HeartRadius(x,y));
  public static bool HeartExcluded(int code)=>code is 36 or 28 or 11 or 39;
  /// <summary>
  /// Uses k.member when set; otherwise true only for the 20 listed codes.
  /// </summary>
  public static bool HeartMember(K k)=>k.member??new[]{37,38,45,46,24,12,18,19,47,48,13,14,15,51,52,16,54,55,56,230}.Contains(k.code);
  /// <summary>
  /// Bisects 16 times over scale m in 0..12 for the m at which (x/m, y/m) lies on (X²+Y²-1)³ =
  /// X²Y³, so results under 1 fall inside the unit heart, to within 12/2^16.
  /// </summary>
  public static double HeartRadius(double x,double y){double lo=0,hi=12;for(int i=0;i<16;i++){double m=(lo+hi)/2,X=x/m,Y=y/m,q=X*X+Y*Y-1;if(q*q*q-X*X*Y*Y*Y<=0)hi=m;else lo=m;}return(lo+hi)/2;}
  /// <summary>
  /// Codes LoveText lights when K carries no text value.
  /// </summary>
  static readonly HashSet<int> LoveKeys=new(){53,33,34,36,39,42,43,8,23,24,18,48,57,7,10,13,14,52,40,225,6,25,16,56,224,227,226,255,228,80};
  public static bool MainKey(int code)=>(code>=4&&code<=40)||(code>=42&&code<=57)||(code>=224&&code<=231)||code==101;
  public static double LoveText(K k)=>k.text??(LoveKeys.Contains(k.code)?1:0);
  public static double NoiseLerp(double a,double b,double f)=>a+(b-a)*f;
  /// <summary>
  /// Pseudo-random lattice value in -1..1.
  /// </summary>
  public static double SwellNode(double x,double y,double z)=>2*Hash(x+y*73.13,z+19.7)-1;
  /// <summary>
  /// Value noise: hashed values at the 8 surrounding lattice corners are blended with the quintic
  /// fade 6f⁵-15f⁴+10f³, so the result changes smoothly across cell edges.
  /// </summary>
  public static double SwellNoise(double x,double y,double z){double ix=Math.Floor(x),iy=Math.Floor(y),iz=Math.Floor(z),fx=x-ix,fy=y-iy,fz=z-iz;double ux=fx*fx*fx*(fx*(fx*6-15)+10),uy=fy*fy*fy*(fy*(fy*6-15)+10),uz=fz*fz*fz*(fz*(fz*6-15)+10);double x00=NoiseLerp(SwellNode(ix,iy,iz),SwellNode(ix+1,iy,iz),ux),x10=NoiseLerp(SwellNode(ix,iy+1,iz),SwellNode(ix+1,iy+1,iz),ux),x01=NoiseLerp(SwellNode(ix,iy,iz+1),SwellNode(ix+1,iy,iz+1),ux),x11=NoiseLerp(SwellNode(ix,iy+1,iz+1),SwellNode(ix+1,iy+1,iz+1),ux);return NoiseLerp(NoiseLerp(x00,x10,uy),NoiseLerp(x01,x11,uy),uz);}
  /// <summary>
  /// Two octaves weighted 0.7 and 0.3, with offsets so they do not line up.
  /// </summary>
  public static double SwellHeight(double x,double y,double t)=>SwellNoise(x*0.82,y*0.95,t*0.7)*0.7+SwellNoise(x*0.39+29,y*0.45+11,t*0.37+7)*0.3;
  /// <summary>
  /// Brightness is height plus a slope term, the height difference between points on either side of
  /// the key, clamped to 0.14..1; h=0 and flat ground give 0.52.
  /// </summary>
  public static RGB AuroraSwell(double t,K k,G g){double x=k.u-g.x0,y=k.v-g.y0,h=SwellHeight(x,y,t),right=SwellHeight(x-0.16,y-0.65,t),left=SwellHeight(x+0.16,y+0.65,t)-right;double brightness=Clamp(0.52+h*0.38+left*0.48,0.14,1);return Sc(new RGB(0.42,0.12,1),brightness);}
  /// <summary>
  /// 20 s show; angle is measured from atan2(hx, hy-0.2) in turns; bloom, sweep and beat light only
  /// heart members (shape=1).
  /// </summary>
  public static RGB WeaveHeart(double t,K k,G g){P p=Pt(g,k.u,k.v);const double sec=20;double radius=HeartRadius(k.hx,k.hy);double shape=HeartMember(k)?1:0;double angle=Fm(Math.Atan2(k.hx,k.hy-0.2)/(2*Math.PI)+1,1);
    // Two mirrored bands, each a cosine to the 10th power, cross the board over time, capped at
    // full brightness.
    double aurora=Math.Pow(0.5+0.5*Math.Cos((p.nx+p.ny*0.22)*2*Math.PI-t*14/sec*2*Math.PI),10)+Math.Pow(0.5+0.5*Math.Cos((1-p.nx+p.ny*0.22)*2*Math.PI-t*14/sec*2*Math.PI),10);RGB backdrop=Sc(Mix(CYAN,MAG,p.nx),Math.Min(1,aurora));
    // The heart outline lights outward from angle 0.5 on both sides as growth goes from 0 to 1
    // between 2.8 and 6.6 s, with a whiter edge at the front.
    double growth=Sm(2.8,6.6,t),highlight=Sm(-0.07,0.07,growth-Math.Abs(angle-0.5)*2);RGB bloom=Sc(Mix(MAG,WHT,Math.Exp(-Math.Pow((Math.Abs(angle-0.5)*2-growth)/0.12,2))*0.65),shape*highlight);
    // A band moves across hy from -1.2 to 1.5 between 6.2 and 9.2 s; members it has passed go from
    // 16% to full.
    double sweepY=-1.2+2.7*Sm(6.2,9.2,t),band=1-Sm(sweepY-0.12,sweepY+0.12,k.hy);RGB sweep=Sc(Mix(MAG,ORNG,Clamp((k.hy+1)/2.3,0,1)*0.4),shape*(0.16+0.84*band));
    // From 10 s a diagonal line crosses the heart while the whole heart throbs once every 1.2 s.
    double heartbeat=Math.Exp(-Math.Pow((k.hx*0.8-k.hy-(t-10)*1.8+1.5)/0.3,2));double pulse=0.65+0.35*Math.Pow(Math.Max(0,Math.Cos((t-10)*2*Math.PI/1.2)),6);RGB beat=Sc(Mix(MAG,WHT,heartbeat*0.65),shape*pulse);
    // From 13 s a ring leaves the heart outline, growing 1.4 heart units a second.
    double wakePosition=Math.Max(0,t-13)*1.4;double wake=Math.Exp(-Math.Pow((radius-1-wakePosition)/0.25,2));RGB wakeC=Sc(Grad(new[]{MAG,PURP,CYAN},radius*0.18-t*0.16),wake);
    double sparkle=Math.Pow(Math.Max(0,Math.Sin(t*5+Hash(k.i,7)*6)),8)*(1-Sm(16.3+Hash(k.i,9),18.5+Hash(k.i,9),t));RGB starsC=Sc(Mix(MAG,CYAN,Hash(k.i,2)),sparkle);
    // Story blends the six layers in order, each handover a 1.1 s smoothstep centred on a multiple
    // of T/6 (here about 3.33 s), then returns to the first layer over the last 1.1 s so the loop
    // joins up.
    return Story(t,sec,backdrop,bloom,sweep,beat,wakeC,starsC);}
  /// <summary>
  /// Layers are combined with Mx, not Story, so each shows in its own time window.
  /// </summary>
  public static RGB OrbitHearts(double t,K k,G g){P p=Pt(g,k.u,k.v);const double T=24;double phase=t*2*Math.PI/T,x=k.hx,y=k.hy,radius=HeartRadius(x,y);double member=HeartMember(k)?1:0;double angle=Math.Atan2(y-.1,x);
    double fx=.6*Math.Sin(x*1.15+phase*4),top=Math.Exp(-Math.Pow((y-fx)/.25,2)),bottom=Math.Exp(-Math.Pow((y+fx-.2)/.25,2));double lane=Math.Pow(.5+.5*Math.Cos(x*1.35-phase*8),5);RGB leftRight=Mx(Sc(MAG,top*lane),Sc(CYAN,bottom*(1-lane)*.85));
    // lineGate is 1 at the start, fades from 2 to 5 s and returns from 21.6 s; center lights
    // members from angle 0 around to ±π as fadeIn goes from 0 to 1.
    double lineGate=1-Sm(2,5,t)+Sm(21.6,24,t),fadeIn=Sm(2.8,6,t),center=Sm(-.14,.14,fadeIn-Math.Abs(angle)/Math.PI);
    double shell=Math.Exp(-Math.Pow((radius-.84)/.23,2)),rayEnergy=Math.Pow(.5+.5*Math.Cos(angle*2-phase*12),5);RGB rays=Sc(Mix(Mix(MAG,CYAN,Sm(-1.25,1.25,x)),WHT,rayEnergy*.6),member*center*(shell*(.48+.32*rayEnergy)+.12));
    // The ripple ring grows from 0.7 to 5.7 between 9 and 14 s and is visible from 8.8 to 15.8 s.
    double ringGate=Sm(2.6,4.6,t)*(1-Sm(9,11.5,t)),ringRadius=.7+5*Sm(9,14,t);double ring=Math.Exp(-Math.Pow((Hypot(x,y)-ringRadius)/.55,2));double wave=Math.Pow(.5+.5*Math.Cos(angle*5+Hypot(x,y)*1.2-phase*18),5);RGB ripple=Sc(Grad(new[]{MAG,PURP,CYAN},angle/(2*Math.PI)-t/T),ring*(.25+.75*wave)*(Sm(8.8,10.4,t)*(1-Sm(12.8,15.8,t))));
    // A spotlight crosses the board along txt, a mostly left-to-right coordinate, from 13.2 to 18
    // s.
    double txt=Clamp(p.nx+p.ny*.12,0,1),applause=-.3+1.7*Sm(13.2,18,t),spot=Math.Exp(-Math.Pow((txt-applause)/.065,2))*(Sm(12.8,14,t)*(1-Sm(17,18.5,t)));RGB flash=Sc(Mix(CYAN,WHT,.65),spot);
    // Love-text keys appear once the spotlight passes them and stay lit until a fade from
    // 21+txt*0.6 to 23.6 s that starts later further right; from 18 s a white ripple moves along
    // txt at 0.65 per second.
    double reveal=Sm(txt-.12,txt+.12,applause),holdOut=1-Sm(21+txt*.6,23.6,t);RGB wave2=Grad(new[]{MAG,PURP,CYAN},p.nx*.4-t/T);double ripple2=Math.Exp(-Math.Pow((txt-(-.3+(t-18)*.65))/.1,2));RGB love=Sc(Mix(wave2,WHT,ripple2*.7),LoveText(k)*reveal*holdOut);
    return Mx(Mx(Mx(Sc(leftRight,lineGate),Sc(rays,ringGate)),Mx(ripple,flash)),love);}
  /// <summary>
  /// 22 s show; the wipes below are timed to fall within their own Story slots.
  /// </summary>
  public static RGB AuroraCurtain(double t,K k,G g){P p=Pt(g,k.u,k.v);const double T=22;double phase=t*2*Math.PI/T;RGB cyanWave=Grad(new[]{BLUE,CYAN,GRN},p.nx*0.5-t*0.18),magentaWave=Grad(new[]{PURP,MAG,ORNG},p.nx*0.5+t*0.16);
    // phaseOne: between 3.2 and 6.4 s a front moves across nx; keys left of it turn from the cyan
    // band to magenta.
    double cyanWaveLine=0.22*Math.Sin(p.nx*7+t*1.4);double cyan=0.18+0.82*Math.Exp(-Math.Pow((p.ny-0.5-cyanWaveLine)/0.22,2));RGB cyanRow=Sc(Grad(new[]{BLUE,CYAN,GRN},p.nx*0.5-phase/(2*Math.PI)*4),0.18+0.82*Math.Exp(-Math.Pow((p.ny-0.5-0.22*Math.Sin(p.nx*7+phase*5))/0.22,2)));double minInTurn=Sm(-0.12,0.12,p.nx-Clamp((t-3.2)/3.2,0,1));RGB phaseOne=Mix(magentaWave,Sc(cyanWave,cyan),minInTurn);
    // phaseTwo: cyan spreads outward from the centre between 10.2 and 13.8 s, with progress
    // measured as r/R.
    double magentaWaveCurve=0.3+0.7*Math.Pow(0.5+0.5*Math.Cos(p.dx*2.2-t*3),2);RGB magentaWaveC=Sc(magentaWave,magentaWaveCurve);double centerInTurn=Sm(-0.12,0.12,p.r/p.R-Clamp((t-10.2)/3.6,0,1));RGB phaseTwo=Mix(Sc(cyanWave,0.65+0.35*Math.Sin(p.r*1.2-t*3)),Sc(magentaWave,magentaWaveCurve),centerInTurn);
    // phaseThree: the board is cut into six vertical strips, and cyan fills each from its left
    // side between 14 and 17.8 s.
    double horizontalTurn=Sm(-0.1,0.1,Fm(p.nx*6,1)-Clamp((t-14)/3.8,0,1));RGB phaseThree=Mix(cyanWave,magentaWave,horizontalTurn);
    double threadDream=Math.Pow(0.5+0.5*Math.Cos(p.nx*10+p.ny*4-t*4),3);RGB errant=Sc(Grad(new[]{BLUE,PURP,CYAN},p.nx+t*0.18),0.15+0.85*threadDream);
    return Story(t,T,cyanRow,phaseOne,magentaWaveC,phaseTwo,phaseThree,errant);}
  /// <summary>
  /// 18 s show; magnolia is a rotating gradient indexed by angle.
  /// </summary>
  public static RGB BloomFirework(double t,K k,G g){P p=Pt(g,k.u,k.v);const double T=18;double phase=t*2*Math.PI/T;RGB magnolia=Grad(new[]{MAG,ORNG,YEL,PURP},p.a-t*0.15);
    // Per-key random flashes, five cycles per loop.
    double rocket=Math.Pow(Math.Max(0,Math.Sin(phase*5+Hash(k.i,4)*6)),10);RGB rockets=Sc(Mix(BLUE,CYAN,Hash(k.i,3)),rocket*0.75);
    // Peony rings move inward as t grows, whiter near the centre.
    double peony=Math.Pow(0.5+0.5*Math.Cos(p.r*1.8+t*6),7);RGB peonyC=Sc(Mix(CYAN,WHT,Math.Exp(-p.r)),peony);
    // After 5.7 s a ring grows over 3.5 s to the smaller of R and 0.85*H, and its radius breathes
    // with six lobes around the circle.
    double bloomBreath=0.75+0.25*Math.Cos(p.a*12*Math.PI+t*2);double bloomR=Clamp((t-5.7)/3.5,0,1)*Math.Min(p.R,g.H*0.85)*bloomBreath;double star=Math.Exp(-Math.Pow((p.r-bloomR)/0.8,2));RGB bloom=Sc(magnolia,star*(0.7+0.3*Math.Cos(p.r*2-t*5)));
    // Rings move outward, modulated by eight angular spikes.
    double chrys=Math.Pow(0.5+0.5*Math.Cos(p.r*1.5-t*5),5);double spikes=0.3+0.7*Math.Pow(0.5+0.5*Math.Cos(p.a*16*Math.PI+t*2),4);RGB chrysC=Sc(magnolia,chrys*spikes);
    // Rings centred on a point swinging left and right by up to 0.22*W.
    double garden=Math.Pow(0.5+0.5*Math.Cos(Hypot(p.dx-g.W*0.22*Math.Sin(t*0.9),p.dy)*1.6-(t-11.5)*4),5);RGB gardenC=Sc(Grad(new[]{ORNG,MAG,CYAN},p.nx+t*0.2),garden);
    // Sparkles die away between 15.5 and 17.4 s.
    double spark=Math.Pow(Math.Max(0,Math.Sin(t*5+Hash(k.i,8)*6)),6)*(1-Sm(15.5,17.4,t));RGB stars=Sc(Mix(ORNG,MAG,Hash(k.i,1)),spark);
    return Story(t,T,rockets,peonyC,bloom,chrysC,gardenC,stars);}
  /// <summary>
  /// 24 s show; every layer keeps at least 8% brightness.
  /// </summary>
  public static RGB StellarRipple(double t,K k,G g,double rw=1){ /* rw: ripple width, scales the rings apart */P p=Pt(g,k.u,k.v);const double T=24;double phase=t*2*Math.PI/T;RGB galaxy=Grad(new[]{CYAN,BLUE,PURP,MAG},p.r*0.06+p.a-t*0.15);
    // Outward rings, 12 cycles per loop.
    double after=Math.Pow(0.5+0.5*Math.Cos(p.r*1.5/rw-phase*12),5);RGB afterimage=Sc(Grad(new[]{CYAN,BLUE,PURP,MAG},p.r*0.06+p.a-phase/(2*Math.PI)*4),0.08+0.92*after);
    // Three spiral arms turn over time.
    double spiral=Math.Pow(0.5+0.5*Math.Cos(p.a*6*Math.PI+p.r*0.8-t*3),5);RGB spiralC=Sc(galaxy,0.08+0.92*spiral);
    // Two rotating beams that blend toward white at their peak.
    double bring=Math.Pow(0.5+0.5*Math.Cos(p.a*4*Math.PI-t*4),10);RGB brightness=Sc(Mix(galaxy,WHT,bring*0.35),0.08+0.92*bring);
    // Diamond-shaped rings, with vertical distance weighted 1.4.
    double diamond=Math.Abs(p.dx)+Math.Abs(p.dy)*1.4;double expanding=Math.Pow(0.5+0.5*Math.Cos(diamond*1.5/rw-t*5),5);RGB expanding2=Sc(Grad(new[]{MAG,PURP,CYAN},diamond*0.05-t*0.16),0.08+0.92*expanding);
    // Rings bent by a three-lobed sine that changes over time.
    double wobbly=Math.Pow(0.5+0.5*Math.Cos(p.r*1.5/rw+Math.Sin(p.a*6*Math.PI+t*2)-t*6),4);RGB wobbly2=Sc(galaxy,0.08+0.92*wobbly);
    // Vertical bands moving sideways across dx.
    double counter=Math.Pow(0.5+0.5*Math.Cos(p.dx*1.5-t*4),4);RGB counter2=Sc(Grad(new[]{CYAN,MAG,PURP},p.ny*0.4+t*0.14),0.08+0.92*counter);
    return Story(t,T,afterimage,spiralC,brightness,expanding2,wobbly2,counter2);}
}
}
