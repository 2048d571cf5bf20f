using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;

namespace DeviceBattery;

public sealed partial class ReactiveEffect
{
    /// <summary>
    /// Each thread has its own copy. It starts at the type's default on every thread, including
    /// threads that never ran the code that assigns it. A value left by one render thread is never
    /// seen by another.
    /// </summary>
    [ThreadStatic]
    private static ReactiveEffect.WelnoraEnvSt welnoraEnv;
    /// <summary>
    /// Identity-keyed and weak, like the other KeySlot[] tables. A rebuilt array has no entry until
    /// one is added for it.
    /// </summary>
    private static readonly ConditionalWeakTable<KeySlot[], HashSet<int>> welnoraHearts;
    private static ReactiveEffect.EffectOpt[][] _beatGridOptSets;
    private const double CcCoreHold = 0.42;
    private const double CcRetreat = 0.014;
    private const double CcFade = 0.06;
    private const double CcHaloHold = 0.2;
    private const double CcHaloRetreat = 0.014;
    private const double CcHaloFade = 0.12;
    private const double CcHaloTaper = 0.09;
    private const double CcHaloMin = 0.4;
    private const double CcRing2Level = 0.7;
    private const double CcColHalf = 0.55;
    private const double CcMinStart = 0.02;
    private const double CcFlashWhite = 0.3;
    private const double CcFlashT = 0.12;
    private const double CcMinSpeed = 0.6;
    private static ReactiveEffect.EffectOpt _oCrossCurtainColor;
    private static ReactiveEffect.EffectOpt _oCrossCurtainWidth;
    private static ReactiveEffect.EffectOpt _oCrossCurtainLen;
    private static ReactiveEffect.EffectOpt[][] _oDfx2Mus;
    private static ReactiveEffect.EffectOpt[][] _oDfx2Key;
    private static ReactiveEffect.EffectOpt _oDfx2Rainbow;
    private static ReactiveEffect.EffectOpt[] _oDfx2MusGlow;
    /// <summary>
    /// Keyed by the identity of the KeySlot array, not its contents. A new array with the same
    /// slots gets a fresh, empty entry, and an entry goes away once its array is collected, so the
    /// table itself keeps no layout alive.
    /// </summary>
    private static System.Runtime.CompilerServices.ConditionalWeakTable<KeySlot[], Dictionary<int, int>> _dfx2Idx = new();
    private static ReactiveEffect.EffectOpt[][] _oDfx3Amb;
    private static ReactiveEffect.EffectOpt[][] _oDfx3Key;
    private static ReactiveEffect.EffectOpt[][] _oDfx3Mus;
    private static ReactiveEffect.EffectOpt[] _oDfx3KeyGlow;
    private static ReactiveEffect.EffectOpt[] _oDfx3MusGlow;
    /// <summary>
    /// Each thread keeps its own music state, starting at the type's default.
    /// </summary>
    [System.ThreadStaticAttribute]
    private static DualFx3.MusState dfx3MusState;
    /// <summary>
    /// Same identity rules as _dfx2Idx, but a separate table. An array indexed in one is not
    /// thereby indexed in the other.
    /// </summary>
    private static System.Runtime.CompilerServices.ConditionalWeakTable<KeySlot[], Dictionary<int, int>> _dfx3Idx = new();
    private static ReactiveEffect.EffectOpt _oLoveMode;
    private static ReactiveEffect.EffectOpt _oLoveHold;
    private static ReactiveEffect.EffectOpt _oLoveFade;
    private static ReactiveEffect.EffectOpt _oLoveBase;
    private static ReactiveEffect.EffectOpt _oLoveGloss;
    private static ReactiveEffect.EffectOpt _oLoveColor;
    private static ReactiveEffect.EffectOpt _oLoveTop;
    private static ReactiveEffect.EffectOpt _oLoveBottom;
    private static ReactiveEffect.EffectOpt _oLoveTopOn;
    private static ReactiveEffect.EffectOpt _oLoveBottomOn;
    private static ReactiveEffect.EffectOpt _oLoveGlow;
    private static ReactiveEffect.EffectOpt[] _oDualAmbA;
    private static ReactiveEffect.EffectOpt[] _oDualAmbB;
    private static ReactiveEffect.EffectOpt _oDualMode;
    private static ReactiveEffect.EffectOpt _oDualTop;
    private static ReactiveEffect.EffectOpt _oDualDimPct;
    private static ReactiveEffect.EffectOpt _oDualBot;
    private static ReactiveEffect.EffectOpt _oDualHue;
    private static ReactiveEffect.EffectOpt _oDualSat;
    private static ReactiveEffect.EffectOpt _oDualColor;
    private static ReactiveEffect.EffectOpt _oDualMix;
    private static ReactiveEffect.EffectOpt _oDualSwap;
    private static ReactiveEffect.EffectOpt _oDualTopFix;
    private static ReactiveEffect.EffectOpt _oDualTopColor;
    private static ReactiveEffect.EffectOpt _oDualTarget;
    private static ReactiveEffect.EffectOpt _oDualSrc;
    private static ReactiveEffect.EffectOpt _oDualDir;
    private static ReactiveEffect.EffectOpt _oDualFlow;
    private static ReactiveEffect.EffectOpt _oDualColors;
    private static ReactiveEffect.EffectOpt _oDualOrder;
    private static ReactiveEffect.EffectOpt _oDualRotate;
    /// <summary>
    /// Comma-separated hex colours with no spaces, the same form as the other default colour
    /// strings in this class.
    /// </summary>
    public const string DualGroupDef = "#FF3CAC,#784BA0,#2B86C5";
    public static readonly string[] DualSrcNames;
    public static readonly string[] DualSrcHints;
    private static ReactiveEffect.DualLayerOpts[] _oDualL;
    private static ReactiveEffect.EffectOpt _oDualV2;
    private static ReactiveEffect.EffectOpt _oDualOn;
    private static ReactiveEffect.EffectOpt _oDualPreset;
    private static ReactiveEffect.EffectOpt _oDualOvTint;
    private static ReactiveEffect.EffectOpt _oDualV3;
    public static readonly string[] DualPresetGroups;
    public static readonly (string, string, string)[] DualTintPairs;
    public static readonly string[] DualFeatured;
    private static ReactiveEffect.DualPreset[] _dualPresets;
    private static readonly HashSet<string> dualV3Done;
    private static ReactiveEffect.EffectOpt _oDualScope;
    private static ReactiveEffect.EffectOpt _oDualOwn;
    /// <summary>
    /// Ends with a dot, so a name appended to it forms a dotted key under "lights.global.".
    /// </summary>
    public const string DualGlobalPrefix = "lights.global.";
    private static readonly HashSet<string> dualMigrated;
    private static readonly HashSet<string> dualV2Done;
    private static readonly CultureInfo Inv;
    public const string DualStyleKey = "__上下灯位";
    private static HashSet<string> _dualOnlyKeys;
    private static HashSet<string> _singleOnlyKeys;
    private static KeySlot[] pkKeys;
    private static DualFx.PK[] pkCache;
    private static readonly object dualLock;
    /// <summary>
    /// A plain Dictionary, unlike the concurrent ones in this class, needs outside locking when
    /// threads share it. Its double keys compare exactly, so 0.1 + 0.2 and 0.3 land in different
    /// entries.
    /// </summary>
    private static readonly Dictionary<double, DualFx.Geo> dualGeos;
    /// <summary>
    /// Per-thread like the other run state, so each thread starts from the default LoveState.
    /// </summary>
    [ThreadStatic]
    private static DualFx.LoveState loveState;
    private static ReactiveEffect.EffectOpt _oRbSpeed;
    private static ReactiveEffect.EffectOpt _oRbDir;
    private static ReactiveEffect.EffectOpt _oRbSpan;
    private static ReactiveEffect.EffectOpt _oRbOffset;
    private static ReactiveEffect.EffectOpt _oRbTilt;
    private static ReactiveEffect.EffectOpt _oRbCMode;
    private static ReactiveEffect.EffectOpt _oRbColors;
    private static ReactiveEffect.EffectOpt _oEcgTrioSpeed;
    private static ReactiveEffect.EffectOpt _oEcgTrioLove;
    private static ReactiveEffect.EffectOpt _oEcgTrioBright;
    /// <summary>
    /// Identity-keyed and weak like the other KeySlot[] tables. A layout is rebuilt for each new
    /// array instance.
    /// </summary>
    private static readonly ConditionalWeakTable<KeySlot[], ReactiveEffect.Ex60KeyedLayout> ex60KeyedLayouts;
    private static readonly HashSet<string> PremulNames;
    /// <summary>
    /// A plain Dictionary, so threads sharing it need outside locking.
    /// </summary>
    private static readonly Dictionary<string, bool> dimCache;
    private static readonly object dimLock;
    private static readonly ReactiveEffect ePressGlow;
    private static readonly ReactiveEffect eRainbowWhiteKeys;
    private static readonly ReactiveEffect eRipple;
    private static readonly ReactiveEffect eMonoRipple;
    private static readonly ReactiveEffect.Afterglow Glow15;
    private static readonly ReactiveEffect eSplash;
    private static readonly ReactiveEffect eCross;
    private static readonly ReactiveEffect eRowWave;
    private static readonly ReactiveEffect eFlame;
    private static readonly ReactiveEffect eStarlight;
    private static readonly ReactiveEffect eRainbowRipple;
    private static readonly ReactiveEffect eSpark;
    private static readonly ReactiveEffect eHalo;
    private static readonly ReactiveEffect eHaloR;
    private static readonly ReactiveEffect eTrail;
    private static readonly ReactiveEffect eInverseAfterglow;
    private static readonly ReactiveEffect eRainbowShockwave;
    private static readonly ReactiveEffect eDrop;
    private static readonly ReactiveEffect eTypingSpeed;
    private static readonly ReactiveEffect eFirework;
    private static readonly ReactiveEffect eColumn;
    private static readonly ReactiveEffect eDoubleRing;
    private static readonly ReactiveEffect eSpotlight;
    private static readonly ReactiveEffect ePixelBurst;
    private static readonly ReactiveEffect eCometSweep;
    private static readonly ReactiveEffect eLightning;
    private static readonly ReactiveEffect eSnowfall;
    private static readonly ReactiveEffect.FxMemory heatMem;
    private static readonly ReactiveEffect.FxMemory paintMem;
    private static readonly ReactiveEffect.FxMemory floodMem;
    private static readonly ReactiveEffect eHeatmap;
    private static readonly ReactiveEffect ePaint;
    private static readonly ReactiveEffect eFlood;
    private const double RainbowEmit = 0.9;
    private const double RainbowSpin = 0.8;
    private static readonly ReactiveEffect.FxMemory rainbowFloodMem;
    private static readonly ReactiveEffect eRainbowFlood;
    private static readonly ReactiveEffect eDarkRipple;
    private static readonly ReactiveEffect eLink;
    private static readonly ReactiveEffect eDiamond;
    private static readonly ReactiveEffect eDiamondFour;
    private static readonly ReactiveEffect eDualImpact;
    private static readonly ReactiveEffect eBubbles;
    private static readonly ReactiveEffect ePetals;
    private static readonly ReactiveEffect eHeart;
    /// <summary>
    /// ThreadLocal gives every thread its own combo state, created on that thread's first access.
    /// State built on one thread is invisible to another.
    /// </summary>
    private static readonly ThreadLocal<ReactiveEffect.ComboSt> comboSt;
    private const double ComboGap = 1.2;
    private static readonly ReactiveEffect eCombo;
    /// <summary>
    /// Each thread drives its own GalagaSim, so a game started on one thread is never advanced by
    /// another.
    /// </summary>
    private static readonly ThreadLocal<GalagaSim> galagaPlay;
    /// <summary>
    /// Per thread, so it reads 0.0 on any thread that has not set it.
    /// </summary>
    [ThreadStatic]
    private static double galagaSel;
    private static readonly ReactiveEffect eHeartBeat;
    private static readonly ReactiveEffect eGalagaPlay;
    private static readonly string[] HolePals;
    private static ReactiveEffect.EffectOpt _oHolePal;
    private static ReactiveEffect.EffectOpt _oHoleColor;
    private static ReactiveEffect.EffectOpt _oHoleRing;
    public static readonly int[] BattleyeHoleRing;
    public static readonly HashSet<int> BattleyeHoleMute;
    private static readonly ReactiveEffect eHole;
    public static readonly ReactiveEffect[] Reactive;
    public static readonly (string, string[])[] ReactiveGroups;
    public static readonly Dictionary<string, string> Blurbs;
    public static readonly ReactiveEffect[] Overlays;
    private const double OrbitPeriod = 2.5;
    private const double OrbitLead = 0.03;
    private static readonly ReactiveEffect.EffectOpt OMeteorCount;
    private static readonly ReactiveEffect.EffectOpt OMeteorEven;
    private static readonly ReactiveEffect.EffectOpt OMeteorGap;
    private static readonly ReactiveEffect.EffectOpt OMeteorLen;
    private const string DiagFlashName = "斜光闪落";
    private const double DiagHold = 0.1;
    private const double DiagFade = 0.4;
    private static ReactiveEffect.EffectOpt _oDiagFlashColor;
    private static ReactiveEffect.EffectOpt _oDiagFlashDens;
    private static ReactiveEffect.EffectOpt _oDiagFlashSpeed;
    /// <summary>
    /// Tau is 2π, one full turn in radians.
    /// </summary>
    private const double Tau = 6.283185307179586;
    private static readonly (double, double, double)[] NEBULA;
    private static readonly RGB[] PIN;
    private static readonly RGB[] STRIPE4;
    private static readonly RGB[] SUNSET;
    private static readonly RGB[] NEON3;
    private static readonly ReactiveEffect[] AmbientBase;
    /// <summary>
    /// The first entry holds the same six colours as HEAT, which spells them as RGB values: #FF9600
    /// is 255, 150, 0, and #FFDC96 is 255, 220, 150. They are separate literals, so changing one
    /// does not change the other. readonly fixes only the array reference; its elements can still
    /// be replaced.
    /// </summary>
    public static readonly (string Name, string[] Colors)[] Palettes =
    {
        ("火星", new[] { "#FF9600", "#FAFF00", "#FA4600", "#FFDC96", "#FFA000", "#FFFFFF" }),
        ("日落", new[] { "#FFD24D", "#FF8A1C", "#E02020", "#5A0F14", "#2A0E28" }),
        ("日出", new[] { "#FFEA8A", "#FFB43C", "#FF4A4A", "#FF3CAA", "#7A46E8", "#3B2B8A" }),
        ("蓝紫", new[] { "#00FF60", "#10B8FF", "#4040FF", "#9D00FF", "#B090FF" }),
        ("冰蓝", new[] { "#BFE8FF", "#7FD6FF", "#33B8FF", "#0080FF", "#1040C0", "#0A2A6A" }),
        ("绿萤", new[] { "#2AF598", "#3DDC84", "#0FA957", "#0E4A3F", "#1B7BFF" }),
        ("橙紫", new[] { "#FFB366", "#FF7A1C", "#D83FE0", "#6A2CC8", "#3B1A8C" }),
        ("霓虹", new[] { "#00F0FF", "#5EA2FF", "#8E5CFF", "#D447E8", "#FF3CAC" }),
        ("玫瑰", new[] { "#FF9AC8", "#FF3C84", "#D8000C", "#8A0014" }),
        ("金沙", new[] { "#FFF3C0", "#FFD24D", "#FF9A3C", "#C02020" }),
        ("木森", new[] { "#C8F060", "#3DDC84", "#1E9E5E", "#15603E" }),
        ("太空", new[] { "#7AB8FF", "#3C6BFF", "#2E26D8", "#8A3CFF", "#E43CC8" }),
        ("黄昏", new[] { "#FF6A8E", "#FF3C7E", "#E02060", "#B0186B", "#2C1D5C" }),
        ("极光", new[] { "#2BFF26", "#26CBFF", "#9326FF", "#1FA9B8", "#6B3FA0" }),
    };
    private const double LakeHold = 3.6;
    private static readonly (double, double, double)[] LakeStops;
    private static readonly double LakeP0;
    private static readonly (double L, double M, double N) LakeSunL;
    private static readonly (double L, double M, double N) LakeSunH;
    private static readonly (double, double, double, double, double)[] LakeLitWaves;
    private static readonly (double, double, double, double, double)[] LakeGerstnerW;
    private static readonly (double, double, double, double)[] LakeSwellW;
    private static readonly ReactiveEffect[] AmbientShapes;
    private static readonly ReactiveEffect[] AmbientFill;
    private static readonly (double, double, double)[] VAPOR;
    private static readonly (double, double, double)[] SILK;
    private static readonly RGB[] POP;
    private static readonly Dictionary<int, PointF> K99Pos;
    private static readonly (double, double, double)[] ROSE;
    private static readonly ReactiveEffect[] AmbientHeart;
    private static readonly ReactiveEffect.EasedBands NeonEase;
    private static readonly ReactiveEffect.KeyFade NeonFade;
    private static readonly ReactiveEffect.EasedBands NeonEase2;
    private static readonly ReactiveEffect.KeyFade NeonFade2;
    private static readonly ReactiveEffect.SoftSpec SoftSpecs;
    private static readonly ReactiveEffect.KeyFade SoftFade;
    public static readonly string[] SOFT_REF;
    public static readonly Dictionary<string, string> NewSince;
    private static readonly Version[] Released;
    public static readonly HashSet<string> NewEffects;
    private static readonly double[] NEON_ZONES;
    private static readonly RGB[] NEON_RING;
    // ==== 火焰 ====
    private static readonly RGB[] HEAT = { new(255, 150, 0), new(250, 255, 0), new(250, 70, 0), new(255, 220, 150), new(255, 160, 0), new(255, 255, 255) };
    private static readonly RGB[] FIRE;
    private static readonly ReactiveEffect[] AmbientMusic;
    private static readonly ReactiveEffect[] AmbientMusicFam;
    private static readonly ReactiveEffect[] AmbientLoopWipe;
    private static readonly ReactiveEffect[] AmbientVivid;
    private static readonly RGB[] ZONES;
    public static readonly Dictionary<string, (string, string)> CustomColorKeys;
    public static readonly (string name, string hex)[] ColorPresets;
    /// <summary>
    /// Concurrent like the option caches, so lookups from several render threads need no outer
    /// lock.
    /// </summary>
    private static readonly ConcurrentDictionary<string, RGB> ccCache;
    /// <summary>
    /// ccOvName and ccOv are separate per-thread fields. Assigning one leaves the other at its
    /// default on that thread until it too is set, and other threads see neither.
    /// </summary>
    [ThreadStatic]
    private static string ccOvName;
    [ThreadStatic]
    private static RGB ccOv;
    private static readonly ReactiveEffect.EffectOpt OMeteorColor;
    private static readonly ReactiveEffect.EffectOpt OMeteorReverse;
    private static readonly ReactiveEffect.EffectOpt OSpotRadius;
    private static readonly ReactiveEffect.EffectOpt ORippleWidth;
    private static readonly ReactiveEffect.EffectOpt OBeamWidth;
    private static readonly ReactiveEffect.EffectOpt OBeamTrail;
    private static readonly ReactiveEffect.EffectOpt OBeamDir;
    private static readonly ReactiveEffect.EffectOpt OStarMode;
    private static readonly ReactiveEffect.EffectOpt OStarMain;
    private static readonly ReactiveEffect.EffectOpt OStarAlt;
    private static readonly ReactiveEffect.EffectOpt OStarDens;
    private static readonly ReactiveEffect.EffectOpt OVWaveDir;
    private static readonly ReactiveEffect.EffectOpt OBeatFollow;
    private static readonly ReactiveEffect.EffectOpt OMusHeartFull;
    private static readonly ReactiveEffect.EffectOpt ORedHeartSet;
    private static readonly ReactiveEffect.EffectOpt ORedHeartC;
    private static readonly ReactiveEffect.EffectOpt ORedHeartBg;
    private static readonly ReactiveEffect.EffectOpt OPinkHeartSet;
    private static readonly ReactiveEffect.EffectOpt OPinkHeartC;
    private static readonly ReactiveEffect.EffectOpt OPinkHeartBg;
    private static readonly ReactiveEffect.EffectOpt OGradHeartSet;
    private static readonly ReactiveEffect.EffectOpt OGradHeartTop;
    private static readonly ReactiveEffect.EffectOpt OGradHeartBot;
    private static readonly ReactiveEffect.EffectOpt OGradHeartBg;
    private static readonly RGB[][] RedHeartSets;
    private static readonly RGB[][] PinkHeartSets;
    private static readonly RGB[][] GradHeartSets;
    private static readonly ReactiveEffect.EffectOpt ODiaMode;
    private static readonly ReactiveEffect.EffectOpt ODiaColor;
    private static readonly ReactiveEffect.EffectOpt OEcgHeart;
    private static readonly ReactiveEffect.EffectOpt OEcgHeartBr;
    private static readonly ReactiveEffect.EffectOpt OEcgHeartHz;
    private static readonly ReactiveEffect.EffectOpt OEcgHeartSh;
    private static readonly ReactiveEffect.EffectOpt OEcgHeart2;
    private static readonly ReactiveEffect.EffectOpt OEcgWaveHue;
    private static readonly ReactiveEffect.EffectOpt OEcgWave;
    private static readonly ReactiveEffect.EffectOpt OEcgWaveBr;
    private static readonly ReactiveEffect.EffectOpt OEcgWaveHz;
    private static readonly ReactiveEffect.EffectOpt OHeartBeatStyle;
    private static readonly ReactiveEffect.EffectOpt OHeartBreathSec;
    private static readonly ReactiveEffect.EffectOpt OBeatHeart;
    private static readonly ReactiveEffect.EffectOpt OBeatRipple;
    private static readonly ReactiveEffect.EffectOpt OBeatFull;
    private static readonly ReactiveEffect.EffectOpt OBeatRippleColor;
    private static readonly ReactiveEffect.EffectOpt OEcgScanStyle;
    private static readonly ReactiveEffect.EffectOpt OEcgWipe;
    private static readonly ReactiveEffect.EffectOpt OEcgFlowHz;
    private static readonly ReactiveEffect.EffectOpt OHaloLast;
    private static readonly ReactiveEffect.EffectOpt OSoftLevel;
    private static readonly ReactiveEffect.EffectOpt OLakeCMode;
    private static readonly ReactiveEffect.EffectOpt OLakeColor;
    public const string AuroraDefault = "#2BFF26,#26CBFF,#9326FF";
    private static readonly ReactiveEffect.EffectOpt OAuroraColors;
    private static readonly ReactiveEffect.EffectOpt OFlowMode;
    private static readonly ReactiveEffect.EffectOpt[] EcgHeartOpts;
    /// <summary>
    /// Ordinal comparison is case-sensitive and ignores the current culture. Names are matched code
    /// unit for code unit, Chinese labels included, and a name differing only in letter case is a
    /// different key.
    /// </summary>
    public static readonly Dictionary<string, ReactiveEffect.EffectOpt[]> EffectOpts = new(StringComparer.Ordinal);
    /// <summary>
    /// These caches are ConcurrentDictionary, so several threads can read and write them without an
    /// outer lock.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> optStr = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, RGB> optRgb = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, double> optNum = new(StringComparer.Ordinal);
    /// <summary>
    /// Per thread and null on any thread that has not assigned it, so code reading it has to handle
    /// null.
    /// </summary>
    [ThreadStatic]
    public static string OptPrefix;
    private static readonly ConcurrentDictionary<(string, string), string> storeKeys;
    private static readonly ConcurrentDictionary<string, (double, double, double)[]> optStops;
    public static (double, double, double)[] AuroraOverride;
    private static readonly string[] RainbowPrev;
    internal static readonly ReactiveEffect DigitalClock;
    private static readonly ReactiveEffect[] AmbientStatic;
    private static readonly ReactiveEffect[] AmbientStaticFam;
    private static readonly HashSet<int> EcgHeart;
    private static readonly int[] EcgPath;
    private static readonly Dictionary<int, int> EcgIdx;
    private const int EcgAt = 11;
    private static readonly double[] EcgAmp;
    private static readonly ReactiveEffect[] AmbientEcg;
    /// <summary>
    /// Separate from galagaPlay, so the automatic game and the played one never share a simulator,
    /// even on the same thread.
    /// </summary>
    private static readonly ThreadLocal<GalagaSim> galagaAuto;
    private static readonly ThreadLocal<TetrisSim> tetris;
    private static readonly ReactiveEffect[] AmbientFc;
    public static readonly ReactiveEffect[] AmbientAll;
    public static readonly (string, string)[] Families;
    private static (string, string, string, string[])[] palFams;
    private static readonly Dictionary<string, ReactiveEffect[]> VariantMap;
    public static readonly Dictionary<string, string> Renamed;
    public static readonly (string, string[])[] AmbientGroups;
    public static readonly ReactiveEffect[] All;
    /// <summary>
    /// Per thread like OptPrefix: null until the current thread assigns it.
    /// </summary>
    [ThreadStatic]
    internal static IReadOnlyDictionary<string, string> SceneOptions;
    private static readonly ReactiveEffect.EffectOpt OTextStr;
    private static readonly ReactiveEffect.EffectOpt OTextMode;
    private static readonly ReactiveEffect.EffectOpt OTextColor;
    private static readonly ThreadLocal<ExtraCore.Life> life;
    private static readonly ThreadLocal<ExtraCore.Hourglass> hourglass;
    /// <summary>
    /// textCols and textFrame are per-thread tuples. On a new thread textCols is (null, null) and
    /// textFrame is (0, null) until that thread fills them.
    /// </summary>
    [ThreadStatic]
    private static (string, int[]) textCols;
    [ThreadStatic]
    private static (double, RGB[,]) textFrame;
    private static readonly Dictionary<string, FggCore.Geo> fggGeos;
    private static (ReactiveEffect.EffectOpt, ReactiveEffect.EffectOpt)[] fggMultiOpts;
    private static readonly string[] FripPals;
    private static ReactiveEffect.EffectOpt _oFripPal;
    private static ReactiveEffect.EffectOpt _oFripColor;
    private static ReactiveEffect.EffectOpt _oFripReach;
    private static ReactiveEffect.EffectOpt _oFripWhite;
    private static ReactiveEffect.EffectOpt _oFripFade;
    private static readonly ConcurrentDictionary<string, (double, double, double)[]> fripStops;
    /// <summary>
    /// Same weak identity keying. An entry made for one KeySlot[] is never reused for another array
    /// with equal contents.
    /// </summary>
    private static readonly ConditionalWeakTable<KeySlot[], ReactiveEffect.Fx3Lay> fx3Lays;
    /// <summary>
    /// Null on each thread until that thread creates it. Entries are per thread, so the same effect
    /// name can hold different run state on two threads.
    /// </summary>
    [ThreadStatic]
    private static Dictionary<string, ReactiveEffect.Fx3Run> fx3Runs;
    private static readonly ConcurrentDictionary<string, double> fx3Sel;
    /// <summary>
    /// When passed to Array.Sort or List&lt;T&gt;.Sort, which are not stable, presses this
    /// comparison ranks equal may come out in either order.
    /// </summary>
    private static readonly Comparison<Press> ByT;
    /// <summary>
    /// Per-thread and null at first, like fx3Runs. Run state kept here never crosses threads.
    /// </summary>
    [ThreadStatic]
    private static Dictionary<string, ReactiveEffect.Fx4Run> fx4Runs;
    private static readonly string[] Fx4ModeChoices;
    private static ReactiveEffect.EffectOpt _oIceColor;
    private static ReactiveEffect.EffectOpt _oIceLen;
    private static ReactiveEffect.EffectOpt _oIceMelt;
    private static ReactiveEffect.EffectOpt _oSonarColor;
    private static ReactiveEffect.EffectOpt _oSonarBounce;
    private static ReactiveEffect.EffectOpt _oDominoMode;
    private static ReactiveEffect.EffectOpt _oDominoColor;
    private static ReactiveEffect.EffectOpt _oDominoRows;
    private static ReactiveEffect.EffectOpt _oChargePal;
    private static ReactiveEffect.EffectOpt _oChargeColor;
    private static ReactiveEffect.EffectOpt _oChargeHold;
    private static ReactiveEffect.EffectOpt _oChargeSize;
    private static ReactiveEffect.EffectOpt _oSplashColor;
    private static ReactiveEffect.EffectOpt _oSplashDrops;
    private static ReactiveEffect.EffectOpt _oIgniteColors;
    private static ReactiveEffect.EffectOpt _oIgniteGen;
    private static ReactiveEffect.EffectOpt _oJellyMode;
    private static ReactiveEffect.EffectOpt _oJellyColor;
    private static ReactiveEffect.EffectOpt _oJellyRadius;
    private static ReactiveEffect.EffectOpt _oJellyBounces;
    private static ReactiveEffect.EffectOpt _oRingColors;
    private static ReactiveEffect.EffectOpt _oRingTurns;
    private static ReactiveEffect.EffectOpt _oPopMode;
    private static ReactiveEffect.EffectOpt _oPopColor;
    private static ReactiveEffect.EffectOpt _oPopGen;
    private static ReactiveEffect.EffectOpt _oWarpColors;
    private static ReactiveEffect.EffectOpt _oWarpBg;
    private static ReactiveEffect.EffectOpt _oWarpTwist;
    private static readonly string[] ChargePals;
    public const string Fx4IgniteDefault = "#FFD661,#FF610A,#800D00";
    public const string Fx4RingDefault = "#1AD9FF,#8C52FF,#FF42B8";
    public const string Fx4WarpDefault = "#120D38,#0D424D,#9E85FF";
    private static readonly ConcurrentDictionary<string, RGB[]> fx4Lists;
    private static readonly ConcurrentDictionary<string, RGB[]> chargePalStops;
    private static ReactiveEffect.EffectOpt _oHotStaffSpeed;
    private static ReactiveEffect.EffectOpt _oHotStaffGain;
    private static ReactiveEffect.EffectOpt _oHotStaffEyes;
    private static ReactiveEffect.EffectOpt _oHotWheelSpeed;
    private static ReactiveEffect.EffectOpt _oHotWheelFire;
    private static ReactiveEffect.EffectOpt _oHotWheelRings;
    private static ReactiveEffect.EffectOpt _oHotTacSpeed;
    private static ReactiveEffect.EffectOpt _oHotTacCount;
    private static ReactiveEffect.EffectOpt _oHotTacEvery;
    private static ReactiveEffect.EffectOpt _oHotGachaSpeed;
    private static ReactiveEffect.EffectOpt _oHotGachaSize;
    private static ReactiveEffect.EffectOpt _oHotGachaReact;
    private static ReactiveEffect.EffectOpt _oHotWorkKeys;
    private static ReactiveEffect.EffectOpt _oHotWorkFall;
    private static ReactiveEffect.EffectOpt _oHotWorkScreen;
    private static readonly ConditionalWeakTable<KeySlot[], ReactiveEffect.HotLay> hotLays;
    /// <summary>
    /// Keyed by the TrendLay object itself, so a board stays only as long as its layout object is
    /// reachable.
    /// </summary>
    private static readonly ConditionalWeakTable<ReactiveEffect.TrendLay, HotFx.Board> hotGeo;
    /// <summary>
    /// Per-thread and null at first, like fx3Runs and fx4Runs.
    /// </summary>
    [ThreadStatic]
    private static Dictionary<string, ReactiveEffect.HotRunSt> hotRuns;
    private static readonly ReactiveEffect.EffectOpt OClockStyle;
    private static readonly ReactiveEffect.EffectOpt OClockInterval;
    private static readonly ReactiveEffect.EffectOpt OClockBase;
    private static readonly ReactiveEffect.EffectOpt OClockSeconds;
    private const double KgSpreadT = 0.7;
    private const double KgSoftEdge = 0.16;
    private const double KgHold = 0.5;
    private const double KgRetreat = 0.75;
    private const double KgFade = 0.45;
    private const double KgBase = 0.88;
    private const double KgNearBoost = 0.12;
    private const double KgNearWhite = 0.18;
    private const double KgPressWhite = 0.55;
    private const double KgPressT = 0.15;
    private static ReactiveEffect.EffectOpt _oKeyGlowColor;
    private static ReactiveEffect.EffectOpt _oKeyGlowHold;
    /// <summary>
    /// Same five stops as the default of _oRbColors. The two strings are independent, so editing
    /// one leaves the other unchanged.
    /// </summary>
    public const string KgRainbowDefault = "#00B2FF,#00FF38,#DBFF00,#FF0F00,#FA00FF";
    private static ReactiveEffect.EffectOpt _oKgRainbowColors;
    private static ReactiveEffect.EffectOpt _oKgRainbowHold;
    internal static readonly int[][] Digits;
    private static ReactiveEffect.EffectOpt _oLcSpeed;
    private static ReactiveEffect.EffectOpt _oLcDir;
    private static ReactiveEffect.EffectOpt _oLcLaps;
    private static ReactiveEffect.EffectOpt _oLcCMode;
    private static ReactiveEffect.EffectOpt _oLcColors;
    private static readonly ConditionalWeakTable<KeySlot[], ReactiveEffect.LoveShowLay> loveShowLays;
    public const string MonoPalette = "自定义单色";
    private static ReactiveEffect.EffectOpt oMusMono;
    private static Dictionary<string, string> musMonoBase;
    private static ReactiveEffect.EffectOpt _oNatSnowSpeed;
    private static ReactiveEffect.EffectOpt _oNatSnowDens;
    private static ReactiveEffect.EffectOpt _oNatSnowPile;
    private static ReactiveEffect.EffectOpt _oNatRainSpeed;
    private static ReactiveEffect.EffectOpt _oNatRainDens;
    private static ReactiveEffect.EffectOpt _oNatRainBolt;
    private static ReactiveEffect.EffectOpt _oNatForestSpeed;
    private static ReactiveEffect.EffectOpt _oNatForestFly;
    private static ReactiveEffect.EffectOpt _oNatForestSun;
    private static ReactiveEffect.EffectOpt _oNatOceanSpeed;
    private static ReactiveEffect.EffectOpt _oNatOceanFoam;
    private static ReactiveEffect.EffectOpt _oNatCodeSpeed;
    private static ReactiveEffect.EffectOpt _oNatCodeDens;
    private static ReactiveEffect.EffectOpt _oNatCodeTrail;
    private static ReactiveEffect.EffectOpt[] _oPetSkin;
    private static ReactiveEffect.EffectOpt[] _oPetBg;
    private static ReactiveEffect.EffectOpt[] _oPetReact;
    private static readonly object petLock;
    /// <summary>
    /// Same rules as dualGeos: a plain Dictionary with exact double keys.
    /// </summary>
    private static readonly Dictionary<double, PetFx.Geo> petGeos;
    private static ReactiveEffect.EffectOpt _oRaindropSlant;
    private static ReactiveEffect.EffectOpt _oRaindropSpeed;
    private static ReactiveEffect.EffectOpt _oRaindropDens;
    private static ReactiveEffect.EffectOpt _oRaindropSize;
    private static ReactiveEffect.EffectOpt _oRaindropCMode;
    private static ReactiveEffect.EffectOpt _oRaindropColor;
    private static ReactiveEffect.EffectOpt[] _oRaindropCModes;
    private static ReactiveEffect.EffectOpt _oRainfallSpeed;
    private static ReactiveEffect.EffectOpt _oRainfallDens;
    private static ReactiveEffect.EffectOpt _oRainfallTrail;
    private static ReactiveEffect.EffectOpt[] _oRainfallCModes;
    private static ReactiveEffect.EffectOpt _oRainCurtainSpeed;
    private static ReactiveEffect.EffectOpt _oRainCurtainDens;
    private static ReactiveEffect.EffectOpt _oRainCurtainTrail;
    private static ReactiveEffect.EffectOpt[] _oRainCurtainCModes;
    private static ReactiveEffect.EffectOpt[] _oRainySpeed;
    private static ReactiveEffect.EffectOpt[] _oRainyDir;
    private static ReactiveEffect.EffectOpt[] _oRainyCMode;
    private static ReactiveEffect.EffectOpt[] _oRainyColor;
    private static ReactiveEffect.EffectOpt[][] _oRainyCModes;
    private static readonly ConditionalWeakTable<KeySlot[], Dictionary<int, RefCore.Cell>> refCells;
    private static readonly ReactiveEffect.EffectOpt OScreenRegion;
    private static readonly ReactiveEffect.EffectOpt OScreenX;
    private static readonly ReactiveEffect.EffectOpt OScreenY;
    private static readonly ReactiveEffect.EffectOpt OScreenW;
    private static readonly ReactiveEffect.EffectOpt OScreenH;
    private static readonly ReactiveEffect.EffectOpt OScreenEase;
    private static readonly ReactiveEffect.EffectOpt OScreenVivid;
    private static readonly ReactiveEffect.EffectOpt[] ScreenOpts;
    private static readonly object ScreenGate;
    private static readonly Dictionary<string, (double Time, RectangleF Rect, ScreenFrame Frame)> ScreenHistory;
    private static readonly string[] OriginalNames;
    private static ReactiveEffect.EffectOpt _originalPal;
    private static ReactiveEffect.EffectOpt _originalColor;
    private static readonly ConditionalWeakTable<KeySlot[], ReactiveEffect.TrendLay> trendLays;
    public const string VortexName = "旋转灭灯";
    public const string VortexLightName = "旋转点亮";
    private static readonly string[] VortexPalettes;
    private static readonly ConcurrentDictionary<string, RGB[]> vortexStops;
    internal static readonly string[] ZoneBasicNames;
}
