using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace DeviceBattery;

public sealed partial class ReactiveEffect
{
    /// <summary>
    /// Static constructor that builds every effect catalogue once, before the type is first used.
    /// Assignments run top to bottom and later ones read earlier ones: Overlays reads Reactive,
    /// EffectOpts reads the O* options, and VariantMap and All read AmbientAll. Moving a line above
    /// what it reads leaves that field null at the point of use. Any exception here makes every
    /// later use of the type fail with TypeInitializationException. Effects are keyed everywhere by
    /// their display-name string, including the groups, Blurbs, NewSince, EffectOpts,
    /// CustomColorKeys and Renamed. Renaming an effect means updating each of these tables.
    /// </summary>
    static ReactiveEffect()
    {
        // ConditionalWeakTable keys by array reference, not contents, and drops an entry once its
        // KeySlot[] is collected. A new layout array gets a fresh entry even when its slots are
        // equal. The other ConditionalWeakTable fields below behave the same way.
        welnoraHearts = new ConditionalWeakTable<KeySlot[], HashSet<int>>();
        // DualSrcNames and DualSrcHints are parallel lists of seven entries each, where the hint
        // at index i describes the name at index i. Add or reorder them together.
        DualSrcNames = new[] { "跟随灯效", "同另一层", "固定色", "偏色", "彩虹", "色组", "不亮" };
        DualSrcHints = new[] { "用灯效本来的颜色和明暗", "和另一个灯颜色一样，亮度单独调", "选一种颜色；明暗可跟灯效或常亮", "灯效颜色转一个色相角度", "每颗键按位置铺一道彩虹", "用你选的几种颜色轮流铺", "这一层不亮" };
        DualPresetGroups = new[] { "用灯效色", "双色调", "一色配白", "同色深浅", "相近两色", "柔和两色", "整板渐变", "下层淡底光", "彩色" };
        DualTintPairs = new (string, string, string)[]
        {
            ("樱粉 + 天蓝", "#FF6FAE", "#4FC3FF"),
            ("紫 + 青", "#A259FF", "#19E3E3"),
            ("橙 + 玫红", "#FF8A3D", "#FF3D7F"),
            ("海蓝 + 薄荷", "#2F7BFF", "#3DFFB5"),
            ("品红 + 电蓝", "#FF2BD6", "#2B6BFF"),
            ("金 + 深红", "#FFC23D", "#E0302A"),
            ("冰蓝 + 雪白", "#8FD8FF", "#EAF6FF"),
            ("靛蓝 + 紫", "#4B5BFF", "#B04BFF"),
            ("珊瑚 + 青", "#FF6B5A", "#1FD1C1"),
            ("蜜桃 + 薰衣草", "#FFA07A", "#9A7BFF"),
            ("火红 + 橙", "#FF2A1A", "#FF9A1F"),
            ("青 + 深蓝", "#19E0FF", "#1E3CFF"),
        };
        // This mixes labels from DualTintPairs (樱粉 + 天蓝, 紫 + 青, 橙 + 玫红, 海蓝 + 薄荷), spelled
        // identically, with labels that are not in that list, such as 灯效原样 and 薄荷 → 青.
        DualFeatured = new[] { "灯效原样", "灯效深浅", "樱粉 + 天蓝", "紫 + 青", "薄荷 → 青", "橙 + 玫红", "墨绿 + 金", "海蓝 + 薄荷" };
        dualV3Done = new HashSet<string>();
        dualMigrated = new HashSet<string>();
        dualV2Done = new HashSet<string>();
        Inv = CultureInfo.InvariantCulture;
        dualLock = new object();
        // The dictionary is keyed by a double, so a lookup finds an entry only for the exact same
        // value. A value that differs in the last bit creates another entry.
        dualGeos = new Dictionary<double, DualFx.Geo>();
        ex60KeyedLayouts = new ConditionalWeakTable<KeySlot[], Ex60KeyedLayout>();
        // HashSet initializers call Add, which ignores duplicates without throwing. Entries must
        // match effect names exactly, such as "涟漪" for eRipple and "扩散(小)" for eSpark.
        PremulNames = new HashSet<string> { "涟漪", "扩散", "扩散(小)", "光环", "光环(随机色)", "彩虹冲击波", "双环", "菱形扩散", "菱形扩散(四圈)", "指尖涟漪" };
        dimCache = new Dictionary<string, bool>();
        dimLock = new object();

        ePressGlow = new ReactiveEffect("余辉(彩虹)", RenderPressGlow);
        eRainbowWhiteKeys = new ReactiveEffect("余辉(白色 + 彩虹底)", RenderRainbowWhiteKeys);
        eRipple = new ReactiveEffect("涟漪", RenderRipple);
        eMonoRipple = new ReactiveEffect("单色涟漪", RenderMonoRipple);
        Glow15 = new Afterglow(0.35);
        eSplash = new ReactiveEffect("扩散", RenderSplash);
        eCross = new ReactiveEffect("十字", RenderCross);
        eRowWave = new ReactiveEffect("射线", RenderRowWave);
        eFlame = new ReactiveEffect("火焰", RenderFlame);
        eStarlight = new ReactiveEffect("星光 + 余辉", RenderStarlight);
        eRainbowRipple = new ReactiveEffect("彩虹涟漪 + 流动底", RenderRainbowRipple);
        eSpark = new ReactiveEffect("扩散(小)", RenderSpark);
        eHalo = new ReactiveEffect("光环", RenderHalo);
        eHaloR = new ReactiveEffect("光环(随机色)", RenderHaloRandom);
        eTrail = new ReactiveEffect("轨迹", RenderTrail);
        eInverseAfterglow = new ReactiveEffect("反向余辉", RenderInverseAfterglow);
        eRainbowShockwave = new ReactiveEffect("彩虹冲击波", RenderRainbowShockwave);
        eDrop = new ReactiveEffect("下落", RenderDrop);
        eTypingSpeed = new ReactiveEffect("打字速度", RenderTypingSpeed);
        eFirework = new ReactiveEffect("烟花", RenderFirework);
        eColumn = new ReactiveEffect("光柱", RenderColumn);
        eDoubleRing = new ReactiveEffect("双环", RenderDoubleRing);
        eSpotlight = new ReactiveEffect("聚光灯", RenderSpotlight);
        ePixelBurst = new ReactiveEffect("像素爆裂", RenderPixelBurst);
        eCometSweep = new ReactiveEffect("彗星横扫", RenderCometSweep);
        eLightning = new ReactiveEffect("闪电", RenderLightning);
        eSnowfall = new ReactiveEffect("飘雪", RenderSnowfall);
        heatMem = new FxMemory();
        paintMem = new FxMemory();
        floodMem = new FxMemory();
        eHeatmap = new ReactiveEffect("打字热力图", RenderHeatmap);
        ePaint = new ReactiveEffect("涂鸦", RenderPaint);
        eFlood = new ReactiveEffect("染色", RenderFlood);
        rainbowFloodMem = new FxMemory();
        eRainbowFlood = new ReactiveEffect("彩虹染色", RenderRainbowFlood);
        eDarkRipple = new ReactiveEffect("暗涟漪", RenderDarkRipple);
        eLink = new ReactiveEffect("连线", RenderLink);
        eDiamond = new ReactiveEffect("菱形扩散", RenderDiamond);
        eDiamondFour = new ReactiveEffect("菱形扩散(四圈)", RenderDiamondFour);
        eDualImpact = new ReactiveEffect("双向冲击", RenderDualImpact);
        eBubbles = new ReactiveEffect("气泡上浮", RenderBubbles);
        ePetals = new ReactiveEffect("花瓣", RenderPetals);
        eHeart = new ReactiveEffect("爱心", RenderHeart);
        // ThreadLocal gives each thread its own ComboSt, created by NewComboState on that thread's
        // first read of Value. State built on one thread is not seen on another.
        comboSt = new ThreadLocal<ComboSt>(NewComboState);
        eCombo = new ReactiveEffect("连击", RenderCombo);
        galagaPlay = new ThreadLocal<GalagaSim>(NewGalagaPlay);
        eHeartBeat = new ReactiveEffect("按键心跳", RenderHeartBeat);
        eGalagaPlay = new ReactiveEffect("小蜜蜂(互动)", RenderGalagaPlay);
        // Every name here also appears in Palettes. FripPals and ChargePals repeat this list, and
        // VortexPalettes drops 光谱 and adds 海洋.
        HolePals = new[] { "光谱", "彩虹", "霓虹", "赛博", "糖果", "日落", "极光" };
        BattleyeHoleRing = new[] { 25, 9, 21, 34, 63, 64, 37, 12, 14, 16, 44 };
        // Range(58, 12) yields 58 to 69. Removing 63 and 64, which are also in BattleyeHoleRing,
        // leaves ten indices: 58–62 and 65–69.
        BattleyeHoleMute = Enumerable.Range(58, 12).Except(new[] { 63, 64 }).ToHashSet();
        eHole = new ReactiveEffect("黑洞", RenderHole);

        // The hand-listed effects come first, then the generated sets in this order. Overlays and
        // All keep this order because Where and Concat preserve it.
        Reactive = new[]
            {
                ePressGlow, eRainbowWhiteKeys, eRipple, eMonoRipple, eSplash, eSpark, eHalo, eHaloR, eCross, eRowWave, eFlame, eStarlight, eRainbowRipple, eTrail, eInverseAfterglow, eRainbowShockwave, eDrop, eTypingSpeed, eFirework, eColumn, eDoubleRing, eSpotlight,
                ePixelBurst, eCometSweep, eLightning, eSnowfall, eHeatmap, ePaint, eFlood, eRainbowFlood, eDarkRipple, eLink, eDiamond, eDiamondFour, eDualImpact, eBubbles, ePetals, eHeart, eCombo, eHole, eHeartBeat,
                KeyGlow(), KeyGlowRainbow(), CrossCurtain(), K99RippleConst(), K99KeyFirework(), K99KeyBeam(), FingerRipple(),
                MakeVortex(false), MakeVortex(true), LoveType(),
            }
            .Concat(Fx3KeyAll())
            .Concat(Fx4All())
            .Concat(DualKeyAll())
            .Concat(DualFx3KeyAll())
            .ToArray();

        // Group members are display-name strings, and several come from the generated sets in
        // Reactive, such as 打字唤醒 and 十字光幕. For 猫爪偷键, Skip(1) leaves out the first story palette,
        // and the plain 猫爪偷键 entry is listed ahead of the rest.
        ReactiveGroups = new (string, string[])[]
        {
            ("点亮余辉", new[] { "余辉(彩虹)", "余辉(白色 + 彩虹底)", "反向余辉", "星光 + 余辉", "聚光灯", "轨迹", "涂鸦", "打字速度", "打字热力图" }),
            ("波纹扩散", new[] { "涟漪", "单色涟漪", "双环", "彩虹涟漪 + 流动底", "暗涟漪", "扩散", "扩散(小)", "光环", "光环(随机色)", "菱形扩散", "菱形扩散(四圈)", "彩虹冲击波", "染色", "彩虹染色", "打字唤醒", "彩虹唤醒", "声纳", "果冻", "时空扭曲", "指尖涟漪" }),
            ("线条射线", new[] { "十字", "射线", "光柱", "彗星横扫", "双向冲击", "连线", "闪电", "下落", "冰裂纹", "多米诺", "色环", "十字光幕" }),
            ("粒子特效", new[] { "火焰", "烟花", "像素爆裂", "飘雪", "气泡上浮", "花瓣", "爱心", "水花", "点燃", "爆米花" }),
            ("冲击特效", new[] { "连击", "黑洞", VortexName, VortexLightName, "蓄力爆发" }),
            ("猫爪偷键", new[] { "猫爪偷键" }.Concat(TrendFx.StoryPalettes.Skip(1).Select(CatPawStoryName)).ToArray()),
            ("爱心", new[] { "按键心跳", "打字 LOVE" }),
            ("双灯位灯效", DualFx2.KeyNames.Concat(DualFx3.KeyNames).ToArray()),
            ("经典灯效", new[] { "常亮涟漪", "按键烟花", "按键光柱" }),
            ("键盘小游戏", new[] { "打地鼠", "节奏下落", "记忆跟随", "反应测试" }),
            ("互动氛围", new[] { "打字星座", "电路脉冲", "墨滴", "字母联觉", "磁吸" }),
        };

        // Index initializers assign through the indexer, so a repeated key silently replaces the
        // earlier text instead of throwing. The same applies to NewSince, CustomColorKeys and
        // EffectOpts.
        Blurbs = new Dictionary<string, string>
        {
            ["余烬"] = "按下时上灯白热一下，下灯留下橙红余温，再慢慢冷却下去",
            ["双层回声"] = "按下时上灯荡开一圈丁香色细环，下灯晚半拍跟出一圈更宽的紫色回声",
            ["萤火"] = "按下处飞出几只黄绿萤火虫一明一暗往外飘，下灯留下一汪翠绿",
            ["白闪涟漪"] = "按下时上灯白光一闪，下灯荡开一圈彩色涟漪，每次换个颜色",
            ["水滴漫上"] = "按下时下灯先亮一滴并荡开水纹，光再慢慢漫到上灯",
            ["连击升温"] = "连着打越打越热，上灯从冷蓝升到橙红再到白热，下灯在按过的键留下余辉",
            ["异色十字"] = "按下时上灯亮一道横线、下灯亮一道竖线，两种颜色交成十字",
            ["余辉(彩虹)"] = "按哪亮哪,松手慢慢淡出",
            ["余辉(白色 + 彩虹底)"] = "彩虹底色上按键闪白",
            ["反向余辉"] = "全板常亮,按下的键熄灭再亮回",
            ["星光 + 余辉"] = "随机星光,按键处白色余辉",
            ["聚光灯"] = "按住的键周围一圈柔光",
            ["轨迹"] = "最近按过的键连成渐暗的轨迹",
            ["涂鸦"] = "按过的地方留一团颜色,8 秒才褪",
            ["打字速度"] = "打得越快底色越暖越亮",
            ["打字热力图"] = "常按的键越来越热,不按慢慢凉",
            ["涟漪"] = "按键处扩散一圈波纹",
            ["单色涟漪"] = "按键处扩散一圈波纹，全程一种颜色，颜色可以改",
            ["双环"] = "一前一后两圈波纹",
            ["彩虹涟漪 + 流动底"] = "彩虹流动底上起涟漪",
            ["暗涟漪"] = "彩虹常亮,荡开一圈暗波",
            ["扩散"] = "点亮周围一片再淡出",
            ["扩散(小)"] = "只点亮紧邻的一圈键",
            ["光环"] = "按下的键不亮，周围一圈亮起，每次换一个颜色",
            ["光环(随机色)"] = "按下的键不亮，周围一圈每个键各自随机颜色",
            ["菱形扩散"] = "扩出一圈菱形",
            ["菱形扩散(四圈)"] = "一按连着扩出四圈菱形，一圈接一圈",
            ["彩虹冲击波"] = "扩出一圈跨全板的彩虹环",
            ["染色"] = "新颜色从按键处铺满全板",
            ["彩虹染色"] = "按一下从按键处扩散出彩虹，彩虹慢慢收成一种颜色铺满全板，每按一下换个色",
            ["打字唤醒"] = "平时全黑，一打字青光从按键处扩散铺满全板，停手后慢慢暗下，颜色可以改",
            ["彩虹唤醒"] = "平时全黑，一按键彩虹光从按键处扩散铺满全板，停手后从按键处开始熄灭，配色和常亮时间可以改",
            ["十字"] = "整行整列亮起",
            ["射线"] = "沿这一行向左右射出光",
            ["光柱"] = "这一列整列亮起",
            ["彗星横扫"] = "沿这一行冲出去拖条尾巴",
            ["双向冲击"] = "整列光带往左右推开",
            ["连线"] = "两次按键之间流过一道光",
            ["闪电"] = "往上劈出一道折线闪电，按数字行和 F 区时往下劈",
            ["下落"] = "一滴光沿这一列往下掉",
            ["火焰"] = "按键处冒火往上飘",
            ["烟花"] = "炸开一圈环和火花",
            ["像素爆裂"] = "周围蹦出彩色像素",
            ["飘雪"] = "撒出几片雪慢慢飘落",
            ["气泡上浮"] = "冒出泡泡晃着往上飘",
            ["花瓣"] = "开一朵五瓣花",
            ["爱心"] = "冒出一颗心放大淡出",
            ["按键心跳"] = "中间一颗心，每按一下任意键就咚咚跳一下，颜色可以改",
            ["打字 LOVE"] = "一打字 LOVE 就亮起来，连续打保持亮，停手后慢慢淡去；双灯位键盘上下灯位可以分别设颜色",
            ["小蜜蜂(互动)"] = "复古射击：← → 移动飞船，空格发射，打光一关全板闪彩虹",
            ["连击"] = "数字排是能量条：连按一下亮一格，满 10 格全板爆闪、Q 排记一格，越连越亮越烫",
            ["黑洞"] = "按下的颜色旋着飞进中间的黑洞，在事件视界上转圈",
            [VortexName] = "点按熄灭该键，按住时圆形旋转向外扩散灭灯。松手时可选择旋回或淡回。",
            [VortexLightName] = "点按亮起该键，按住时圆形旋转向外点亮。可选多种配色或自定义单色，松手旋回或淡回。",
            ["常亮涟漪"] = "全板常亮，按键处荡开一圈暗环，扫过的键换成新颜色",
            ["按键烟花"] = "按下时周围一圈键炸亮，松手时按键本身亮起，再慢慢暗掉",
            ["按键光柱"] = "按住时这一列从底排往上长出光柱，松手慢慢缩回",
            ["打地鼠"] = "哪颗键亮了就赶紧按，按中得分，漏 3 个重来",
            ["节奏下落"] = "光点落到中排时按 D F J K，跟着节奏打",
            ["记忆跟随"] = "记住亮键的顺序再按一遍，每轮多一颗",
            ["反应测试"] = "键变绿立刻按，颜色告诉你反应快慢",
            ["打字星座"] = "每按一键点亮一颗星，连起来像画星座",
            ["电路脉冲"] = "光点沿电路走线流动，按键发出金色脉冲",
            ["墨滴"] = "按到哪里就滴一滴墨，慢慢晕开淡去",
            ["字母联觉"] = "每个字母有固定颜色，按到哪个亮哪个",
            ["磁吸"] = "按下的键把附近光点吸过来，再啪地弹开",
            ["冰裂纹"] = "按下的键结一层霜，冰裂纹分叉往外裂，过一会儿从末端融回去",
            ["声纳"] = "按键处发出细环，碰到键盘边缘会反弹回来",
            ["指尖涟漪"] = "按着的键亮起，颜色在彩虹上一直转，光往旁边的键漫开一点，松手慢慢暗下",
            ["多米诺"] = "同一行的键从按下处往两边一颗颗倒下，越倒越快",
            ["蓄力爆发"] = "按住不放蓄力，松开炸出冲击波，按得越久炸得越大",
            ["水花"] = "水珠沿弧线飞出，落到哪颗键再溅一圈小水花",
            ["点燃"] = "火从按键处往四周蔓延，烧完留下暗红余烬",
            ["果冻"] = "按键周围一团键弹几下，离得越远晃得越晚",
            ["色环"] = "一道彩色弧绕着按键转一圈半，最后收进这颗键闪一下",
            ["爆米花"] = "一颗爆开后隔空点燃远处几颗，链式爆开",
            ["时空扭曲"] = "淡淡流动的条纹底，按键附近被拧成漩涡再慢慢复原",
            ["十字光幕"] = "按下的键所在整行整列亮起一道三键宽的光幕，外圈先收成细十字，再从两头往按键处收掉，颜色和粗细可以改",
        };

        // This must follow Reactive. CatPawVariants() is appended after the IsOverlay filter, so
        // it is not filtered.
        Overlays = Reactive.Where(IsOverlay).Concat(CatPawVariants()).ToArray();

        // EffectOpt arguments as used throughout are: setting key, label, kind, default as a
        // string with '.' decimals, min, max, step, unit, choice labels, the (key, value) of the
        // option this one depends on, per-choice hints, section, presets, and a version string.
        // Here OMeteorGap depends on lights.orbitMeteor.even being "0".
        OMeteorCount = new EffectOpt("lights.orbitMeteor.count", "流星数", OptKind.Range, "1", 1, 6, 1, "", null, null, null, "流星", null, null);
        OMeteorEven = new EffectOpt("lights.orbitMeteor.even", "均匀分布", OptKind.Toggle, "1", 0, 1, 0.05, "", null, null, null, "流星", null, null);
        OMeteorGap = new EffectOpt("lights.orbitMeteor.gap", "间隔", OptKind.Range, "20", 2, 50, 1, "%", null, ("lights.orbitMeteor.even", "0"), null, "流星", null, null);
        OMeteorLen = new EffectOpt("lights.orbitMeteor.len", "拖尾长度", OptKind.Range, "12", 4, 50, 1, "%", null, null, null, "流星", null, null);

        NEBULA = HsvStops(new[] { "#2B0A8C", "#B2158F", "#FF5E3A", "#1FA3FF", "#7A00FF" });
        PIN = new[] { ColorMath.Hex("#FF2BD6"), ColorMath.Hex("#00E5FF"), ColorMath.Hex("#FFD400"), ColorMath.Hex("#7C3CFF") };
        STRIPE4 = new[] { ColorMath.Hex("#FF3CAC"), ColorMath.Hex("#FFB000"), ColorMath.Hex("#00E5C8"), ColorMath.Hex("#3C64FF") };
        // The first and last stops are the same colour, so change both together to keep that.
        SUNSET = new[] { new RGB(0.35, 0.05, 0.55), new RGB(0.95, KgPressT, 0.35), new RGB(1, KgFade, DiagHold), new RGB(1, KgRetreat, CcHaloHold), new RGB(0.35, 0.05, 0.55) };
        NEON3 = new[] { new RGB(1, DiagHold, CcMinSpeed), new RGB(0.55, CcHaloHold, 1), new RGB(DiagHold, RainbowEmit, 1) };

        // Gif's second argument for 逐行·原版 is 10.0 / 3 (≈ 3.33), the same value Shape("逐行") uses in
        // AmbientShapes.
        AmbientBase = new[]
        {
            Amb("扫描光带", AmbScanBand),
            Amb("霓虹渐变", AmbNeonGradient),
            Amb("雨滴", AmbRaindrops),
            MakeCodeRain("代码雨", MotionTuneNew),
            MakeCodeRain("代码雨·原版", MotionTuneOrig),
            Amb("星空", AmbStarfield),
            Amb("马卡龙星光", AmbMacaronStars),
            Amb("极光", AmbAurora),
            Amb("等离子", AmbPlasma),
            Amb("海浪", AmbOcean),
            Amb("全板火焰", AmbFire),
            Amb("心跳", AmbHeartbeat),
            Amb("流星", AmbMeteor),
            DiagFlash(),
            Amb("彩虹雨", AmbRainbowRain),
            Amb("中心脉冲", AmbCenterPulse),
            Duo("双色对流", new RGB(1, 0.35, CcMinStart), new RGB(0.05, KgFade, 1), 0),
            Duo("双色对流·常亮", new RGB(1, 0.35, CcMinStart), new RGB(0.05, KgFade, 1), 0.65),
            Duo("双色对流·粉青", new RGB(1, DiagHold, 0.65), new RGB(0, RainbowEmit, 1), 0.65),
            Amb("棋盘闪烁", AmbChecker),
            Amb("烛光", AmbCandle),
            Amb("日落", AmbSunset),
            Amb("赛博朋克", AmbCyberpunk),
            Amb("萤火虫", AmbFireflies),
            Amb("万花筒", AmbKaleidoscope),
            Amb("雷达扫描", AmbRadar),
            MakeFauxSpectrum("伪频谱", MotionTuneNew),
            MakeFauxSpectrum("伪频谱·原版", MotionTuneOrig),
            Amb("彩色闪点", AmbColorSparks),
            Amb("水面干涉", AmbWaterInterference),
            Amb("岩浆", AmbLava),
            Amb("冰晶", AmbIce),
            Amb("霓虹呼吸", AmbNeonBreath),
            Amb("旋涡", AmbWhirl),
            Amb("糖果条纹", AmbCandyStripes),
            Gif("逐行·原版", 10.0 / 3, GifRowFlow),
            Amb("波点", SpotBeams),
            Amb("樱花", SoftBlobs),
            Amb("雷暴", LightningFlash),
            Amb("彩虹呼吸波", RainbowPulseWave),
            AmbBox("霓虹边框", EdgeChase),
            Amb("心电图", TunnelBand),
            Ring("旋转·撞色", new[] { "#FFF200", "#FF00D0", "#2A2AFF", "#00FF55" }, 0),
            Ring("旋转·彩虹", new[] { "#FF0040", "#FF8000", "#FFF000", "#00FF40", "#00E0FF", "#3040FF", "#B000FF", "#FF00C0" }, 0),
            OrbitMeteor(),
            LoopFlow("环绕·光谱", new[] { "#FF1030", "#FF7000", "#FFD000", "#40FF20", "#00F0C0", "#0090FF", "#4030FF", "#C020FF" }),
            LoopFlow("环绕·彩虹", new[] { "#FF0040", "#FF8000", "#FFF000", "#00FF40", "#00E0FF", "#3040FF", "#B000FF", "#FF00C0" }),
            LoopFlow("环绕·霓虹", new[] { "#00F0FF", "#4040FF", "#B000FF", "#FF20C0", "#FF6A00" }),
            LoopFlow("环绕·糖果", new[] { "#FF3CAC", "#B06AE0", "#2B86C5", "#00E5C8", "#FFE066" }),
            LoopFlow("环绕·海洋", new[] { "#00FFC8", "#00A8FF", "#3B3BFF", "#8A2BE2" }),
            LoopFlow("环绕·日落", new[] { "#FF2E63", "#FF7A00", "#FFD400", "#FF2E9E" }),
            LoopFlow("环绕·极光", new[] { "#00FF9C", "#00E5FF", "#3C64FF", "#8C3CFF", "#E03CFF" }),
            LoopFlow("环绕·冰火", new[] { "#FF2000", "#FF8A00", "#FF2060", "#00C8FF", "#2050FF", "#00FFE0" }),
            LoopFlow("环绕·樱花", new[] { "#FF4F9A", "#FFB0D0", "#FF7FB0", "#C060FF", "#FF90E0" }),
            LoopFlow("环绕·薄荷", new[] { "#00FFA0", "#00E0FF", "#80FF60", "#00C0A0", "#40FFE0" }),
            Ring("旋转·霓虹", new[] { "#00F0FF", "#4040FF", "#B000FF", "#FF20C0", "#FF6A00" }, 0),
            Ring("旋转·糖果", new[] { "#FF3CAC", "#784BA0", "#2B86C5", "#00E5C8", "#FFE066" }, 0),
            Ring("旋转·海洋", new[] { "#00FFC8", "#00A8FF", "#3B3BFF", "#8A2BE2" }, 0),
            Ring("旋转·日落", new[] { "#FF2E63", "#FF7A00", "#FFD400", "#FF2E9E" }, 0),
            Ring("旋转·极光", new[] { "#00FF9C", "#00E5FF", "#3C64FF", "#8C3CFF", "#E03CFF" }, 0),
            Ring("旋转·冰火", new[] { "#FF2000", "#FF8A00", "#FF2060", "#00C8FF", "#2050FF", "#00FFE0" }, 0),
            Ring("旋转·樱花", new[] { "#FF4F9A", "#FFB0D0", "#FF7FB0", "#C060FF", "#FF90E0" }, 0),
            Ring("螺旋·彩虹", new[] { "#FF0040", "#FF7A00", "#FFE600", "#3CFF3C", "#00F0FF", "#2A5BFF", "#9B30FF", "#FF30C8" }, 0.55),
            Ring("螺旋·霓虹", new[] { "#00F5FF", "#2E6BFF", "#6A2BFF", "#B12CFF", "#FF2BD6", "#FF5E5E", "#FFB000" }, 0.55),
            Ring("螺旋·海洋", new[] { "#00FFC8", "#00E0FF", "#1FA0FF", "#2F4BFF", "#5A2BFF", "#9B3CFF" }, 0.55),
            Ring("螺旋·热带", new[] { "#FF2BB0", "#FF7A1A", "#FFE11A", "#8CFF1A", "#00F5C4", "#1A8CFF", "#8C1AFF" }, 0.55),
            Ring("螺旋·极光", new[] { "#00FF9C", "#00E5FF", "#3C64FF", "#8C3CFF", "#E03CFF", "#3CFF64" }, 0.55),
            Gif("霓虹脉冲", 3, RadialGradientWave),
            Gif("跑马灯", 3, GifMarquee),
            Gif("风车", LakeHold, GifWindmill),
            Gif("风车循环", LakeHold, GifWindmillLoop),
            Gif("星云", 7.2, GifNebula),
            Gif("水面光斑", 4.5, GifWaterCaustics),
            Gif("四色斜纹", 3, GifFourStripes),
            Gif("悠悠球", 2.4, GifYoyo),
            Gif("闪烁冲刺", 2.6, GifBlinkDash),
            Gif("色相钟摆", 4, GifHuePendulum),
            Gif("河流", 3.2, GifRiver),
            Gif("像素流", 1, GifPixelFlow),
            Gif("像素分形", 1, GifPixelFractal),
            Gif("太阳", 1, GifSun),
            MakeStack("堆叠", MotionTuneNew),
            MakeStack("堆叠·原版", MotionTuneOrig),
            Gif("行星", 1, GifPlanet),
            Gif("贪吃蛇", 1, GifSnake),
            Gif("色彩擦除", 2.2, GifColorWipe),
            Gif("逐行擦除", 6, GifRowWipe),
            Gif("瀑布擦除", 3, GifWaterfallWipe),
            Gif("百叶擦除", 2.6, GifBlindsWipe),
            Gif("瀑布擦除·多彩", 3, GifWaterfallWipeMulti),
            Gif("瀑布擦除·彩虹", 3, GifWaterfallWipeRainbow),
            Gif("百叶擦除·多彩", 2.6, GifBlindsWipeMulti),
            Gif("百叶擦除·彩虹", 2.6, GifBlindsWipeRainbow),
            Gif("逐行擦除·经典", 4.5, GifRowWipeClassic),
            Gif("DNA 双螺旋", 1, GifDna),
            Gif("弹球", 1, GifPinball),
            Gif("自动涟漪", 1, GifAutoRipple),
            Gif("光泽扫过", 3, GifGlossSweep),
            Gif("烟花秀", 1, GifFireworkShow),
        };

        // The order and count of Palettes drive many generated lists, including AmbientFill,
        // AmbientMusic, AmbientMusicFam, AmbientLoopWipe, the patchwork effects and the
        // per-palette option loops at the end. With 18 palettes now, adding one adds a variant to
        // each of these.
        Palettes = new (string, string[])[]
        {
            ("光谱", new[] { "#FF1030", "#FF7000", "#FFD000", "#40FF20", "#00F0C0", "#0090FF", "#4030FF", "#C020FF" }),
            ("彩虹", new[] { "#FF0040", "#FF8000", "#FFF000", "#00FF40", "#00E0FF", "#3040FF", "#B000FF", "#FF00C0" }),
            ("霓虹", new[] { "#00F0FF", "#4040FF", "#B000FF", "#FF20C0", "#FF6A00" }),
            ("赛博", new[] { "#00F0FF", "#FF00C8", "#7A00FF", "#00FFA0" }),
            ("撞色", new[] { "#FFF200", "#FF00D0", "#2A2AFF", "#00FF55" }),
            ("糖果", new[] { "#FF3CAC", "#B06AE0", "#2B86C5", "#00E5C8", "#FFE066" }),
            ("热带", new[] { "#FF2BB0", "#FF7A1A", "#FFE11A", "#8CFF1A", "#00F5C4", "#1A8CFF", "#8C1AFF" }),
            ("日落", new[] { "#FF2E63", "#FF7A00", "#FFD400", "#FF2E9E" }),
            ("熔岩", new[] { "#FF0000", "#FF5000", "#FFA000", "#FF2000", "#B81800" }),
            ("黑金", new[] { "#FFB000", "#FF7000", "#FFE070", "#A04000" }),
            ("冰火", new[] { "#FF2000", "#FF8A00", "#FF2060", "#00C8FF", "#2050FF", "#00FFE0" }),
            ("海洋", new[] { "#00FFC8", "#00A8FF", "#3B3BFF", "#8A2BE2" }),
            ("冰川", new[] { "#E0F8FF", "#80DFFF", "#0090FF", "#2040FF", "#40F0FF" }),
            ("极光", new[] { "#00FF9C", "#00E5FF", "#3C64FF", "#8C3CFF", "#E03CFF" }),
            ("薄荷", new[] { "#00FFA0", "#00E0FF", "#80FF60", "#00C0A0", "#40FFE0" }),
            ("森林", new[] { "#00FF40", "#90FF00", "#00C060", "#40FFB0", "#D0FF30" }),
            ("樱花", new[] { "#FF4F9A", "#FFB0D0", "#FF7FB0", "#C060FF", "#FF90E0" }),
            ("葡萄", new[] { "#7000FF", "#C000FF", "#FF00A0", "#4020FF", "#E040FF" }),
        };

        LakeStops = new (double, double, double)[]
        {
            (0.51, 0.85, 1),
            (0.72, RainbowSpin, 1),
            (0.86, RainbowSpin, 1),
            (0.99, 0.85, 1),
            (CcHaloTaper, KgFade, 1),
            (CcFlashWhite, 0.7, 1),
        };
        // 0.12 raised to the power 1 / 2.2 is about 0.38.
        LakeP0 = Math.Pow(0.12, 1 / 2.2);
        LakeSunL = LakeNorm(-0.6, -0.6, 0.55);
        // This reads LakeSunL, so it must follow it. It takes the same vector with 1 added to its
        // third component and passes it through LakeNorm.
        LakeSunH = LakeNorm(LakeSunL.Item1, LakeSunL.Item2, LakeSunL.Item3 + 1);
        LakeLitWaves = new (double, double, double, double, double)[]
            {
                (5, 10, 1.8, 0, 0.12),
                (6.5, -60, ComboGap, 1.7, 0.07),
                (8, 130, 1.5, 4.1, 0.04),
            }
            .Select(ScaleLitWave).ToArray();
        LakeGerstnerW = new (double, double, double, double, double)[]
            {
                (5, 0, 1.9, 0, 1),
                (6.2, 35, 1.6, 2.1, KgFade),
                (4.4, -40, 1.3, 4.4, 0.35),
            }
            .Select(ScaleGerstnerWave).ToArray();
        // This builds six swell waves, from MakeSwellWave(0) to MakeSwellWave(5).
        LakeSwellW = Enumerable.Range(0, 6).Select(MakeSwellWave).ToArray();

        AmbientShapes = new IEnumerable<ReactiveEffect>[]
            {
                Shape("波浪", WaveBase, WaveShape, false, 1),
                Shape("斜向", DiagonalBase, DiagonalShape, false, 1),
                Shape("漫流", DriftBase, DriftShape, false, 1),
                Shape("纵向", VerticalBase, VerticalShape, true, 3),
                Shape("中心", CenterBase, CenterShape, true, 3),
                Shape("人字", ChevronBase, ChevronShape, true, 3),
                Shape("同心", ConcentricBase, ConcentricShape, true, 3),
                Shape("灯塔", LighthouseBase, LighthouseShape, true, 6),
                Shape("光线", BeamBase, BeamShape, true, 2),
                Shape("螺旋线", SpiralBeamBase, SpiralBeamShape, true, OrbitPeriod),
                Shape("花开", BloomBase, BloomShape, true, 3.5),
                Shape("逐行", RowFlowBase, RowFlowShape, true, 10.0 / 3),
                Shape("循环", CycleBase, CycleShape, false, 1),
                Shape("呼吸", BreathBase, BreathShape, false, 1),
                Shape("湖面", LakeBase, LakeShape, true, 1),
                Shape("湖面像素", LakePixelBase, LakePixelShape, true, 1),
                Shape("湖面涟漪", LakeRippleBase, LakeRippleShape, true, 1),
                Shape("湖面起伏", LakeSwellBase, LakeSwellShape, true, 1),
                Shape("湖面晨星", LakeStarBase, LakeStarShape, true, 1),
                Shape("湖面光照", LakeLightBase, LakeLightShape, true, 1),
                Shape("湖面落雨", LakeRainBase, LakeRainShape, true, 1),
                Shape("湖面海浪", LakeSeaBase, LakeSeaShape, true, 1),
                Shape("湖面波光", LakeGlintBase, LakeGlintShape, true, 1),
            }
            .SelectMany(FlattenShapes).ToArray();
        AmbientFill = Palettes.SelectMany(FillVariants).ToArray();

        VAPOR = HsvStops(new[] { "#FF2E9E", "#B026FF", "#3D5AFE", "#00E5FF" });
        SILK = HsvStops(new[] { "#FF4F9A", "#FF9A5C", "#FFD08A", "#C77DFF" });
        POP = new[] { ColorMath.Hex("#FF1F8E"), ColorMath.Hex("#FFE600"), ColorMath.Hex("#00D1FF"), ColorMath.Hex("#FF5A00"), ColorMath.Hex("#7CFF00"), ColorMath.Hex("#8A2BFF") };
        // GroupBy yields one group per K99Index value. ToDictionary still throws if K99Key maps
        // two groups to the same key.
        K99Pos = KeyMap.K99.Where(IsK99Lit).GroupBy(K99Index).ToDictionary(K99Key, K99Center);
        ROSE = HsvStops(new[] { "#FF1F4B", "#FF4FA0", "#C03CFF", "#FF2D7A" });

        AmbientHeart = new[]
        {
            Amb("跳动爱心", AmbBeatHeart),
            Amb("爱心涟漪", AmbHeartRipple),
            Amb("彩虹爱心", AmbRainbowHeart),
            Amb("眨眼团子", AmbBlinkBlob),
            Amb("眨眼团子·张望", AmbBlinkBlobLook),
            Amb("纯色爱心", AmbSolidHeart),
            Amb("红心", AmbRedHeart),
            Amb("粉心", AmbPinkHeart),
            Amb("渐变爱心", AmbGradientHeart),
        };

        NeonEase = new EasedBands(OrbitLead, 0.12, (0.008, DiagHold), true);
        NeonFade = new KeyFade(0.04, 0.35, (CcMinStart, KgNearWhite));
        NeonEase2 = new EasedBands(OrbitLead, 0.12, (0.008, DiagHold), true);
        NeonFade2 = new KeyFade(0.04, 0.35, (CcMinStart, KgNearWhite));
        SoftSpecs = new SoftSpec();
        SoftFade = new KeyFade(0.021, CcFade, null);
        SOFT_REF = new[] { "#2A5CFF", "#00C8FF", "#3CF0A0", "#FFE6B4", "#FF6EC8", "#E020FF", "#7A3CFF" };

        // Values are version strings in the same major.minor.build form as Released. Entries
        // marked 1.2.7 are later than the last entry there, 1.2.6.
        NewSince = new Dictionary<string, string>
        {
            ["堆叠"] = "1.2.7",
            ["堆叠·原版"] = "1.2.7",
            ["伪频谱"] = "1.2.7",
            ["伪频谱·原版"] = "1.2.7",
            ["代码雨"] = "1.2.7",
            ["代码雨·原版"] = "1.2.7",
            ["环绕流星"] = "1.2.7",
            ["大雨点"] = "1.2.7",
            ["大雨点·原版"] = "1.2.7",
            ["音乐水洼·原版"] = "1.2.7",
            ["落雨"] = "1.2.7",
            ["雨幕"] = "1.2.7",
            ["灯珠彩虹"] = "1.2.7",
            ["对流彩虹"] = "1.2.7",
            [DiagFlashName] = "1.2.7",
            ["打字 LOVE"] = "1.2.7",
            ["频谱双层"] = "1.2.7",
            ["频谱双层·原版"] = "1.2.7",
            ["星火冲击"] = "1.2.7",
            ["星火冲击·原版"] = "1.2.7",
            ["分频流光"] = "1.2.7",
            ["分频流光·原版"] = "1.2.7",
            ["鼓点上涌"] = "1.2.7",
            ["鼓点上涌·原版"] = "1.2.7",
            ["白闪涟漪"] = "1.2.7",
            ["水滴漫上"] = "1.2.7",
            ["连击升温"] = "1.2.7",
            ["异色十字"] = "1.2.7",
            ["上下流光"] = "1.2.7",
            ["呼吸流光"] = "1.2.7",
            ["双色潮汐"] = "1.2.7",
            ["双层星光"] = "1.2.7",
            ["熔岩浮光"] = "1.2.7",
            ["极光帷幕"] = "1.2.7",
            ["潮汐回声"] = "1.2.7",
            ["霓虹描边"] = "1.2.7",
            ["双层星河"] = "1.2.7",
            ["余烬"] = "1.2.7",
            ["双层回声"] = "1.2.7",
            ["萤火"] = "1.2.7",
            ["双层心跳"] = "1.2.7",
            ["双层心跳·原版"] = "1.2.7",
            ["倒影频谱"] = "1.2.7",
            ["倒影频谱·原版"] = "1.2.7",
            ["屏幕跟随"] = "1.1.6",
            ["屏幕色带"] = "1.1.6",
            ["区域主色"] = "1.1.6",
            ["莫奈配色"] = "1.1.6",
            ["漫流"] = "1.1.8",
            ["敲出爱心"] = "1.2.7",
            ["心之涟漪"] = "1.2.7",
            ["丘比特之箭"] = "1.2.7",
            ["极光起伏"] = "1.1.8",
            ["流光织心"] = "1.1.8",
            ["双心流转"] = "1.1.8",
            ["极光幕变"] = "1.1.8",
            ["花火绽放"] = "1.1.8",
            ["星环涟漪"] = "1.1.8",
            ["星门跃迁"] = "1.1.8",
            ["四季换装"] = "1.1.8",
            ["雷霆蓄能"] = "1.1.8",
            ["像素重组"] = "1.1.8",
            ["矩阵解码"] = "1.1.8",
            ["流星破晓"] = "1.1.8",
            ["灯光秀"] = "1.1.8",
            ["机械翻牌"] = "1.2.2",
            ["猫爪偷键"] = "1.2.2",
            ["恶魔之眼"] = "1.2.2",
            ["极光丝缎"] = "1.2.2",
            ["星云折跃"] = "1.2.2",
            ["珊瑚潮汐"] = "1.2.2",
            ["节拍箭阵"] = "1.2.2",
            ["烈焰之眼"] = "1.2.1",
            ["烈焰之眼·原版"] = "1.2.1",
            ["放射频谱"] = "1.1.8",
            ["警灯"] = "1.1.8",
            ["光球群"] = "1.1.8",
            ["积雪"] = "1.1.8",
            ["水彩晕染"] = "1.1.8",
            ["烈焰"] = "1.1.8",
            ["重力弹球"] = "1.1.8",
            ["时空隧道"] = "1.1.8",
            ["合成波网格"] = "1.1.8",
            ["Lofi 慢调"] = "1.1.8",
            ["随曲起舞"] = "1.2.1",
            ["双心共舞"] = "1.2.1",
            ["尘埃光漩"] = "1.2.1",
            ["蛰伏火山"] = "1.2.1",
            ["光矢穿心"] = "1.2.1",
            ["萤火轨迹"] = "1.2.1",
            ["光茧共振"] = "1.2.1",
            ["音叉振空"] = "1.2.1",
            ["曲率遗轨"] = "1.2.1",
            ["行波律动"] = "1.2.1",
            ["曲率频阶"] = "1.2.1",
            ["音乐灯光秀"] = "1.1.8",
            ["番茄钟"] = "1.1.9",
            ["时间进度"] = "1.1.9",
            ["会议提醒"] = "1.1.9",
            ["电脑负载"] = "1.1.9",
            ["天色同步"] = "1.1.9",
            ["呼吸引导"] = "1.1.9",
            ["打地鼠"] = "1.1.9",
            ["节奏下落"] = "1.1.9",
            ["记忆跟随"] = "1.1.9",
            ["反应测试"] = "1.1.9",
            ["藤蔓生长"] = "1.1.9",
            ["霓虹招牌"] = "1.1.9",
            ["水母"] = "1.1.9",
            ["星轨"] = "1.1.9",
            ["LOVE 开机秀"] = "1.1.9",
            ["鸡你太美"] = "1.1.9",
            ["打字星座"] = "1.1.9",
            ["电路脉冲"] = "1.1.9",
            ["墨滴"] = "1.1.9",
            ["字母联觉"] = "1.1.9",
            ["磁吸"] = "1.1.9",
            ["冰裂纹"] = "1.1.9",
            ["声纳"] = "1.1.9",
            ["多米诺"] = "1.1.9",
            ["蓄力爆发"] = "1.1.9",
            ["水花"] = "1.1.9",
            ["点燃"] = "1.1.9",
            ["果冻"] = "1.1.9",
            ["色环"] = "1.1.9",
            ["爆米花"] = "1.1.9",
            ["时空扭曲"] = "1.1.9",
            ["十字光幕"] = "1.1.9",
            ["三色心电图"] = "1.1.9",
            ["夜雪"] = "1.2.0",
            ["细雨"] = "1.2.0",
            ["森林"] = "1.2.0",
            ["蓝色海浪"] = "1.2.0",
            ["绿色代码雨"] = "1.2.0",
            ["金箍棒"] = "1.2.0",
            ["风火轮"] = "1.2.0",
            ["战术撤离"] = "1.2.0",
            ["十连金光"] = "1.2.0",
            ["打工进度条"] = "1.2.0",
            ["常亮浪潮"] = "1.2.0",
            ["常亮风车"] = "1.2.0",
            ["浓淡漩涡"] = "1.2.0",
            ["双虹聚心"] = "1.2.0",
            ["双生风车"] = "1.2.0",
            ["繁花盛开"] = "1.2.0",
            ["星雨慢闪"] = "1.2.0",
            ["一触即发"] = "1.2.0",
            ["甩尾橘猫"] = "1.2.2",
            ["吐舌小狗"] = "1.2.2",
            ["摇摆企鹅"] = "1.2.2",
            ["啄米小鸡"] = "1.2.2",
            ["飘飘幽灵"] = "1.2.2",
            ["跳跳青蛙"] = "1.2.2",
            ["喷水鲸鱼"] = "1.2.2",
            ["指尖涟漪"] = "1.2.3",
            [VortexName] = "1.2.6",
            [VortexLightName] = "1.2.6",
            ["数字时钟"] = "1.2.6",
            ["旋钮"] = "1.1.9",
            ["切换过渡"] = "1.1.9",
            ["按键防抖"] = "1.1.9",
            ["轮播收藏"] = "1.2.7",
            ["配置备份"] = "1.2.2",
            ["帧率显示"] = "1.2.2",
            ["心动告白"] = "1.1.8",
            ["心电告白"] = "1.1.8",
            ["心愿汇聚"] = "1.1.8",
            ["双心相印"] = "1.1.8",
            ["霓虹之心"] = "1.1.8",
            ["霓光频谱"] = "1.0.2",
            ["霓光频谱(流彩)"] = "1.0.2",
            ["光环"] = "1.0.3",
            ["光环(随机色)"] = "1.0.3",
            ["纯色"] = "1.0.4",
            ["纯色爱心"] = "1.0.4",
            ["逐行"] = "1.0.4",
            ["底部能量核心"] = "1.0.4",
            ["底部频谱圆环"] = "1.0.4",
            ["镜像频谱"] = "1.0.4",
            ["声浪"] = "1.0.4",
            ["律动环绕"] = "1.0.4",
            ["冲击波"] = "1.0.4",
            ["节拍星火"] = "1.0.4",
            ["能量核心"] = "1.0.4",
            ["音量呼吸"] = "1.0.4",
            ["频谱彩光"] = "1.0.4",
            ["双向频谱"] = "1.0.4",
            ["频谱圆环"] = "1.0.4",
            ["节拍涟漪"] = "1.0.4",
            ["节拍扫光"] = "1.0.4",
            ["节拍棋盘"] = "1.0.4",
            ["连击"] = "1.0.6",
            ["黑洞"] = "1.0.6",
            ["风车循环"] = "1.0.9",
            ["小蜜蜂"] = "1.0.8",
            ["落块消除"] = "1.0.8",
            ["小蜜蜂(互动)"] = "1.0.8",
            ["心电爱心"] = "1.0.8",
            ["心电扫描"] = "1.0.8",
            ["心电流光"] = "1.0.8",
            ["菱形扩散(四圈)"] = "1.0.8",
            ["按键心跳"] = "1.0.8",
            ["湖面"] = "1.1.3",
            ["湖面像素"] = "1.1.3",
            ["湖面涟漪"] = "1.1.3",
            ["湖面起伏"] = "1.1.3",
            ["湖面晨星"] = "1.1.3",
            ["湖面光照"] = "1.1.4",
            ["湖面落雨"] = "1.1.4",
            ["湖面海浪"] = "1.1.4",
            ["湖面波光"] = "1.1.4",
            ["柔光频谱"] = "1.1.4",
            ["波形跳动"] = "1.1.4",
            ["中央律动"] = "1.1.4",
            ["行音柱"] = "1.1.4",
            ["音波扩散"] = "1.1.4",
            ["万键穿心"] = "1.1.4",
            ["S线律动"] = "1.1.4",
            ["等离子闪电"] = "1.1.4",
            ["霓虹极光"] = "1.1.4",
            ["侧向扫动"] = "1.1.5",
            ["硫火余烬"] = "1.1.5",
            ["狂欢派对"] = "1.1.5",
            ["幻彩回廊"] = "1.1.5",
            ["繁星点点"] = "1.1.5",
            ["极光涟漪"] = "1.1.5",
            ["潮起潮落"] = "1.1.5",
            ["移动窗格"] = "1.1.5",
            ["正弦曲线"] = "1.1.5",
            ["斑斓镶嵌"] = "1.1.5",
            ["百花争艳"] = "1.1.5",
            ["移形换影"] = "1.1.5",
            ["打字唤醒"] = "1.1.5",
            ["彩虹唤醒"] = "1.1.5",
            ["马卡龙星光"] = "1.1.6",
            ["光线"] = "1.1.6",
            ["螺旋线"] = "1.1.6",
            ["彩虹染色"] = "1.1.6",
            ["单色涟漪"] = "1.1.6",
            ["眨眼团子"] = "1.1.6",
            ["眨眼团子·张望"] = "1.1.6",
            ["正弦波"] = "1.1.6",
            ["多色正弦波"] = "1.1.6",
            ["生命游戏"] = "1.1.6",
            ["沙漏"] = "1.1.6",
            ["超空间跃迁"] = "1.1.6",
            ["融球"] = "1.1.6",
            ["滚动文字"] = "1.1.6",
            ["音乐水洼"] = "1.1.6",
            ["迪斯科"] = "1.1.6",
            ["底部升降"] = "1.1.6",
            ["往复回弹"] = "1.1.6",
            ["三角回弹"] = "1.1.6",
            ["中心回旋"] = "1.1.6",
            ["激光雨"] = "1.1.6",
            ["光点闪烁"] = "1.1.6",
            ["星光闪烁"] = "1.1.6",
            ["烟花绽放"] = "1.1.6",
            ["斜向流光"] = "1.1.6",
            ["常亮涟漪"] = "1.1.6",
            ["按键烟花"] = "1.1.6",
            ["按键光柱"] = "1.1.6",
            ["四色流纹"] = "1.1.8",
            ["日落光带"] = "1.1.8",
            ["火焰跳动"] = "1.1.8",
        };
        // The list is in ascending order. Version.Parse throws FormatException on a malformed
        // string, which aborts this constructor. Version compares component by component as
        // numbers, so 1.10.0 sorts after 1.9.0, which a plain string comparison would not do.
        Released = new[]
            {
                "1.0.0", "1.0.1", "1.0.2", "1.0.3", "1.0.4", "1.0.5", "1.0.6", "1.0.7", "1.0.8", "1.1.0", "1.1.1", "1.1.2", "1.1.3",
                "1.1.4", "1.1.5", "1.1.6", "1.1.7", "1.1.8", "1.1.9", "1.2.0", "1.2.1", "1.2.2", "1.2.3", "1.2.4", "1.2.5", "1.2.6",
            }
            .Select(Version.Parse).ToArray();
        // This must follow both NewSince and Released. IsNewRelease decides which NewSince entries
        // count, and ToHashSet drops repeated names.
        NewEffects = NewSince.Where(IsNewRelease).Select(KeyOf).ToHashSet();

        NEON_ZONES = new[] { 0.22, 0.47, 0.78, 1.01 };
        NEON_RING = new[] { "#00D2FF", "#FFC878", "#FF14B4", "#8C3CFF", "#2878FF", "#3CFFB4" }.Select(ColorMath.Hex).ToArray();
        HEAT = new[] { new RGB(0, 0, 0), new RGB(0.35, 0, 0.7), new RGB(1, 0.08, 0.25), new RGB(1, 0.55, 0), new RGB(1, 0.95, 0.5), new RGB(1, 1, 1) };
        FIRE = new[] { new RGB(0, 0, 0), new RGB(KgRetreat, 0.04, 0), new RGB(1, 0.35, 0), new RGB(1, KgRetreat, 0.08), new RGB(1, 1, 0.55) };

        // The order is one set per palette, then the eight fixed music effects, then
        // SoftSpectrumFor applied to 原版 (SOFT_REF) and the 18 palettes, which makes 19
        // soft-spectrum effects.
        AmbientMusic = Palettes.SelectMany(MusicPaletteVariants)
            .Concat(new[]
            {
                Mus("经典均衡器", MusEqualizer),
                Mus("霓光频谱", MusNeonSpectrum),
                Mus("霓光频谱(流彩)", MusNeonSpectrumFlow),
                Mus("频谱瀑布", MusWaterfall),
                Mus("律动爱心", MusHeart),
                Mus("低音上涌", MusBassSurge),
                Mus("律动星空", MusStarfield),
                Mus("律动火焰", MusFire),
            })
            .Concat(new (string, string[])[] { ("原版", SOFT_REF) }.Concat(Palettes).Select(SoftSpectrumFor))
            .ToArray();
        AmbientMusicFam = Palettes.SelectMany(MusicFamilyVariants).ToArray();
        AmbientLoopWipe = Palettes.SelectMany(LoopWipeVariants).ToArray();

        AmbientVivid = new[]
        {
            Gif("扎染", 12, GifTieDye),
            Gif("大理石", 10, GifMarble),
            Gif("镭射全息", 5, GifHologram),
            Gif("油膜", 8, GifOilFilm),
            Gif("蒸汽波", 4, GifVaporwave),
            Gif("彩色玻璃", 1, GifStainedGlass),
            Gif("熔岩灯", 1, GifLavaLamp),
            Gif("故障艺术", 1, GifGlitch),
            Gif("丝绸", 9, GifSilk),
            Gif("波普拼块", 1, GifPopTiles),
        };
        ZONES = new[] { "#00E5FF", "#00FF9C", "#FF2BD6", "#8C3CFF", "#FFD400", "#FFD400", "#FF7A00", "#8C3CFF" }.Select(ColorMath.Hex).ToArray();

        CustomColorKeys = new Dictionary<string, (string, string)>
        {
            // Each entry maps an effect name to (setting key, default colour). Two defaults equal
            // presets below: #00D8FF is 青 and #FF1030 is 红.
            ["纯色"] = ("lights.solidColor", "#FFFFFF"),
            ["环绕流星"] = ("lights.orbitMeteor.base", "#5FD7FF"),
            ["纯色爱心"] = ("lights.heartColor", "#FF1030"),
            ["正弦波"] = ("lights.sineColor", "#FF1010"),
            ["单色涟漪"] = ("lights.rippleColor", "#00D8FF"),
        };
        ColorPresets = new (string, string)[]
        {
            ("红", "#FF1030"),
            ("粉", "#FF4FA8"),
            ("玫红", "#E0115F"),
            ("紫", "#9B40FF"),
            ("蓝", "#2F6BFF"),
            ("青", "#00D8FF"),
            ("绿", "#20E070"),
            ("金", "#FFB000"),
            ("橙", "#FF6A00"),
            ("白", "#FFFFFF"),
        };
        ccCache = new ConcurrentDictionary<string, RGB>();

        OMeteorColor = new EffectOpt("lights.orbitMeteor.color", "流星颜色", OptKind.Color, "#FF4FA8", 0, 1, 0.05, "", null, null, null, "颜色", null, null);
        OMeteorReverse = new EffectOpt("lights.orbitMeteor.reverse", "反向", OptKind.Toggle, "0", 0, 1, 0.05, "", null, null, null, "参数", null, null);
        OSpotRadius = new EffectOpt("lights.spotlight.radius", "聚光灯半径", OptKind.Range, "100", 50, 300, 5, "%", null, null, null, "光斑", null, null);
        ORippleWidth = new EffectOpt("lights.ripple.width", "波纹宽度", OptKind.Range, "100", 50, 300, 5, "%", null, null, null, "波纹", null, null);
        OBeamWidth = new EffectOpt("lights.beam.width", "线宽", OptKind.Range, "0.12", CcFade, 0.4, 0.01, "", null, null, null, "光线", null, "1.1.6");
        OBeamTrail = new EffectOpt("lights.beam.trail", "拖尾长度", OptKind.Range, "0.9", 0, OrbitPeriod, 0.05, "", null, null, null, "光线", null, "1.1.6");
        OBeamDir = new EffectOpt("lights.beam.dir", "方向", OptKind.Choice, "0", 0, 1, 0.05, "", new[] { "顺时针", "逆时针" }, null, null, "光线", null, "1.1.6");
        OStarMode = new EffectOpt("lights.starfield.cmode", "颜色", OptKind.Choice, "0", 0, 1, 0.05, "",
            new[] { "随机彩色", "主色 + 副色" }, null,
            new[] { "每颗星各一种淡彩色（原来的样子）", "大部分星星用主色，约三成用副色，每闪一次重新挑" },
            "星星", null, "1.2.1");
        // "1" is the index of 主色 + 副色 in OStarMode's choices. OStarAlt uses the same condition.
        OStarMain = new EffectOpt("lights.starfield.main", "主色", OptKind.Color, "#3CA0FF", 0, 1, 0.05, "", null, ("lights.starfield.cmode", "1"), null, "星星", null, null);
        OStarAlt = new EffectOpt("lights.starfield.alt", "副色", OptKind.Color, "#FFFFFF", 0, 1, 0.05, "", null, ("lights.starfield.cmode", "1"), null, "星星", null, null);
        OStarDens = new EffectOpt("lights.starfield.density", "密度", OptKind.Range, "1", DiagHold, 1, 0.05, "", null, null, null, "星星", null, "1.2.1");
        OVWaveDir = new EffectOpt("lights.vwave.dir", "方向", OptKind.Choice, "0", 0, 1, 0.05, "", new[] { "自下而上", "自上而下" }, null, null, "方向", null, "1.2.1");
        OBeatFollow = new EffectOpt("lights.beatflash.follow", "跟随", OptKind.Choice, "0", 0, 1, 0.05, "",
            new[] { "全部声音", "只跟低音" }, null,
            new[] { "底鼓、军鼓、和弦这些重音都会闪（原来的样子）", "只在低音鼓点时闪，平时的底光也跟着低音起伏" },
            "律动", null, "1.2.2");
        OMusHeartFull = new EffectOpt("lights.musheart.full", "完整扩散", OptKind.Toggle, "0", 0, 1, 0.05, "", null, null, null, "律动", null, "1.2.3");
        ORedHeartSet = new EffectOpt("lights.redheart.set", "配色", OptKind.Choice, "0", 0, 1, 0.05, "", new[] { "原版", "黑底", "白底", "金心紫底", "自定义" }, null, null, "颜色", null, "1.1.6");
        // This depends on ("lights.redheart.set", "4"), and index 4 of ORedHeartSet's choices is
        // 自定义. Reordering that choice list breaks the link. The same holds for the pink and
        // gradient heart sets below.
        ORedHeartC = new EffectOpt("lights.redheart.heart", "心的颜色", OptKind.Color, "#FF001A", 0, 1, 0.05, "", null, ("lights.redheart.set", "4"), null, "颜色", null, null);
        // The default equals the background of RedHeartSets[0]: 0.16 × 255 ≈ 0x29 and 0.55 × 255 ≈
        // 0x8C give #00298C.
        ORedHeartBg = new EffectOpt("lights.redheart.bg", "底色", OptKind.Color, "#00298C", 0, 1, 0.05, "", null, ("lights.redheart.set", "4"), null, "颜色", null, null);
        OPinkHeartSet = new EffectOpt("lights.pinkheart.set", "配色", OptKind.Choice, "0", 0, 1, 0.05, "", new[] { "原版", "黑底", "樱花", "薄荷", "自定义" }, null, null, "颜色", null, "1.1.6");
        OPinkHeartC = new EffectOpt("lights.pinkheart.heart", "心的颜色", OptKind.Color, "#FF0066", 0, 1, 0.05, "", null, ("lights.pinkheart.set", "4"), null, "颜色", null, null);
        OPinkHeartBg = new EffectOpt("lights.pinkheart.bg", "底色", OptKind.Color, "#B3CCFF", 0, 1, 0.05, "", null, ("lights.pinkheart.set", "4"), null, "颜色", null, null);
        OGradHeartSet = new EffectOpt("lights.gradheart.set", "配色", OptKind.Choice, "0", 0, 1, 0.05, "", new[] { "原版", "日落", "冰霓虹", "极光", "自定义" }, null, null, "颜色", null, "1.1.6");
        OGradHeartTop = new EffectOpt("lights.gradheart.top", "心上面的颜色", OptKind.Color, "#FF4FA0", 0, 1, 0.05, "", null, ("lights.gradheart.set", "4"), null, "颜色", null, null);
        OGradHeartBot = new EffectOpt("lights.gradheart.bottom", "心下面的颜色", OptKind.Color, "#8A2BFF", 0, 1, 0.05, "", null, ("lights.gradheart.set", "4"), null, "颜色", null, null);
        OGradHeartBg = new EffectOpt("lights.gradheart.bg", "底色", OptKind.Color, "#008061", 0, 1, 0.05, "", null, ("lights.gradheart.set", "4"), null, "颜色", null, null);

        // There is one row per non-custom choice of ORedHeartSet, in the same order (原版, 黑底, 白底,
        // 金心紫底). Choice 4 (自定义) has no row, so the four rows must stay in step with the first four
        // labels.
        RedHeartSets = new[]
        {
            new[] { new RGB(1, 0, DiagHold), new RGB(0, 0.16, 0.55) },
            new[] { new RGB(1, 0, DiagHold), RGB.Black },
            new[] { new RGB(1, 0, DiagHold), new RGB(RainbowSpin, RainbowSpin, RainbowSpin) },
            new[] { new RGB(1, 0.62, 0), new RGB(CcFlashWhite, 0, CcMinSpeed) },
        };
        // This has the same layout as RedHeartSets, ordered by OPinkHeartSet's choices. In row 0's
        // background, 0.7 × 255 ≈ 0xB3 matches the red channel of OPinkHeartBg's default #B3CCFF.
        PinkHeartSets = new[]
        {
            new[] { new RGB(1, 0, 0.4), new RGB(0.7, RainbowSpin, 1) },
            new[] { new RGB(1, 0, 0.4), RGB.Black },
            new[] { new RGB(1, DiagHold, KgFade), new RGB(1, 0.72, 0.84) },
            new[] { new RGB(1, KgPressT, 0.55), new RGB(0.25, 1, 0.7) },
        };
        // Each row is heart top, heart bottom, then background, in the order of OGradHeartSet's
        // first four choices. Row 0 matches the custom defaults: #FF4FA0, #8A2BFF, and (0, 0.5,
        // 0.38) ≈ #008061, since 0.5 × 255 ≈ 0x80 and 0.38 × 255 ≈ 0x61.
        GradHeartSets = new[]
        {
            new[] { ColorMath.Hex("#FF4FA0"), ColorMath.Hex("#8A2BFF"), new RGB(0, 0.5, 0.38) },
            new[] { ColorMath.Hex("#FFB347"), ColorMath.Hex("#FF2D95"), ColorMath.Hex("#101A60") },
            new[] { ColorMath.Hex("#1EE6FF"), ColorMath.Hex("#8A2EFF"), RGB.Black },
            new[] { ColorMath.Hex("#2BFF26"), ColorMath.Hex("#26CBFF"), ColorMath.Hex("#3A0870") },
        };

        ODiaMode = new EffectOpt("lights.diamond.cmode", "颜色", OptKind.Choice, "0", 0, 1, 0.05, "",
            new[] { "彩虹", "随机色", "每次换色", "自定义" }, null,
            new[] { "每一圈从里到外是一道彩虹", "扩散到的每个键各是一个随机颜色，五颜六色往外扩", "按一下换下一个颜色，红橙黄绿青蓝紫轮着来", "一直用你选的颜色" },
            "颜色", null, null);
        // "3" is the index of 自定义 in ODiaMode's choices, so it must change with that list.
        ODiaColor = new EffectOpt("lights.diamond.color", "选颜色", OptKind.Color, "#00D8FF", 0, 1, 0.05, "", null, ("lights.diamond.cmode", "3"), null, "颜色", null, null);
        OEcgHeart = new EffectOpt("lights.ecg.heart", "心形颜色", OptKind.Color, "#FF1030", 0, 1, 0.05, "", null, null, null, "心形", null, null);
        OEcgHeartBr = new EffectOpt("lights.ecg.heartBreath", "心形呼吸", OptKind.Toggle, "1", 0, 1, 0.05, "", null, null, null, "心形", null, null);
        OEcgHeartHz = new EffectOpt("lights.ecg.heartHz", "呼吸频率", OptKind.Range, "0.5", DiagHold, 2, 0.05, "次/秒", null, ("lights.ecg.heartBreath", "1"), null, "心形", null, null);
        OEcgHeartSh = new EffectOpt("lights.ecg.heartShift", "呼吸时变色", OptKind.Toggle, "0", 0, 1, 0.05, "", null, ("lights.ecg.heartBreath", "1"), null, "心形", null, null);
        OEcgHeart2 = new EffectOpt("lights.ecg.heart2", "变到的颜色", OptKind.Color, "#FF7AB8", 0, 1, 0.05, "", null, ("lights.ecg.heartShift", "1"), null, "心形", null, null);
        OEcgWaveHue = new EffectOpt("lights.ecg.waveHue", "波浪线自动换色", OptKind.Toggle, "0", 0, 1, 0.05, "", null, null, null, "波浪线", null, null);
        OEcgWave = new EffectOpt("lights.ecg.wave", "波浪线颜色", OptKind.Color, "#E040FF", 0, 1, 0.05, "", null, ("lights.ecg.waveHue", "0"), null, "波浪线", null, null);
        OEcgWaveBr = new EffectOpt("lights.ecg.waveBreath", "波浪线呼吸", OptKind.Toggle, "1", 0, 1, 0.05, "", null, null, null, "波浪线", null, null);
        OEcgWaveHz = new EffectOpt("lights.ecg.waveHz", "呼吸频率", OptKind.Range, "0.6", DiagHold, 2, 0.05, "次/秒", null, ("lights.ecg.waveBreath", "1"), null, "波浪线", null, null);
        OHeartBeatStyle = new EffectOpt("lights.beatheart.style", "心跳方式", OptKind.Choice, "0", 0, 1, 0.05, "",
            new[] { "扑通", "呼吸" }, null,
            new[] { "心咚咚跳两下，每跳一下往外荡一圈心形波", "心慢慢由暗变亮，每次亮起来往外荡一圈光波" },
            "心形", null, "1.2.2");
        // "1" is the index of 呼吸 in OHeartBeatStyle's choices.
        OHeartBreathSec = new EffectOpt("lights.beatheart.period", "呼吸周期", OptKind.Range, "2.4", 1, 6, DiagHold, "秒", null, ("lights.beatheart.style", "1"), null, "心形", null, null);
        OBeatHeart = new EffectOpt("lights.beat.heart", "心形颜色", OptKind.Color, "#FF1030", 0, 1, 0.05, "", null, null, null, "心形", null, null);
        OBeatRipple = new EffectOpt("lights.beat.ripple", "跳动时荡出波纹", OptKind.Toggle, "1", 0, 1, 0.05, "", null, null, null, "心形", null, null);
        OBeatFull = new EffectOpt("lights.beat.full", "完整扩散", OptKind.Toggle, "0", 0, 1, 0.05, "", null, ("lights.beat.ripple", "1"), null, "心形", null, null);
        OBeatRippleColor = new EffectOpt("lights.beat.rippleColor", "波纹颜色", OptKind.Color, "#FF4C64", 0, 1, 0.05, "", null, ("lights.beat.ripple", "1"), null, "心形", null, null);
        OEcgScanStyle = new EffectOpt("lights.ecg.scanStyle", "样式", OptKind.Choice, "0", 0, 1, 0.05, "",
            new[] { "尖峰", "脉冲" }, null,
            new[] { "像监护仪：扫到尖峰猛地一亮，再慢慢暗下去", "一个亮点顺着线跑进心里，心跳一下再跑出去" },
            "波浪线", null, null);
        OEcgWipe = new EffectOpt("lights.ecg.wipe", "擦除换色", OptKind.Toggle, "0", 0, 1, 0.05, "", null, ("lights.ecg.waveHue", "1"), null, "波浪线", null, null);
        // This uses the same key string as OEcgWaveHz ("lights.ecg.waveHz") under a different
        // label, so 心电爱心, 心电流光 and 心电扫描 all point at one key. Renaming either key splits them.
        OEcgFlowHz = new EffectOpt("lights.ecg.waveHz", "流动速度", OptKind.Range, "0.6", DiagHold, 2, 0.05, "次/秒", null, null, null, "波浪线", null, null);
        OHaloLast = new EffectOpt("lights.halo.lastOnly", "只显示最后一个按键", OptKind.Toggle, "0", 0, 1, 0.05, "", null, null, null, "参数", null, null);
        // The default "2" selects 大, the last of the three levels.
        OSoftLevel = new EffectOpt("lights.softspec.level", "柔光起伏", OptKind.Choice, "2", 0, 1, 0.05, "",
            new[] { "小", "中", "大" }, null,
            new[]
            {
                "起伏小，接近参考视频的样子（柔光频谱自己的档位，叠加在全局「律动风格」上）",
                "介于两者之间（柔光频谱自己的档位，叠加在全局「律动风格」上）",
                "柱子起落最明显，列和列差别拉得最开（柔光频谱自己的档位，叠加在全局「律动风格」上）",
            },
            "参数", null, null);
        OLakeCMode = new EffectOpt("lights.lake.cmode", "颜色", OptKind.Choice, "0", 0, 1, 0.05, "",
            new[] { "彩虹换色", "单色" }, null,
            new[] { "按上面选的配色一段段换色，全板同一个颜色", "一直用你选的颜色，亮暗起伏照旧" },
            "颜色", null, null);
        // "1" is the index of 单色 in OLakeCMode's choices.
        OLakeColor = new EffectOpt("lights.lake.color", "选颜色", OptKind.Color, "#00B4FF", 0, 1, 0.05, "", null, ("lights.lake.cmode", "1"), null, "颜色", null, null);
        // The 默认 preset holds AuroraDefault, the same string as the default value. The 冰霓虹 preset
        // shows the stored form: comma-separated hex colours.
        OAuroraColors = new EffectOpt("lights.aurora.colors", "颜色顺序", OptKind.ColorList, AuroraDefault, 2, 8, 0.05, "", null, null, null, "颜色",
            new (string, string)[] { ("默认", AuroraDefault), ("冰霓虹", "#1EE6FF,#3264FF,#8A2EFF,#F23CE0") },
            "1.1.3");
        OFlowMode = new EffectOpt("lights.flow.mode", "暗带排列", OptKind.Choice, "0", 0, 1, 0.05, "",
            new[] { "固定排列", "随机" }, null,
            new[] { "暗带是整齐的斜线，深浅均匀过渡", "暗带边缘弯弯曲曲、慢慢变形，每颗键有一点错开" },
            "暗带", null, null);
        // This is a shared prefix. The three ECG effects in EffectOpts list these five heart
        // options first, then their own wave options.
        EcgHeartOpts = new[] { OEcgHeart, OEcgHeartBr, OEcgHeartHz, OEcgHeartSh, OEcgHeart2 };

        EffectOpts = new Dictionary<string, EffectOpt[]>
        {
            ["环绕流星"] = new[] { OMeteorColor, OMeteorReverse, OMeteorCount, OMeteorEven, OMeteorGap, OMeteorLen },
            ["聚光灯"] = new[] { OSpotRadius },
            ["涟漪"] = new[] { ORippleWidth },
            ["单色涟漪"] = new[] { ORippleWidth },
            ["双环"] = new[] { ORippleWidth },
            ["彩虹冲击波"] = new[] { ORippleWidth },
            ["按键心跳"] = new[] { OBeatHeart, OBeatRipple, OBeatFull, OBeatRippleColor },
            ["跳动爱心"] = new[] { OHeartBeatStyle, OHeartBreathSec },
            ["打字唤醒"] = new[] { OKeyGlowColor, OKeyGlowHold },
            ["彩虹唤醒"] = new[] { OKgRainbowColors, OKgRainbowHold },
            ["十字光幕"] = new[] { OCrossCurtainColor, OCrossCurtainWidth, OCrossCurtainLen },
            ["三色心电图"] = new[] { OEcgTrioSpeed, OEcgTrioLove, OEcgTrioBright },
            ["夜雪"] = new[] { ONatSnowSpeed, ONatSnowDens, ONatSnowPile },
            ["细雨"] = new[] { ONatRainSpeed, ONatRainDens, ONatRainBolt },
            ["森林"] = new[] { ONatForestSpeed, ONatForestFly, ONatForestSun },
            ["蓝色海浪"] = new[] { ONatOceanSpeed, ONatOceanFoam },
            ["绿色代码雨"] = new[] { ONatCodeSpeed, ONatCodeDens, ONatCodeTrail },
            ["金箍棒"] = new[] { OHotStaffSpeed, OHotStaffGain, OHotStaffEyes },
            ["风火轮"] = new[] { OHotWheelSpeed, OHotWheelFire, OHotWheelRings },
            ["战术撤离"] = new[] { OHotTacSpeed, OHotTacCount, OHotTacEvery },
            ["十连金光"] = new[] { OHotGachaSpeed, OHotGachaSize, OHotGachaReact },
            ["打工进度条"] = new[] { OHotWorkKeys, OHotWorkFall, OHotWorkScreen },
            ["光环"] = new[] { OHaloLast },
            ["光环(随机色)"] = new[] { OHaloLast },
            ["律动爱心"] = new[] { OMusHeartFull },
            ["红心"] = new[] { ORedHeartSet, ORedHeartC, ORedHeartBg },
            ["粉心"] = new[] { OPinkHeartSet, OPinkHeartC, OPinkHeartBg },
            ["渐变爱心"] = new[] { OGradHeartSet, OGradHeartTop, OGradHeartBot, OGradHeartBg },
            ["菱形扩散"] = new[] { ODiaMode, ODiaColor },
            ["菱形扩散(四圈)"] = new[] { ODiaMode, ODiaColor },
            ["心电爱心"] = EcgHeartOpts.Concat(new[] { OEcgWaveHue, OEcgWave, OEcgWaveBr, OEcgWaveHz }).ToArray(),
            ["心电流光"] = EcgHeartOpts.Concat(new[] { OEcgWaveHue, OEcgWipe, OEcgWave, OEcgFlowHz }).ToArray(),
            ["心电扫描"] = EcgHeartOpts.Concat(new[] { OEcgScanStyle, OEcgWaveHue, OEcgWave, OEcgFlowHz }).ToArray(),
            ["极光"] = new[] { OAuroraColors },
            ["星空"] = new[] { OStarMode, OStarMain, OStarAlt, OStarDens },
        };
        optStr = new ConcurrentDictionary<string, string>();
        optRgb = new ConcurrentDictionary<string, RGB>();
        optNum = new ConcurrentDictionary<string, double>();
        storeKeys = new ConcurrentDictionary<(string, string), string>();
        optStops = new ConcurrentDictionary<string, (double, double, double)[]>();
        RainbowPrev = new[] { "#FF3B3B", "#FFC940", "#3DFF7A", "#19F0FF", "#3D7BFF", "#B05CFF" };

        // This is built directly rather than through Amb, so Ambient is set here by the
        // initializer. It is listed first in AmbientStatic.
        DigitalClock = new ReactiveEffect("数字时钟", RenderDigitalClock) { Ambient = true };
        AmbientStatic = new[]
        {
            DigitalClock,
            Amb("纯色", AmbSolid),
            Amb("正弦波", AmbSine),
            Amb("多色正弦波", AmbSineMulti),
            Amb("纯白", AmbWhite),
            Amb("暖白", AmbWarmWhite),
            Amb("复古键帽", AmbRetroKeycaps),
            Amb("电竞高亮", AmbEsports),
            Amb("分区配色", AmbZones),
            Amb("马卡龙", AmbMacaron),
        };
        AmbientStaticFam = new IEnumerable<ReactiveEffect>[]
            {
                Shape("渐变", GradientBase, GradientShape, true, 1),
                Shape("光晕", GlowBase, GlowShape, true, 1),
                Palettes.Select(PatchworkFor),
            }
            .SelectMany(FlattenShapes).ToArray();

        EcgHeart = new HashSet<int> { 37, 38, 45, 46, 24, 12, 18, 19, 47, 48, 13, 14, 15, 51, 52, 16, 54, 55, 56, 230 };
        // EcgPath and EcgAmp both hold 17 entries, so add or remove a step in both together. The
        // path includes -1 and EcgAt alongside ordinary indices.
        EcgPath = new[] { 57, 4, 29, 226, 27, 7, 21, 34, 23, 10, EcgAt, -1, 40, 92, 93, 94, 87 };
        // Only entries that pass EcgPathValid reach EcgIdx. ToDictionary throws ArgumentException
        // on a repeated key, which would abort the constructor.
        EcgIdx = EcgPath.Select(EcgPathIndexed).Where(EcgPathValid).ToDictionary(EcgPathKey, EcgPathValue);
        EcgAmp = new[] { KgNearWhite, 0.28, KgRetreat, RainbowEmit, CcMinSpeed, RainbowSpin, 1, 1, KgRetreat, KgFade, CcFlashWhite, 1, CcFlashWhite, 0.22, KgNearWhite, KgPressT, 0.13 };
        AmbientEcg = new[]
        {
            Ecg("心电爱心", EcgLoveHeart, EcgLoveLine),
            Ecg("心电流光", EcgFlowHeart, EcgFlowLine),
            Ecg("心电扫描", EcgScanHeart, EcgScanLine),
        };
        // This is a separate ThreadLocal from galagaPlay with its own factory, so the self-playing
        // and interactive versions never share a GalagaSim.
        galagaAuto = new ThreadLocal<GalagaSim>(NewGalagaAuto);
        tetris = new ThreadLocal<TetrisSim>(NewTetris);
        AmbientFc = new[] { Amb("小蜜蜂", AmbGalaga), Amb("落块消除", AmbTetris) };

        // WithMusicMono runs over the full concatenation before IsListedAmbient filters it, so
        // anything it adds is filtered too. Ex60KeyedEffect is then applied to each effect that
        // remains.
        AmbientAll = WithMusicMono(
                AmbientBase
                    .Concat(AmbientShapes)
                    .Concat(AmbientFill)
                    .Concat(AmbientVivid)
                    .Concat(AmbientStatic)
                    .Concat(AmbientStaticFam)
                    .Concat(AmbientLoopWipe)
                    .Concat(AmbientHeart)
                    .Concat(AmbientEcg)
                    .Concat(AmbientFc)
                    .Concat(AmbientMusic)
                    .Concat(AmbientMusicFam)
                    .Concat(FggAll())
                    .Concat(IpiAll())
                    .Concat(JiangwanAll())
                    .Concat(ExtraAll())
                    .Concat(K99AmbAll())
                    .Concat(ScreenEffects)
                    .Concat(RefAll())
                    .Concat(LoveAll())
                    .Concat(TransAll())
                    .Concat(TrendAll())
                    .Concat(WelnoraMusAll())
                    .Concat(BeatGridAll())
                    .Concat(Fx3AmbAll())
                    .Concat(RainyAll())
                    .Concat(RaindropAll())
                    .Concat(RainfallAll())
                    .Concat(LampChainAll())
                    .Concat(PetAll())
                    .Concat(DualAmbAll())
                    .Concat(DualMusAll())
                    .Concat(DualFx3AmbAll())
                    .Concat(DualFx3MusAll())
                    .Concat(DualRainbowAll())
                    .Concat(LoveShowAll())
                    .Concat(EcgTrioAll())
                    .ToArray())
            .Where(IsListedAmbient)
            .Select(Ex60KeyedEffect)
            .ToArray();

        // The first item is the prefix used before "·" in variant names, such as 环绕彩擦·光谱 in
        // AmbientGroups. The second is the longer label. Many pairs use the same text on both
        // sides.
        Families = new (string, string)[]
        {
            ("环绕", "环绕流光"),
            ("频谱柱", "频谱柱"),
            ("节拍闪光", "节拍闪光"),
            ("环绕擦除", "环绕擦除"),
            ("环绕彩擦", "环绕多彩擦除"),
            ("环绕层擦", "环绕分层擦除"),
            ("旋转", "旋转色环"),
            ("螺旋", "螺旋色环"),
            ("光线", "旋转光线"),
            ("螺旋线", "螺旋光线"),
            ("灯塔", "双灯塔"),
            ("同心", "同心圆环"),
            ("花开", "花开"),
            ("逐行", "逐行流光"),
            ("波浪", "横向波浪"),
            ("斜向", "斜向波浪"),
            ("漫流", "彩虹漫流"),
            ("纵向", "纵向波浪"),
            ("人字", "人字波浪"),
            ("中心", "中心对流"),
            ("循环", "全板变色"),
            ("湖面", "湖面光斑"),
            ("湖面像素", "湖面像素"),
            ("湖面涟漪", "湖面涟漪"),
            ("湖面起伏", "湖面起伏"),
            ("湖面晨星", "湖面晨星"),
            ("湖面光照", "湖面光照"),
            ("湖面落雨", "湖面落雨"),
            ("湖面海浪", "湖面海浪"),
            ("湖面波光", "湖面波光"),
            ("呼吸", "彩色呼吸"),
            ("渐变", "静态渐变"),
            ("光晕", "静态光晕"),
            ("拼色", "随机拼色"),
            ("镜像频谱", "镜像频谱"),
            ("声浪", "声浪"),
            ("律动环绕", "律动环绕"),
            ("冲击波", "冲击波"),
            ("节拍星火", "节拍星火"),
            ("能量核心", "能量核心"),
            ("音量呼吸", "音量呼吸"),
            ("频谱彩光", "频谱彩光"),
            ("双向频谱", "双向频谱"),
            ("频谱圆环", "频谱圆环"),
            ("底部能量核心", "底部能量核心"),
            ("底部频谱圆环", "底部频谱圆环"),
            ("节拍涟漪", "节拍涟漪"),
            ("节拍扫光", "节拍扫光"),
            ("节拍棋盘", "节拍棋盘"),
            ("柔光频谱", "柔光频谱"),
            ("波形跳动", "波形跳动"),
            ("中央律动", "中央律动"),
            ("行音柱", "行音柱"),
            ("音波扩散", "音波扩散"),
            ("万键穿心", "万键穿心"),
            ("S线律动", "S线律动"),
            ("四色流纹", "四色流纹"),
            ("火焰跳动", "火焰跳动"),
            ("日落光带", "日落光带"),
            ("烈焰", "烈焰"),
            ("随曲起舞", "随曲起舞"),
            ("双心共舞", "双心共舞"),
            ("尘埃光漩", "尘埃光漩"),
            ("蛰伏火山", "蛰伏火山"),
            ("光矢穿心", "光矢穿心"),
            ("萤火轨迹", "萤火轨迹"),
            ("光茧共振", "光茧共振"),
            ("音叉振空", "音叉振空"),
            ("曲率遗轨", "曲率遗轨"),
            ("行波律动", "行波律动"),
            ("曲率频阶", "曲率频阶"),
            ("节拍箭阵", "节拍箭阵"),
        };
        // This must follow AmbientAll. GroupBy gives one group per family, and ToDictionary throws
        // if FamilyKey maps two groups to the same key.
        VariantMap = AmbientAll.Where(HasFamily).GroupBy(FamilyOf).ToDictionary(FamilyKey, FamilyMembers);

        // This maps an old name to its current name. Several old names may share a target: 镜像频谱
        // and 镜像频谱(缓动) both map to 镜像频谱·光谱.
        Renamed = new Dictionary<string, string>
        {
            ["彩虹波浪"] = "波浪·彩虹",
            ["斜向彩虹"] = "斜向·彩虹",
            ["纵向彩虹"] = "纵向·彩虹",
            ["中心彩虹"] = "中心·彩虹",
            ["人字彩虹"] = "人字·彩虹",
            ["日落光带"] = "日落光带·原版",
            ["同心彩虹环"] = "同心·彩虹",
            ["逐行流光"] = "逐行·原版",
            ["双灯塔"] = "灯塔·彩虹",
            ["花开"] = "花开·彩虹",
            ["光谱循环"] = "循环·彩虹",
            ["彩色呼吸"] = "呼吸·彩虹",
            ["镜像频谱"] = "镜像频谱·光谱",
            ["镜像频谱(缓动)"] = "镜像频谱·光谱",
            ["声浪"] = "声浪·光谱",
            ["律动环绕"] = "律动环绕·光谱",
            ["冲击波"] = "冲击波·光谱",
            ["节拍星火"] = "节拍星火·光谱",
            ["能量核心"] = "能量核心·光谱",
            ["音量呼吸"] = "音量呼吸·彩虹",
            ["频谱彩光"] = "频谱彩光·光谱",
            ["双向频谱"] = "双向频谱·光谱",
            ["频谱圆环"] = "频谱圆环·光谱",
            ["节拍涟漪"] = "节拍涟漪·光谱",
            ["节拍扫光"] = "节拍扫光·光谱",
            ["节拍棋盘"] = "节拍棋盘·光谱",
        };

        // 屏幕取色 reuses ScreenNames, the same array whose entries receive ScreenOpts below.
        AmbientGroups = new (string, string[])[]
        {
            ("屏幕取色", ScreenNames),
            ("流动波浪", new[] { "波浪·彩虹", "斜向·彩虹", "漫流·彩虹", "纵向·彩虹", "人字·彩虹", "中心·彩虹", "色相钟摆", "彩虹雨", "四色斜纹", "四色流纹·原版", "糖果条纹", "逐行·原版", "跑马灯", "灯珠彩虹", "对流彩虹", "霓虹渐变", "双色对流", "双色对流·常亮", "双色对流·粉青", "湖面·彩虹", "湖面像素·彩虹", "湖面涟漪·彩虹", "湖面起伏·彩虹", "湖面晨星·彩虹", "湖面光照·彩虹", "湖面落雨·彩虹", "湖面海浪·彩虹", "湖面波光·彩虹", "潮起潮落", "正弦曲线" }),
            ("旋转扩散", new[] { "环绕流星", "环绕·光谱", "旋转·彩虹", "螺旋·彩虹", "光线·彩虹", "螺旋线·彩虹", "灯塔·彩虹", "同心·彩虹", "花开·彩虹", "正弦波", "多色正弦波", "风车", "风车循环", "万花筒", "旋涡", "雷达扫描", "中心脉冲", "霓虹脉冲", "超空间跃迁" }),
            ("呼吸律动", new[] { "循环·彩虹", "呼吸·彩虹", "彩虹呼吸波", "霓虹呼吸", "河流", "心跳", "心电图", "伪频谱", "伪频谱·原版" }),
            ("自然风景", new[] { "极光", "海浪", "水面光斑", "水面干涉", "星云", "等离子", "太阳", "全板火焰", "岩浆", "烛光", "日落", "日落光带·原版", "樱花", "雷暴", "大雨点", "大雨点·原版", "落雨", "雨幕", "冰晶", "霓虹极光", "极光涟漪", "沙漏", "夜雪", "细雨", "森林", "蓝色海浪" }),
            ("粒子星光", new[] { "星空", "马卡龙星光", "流星", DiagFlashName, "萤火虫", "雨滴", "代码雨", "代码雨·原版", "绿色代码雨", "彩色闪点", "波点", "像素流", "像素分形", "棋盘闪烁", "自动涟漪", "烟花秀", "繁星点点", "硫火余烬", "百花争艳", "生命游戏" }),
            ("动感趣味", new[] { "眨眼团子", "眨眼团子·张望", "扫描光带", "霓虹边框", "光泽扫过", "悠悠球", "闪烁冲刺", "色彩擦除", "环绕擦除·光谱", "环绕彩擦·光谱", "环绕层擦·光谱", "逐行擦除", "瀑布擦除", "瀑布擦除·多彩", "瀑布擦除·彩虹", "百叶擦除", "百叶擦除·多彩", "百叶擦除·彩虹", "逐行擦除·经典", "堆叠", "堆叠·原版", "贪吃蛇", "弹球", "行星", "DNA 双螺旋", "赛博朋克", "侧向扫动", "移动窗格", "移形换影", "滚动文字" }),
            ("经典灯效", new[] { "迪斯科", "底部升降", "往复回弹", "三角回弹", "中心回旋", "激光雨", "光点闪烁", "星光闪烁", "烟花绽放", "斜向流光" }),
            ("全亮个性", new[] { "扎染", "大理石", "镭射全息", "油膜", "蒸汽波", "彩色玻璃", "熔岩灯", "故障艺术", "丝绸", "波普拼块", "斑斓镶嵌", "融球", "火焰跳动·原版" }),
            ("音乐律动", MusicGroupNames().Concat(DualFx2.MusAllNames).Concat(DualFx3.MusAllNames).ToArray()),
            ("炫酷转场", new[] { "敲出爱心", "心之涟漪", "丘比特之箭", "星门跃迁", "四季换装", "雷霆蓄能", "像素重组", "矩阵解码", "流星破晓", "流光织心", "双心流转", "极光幕变", "花火绽放", "星环涟漪" }),
            ("按键 · 互动配色", new[] { "猫爪偷键" }),
            ("潮流灯效", new[] { "机械翻牌", "恶魔之眼", "极光丝缎", "星云折跃", "珊瑚潮汐", "警灯", "光球群", "积雪", "水彩晕染", "烈焰·蓝焰", "重力弹球", "时空隧道", "合成波网格", "Lofi 慢调" }),
            ("实用提醒", new[] { "数字时钟", "番茄钟", "时间进度", "会议提醒", "电脑负载", "天色同步", "呼吸引导" }),
            ("灵感视觉", new[] { "藤蔓生长", "霓虹招牌", "水母", "星轨", "LOVE 开机秀", "三色心电图" }),
            ("热门致敬", new[] { "金箍棒", "风火轮", "战术撤离", "十连金光", "打工进度条" }),
            ("常亮花式", new[] { "常亮浪潮", "常亮风车", "浓淡漩涡", "双虹聚心", "双生风车", "繁花盛开", "星雨慢闪", "一触即发" }),
            ("双灯位灯效", DualFx.AmbNames.Concat(DualFx3.AmbNames).ToArray()),
            ("萌宠小剧场", new[] { "甩尾橘猫", "吐舌小狗", "摇摆企鹅", "啄米小鸡", "飘飘幽灵", "跳跳青蛙", "喷水鲸鱼" }),
            ("浪漫爱心", new[] { "心动告白", "心电告白", "心愿汇聚", "双心相印", "霓虹之心", "跳动爱心", "爱心涟漪", "彩虹爱心", "纯色爱心", "红心", "粉心", "渐变爱心" }),
            ("复古小游戏", new[] { "落块消除" }),
            ("爱心心电图", new[] { "心电爱心", "心电扫描", "心电流光" }),
            ("静态常亮", new[] { "纯色", "纯白", "暖白", "渐变·彩虹", "光晕·彩虹", "拼色·彩虹", "马卡龙", "复古键帽", "电竞高亮", "分区配色" }),
        };
        // Reactive effects come first, then ambient ones. This is built only after AmbientAll is
        // final.
        All = Reactive.Concat(AmbientAll).ToArray();

        OTextStr = new EffectOpt("lights.scrolltext.text", "文字", OptKind.Text, "I <3 PELDERA", 0, 40, 0.05, "", null, null,
            new[] { "英文字母、数字和 ! ? . - + : / 符号；<3 是爱心。中文点阵放不下" },
            "文字", null, null);
        OTextMode = new EffectOpt("lights.scrolltext.cmode", "颜色", OptKind.Choice, "0", 0, 1, 0.05, "", new[] { "彩虹", "单色" }, null, null, "颜色", null, null);
        // "1" is the index of 单色 in OTextMode's choices.
        OTextColor = new EffectOpt("lights.scrolltext.color", "选颜色", OptKind.Color, "#FF3C78", 0, 1, 0.05, "", null, ("lights.scrolltext.cmode", "1"), null, "颜色", null, null);
        life = new ThreadLocal<ExtraCore.Life>(NewLife);
        hourglass = new ThreadLocal<ExtraCore.Hourglass>(NewHourglass);
        fggGeos = new Dictionary<string, FggCore.Geo>();
        FripPals = new[] { "光谱", "彩虹", "霓虹", "赛博", "糖果", "日落", "极光" };
        fripStops = new ConcurrentDictionary<string, (double, double, double)[]>();
        fx3Lays = new ConditionalWeakTable<KeySlot[], Fx3Lay>();
        fx3Sel = new ConcurrentDictionary<string, double>();
        ByT = ComparePressTime;
        Fx4ModeChoices = new[] { "原版", "自定义" };
        ChargePals = new[] { "光谱", "彩虹", "霓虹", "赛博", "糖果", "日落", "极光" };
        fx4Lists = new ConcurrentDictionary<string, RGB[]>();
        chargePalStops = new ConcurrentDictionary<string, RGB[]>();
        hotLays = new ConditionalWeakTable<KeySlot[], HotLay>();
        hotGeo = new ConditionalWeakTable<TrendLay, HotFx.Board>();

        OClockStyle = new EffectOpt("lights.clock.style", "显示方式", OptKind.Choice, "0", 0, 1, 0.05, "",
            new[] { "依次点亮", "同时显示", "点阵（原版）" }, null,
            new[]
            {
                "先亮十位、再亮个位（各约 1.2 秒），两位相同时同一颗键闪两下；H / M 键微亮提示现在是小时还是分钟",
                "十位常亮、个位呼吸，两位相同时闪两下；有小键盘时数字行显示小时、小键盘显示分钟，不用轮流",
                "原来的样子：用主键区按键拼出数字形状（底色和秒进度条不生效）",
            },
            "时钟", null, null);
        OClockInterval = new EffectOpt("lights.clock.interval", "轮换间隔", OptKind.Range, "3", 2, 8, 0.5, "秒", null, null, null, "时钟", null, null);
        OClockBase = new EffectOpt("lights.clock.base", "底色亮度", OptKind.Range, "6", 0, 30, 1, "%", null, null, null, "时钟", null, null);
        OClockSeconds = new EffectOpt("lights.clock.seconds", "F 行显示秒", OptKind.Toggle, "1", 0, 1, 0.05, "", null, null, null, "时钟", null, null);
        // Ten rows indexed by digit 0 to 9, five values each.
        Digits = new[]
        {
            new[] { 7, 5, 5, 5, 7 },
            new[] { 2, 6, 2, 2, 7 },
            new[] { 7, 1, 7, 4, 7 },
            new[] { 7, 1, 7, 1, 7 },
            new[] { 5, 5, 7, 1, 1 },
            new[] { 7, 4, 7, 1, 7 },
            new[] { 7, 4, 7, 5, 7 },
            new[] { 7, 1, 1, 1, 1 },
            new[] { 7, 5, 7, 5, 7 },
            new[] { 7, 5, 7, 1, 7 },
        };
        loveShowLays = new ConditionalWeakTable<KeySlot[], LoveShowLay>();
        petLock = new object();
        petGeos = new Dictionary<double, PetFx.Geo>();
        refCells = new ConditionalWeakTable<KeySlot[], Dictionary<int, RefCore.Cell>>();

        OScreenRegion = new EffectOpt("lights.screen.region", "取色区域", OptKind.Choice, "0", 0, 1, 0.05, "",
            new[] { "全屏", "中央", "上半屏", "下半屏", "左半屏", "右半屏", "自定义" }, null,
            new[] { "主显示器的全部画面", "忽略四周，只取中间画面", "取画面上半部分", "取画面下半部分", "取画面左半部分", "取画面右半部分", "点「框选区域」拖出范围，也可用百分比微调" },
            "取色范围", null, null);
        // These four depend on region "6", the index of 自定义 in OScreenRegion's choices. The
        // defaults 0, 0, 100, 100 cover the whole area. Width and height start at 5, so the region
        // is never narrower than 5%.
        OScreenX = new EffectOpt("lights.screen.x", "左边距", OptKind.Range, "0", 0, 95, 1, "%", null, ("lights.screen.region", "6"), null, "取色范围", null, null);
        OScreenY = new EffectOpt("lights.screen.y", "上边距", OptKind.Range, "0", 0, 95, 1, "%", null, ("lights.screen.region", "6"), null, "取色范围", null, null);
        OScreenW = new EffectOpt("lights.screen.w", "宽度", OptKind.Range, "100", 5, 100, 1, "%", null, ("lights.screen.region", "6"), null, "取色范围", null, null);
        OScreenH = new EffectOpt("lights.screen.h", "高度", OptKind.Range, "100", 5, 100, 1, "%", null, ("lights.screen.region", "6"), null, "取色范围", null, null);
        OScreenEase = new EffectOpt("lights.screen.ease", "过渡时间", OptKind.Range, "0.35", 0.05, 2, 0.05, "秒", null, null, null, "颜色表现", null, null);
        OScreenVivid = new EffectOpt("lights.screen.vivid", "色彩增强", OptKind.Range, "1.25", 1, 2, 0.05, "", null, null, null, "颜色表现", null, null);
        ScreenOpts = new[] { OScreenRegion, OScreenX, OScreenY, OScreenW, OScreenH, OScreenEase, OScreenVivid };
        ScreenGate = new object();
        ScreenHistory = new Dictionary<string, (double, RectangleF, ScreenFrame)>();
        OriginalNames = new[] { "敲出爱心", "心之涟漪", "丘比特之箭" };
        trendLays = new ConditionalWeakTable<KeySlot[], TrendLay>();
        VortexPalettes = new[] { "彩虹", "霓虹", "赛博", "糖果", "日落", "极光", "海洋" };
        vortexStops = new ConcurrentDictionary<string, RGB[]>();
        ZoneBasicNames = new[] { "静态色带", "柔和呼吸", "简洁闪烁", "单向扫光" };

        // These are the same nine names as the lake entries in AmbientShapes.
        foreach (string lake in new[] { "湖面", "湖面像素", "湖面涟漪", "湖面起伏", "湖面晨星", "湖面光照", "湖面落雨", "湖面海浪", "湖面波光" })
        {
            foreach ((string, string[]) palette in Palettes)
            {
                // Nine lake families × 18 palettes give 162 names such as 湖面·光谱. Each name gets
                // its own array, but all arrays hold the same OLakeCMode and OLakeColor objects.
                EffectOpts[lake + "·" + palette.Item1] = new[] { OLakeCMode, OLakeColor };
            }
        }
        foreach ((string, string[]) palette in Palettes)
        {
            // TryAdd leaves an existing Renamed entry in place and does not throw on a duplicate,
            // so the explicit mappings above win. For example, this adds 湖面底光·光谱 → 湖面·光谱.
            Renamed.TryAdd("湖面底光·" + palette.Item1, "湖面·" + palette.Item1);
        }
        foreach (string paletteName in Palettes.Select(PaletteNameOf).Prepend("原版"))
        {
            // Prepend puts 原版 ahead of the palettes, for 19 names in all. This matches the ("原版",
            // SOFT_REF) entry prepended to Palettes for SoftSpectrumFor in AmbientMusic.
            EffectOpts["柔光频谱·" + paletteName] = new[] { OSoftLevel };
        }
        foreach (string beam in new[] { "光线", "螺旋线" })
        {
            foreach ((string, string[]) palette in Palettes)
            {
                EffectOpts[beam + "·" + palette.Item1] = new[] { OBeamWidth, OBeamTrail, OBeamDir };
            }
        }
        foreach (string paletteName in Palettes.Select(FlowPaletteName).Prepend("原版"))
        {
            EffectOpts["漫流·" + paletteName] = new[] { OFlowMode };
        }
        foreach ((string, string[]) palette in Palettes)
        {
            EffectOpts["纵向·" + palette.Item1] = new[] { OVWaveDir };
        }
        foreach ((string, string[]) palette in Palettes)
        {
            EffectOpts["节拍闪光·" + palette.Item1] = new[] { OBeatFollow };
        }
        foreach (string screen in ScreenNames)
        {
            // Every screen effect name maps to the same ScreenOpts array instance.
            EffectOpts[screen] = ScreenOpts;
        }
        EffectOpts["滚动文字"] = ExtraTextOpts;
        // These are plain assignments. If two of these sources return the same name, the loop that
        // runs later replaces the earlier option set, so the order of these loops decides which
        // one wins.
        foreach (var (name, opts) in Fx4Opts())
        {
            EffectOpts[name] = opts;
        }
        foreach (var (name, opts) in FripOpts())
        {
            EffectOpts[name] = opts;
        }
        EffectOpts[VortexName] = VortexOpts;
        EffectOpts[VortexLightName] = VortexLightOpts;
        foreach (string original in OriginalNames)
        {
            // Each of the three names in OriginalNames gets its own array holding the same two
            // option objects.
            EffectOpts[original] = new[] { OOriginalPal, OOriginalColor };
        }
        EffectOpts["黑洞"] = new[] { OHolePal, OHoleColor, OHoleRing };
        EffectOpts["数字时钟"] = ClockOpts;
        foreach (var (name, opts) in RainyOpts())
        {
            EffectOpts[name] = opts;
        }
        // 大雨点 and 大雨点·原版 share one RaindropOpts array.
        EffectOpts["大雨点"] = RaindropOpts;
        EffectOpts["大雨点·原版"] = RaindropOpts;
        EffectOpts["落雨"] = RainfallOpts;
        EffectOpts["雨幕"] = RainCurtainOpts;
        EffectOpts["灯珠彩虹"] = LampChainOpts;
        EffectOpts[DiagFlashName] = DiagFlashOpts;
        foreach (var (name, opts) in DualFxOpts())
        {
            EffectOpts[name] = opts;
        }
        foreach (var (name, opts) in DualFx2Opts())
        {
            EffectOpts[name] = opts;
        }
        EffectOpts["对流彩虹"] = DualRainbowOpts;
        foreach (var (name, opts) in DualFx3Opts())
        {
            EffectOpts[name] = opts;
        }
        foreach (var (name, opts) in PetOpts())
        {
            EffectOpts[name] = opts;
        }
        foreach (var (name, opts) in BeatGridOpts())
        {
            EffectOpts[name] = opts;
        }
        foreach (string ripple in new[] { "涟漪", "单色涟漪", "双环", "彩虹涟漪 + 流动底", "暗涟漪", "扩散", "扩散(小)", "光环", "光环(随机色)", "菱形扩散", "菱形扩散(四圈)", "染色", "彩虹染色", "常亮涟漪", "指尖涟漪", "自动涟漪", "爱心涟漪", "极光涟漪", "星环涟漪", "彩虹冲击波" }
                     .Concat(Palettes.SelectMany(RippleVariantNames)))
        {
            // Each ripple name gets a new array built from its current options, with whatever
            // IsNotRippleWidth rejects removed and ORippleWidth appended last. A name with no
            // entry yet starts from an empty array and ends up with ORippleWidth alone. Shared
            // arrays such as ScreenOpts and RaindropOpts are never changed in place, because a new
            // array replaces the entry. This loop must stay after every other write to these
            // names. A later plain assignment would drop the appended width option.
            EffectOpts[ripple] = (EffectOpts.TryGetValue(ripple, out EffectOpt[]? existing) ? existing : Array.Empty<EffectOpt>())
                .Where(IsNotRippleWidth)
                .Append(ORippleWidth)
                .ToArray();
        }
        foreach (var (name, baseName) in MusMonoBase)
        {
            // This runs after the ripple pass. A write for the same name placed below it would
            // replace the appended OMusMono.
            EffectOpts[name] = OptsFor(baseName).Append(OMusMono).ToArray();
        }
        for (int i = 0; i < FggCore.Modes.Length; i++)
        {
            var (first, second) = FggMultiOpts(i);
            // This makes one entry per FggCore mode, named "<mode>·自定义多色", holding the pair from
            // FggMultiOpts(i).
            EffectOpts[FggCore.Modes[i] + "·自定义多色"] = new[] { first, second };
        }
    }
}
