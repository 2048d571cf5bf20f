using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HidSharp;

namespace DeviceBattery;

// 一块键盘 = 键位图 + 怎么找设备 + 怎么建推灯链路。
internal sealed class Board
{
    /// <summary>
    /// Ids that get only the generic "press Stop before unplugging a tri-mode keyboard" hint. This
    /// set is checked last in UnplugHint, so an Id that an earlier branch also matches shows that
    /// branch's text instead.
    /// </summary>
    private static readonly HashSet<string> unplugHintIds =
    [
        "k98",
        "k98-027d",
        "f87pro",
        "leobog-hi98",
        "leobog-hi75",
        "lingbao-k98",
        "k99v2",
        "kx75",
        "mchose-x75v2",
        "xinmeng-x75",
        "ausdom-h75",
        "sg75",
        "g87v1",
        "g87v2k1",
        "gk102",
        "ilovbee-b75",
        "lingbao-k98pro",
        "gravastar-k98",
        "mchose-g75v2k1",
        "mchose-z75",
        "mchose-z75s",
        "rk-t75",
        "mxrskey-scc100",
        "inphic-k87pro",
        "welnora-f108",
        "welnora-f99pro",
        "hp-gt75",
        "hp-gt98",
        "hp-gt87",
        "mchose-g75pro",
        "mchose-g98",
        "mchose-g98pro",
        "mchose-g98v2",
        "rk-r87pro-rf",
        "kzzi-k75v2pro",
        "kzzi-k75-0149",
        "kzzi-k75-01aa",
        "kzzi-k75-01b0",
        "kzzi-k75-0253",
        "kzzi-k75-00cf",
        "kzzi-k75-0112",
        "ausdom-h87plus",
        "geekzb-story65",
        "msi-gk500w",
    ];

    /// <summary>
    /// UnplugHint starts with Id.StartsWith and SameKeyboard compares it, so it must be set on
    /// every board. Derived ids such as "k98-027d" are built from the PID in the static
    /// constructor.
    /// </summary>
    public string Id;                     // 识别用英文 id（导入名、以及 K99 这类没有典型设备名的机型）
    public string Title;                  // 界面显示名；要带型号
    /// <summary>
    /// Every board in this file builds it as "lights." + id + ".", except boards that share one
    /// value on purpose. Examples are K99 and K99Wired ("lights."), the Cmk87 pair, and the Fl980
    /// pair. Boards sharing it count as the same keyboard in SameKeyboard and pass the same string
    /// to side and strip renderers.
    /// </summary>
    public string P;                      // 设置键前缀
    /// <summary>
    /// Compared as a case-insensitive prefix, so it may end partway through a PID, e.g.
    /// "VID_0C45&amp;PID_80" or "VID_38A6&amp;PID_27".
    /// </summary>
    public string DeviceTag;              // PnP 设备名的开头片段（识别的主依据）
    /// <summary>
    /// Null means the DeviceTag prefix alone decides. In TagMatches an empty array matches nothing.
    /// </summary>
    public int[] Pids;                    // 设备名里 PID_xxxx 要命中的产品 ID；留空不查
    /// <summary>
    /// Only some boards set this, e.g. F87V2Board, WelnoraMini60Board, the Edge63 family,
    /// GanssES101TBoard and RxStormRX870Board.
    /// </summary>
    public Func<HidDevice> FeedbackDevice;
    /// <summary>
    /// Set on boards whose DeviceTag is shared with other models, e.g. Zh980HfdBoard, Lt104Board
    /// and the LangtuT87 boards. The product name then tells them apart.
    /// </summary>
    public Func<string, bool> InputProduct;
    public KeySlot[] Keys;
    /// <summary>
    /// Used by RenderKeys only when SpaceSegments has no layout for this Id. It receives CalKeys,
    /// not the raw Keys.
    /// </summary>
    public Func<KeySlot[], KeySlot[]> RenderGeometry;
    /// <summary>
    /// Cache behind RenderKeys. Once set, it is never rebuilt.
    /// </summary>
    private KeySlot[] renderKeys;
    /// <summary>
    /// Called again on every CalLink, so each call gets a new link object.
    /// </summary>
    public Func<IFrameLink> MakeLink;
    public Func<bool> Present;
    public bool Mono;                     // 整板只有一个灯珠：逐键灯效会整板一个颜色
    /// <summary>
    /// Cache behind CalKeys. Once set, it is never rebuilt.
    /// </summary>
    private KeySlot[] calKeys;
    public SideBar Side;                  // 出厂带的侧灯条
    /// <summary>
    /// Boards that don't set Leds keep 128, e.g. K99, G813, Mix87, Ace75 and the Ace68 boards.
    /// CalLink hands this value to strip renderers as KeyLeds.
    /// </summary>
    public int Leds = 128;
    /// <summary>
    /// Starts empty rather than null, so the Strips.Length checks in CalLink are safe on boards
    /// that declare no strips.
    /// </summary>
    public HiveZone[] Strips = [];

    /// <summary>
    /// All of these are assigned only in the static constructor, in an order where each field is
    /// assigned before anything that reads it. All is assigned last.
    /// </summary>
    public static readonly Board K99, K99Wired, G813, Mix87, Mix87v1, Cmk87, Cmk87Mac, Fl980, Fl980Mac;
    public static readonly Board Nut108Board, Nut65Board, BlockboyFK680Board, Imk60Board, Halo96V2, F87V2Board, Nut87Board, Dk108Board, Vega108Board, LenovoRt60Board, Gs3104Board, Gs3075Board, Zh980HfdBoard, Glow75Board, Gs3108Board, Ak980Board, Lt104Board, AjazzMk87Board, MagFlash80Board, LangtuT88Board, VterGalaxy100Board, Nut75Board;
    public static readonly Board Nut75RxBoard, Vega108RxBoard;
    public static readonly Board Sunny75Board, Sunny80HEBoard;
    public static readonly Board[] Sk98Boards;
    public static readonly Board X87Board, X87V2Board, X75ProBoard;
    public static readonly Board Neo108Board, Neo108IsoBoard, Neo108V2Board;
    public static readonly Board[] LangtuT87Boards;
    public static readonly Board WelnoraMini60Board, Al98ProBoard, WelnoraF99MaxBoard, LeobogAmg65Board, Al98ProRxBoard;
    public static readonly Board Edge63Board, Rs7V2Board, Fuzzy60V2Board, Hex80Board;
    public static readonly Board AtkRs6PlusBoard, AtkRs6Board, AtkRs8AirBoard, AtkRs6AirBoard, AtkFuzzy63V2Board, AtkRs6V2Board;
    /// <summary>
    /// Item1 holds the keys. A non-empty Item3 makes Ace75's MakeLink wrap its K99Link in an
    /// ExtraLink.
    /// </summary>
    public static readonly (KeySlot[], int, (int, int)[]) Ace75Map;
    public static readonly Board Ace75, Ace75k16;
    /// <summary>
    /// Gt75Vid is also the VID for K99, Mix87, Ace75, the Ace68 models on this VID, G87V2 and
    /// G75V2, not only GT75.
    /// </summary>
    public const int Gt75Vid = 0x3837, Gt75Pid = 0x302D, Gt75BootPid = 0x302F;
    public static readonly (KeySlot[] Keys, int Leds, (int, int)[] Extra) Gt75Map;
    public static readonly Board MchoseGt75Board;
    /// <summary>
    /// Tag becomes each board's Id and P, so tags must stay unique. Json names the map file loaded
    /// for that model.
    /// </summary>
    static readonly (string Tag, string Name, int Vid, int Pid, string Json)[] Ace68Models;
    public static readonly Board[] Ace68;
    public static readonly Board GanssES101TBoard;
    public static readonly Board Kt68Board;
    public static readonly Board Vk99V1Board;
    public static readonly Board Valkyrie75Board, Pd100mBoard, JdRs2Board, RxStormRX870Board, Ak650Board;
    public static readonly Board K98ProBoard;
    public static readonly Board Aurora65Board, Hero68Board, Hero68XsBoard, DareuCool68v2Board, Hero84Board, Hero99Board;
    public static readonly Board Aurora75ppBoard, Aurora75proBoard;
    public static readonly Board VgnV98v4Board, VgnV98v4K1Board, VgnV98v4TimiBoard;
    public static readonly Board WelnoraS87ProBoard, F98WiredBoard, Nova75Board;
    public static readonly Board F87V1Board, LeobogHi8Board, LeobogHi98Board, SG75Board, LeobogHi75Board, LingbaoK98Board;
    public static readonly Board K99V2Board, K99V1Board, KX75Board, MchoseX75V2Board, MchoseX75V1Board, XinmengX75Board, AusdomH75Board, MxrsScc100Board;
    public static readonly Board InphicK87Board, InphicK87ProBoard, AusdomH87Board;
    public static readonly Board WelnoraF108Board, WelnoraF99ProBoard, GeekzbStory65Board, GeekzbTaste65Board;
    public static readonly Board HpGt75Board, HpGt98Board, HpGt87Board, MchoseG75ProBoard;
    public static readonly Board[] K98Boards;
    public static readonly Board WelnoraF3261Board, GK102Board, G87V1Board, B75Board, LingbaoK98ProBoard, GravastarK98Board;
    public static readonly Board MchoseZ75Board, MchoseG98Board, MchoseG98ProBoard, MchoseG98V2Board, RkR87ProRFBoard, RkT75Board, KzziK75v2ProBoard;
    public static readonly Board[] KzziK75Boards;
    public static readonly Board VgnV98v3Board, VgnV98v3bBoard, MchoseZ75SBoard, G87V2Board, G87V2Rx;
    public static readonly Board MchoseG75V2Board, MchoseG75V2Rx, MchoseG75V2K1Board, G87V2K1;
    public static readonly Board[] Rk98;
    public static readonly Board RkR87SBoard, RkR87Board;
    public static readonly Board AsusAzoth96WirelessBoard;
    public static readonly Board[] All;

    /// <summary>
    /// Matches when the tag starts with DeviceTag, compared case-insensitively; Pids, when set,
    /// then narrow it. DeviceTag may be only part of a PID, e.g. "VID_373B&amp;PID_1", so one
    /// prefix covers a family. With that prefix, "VID_373B&amp;PID_1330&amp;MI_02" passes the
    /// prefix test and its PID 0x1330 must also be in Pids. A null or empty DeviceTag never
    /// matches, and neither does a null tag.
    /// </summary>
    public bool TagMatches(string tag)
    {
        if (string.IsNullOrEmpty(DeviceTag) || tag == null || !tag.StartsWith(DeviceTag, StringComparison.OrdinalIgnoreCase)) return false;
        if (Pids == null) return true;
        // Only the first "PID_" followed by four hex digits counts. If Pids is set and the tag has
        // no such group, the tag is rejected. A non-null but empty Pids array rejects every tag,
        // unlike a null one.
        Match pid = Regex.Match(tag, "PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
        return pid.Success && Pids.Contains(Convert.ToInt32(pid.Groups[1].Value, 16));
    }

    /// <summary>
    /// A ternary chain where the first match wins, so order matters wherever a prefix test covers a
    /// longer Id. For example, "kzzi-k75v2-24g" and "kzzi-k75v2-glw" must come before
    /// StartsWith("kzzi-k75"), and the verified "nano68pro-arb" test must come before the general
    /// one. Several branches append live status (OfficialSeen, Issue), so the text is rebuilt on
    /// every read and is never cached. Id must not be null, because the first test calls
    /// Id.StartsWith. Null means no hint.
    /// </summary>
    public string UnplugHint =>
        Id.StartsWith("welnora-f75v2") || Id.StartsWith("welnora-f75he") || Id == "welnora-f75max" ? "只支持插线；先关闭官方驱动；按同族资料接入，未实机。"
        : Id == "machenike-gk80-rgb" ? "按同族资料接入，未实机；灯位不对可在 Peldera 里校准。停止后可能保留最后一帧，自动恢复尚未确认"
        : Id == "by-010c-0031" || Id == "langtu-lt95pro-sonix" ? "按同族资料接入，未实机；灯位不对可在 Peldera 里校准"
        : Id.StartsWith("logi-tuner-") ? "实验适配，仅 USB 有线主键 RGB；先退出 G HUB/LGS。只提供 ANSI 主键模板；宏键、Logo、媒体指示灯、ISO/JIS 未适配。灯位待实机；停止回白光，重新连接回到键盘自己的灯效。"
        : Id.StartsWith("keychron-tuner-") ? "实验适配，仅 USB 有线 RGB 主键；未映射的附加灯不参与灯效。需要支持 Launcher 逐键 RGB 的固件。请先关闭 Launcher/原厂软件。灯位和停止恢复待实机验证；旧固件握手不通过时不会推色。"
        : Id.StartsWith("tuner-") ? "实验适配：先退出原厂灯光软件；灯位和恢复仍待实机验证。停止后若停在最后的颜色，请重新连接设备。"
        : Id == "kuro-k89pro" ? KuroK89.Hint
        : Id == "xinmeng-m87" ? "仅支持有线连接；先退出新盟驱动。已按官方灯表适配，完整灯位与关机恢复仍待复测。"
        : Id == "dareu-a68" ? "A68 有线实验适配；先退出达尔优网页驱动及 DareuAutoService。固件须报告实时帧与 5×15 灯矩阵，才会发主键颜色；读到原灯效时，停止后原样恢复。磁轴参数不更改，实物效果待测。"
        : Id == "msi-forge-gk600" ? "GK600 有线实验适配，83 个主键灯；先退出微星驱动和网页测试页。屏幕、接收器及联名版未接入，停止恢复与断电结果仍需实机验证。"
        : Id == "zuohe-zh980-sonix" ? "ZH980 实验测试：仅有线，先退出原厂驱动及网页测试页；每次短测约 10 秒。会闪或打字异常立即停止；停止不保证恢复原灯效。"
        : Eweadn.HubHint(Id) is { } hubHint ? hubHint
        : Id.StartsWith("atk-z87") ? "只支持插线；用前先退出 ATK HUB" + (EvModes.OfficialSeen is { } z87Seen ? "。刚才检测到在运行：" + z87Seen : "")
        : Id == "dk108" ? "只支持插线；用前先关掉官方驱动"
        : Id.StartsWith("eweadn-m98-") ? "仅支持 USB 有线；先退出 E HUB；按同族资料接入,未实机;灯位不对可在 Peldera 里校准；屏幕、接收器和蓝牙暂不支持"
        : Id == "x87v2" ? "只支持插线（拨到有线档）；先关掉前行者网页驱动；2.4G 接收器 / 蓝牙不支持；方向键上方侧灯条不归 Peldera 控制；灯位不对请用校准"
        : Id.StartsWith("vgn-flash68") ? "只支持插线；用前先关掉 VGN 驱动（V HUB）"
        : EvModes.Of(Id) != null ? "用之前先退出官方驱动 / ATK HUB(任务管理器里也别有 game-power-service.exe、AudioRecord.exe),不然两边抢着写灯会闪" + (EvModes.OfficialSeen is { } evSeen ? "。刚才检测到在运行：" + evSeen : "")
        : Id == "fl-air108" ? "只支持插线（B 版）；用前先完全退出腹灵驱动（包括托盘图标）"
        : Id == "epomaker-glow75" ? "仅有线；请关闭官方网页驱动；灯箱、屏幕和无线接收器暂不支持；灯位不对请用校准"
        : Id == "ganss-gs3108t-pro" || Id == "ganss-gs3104t-pro" || Id == "ganss-gs3075t" ? "只支持插线（拨到有线档）；先关掉高斯网页驱动（ganss.driveall.cn）；2.4G 接收器不支持；灯位不对请用校准"
        : Id == "ajazz-ak980" ? "只支持插线；先退出黑爵驱动；灯位不对请用校准"
        : Id == "jamesdonkey-rs2r" ? "只支持插线（拨到有线档）；先完全退出贱驴驱动（托盘图标也要退出）；2.4G 接收器不支持；灯位不对请用校准"
        : Id == "rxstorm-rx870" ? "只支持插线（拨到有线档）；先完全退出 RX-STORM 官方驱动（托盘图标也要退出）；2.4G / 蓝牙不支持；灯位不对请用校准"
        : Id == "xuanpai-pd100m" ? "只支持插线（拨到有线档）；先退出玄派 MetaHub 驱动；2.4G 接收器不支持；灯位不对请用校准"
        : Id == "langtu-t88" ? "只支持插线（拨到有线档）；先关掉狼途驱动（托盘 LANGTU 也要退出）；2.4G / 蓝牙不支持；拔插后回到键盘自己的灯效；灯位不对请用校准"
        : Id.StartsWith("langtu-t87") ? "只支持插线（拨到有线档）；先退出狼途驱动（托盘里的 LANGTU 和 Music.exe 也要关），网页驱动页面也关掉；2.4G / 蓝牙不支持；背后灯箱不归 Peldera 控制；灯位不对请用校准"
        : Id == "ajazz-mk87" ? "只支持插线（拨到有线档）；先关掉黑爵网页驱动（ajazz.driveall.cn）；屏幕、侧灯、2.4G / 蓝牙不支持；灯位不对请用校准"
        : Id == "magpower-flash80" ? "只支持插线（拨到有线档）；先关掉官方驱动；屏幕、2.4G / 蓝牙不支持；灯位借的是 87 键表，不对请用校准"
        : Id == "vter-galaxy100" ? "只支持插线（拨到有线档）；先完全退出 VTER 驱动（VTER Driver，托盘图标也要退）；2.4G 接收器 / 蓝牙不支持；灯位不对请用校准"
        : Id == "kzzi-i75" ? "i75 有线测试支持；先退出珂芝驱动。仅接入已确认的硬件与固件批次，拔线前先停止灯效。"
        : Id == "mchose-k87s-rx" ? "K87S 2.4G 测试支持；先退出 M HUB。仅控制按键灯，停止恢复及真正断电仍待实机确认。"
        : Id == "leobog-amg65-sonix" ? "仅支持有线连接；先退出 LEOBOG 驱动。新版临时灯光通道测试；屏幕和点阵暂不控制，停止恢复与断电结果待验证。"
        : Id == "machenike-kt84" ? "仅支持有线连接；先退出机械师驱动。按官方灯表接入测试，停止后的恢复与断电效果仍待实机确认。"
        : Id == "langtu-lt104" ? "只支持插线（拨到有线档）；先退出狼途驱动；单模有线版（1A2C:8780）不支持；灯位不对请用校准"
        : Id == IlovbeeB75Pro.Pro.Tag ? "只支持插线（拨到有线档）；用前先完全退出 iLovbee Hub 驱动和 drive.ilovbee.com 网页；2.4G 接收器 / 蓝牙不支持；灯位不对请用校准"
        : Id == VkRx.Max.Tag || Id == VkRx.Std.Tag ? "2.4G 接收器（测试）：用前先完全退出 Valkyrie 驱动和 vkhub 网页，键盘拨到 2.4G 档；比插线慢（每秒最多 16 帧），打字卡就插线；推灯时键盘自带的指示灯不工作，大写 / 数字锁定改看 Caps / NumLock 键帽灯变白"
        : Id.StartsWith("valkyrie-") ? "只支持插线；用前先完全退出瓦尔基里驱动（Valkyrie Driver）和 vkhub 网页；灯位不对请用校准"
        : Id == WeikavRx.Vega108.BoardId ? WeikavRx.Vega108.Hint + (WeikavRx.Vega108.Issue is { } vegaIssue ? "。现在：" + vegaIssue : "")
        : Id == WeikavRx.Nut75.BoardId ? WeikavRx.Nut75.Hint + (WeikavRx.Nut75.Issue is { } nutIssue ? "。现在：" + nutIssue : "")
        : Id == "hexgears-mx68v2" ? "只支持插线；先关掉黑峡谷官方驱动；开始推灯时会把键盘灯效模式切到「驱动控制」(写一次)，停止 / 退出 Peldera 时自动改回原来的模式" + (HexMx68.Issue is { } hexIssue ? "。现在：" + hexIssue : "")
        : Id == "aurora65sl" ? "只支持插线；先关掉星闪官方驱动网页；灯效要先在官方驱动里切成『自定义』" + (Spark1.Issue is { } sparkIssue ? "。现在：" + sparkIssue : "")
        : Id == "readson-hw108" ? "只支持插线（拨到有线档）；先关掉赤暴官方驱动"
        : Id == "yjx-f68" ? "只支持插线；先关掉键盘自带的驱动；灯位还没有资料，第一次用请先在 Peldera 里做一次『校准灯位』；停止后键盘自己回原来的灯效"
        : Id == "sama-sm68" ? "只支持插线（拨到有线档）；先关掉 ZA68 / SM68 官方驱动；2.4G / 蓝牙不支持；侧灯条和旋钮不归 Peldera 控制；灯位不对请用校准"
        : Id.StartsWith("rk-k99") ? "支持 GLW 版有线及 2.4G（无线为测试）；先退出 RK 桌面及网页驱动"
        : Id == "nuphy-air60he" ? "有线专项测试，支持原厂固件 V120 的 61 个按键灯。先关闭 NuPhy 网页驱动并调高键盘亮度。"
        : NuPhyHe.Is(Id) ? "只支持插线；先关掉 NuPhy 网页驱动（drive.nuphy.io）和 NuPhyIO；先把键盘背光打开、亮度调高（灯效颜色会跟着键盘亮度变暗）；停止后约 3 秒自动回到原来的灯效"
        : Id.StartsWith("nano68pro-arb") && !Nano68ProArb.Verified.Any(v => Id == Nano68ProArb.TagOf(v)) ? "只支持有线；先退出 FGG HUB。测试接入，按 NANO68 Pro 同族经验适配，没有实机验证；键盘不回实时口就不发任何颜色。灯箱尚未支持；停止后等待恢复原灯效"
        : Id.StartsWith("nano68pro-arb") ? "只支持此批有线；先退出 FGG HUB。主键灯已通过测试页，灯箱尚未支持；停止后等待恢复原灯效"
        : Id == "kzzi-k75v2-24g" ? "测试接入，未实机验证；普通 K75 V2 2.4G 完整 PSD 0300000003a2 才接入。无线帧率较低，适合慢变化灯效；先退出 KZZI HUB，停止后等待回板载，灯位或颜色不对可校准。"
        : Id == "kzzi-k75v2-glw" ? "只支持插线（拨到有线档）；先关闭珂芝网页驱动和 KZZI HUB；这是 19F5:A02D 的 GLW 批；按 K98 V2 GLW 同族接入，未实机；灯位不对可在 Peldera 里校准"
        : Id == "kzzi-k75v2-glw-24g" ? "2.4G 测试版：插上 K75 V2 GLW 的接收器并拨到 2.4G 档；先关闭珂芝网页驱动和 KZZI HUB；无线帧率比有线低，闲置 2 分钟自动停发让键盘休眠；灯位不对可在 Peldera 里校准"
        : Id == "kzzi-k98v2-glw" ? "只支持插线（拨到有线档）；先关掉珂芝网页驱动（kzzi.keybord.net.cn）和 KZZI HUB；这是 19F5:A01B 的 GLW 批（258A 批的 K98 V2 走另一块）；旋钮不归 Peldera 控制；停止后键盘自己回原来的灯效；灯位不对请用校准"
        : Id == "nuphy-air75v3" ? "实验适配，仅 ANSI 有线版；需 NuPhyIO 固件 1.0.16.6 或更新；关闭官方驱动后使用；按键和旋钮灯可控，侧灯不接管；停止后恢复原灯效，待实机验证"
        : Id == NuPhyIo.Air65V3.Id ? "只支持插线（蓝牙 / 2.4G 接收器不支持）；先关掉 NuPhy 网页驱动（drive.nuphy.io）和 NuPhyIO；需要固件 1.0.5.6 或更新；开始时键盘切到逐键自定义灯效，停止后切回原来的灯效；两侧灯条不归 Peldera 控制"
        : NuPhyIo.Is(Id) ? "只支持插线；先关掉 NuPhy 网页驱动（drive.nuphy.io）和 NuPhyIO；开始时键盘切到逐键自定义灯效，停止后切回原来的灯效；顶上灯条不归 Peldera 控制"
        : Id.StartsWith("fl-alpha75he") ? "只支持插线；先关掉腹灵网页驱动。停止后如果灯停住不动，按 Fn 切一下灯效或拔插 USB"
        : Id == "ex60" ? "EX60 使用独占灯控接口。使用原厂网页前请先停止 Peldera 灯效。"
        : Id == Ex60.Locus61Pro.Id ? "只支持插线；用前先关掉 MEETKB HUB 网页驱动（hub.meetkb.com）。测试版：上下灯位方向待实测，键位不对请用校准；22 颗氛围灯 Peldera 不控制（保持原来的颜色）；板载灯效是 13 号时进不了软件控灯（不亮），换一个板载灯效再试"
        : Id == "cherry-mx20s" || Id == "cherry-mx30s" ? "只支持插线；用前先退出 CHERRY Utility"
        : Id == "atk-yogo75pro" ? "YOGO75 Pro 有线测试支持。先在 ATK HUB 选择音乐律动，再退出驱动。停止时会尝试恢复原厂灯效，再次播放前可能需要重新选择音乐律动。点阵屏和无线暂不支持。"
        : Id == "atk-rs6plus" ? "只支持插线（拨到有线档）；先关掉 ATK HUB 网页驱动（hub.atkgear.com）的页面；固件低于 1.00 不亮灯；灯位不对请用校准"
        : Id == "atk-rs6" ? "只支持插线（拨到有线档）；先关掉 ATK HUB 网页驱动（hub.atkgear.com）的页面；固件低于 1.50 不亮灯；灯位不对请用校准"
        : Id == "atk-rs8air" ? "仅有线；先退出 ATK HUB；需要 2.00 或更新固件；灯位不对请用校准"
        : Id == "atk-rs6air" ? "只支持插线（拨到有线档）；先关掉 ATK HUB 网页驱动（hub.atkgear.com）的页面；固件低于 1.00 不亮灯；灯位不对请用校准"
        : Id == "atk-rs6v2" ? "只支持插线（拨到有线档）；先关掉 ATK HUB 网页驱动（hub.atkgear.com）的页面；Ins / Del 和上下两层灯不对请用校准"
        : Id == "atk-fuzzy63v2" ? "只支持插线；先关掉 ATK HUB 网页驱动（hub.atkgear.com）的页面；固件低于 1.00 不亮灯；灯位不对请用校准"
        : Id == "hex80" ? "先关掉 ATK HUB 网页驱动（hub.atkgear.com），插线使用"
        : Id == "alienware-aw510k" ? "只支持插线；用前先退出 Alienware Command Center（AWCC）。停止后键盘停在最后一帧，拔插 USB 回到原灯效"
        : Id == "razer-v3pro-tkl" || RazerKb.Models.Any(m => m.Id == Id) ? RazerKb.HintFor(Id)
        : Id == "asus-falchion75he" ? "只支持插线；先彻底退出 Armoury Crate（任务管理器里也不要有 LightingService）、关掉 Gear Link 网页。开始控灯时键盘进「软件控灯模式」（只在内存里），停止 / 闲置暂停 / 退出 Peldera 时自动退出、回到原来的灯效"
        : Id == "asus-tx75" ? "只支持插线；先关掉 Gear Link 网页、退出 Armoury Crate。开始控灯时键盘会进「软件控灯模式」，停止 / 闲置暂停 / 退出 Peldera 时自动退出、回到原来的灯效（进、出各存一次设置，和官方软件控灯一样）"
        : AsusKb.Is(Id) ? AsusKb.HintFor(Id)
        : Id == "lingbao-k98pro" ? "只支持插线，2.4G 接收器不支持；先退出凌豹驱动；颜色顺序或灯位不对的话请用校准；拔线前先点「停止」，避免键盘卡住"
        : Id == "nexus61aura" || Id == "nexus61x" ? NexusBackground.Hint
        : Id == "gravastar-k98" ? "只支持插线（拨到有线档），2.4G / 蓝牙不支持；先关掉重力星球网页驱动（support.gravastar.com/1khub）；屏幕和旋钮 Peldera 不控制；灯位不对请用校准；拔线前先点「停止」，避免键盘卡住"
        : Id.StartsWith("corsair-") ? "只支持插线；先完全退出 iCUE（Windows 还要停掉 Corsair Service 服务），不然会抢灯闪烁。测试版，灯位不对的话请用校准"
        : Id == "rk-r87s" || Id == "rk-r87" || Id == "rk98" || Id.StartsWith("rk98-") ? "只支持插线，2.4G / 蓝牙不支持；先退出 RK 驱动（桌面版和网页版都关）"
        : Id == "rk-r87pro-rf" ? "只支持插线，2.4G / 蓝牙不支持；先退出 RK 驱动（桌面版和网页版都关）；拔线前先点「停止」"
        : Id == "mchose-g98v3" || Id == "mchose-g98v3rx" ? "支持插线和 2.4G 接收器（线和接收器都插着时只推有线），蓝牙不支持；先关掉迈从 M HUB 网页驱动；灯位不对请用校准"
        : Id == Qhw.K87V3.Tag || Id == Qhw.K87V3.RxTag ? "支持插线和 2.4G 接收器（线和接收器都插着时只推有线），蓝牙不支持；先关掉迈从 M HUB 网页驱动；环绕灯 / 指示灯 Peldera 控制不了；灯位不对请用校准"
        : Id == Qhw.G87V3.Tag || Id == Qhw.G87V3.RxTag ? "支持插线和 2.4G 接收器（线和接收器都插着时只推有线），蓝牙不支持；先关掉迈从 M HUB 网页驱动；滚轮旁的指示灯 Peldera 控制不了；灯位不对请用校准"
        : Id == "mchose-g98" || Id == "mchose-g98pro" || Id == "mchose-g98v2" ? "只支持插线，2.4G / 蓝牙不支持；先关掉迈从 M HUB 网页驱动；拔线前先点「停止」，避免键盘卡住"
        : Id == "inphic-k87pro" || Id == "inphic-k87" ? "只支持插线（拨到有线档）；先完全退出英菲克驱动；2.4G 接收器 / 蓝牙不支持；灯带 Peldera 不控制；灯位不对请用校准；拔线前先点「停止」，避免键盘卡住"
        : Id == "ausdom-h87plus" ? "只支持插线（拨到有线档）；先完全退出阿斯盾 H HUB / AHUB 驱动；2.4G 接收器 / 蓝牙不支持；键盘固件收包慢，灯效约 11 帧/秒；灯位不对请用校准；拔线前先点「停止」，避免键盘卡住"
        : Id is "geekzb-story65" or "geekzb-taste65" ? "只支持插线（拨到有线档）；先完全退出 GEEKZB Keyboard 驱动；2.4G 接收器 / 蓝牙不支持；灯位不对请用校准；拔线前先点「停止」，避免键盘卡住"
        : Id == "welnora-f99max" ? "只支持插线（拨到有线档），2.4G / 蓝牙不支持；先完全退出 WELNORA F99MAX 驱动；屏幕和旋钮 Peldera 不控制；灯位不对请用校准"
        : Id.StartsWith("kzzi-k75") ? "只支持插线（拨到有线档），2.4G / 蓝牙不支持；先完全退出 KZZI HUB（托盘图标也要退出）；灯位或颜色不对请用校准；拔线前先点「停止」，避免键盘卡住"
        : Id == "welnora-f99pro" ? "只支持插线（拨到有线档）；先完全退出 WELNORA F99 驱动（OemDrv.exe）；2.4G 接收器 / 蓝牙不支持；灯位不对请用校准；拔线前先点「停止」，避免键盘卡住"
        : Id == "hp-gt75" ? "只支持插线（拨到有线档）；先完全退出 HP 驱动（网页版和电脑版都关）；2.4G 接收器 / 蓝牙不支持；旋钮灯 Peldera 不控制；灯位不对请用校准；拔线前先点「停止」，避免键盘卡住"
        : Id == "hp-gt98" || Id == "hp-gt87" ? "测试版，还没在真机上推过颜色；只支持插线（拨到有线档）；先完全退出 HP 驱动（网页版和电脑版都关）；2.4G 接收器 / 蓝牙不支持；旋钮灯 Peldera 不控制；打字变慢请点「停止」并反馈；灯位不对请用校准；拔线前先点「停止」，避免键盘卡住"
        : Id == "leobog-amg65" ? "测试版，还没在真机上推过颜色；只支持插线（拨到有线档），2.4G / 蓝牙不支持；先完全退出 LEOBOG 驱动；屏幕、点阵和旋钮 Peldera 不控制；灯位不对请用校准"
        : Id == "mchose-g75pro" ? "只支持插线（拨到有线档）；先关掉迈从 M HUB 网页驱动；2.4G 接收器 / 蓝牙不支持；灯位不对请用校准；拔线前先点「停止」，避免键盘卡住"
        : Id == "welnora-f108" ? "只支持插线（拨到有线档）；先完全退出 WELNORA F108 驱动；2.4G 接收器 / 蓝牙不支持；灯位不对请用校准；拔线前先点「停止」，避免键盘卡住"
        : Id == "rk-t75" ? "只支持插线，2.4G / 蓝牙不支持；先退出 RK 驱动；拔线前先点「停止」"
        : Id == "vgn-v98pro-v3" || Id == "vgn-v98pro-v3b" ? "只支持插线，2.4G 不支持；先关掉 VGN V HUB 网页 / 桌面驱动；空格下面那颗灯是键盘单独的装饰灯（不在逐键灯里），Peldera 控制不了，要关或换颜色请用 VGN 驱动"
        : Id == "welnora-s75pro" ? "只支持插线（拨到有线档、用 USB 线连接），2.4G / 蓝牙不支持；先完全退出 WELNORA S75Pro 驱动；屏幕和旋钮 Peldera 不控制；灯位不对请用校准"
        : Id == "welnora-f108pro" ? "只支持插线（拨到有线档、用 USB 线连接），2.4G / 蓝牙不支持；先完全退出 WELNORA F108Pro 驱动；屏幕和旋钮 Peldera 不控制；灯位不对请用校准"
        : Id == "welnora-l99" ? "只支持插线（拨到有线档、用 USB 线连接），2.4G / 蓝牙不支持；先完全退出 WELNORA L99 驱动；屏幕 Peldera 不控制；灯位不对请用校准"
        : Id == "welnora-s98pro" ? "只支持插线（拨到有线档、用 USB 线连接），2.4G / 蓝牙不支持；先完全退出 WELNORA S98Pro 驱动；屏幕和旋钮 Peldera 不控制；灯位不对请用校准"
        : Id == "vgn-v87-v2" ? "只支持插线，2.4G 接收器不支持；先关掉 VGN V HUB 网页 / 桌面驱动；颜色顺序或灯位不对的话请用校准；装饰灯 / Logo 灯 Peldera 控制不了"
        : Id.StartsWith("mchose-z75") ? "只支持插线，2.4G / 蓝牙不支持；先关掉迈从 M HUB 网页驱动；拔线前先点「停止」，避免键盘卡住"
        : KeyverseSt63.Model(Id) is { } st63 ? st63.Hint
        : Id == "gts68" || Id == "gts68pro" ? "只支持插线；两侧侧灯不归 Peldera 控制；停止或退出 Peldera 后键盘自动恢复原来的灯效"
        : Age80.Is(Id) ? "有线和 2.4G 都可以，蓝牙不支持；先关掉其它控灯软件；2.4G 要先打开键盘再开始播放；停止或退出 Peldera 后键盘自动恢复原来的灯效"
        : Id == "dareu-cool98" ? "只支持 USB 线连接（2.4G 接收器、蓝牙不支持）；先关掉达尔优网页驱动（driver.dareu.com）并退出 DareuAutoService；停止 / 闲置暂停 / 退出 Peldera 时会把原来的灯效原样写回一次；灯位不对请用校准"
        : DareuEk87.Is(Id) ? "测试版，只支持 USB 线连接（三模版拨到有线档；2.4G 接收器、蓝牙不支持）；先关掉达尔优网页驱动（driver.dareu.com）并退出 DareuAutoService；官方没给这把开逐键灯光，键盘回答不支持时 Peldera 只读不发颜色；停止 / 闲置暂停 / 退出 Peldera 时会把原来的灯效原样写回一次；灯位是借同款 87 键的排布推出来的、没实测，不对请用校准"
        : LampArrayKb.Is(Id) ? LampArrayKb.Hint
        : VialRgbGeneric.Is(Id) ? "测试版：VialRGB 通用接入（灯位和键位从键盘固件自动读取）；只支持插线；先关掉 Vial / VIA 网页；停止后恢复键盘原来的灯效；未实机验证，灯位不对请用校准"
        : EvisionV2Generic.HintFor(Id) is { } evisionHint ? evisionHint
        : LenovoLegionOld.HintFor(Id) is { } legionOldHint ? legionOldHint
        : Id == "lenovo-legion-c197" ? "实验版：只支持 Windows，只控键盘区（灯条 / Logo / 出风口不动）；先退出联想 Vantage / Legion Zone / LLT / OpenRGB 的灯光同步；停止后交还键盘自己的灯效；ISO / 日文键盘或灯位不对请用校准"
        : RazerLegacy.HintFor(Id) is { } razerLegacyHint ? razerLegacyHint
        : RogLaptop.IsId(Id) ? RogLaptop.Hint
        : Id == "msi-sse-laptop" ? "先退出 SteelSeries GG 和 MSI Center(Mystic Light)；只支持带赛睿逐键 RGB 的微星笔记本(如泰坦 18 Pro 锐龙版 / Raider A18 HX)；停止后键盘停在最后的颜色，重开 MSI Center 或重启恢复"
        : Id == "legion-spectrum" ? "测试版：只支持逐键 RGB（Spectrum）的拯救者；先在 Legion Zone / 联想 Vantage / LLT 的灯光里把当前配置的灯效设成「屏幕同步 / Aurora Sync」，再关掉它们自己的同步；4 区 RGB / 单色背光的机型不支持；停止后交还键盘自己的灯效"
        : Id == "lenovo-legion7-2021" ? "测试版：只支持 Windows，只控键盘区（Logo / 出风口 / 底灯不动）；先退出 Corsair iCUE、联想 Vantage / Legion Zone 的灯光同步；停止后灯停在最后一帧，重开官方软件的灯效或重启电脑恢复；灯位不对请用校准"
        : AlienwareLaptop.Is(Id) ? "测试版：只支持外星人 / 戴尔 G 系列逐键 RGB 键盘的机型（4 区款不支持）；先在 AWCC（Alienware Command Center）灯光里把效果设成静态并关掉游戏 / 主题联动，还在抢就退出 AWCC；灯过一会儿自己熄灭、按一下键又亮，是 BIOS 的键盘背光超时（开机按 F2 →「Keyboard」→「Keyboard Backlight Timeout on AC / on Battery」，默认 1 分钟，改成「Never」或最长）；AWCC 的低 / 中 / 高是亮度，不管超时；灯带 / Logo / 电源键不归 Peldera；停止后键盘停在最后一帧，重开 AWCC 或重启恢复"
        : SteelSeriesKb.Is(Id) ? SteelSeriesKb.HintFor(Id)
        : Id == "ite8291-600b" ? Ite8291.Hint
        : Id == "gk104pro" ? "只支持插线（三模版拨到有线档）；先完全退出 GK6X 驱动（托盘图标也退掉）；停止或退出 Peldera 后键盘回到原来的灯效" + (Gk6x.Issue is { } gk6xIssue ? "。现在：" + gk6xIssue : "")
        : Id == Gk6x.Gk96.Tag ? "测试版，尚未实机验证；仅支持有线 GK96S Lite（ModelID 656801853 / FWID 0x94217610）；先完全退出小呆虫 GK6X 驱动；灯位不对可校准；停止或退出 Peldera 后回到原来的灯效" + (Gk6x.Gk96.Issue is { } gk96Issue ? "。现在：" + gk96Issue : "")
        : Id == Gk6x.Gk87.Tag ? "测试版，还没在真机上推过颜色；只支持插线（三模版拨到有线档）；先完全退出 GK6X 驱动（托盘图标也退掉）；只开放 GK87 RGB（FWID 0x84222510）；灯位不对请用校准；停止或退出 Peldera 后键盘回到原来的灯效" + (Gk6x.Gk87.Issue is { } gk87Issue ? "。现在：" + gk87Issue : "")
        : Id.StartsWith("smart875via") ? "只支持整板单色：只支持插线（CABLE 档）；大部分逐键灯效会变成整板一个颜色，音乐律动只会整板明暗变色"
        : Id == "pmo-p75" ? "只支持插线；用前先关掉 PMO 网页驱动。停止后如果灯没回原样，拔插一次 USB 线即可"
        : Id == "pmo-wave75" ? "只支持插线（2.4G / 蓝牙不支持）；用前先关掉 PMO 网页驱动 / VIA 网页；VIA 版固件不支持。灯位不对请用校准"
        : Id == "feker-c75" ? "只支持插线（2.4G / 蓝牙不支持）；用前先关掉 FEKER 网页驱动 / 客户端。停止后键盘会自己换成流光灯效（固件这样做，不存进键盘），拔插一次 USB 线就回原灯效。灯位不对请用校准"
        : Id == "vter-galaxy100v2" ? "只支持插线（2.4G 接收器 / 蓝牙不支持）；用前先关掉 VTER 网页驱动（vter.rdmctmzt.com）；停止后如果灯没回原样，拔插一次 USB 线即可；灯位不对请用校准"
        : Id == "wobkey-rainy75v2" ? "插线用（2.4G 接收器请用「雨75 V2 · 2.4G · 测试」）；先关掉 WOBHub 网页驱动（wobwxe.com 所有标签页）；旋钮 / 屏幕 / 矩阵灯不控制；灯位不对请用校准"
        : WobLab.Models.Any(x => x.Tag == Id) ? "只支持插线；先关掉 WOB 网页驱动（wobwxe.com 所有标签页）；停止后会把原来的灯光写回去；灯位不对请用校准"
        : Id == "mr-moon75" ? "只支持插线；先关掉官方驱动；停止时会把你原来的灯光设置写回键盘（和官方驱动一样）。"
        : Id == "wobkey-rainy75v2-24g" ? (RainyV2Rx.Issue is { } rainyIssue ? rainyIssue + "；" : "") + "插原装 2.4G 接收器、键盘拨到 2.4G 档（拔掉数据线；线和接收器都插着时只推有线）；先关掉 WOBHub 网页驱动（wobwxe.com 所有标签页）；无线帧率可能比有线低；旋钮 / 屏幕 / 矩阵灯不控制；测试版，灯位不对请用校准"
        : Id.StartsWith("mad68he-legacy-") ? Mad60He.Mad68.Hint
        : Id.StartsWith("nano68-ll-") ? Mad60He.Nano68Ll.Hint
        : Id.StartsWith("mad60he") ? Mad60He.Hint
        : Id == Mad60He.Rs7V1.Id ? Mad60He.Rs7V1.Hint
        : Id == "imk60" ? "只支持插线；先关掉 Vial / 网页驱动"
        : Id == "blockboy-fk680prov2" ? "只支持插线；需要先刷 Peldera 固件（固件和刷机说明在 Peldera 群文件，或找作者要），原厂固件不支持实时灯效；刷之前先关掉 VIA 网页" + (BlockboyFK680.Issue is { } blockboyIssue ? "。现在：" + blockboyIssue : "")
        : Id == "ikbc-108s" ? "只支持插线（有线档）；用前先关掉 ikbc 网页驱动页面" + (Ikbc108.Issue is { } ikbcIssue ? "。现在：" + ikbcIssue : "")
        : Id == "lenovo-gk10-80" ? "只支持插线（有线档），2.4G 接收器不支持；用前先退出联想极光（Lenovo Aurora）软件"
        : Id == "langtu-t98-24g" ? "2.4G首次使用请选择已配对的狼途T98；插线时优先有线。先退出狼途驱动；蓝牙不支持。"
        : Id == "langtu-t98" ? "只支持插线（拨到有线档），2.4G 接收器 / 蓝牙不支持；用前先退出狼途驱动（含网页驱动）；灯位不对请用校准"
        : Id.StartsWith("ausdom-hola87") ? "只支持插线（有线档），2.4G 接收器不支持；用前先退出阿斯盾驱动"
        : Id == "ticktype-dp104-lm" ? "只认刷了 Peldera 测试固件的 DP104；原厂固件 Peldera 不发任何灯光命令。灯位按网页测试页导出的映射为准；不对用校准"
        : Id == "ticktype-evo75-lm" ? "需兼容的 E75L 实验固件；v2/r2 或 v3/r3 + ST1 显示灯条分区。25 个装饰灯逻辑地址，实体灯珠数、方向及邻键位置待实机确认；REV_0017 基底缺失"
        : Id == "dareu-cool68v2" ? "只支持插线；用前先关掉达尔优 UniHub 网页驱动。测试版，灯位不对用「校准」"
        : Id == "hero68he" || Id == "hero68xs" || Id == "hero84he" ? "只支持插线；用前先关掉狼蛛官方驱动"
        : Id == "hero99he" ? "只支持插线；用前先关掉狼蛛官方驱动。测试版，灯位不对用「校准」"
        : Id == "aurora75pp" ? "只支持插线；用前先关掉 IPI 官方驱动 / 网页驱动的页面"
        : Id == "aurora75pro" ? "只支持插线；用前先关掉 IPI 官方驱动 / 网页驱动的页面。侧面灯条不控制"
        : Id.StartsWith(VgnV98v4.K8.Tag) ? "只支持插线，2.4G / 蓝牙不支持；用前先关掉 VGN V HUB 网页驱动和桌面驱动。7×7 点阵屏不控制"
        : unplugHintIds.Contains(Id) ? "三模键盘拔线前先点「停止」，避免键盘卡住"
        : null;

    /// <summary>
    /// Cached on first read. A layout from SpaceSegments for this Id wins, then RenderGeometry, and
    /// CalKeys is the fallback. All three sources are built from CalKeys, so calibration happens
    /// first.
    /// </summary>
    public KeySlot[] RenderKeys => renderKeys ??= SpaceSegments.For(Id)?.Render(CalKeys) ?? RenderGeometry?.Invoke(CalKeys) ?? CalKeys;

    /// <summary>
    /// Computed on first read and then kept, so calibration is applied to this Board once. Changes
    /// to calibration after that do not reach CalKeys on this instance. RenderKeys and the side
    /// sampler in CalLink both build on this result.
    /// </summary>
    public KeySlot[] CalKeys
    {
        get
        {
            if (calKeys is { }) return calKeys;
            KeySlot[] m;
            // kuro-k89pro takes its key list from the playback side and bypasses Calibration.Apply
            // and KeyFit entirely.
            if (Id == "kuro-k89pro")
            {
                m = KuroK89.PlaybackKeys();
            }
            else
            {
                // LampArray boards have their calibrated keys passed through Relayout together
                // with the original Keys. All other boards use the calibrated array as is.
                KeySlot[] keys = LampArrayKb.Is(Id) ? LampArrayKb.Relayout(Keys, Calibration.Apply(Id, Keys)) : Calibration.Apply(Id, Keys);
                m = KeyFit.Carry(keys, Keys);
            }
            return calKeys = m;
        }
    }

    /// <summary>
    /// Treats two boards as the same keyboard when they are the same instance, or share Id, or
    /// share P. Because of the P test, K99 and K99Wired ("lights.") match, and so do Cmk87 and
    /// Cmk87Mac. o must not be null.
    /// </summary>
    public bool SameKeyboard(Board o)
    {
        if (o == this || (Id != null && Id == o.Id) || (P != null && P == o.P)) return true;
        // Beyond that, the DeviceTag must match exactly, ignoring case. An empty DeviceTag on this
        // board never matches here.
        if (string.IsNullOrEmpty(DeviceTag) || !string.Equals(DeviceTag, o.DeviceTag, StringComparison.OrdinalIgnoreCase)) return false;
        // If either side has no Pids, an equal DeviceTag is enough. Every board tagged
        // "VID_05AC&PID_024F" without Pids therefore counts as the same keyboard as the others
        // with that tag. Edge63Board and Rs7V2Board share "VID_373B&PID_1" and match only when
        // their Pids overlap.
        if (Pids is null || o.Pids is null) return true;
        return Pids.Intersect(o.Pids).Any();
    }

    // 测试灯光用的链路：侧灯 / 灯条采样挂到链路上，再套灯位校准。
    public IFrameLink CalLink()
    {
        // kuro-k89pro returns its playback link directly. It skips MakeLink, the side and strip
        // setup, and the calibration wrapper.
        if (Id == "kuro-k89pro") return KuroK89.PlaybackLink();
        IFrameLink link = MakeLink();
        // For ace68gt, ace75 and mchose-gt75 with a non-empty extra map, MakeLink wraps the
        // K99Link in an ExtraLink. The side sampler must attach to the inner K99Link, or the check
        // below would fail and the side bar would get nothing.
        IFrameLink sideHost = link is ExtraLink extra ? extra.Inner : link;
        // A side bar is attached only when the host link is a K99Link. A Side set on a board with
        // any other link type is ignored here.
        if (Side != null && sideHost is K99Link k99)
        {
            // Tuned() is read once per link, and both the sampler and the Active check capture
            // that same sb and p. Because the sampler is built from CalKeys, side sampling follows
            // the calibrated key positions.
            SideBar sb = Side.Tuned();
            string p = P;
            k99.Side = (new SideSampler(sb, CalKeys, p), new Func<bool>(() => sb.Active(p)));
            k99.SidePrefix = p;
        }
        // brabenor-made84v2 gets a strip renderer even when its Strips is empty. Every other board
        // gets one only when it declares strips.
        if ((Strips.Length != 0 || Id == "brabenor-made84v2") && link is Centauri80Link centauri)
            centauri.Strips = new HiveStripRender(Strips, P) { KeyLeds = Leds };
        if (Strips.Length != 0 && link is SignalRgbLink signal)
            signal.Strips = new HiveStripRender(Strips, P) { KeyLeds = Leds };
        if (Strips.Length != 0 && link is Air108Link air)
            air.Strips = new HiveStripRender(Strips, P) { KeyLeds = 126 };
        if (Strips.Length != 0 && link is F87V2Link f87v2)
            f87v2.Strips = new HiveStripRender(Strips, P);
        // The calibration wrapper goes on last, so it wraps the link after the side and strip
        // renderers are attached. It receives the raw Keys, not CalKeys.
        return Calibration.Wrap(Id, link, Keys);
    }

    /// <summary>
    /// Calibration.Apply runs inside MakeLink, so each new link picks up the calibration current at
    /// that moment. The PID is printed as four uppercase hex digits, e.g. 0x1 gives "PID_0001".
    /// </summary>
    static Board MakeVgnV98v4(VgnV98v4.Model m, string title) => new()
    {
        Id = m.Tag, Title = title, P = "lights." + m.Tag + ".",
        DeviceTag = $"VID_391D&PID_{m.Pid:X4}",
        Keys = VgnV98v4.Map.Item1, Leds = 104,
        MakeLink = () => new K98ProLink(Calibration.Apply(m.Tag, VgnV98v4.Map.Item1), m.Tag, false, false, false, false, false, m, false, false, false),
        Present = () => VgnV98v4.Present(m),
    };

    /// <summary>
    /// HeartAs is applied to the shared LingbaoK98.Keys before the Board is created. It runs once,
    /// from the static constructor.
    /// </summary>
    static Board MakeLingbaoK98()
    {
        // Index 53 paired with 230. The same call shape is used for AusdomH75 (53) and MxrsScc100
        // (65).
        KeyFit.HeartAs(LingbaoK98.Keys, new Dictionary<int, int> { [53] = 230 });
        return new Board
        {
            Id = "lingbao-k98", Title = "K98 · 101 键", P = "lights.lingbao-k98.",
            DeviceTag = "VID_258A&PID_010C",
            Keys = LingbaoK98.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, LingbaoK98.Keys, "lingbao-k98", null, 40, 0.2, null, null, null, false, 0, 0, false, false, 8, 0, 0),
            Present = LingbaoK98.Present,
        };
    }

    static Board MakeAusdomH75()
    {
        KeyFit.HeartAs(AusdomH75.Keys, new Dictionary<int, int> { [53] = 230 });
        return new Board
        {
            Id = "ausdom-h75", Title = "阿斯盾 H75", P = "lights.ausdom-h75.",
            DeviceTag = "VID_258A&PID_010C",
            Keys = AusdomH75.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, AusdomH75.Keys, "ausdom-h75", null, 40, 0.2, null, null, null, false, 0, 0, false, false, 8, 0, 0),
            Present = AusdomH75.Present,
        };
    }

    static Board MakeMxrsScc100()
    {
        KeyFit.HeartAs(MxrsScc100.Keys, new Dictionary<int, int> { [65] = 230 });
        return new Board
        {
            Id = "mxrskey-scc100", Title = "火星之钥 SCC100", P = "lights.mxrskey-scc100.",
            DeviceTag = "VID_258A&PID_010C",
            Keys = MxrsScc100.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, MxrsScc100.Keys, "mxrskey-scc100", null, 40, 0.2, null, null, null, false, 0, 0, false, false, 8, 0, 0),
            Present = MxrsScc100.Present,
        };
    }

    /// <summary>
    /// Every board reports itself calibratable. Calibration is applied in CalKeys and wrapped
    /// around the link in CalLink.
    /// </summary>
    public bool Calibratable => true;

    /// <summary>
    /// Runs once. Declaration order matters: maps such as Ace75Map and Gt75Map are loaded before
    /// the boards that read them, the factory helpers run before All, and All is built last from
    /// the fields set above.
    /// </summary>
    static Board()
    {
        // The 2.4G board reports present only when the wired K99 is absent, so a keyboard plugged
        // in both ways is driven over the cable. K99 and K99Wired share Keys, Side and P.
        K99 = new Board
        {
            Id = "k99", Title = "K99 V3 · 2.4G", P = "lights.", DeviceTag = "VID_3837&PID_3033",
            Keys = KeyMap.K99,
            MakeLink = () => new K99Link(Gt75Vid, MCHOSE.Pid, MCHOSE.WiredPresent, null, MCHOSE.NotK99, true),
            Present = () => MCHOSE.Present(null, MCHOSE.NotK99) && !MCHOSE.WiredPresent(),
            Side = SideBar.K99Fw(KeyMap.K99),
        };
        // Same keyboard over USB cable, PID 0x2020 on the shared Gt75Vid.
        K99Wired = new Board
        {
            Id = "k99wired", Title = "K99 V3 · 有线", P = "lights.", DeviceTag = "VID_3837&PID_2020",
            Keys = KeyMap.K99,
            MakeLink = () => new K99Link(Gt75Vid, MCHOSE.WiredPid, null, null, null, true),
            Present = MCHOSE.WiredPresent,
            Side = SideBar.K99Fw(KeyMap.K99),
        };
        G813 = new Board
        {
            Id = "g813", Title = "G813", P = "lights.g813.", DeviceTag = "VID_046D&PID_C33F",
            Keys = DeviceBattery.G813.Keys,
            MakeLink = () => new G813Link(DeviceBattery.G813.Pid, null, false, false),
            Present = DeviceBattery.G813.Present,
        };
        // Mix87 and Mix87v1 differ only by VID/PID. Both wrap the K99Link with Mix87Extra and take
        // their keys from Mix87For with their own id.
        Mix87 = new Board
        {
            Id = "mix87", Title = "MIX 87", P = "lights.mix87.", DeviceTag = "VID_3837&PID_300D",
            Keys = KeyMap.Mix87For("mix87"),
            MakeLink = () => new ExtraLink(new K99Link(Gt75Vid, 0x300D, null, null, null, false), KeyMap.Mix87Extra),
            Present = () => HidFind.Present(Gt75Vid, 0x300D),
        };
        Mix87v1 = new Board
        {
            Id = "mix87v1", Title = "MIX 87", P = "lights.mix87v1.", DeviceTag = "VID_41E4&PID_2122",
            Keys = KeyMap.Mix87For("mix87v1"),
            MakeLink = () => new ExtraLink(new K99Link(0x41E4, 0x2122, null, null, null, false), KeyMap.Mix87Extra),
            Present = () => HidFind.Present(0x41E4, 0x2122),
        };
        Cmk87 = new Board
        {
            Id = "cmk87", Title = "CMK87", P = "lights.cmk87.", DeviceTag = "VID_0416&PID_C345",
            Keys = CMK87.Map.Item1, Leds = 132,
            MakeLink = () => new Cmk87Link(0x0416, 0xC345, null, null, null, null, 0),
            Present = () => CMK87.Present(0x0416, 0xC345),
        };
        // "VID_05AC&PID_024F" is shared by many boards in this list, so the board's own Present
        // probe tells them apart, not the tag.
        Cmk87Mac = new Board
        {
            Id = "cmk87mac", Title = "CMK87", P = "lights.cmk87.", DeviceTag = "VID_05AC&PID_024F",
            Keys = CMK87.Map.Item1, Leds = 132,
            MakeLink = () => new Cmk87Link(0x05AC, 0x024F, null, null, null, null, 0),
            Present = () => CMK87.Present(0x05AC, 0x024F),
        };
        Fl980 = new Board
        {
            Id = "fl980", Title = "FL980", P = "lights.fl980.", DeviceTag = "VID_0416&PID_B23C",
            Keys = FL980.Map.Item1, Leds = 132,
            MakeLink = () => new Cmk87Link(0x0416, 0xB23C, FL980.Map.Item2, null, null, null, 0),
            Present = () => FL980.Present(0x0416, 0xB23C),
        };
        Fl980Mac = new Board
        {
            Id = "fl980mac", Title = "FL980", P = "lights.fl980.", DeviceTag = "VID_05AC&PID_024F",
            Keys = FL980.Map.Item1, Leds = 132,
            MakeLink = () => new Cmk87Link(0x05AC, 0x024F, FL980.Map.Item2, null, null, null, 0),
            Present = () => FL980.Present(0x05AC, 0x024F),
        };
        Nut108Board = new Board
        {
            Id = "nut108", Title = "NUT108", P = "lights.nut108.", DeviceTag = "VID_342D&PID_E554",
            Keys = Nut108Srgb.Map.Item1, Leds = 115,
            MakeLink = () => new SignalRgbLink(Nut108Srgb.Find, Nut108Srgb.Map.Item1, 230, "nut108", true, Nut108Srgb.Wireless, true, 115, 21, null, null, null),
            Present = Nut108Srgb.Present,
        };
        // The LED count sent to the link is Strip.Item1 when Strip.Item2 is non-null, otherwise
        // 71. The wireless probe comes from Nut108Srgb, not Nut65Srgb.
        Nut65Board = new Board
        {
            Id = "nut65", Title = "NUT65", P = "lights.nut65.", DeviceTag = "VID_342D&PID_E51A",
            Keys = Nut65Srgb.Map.Item1, Leds = 71,
            MakeLink = () => new SignalRgbLink(Nut65Srgb.Find, Nut65Srgb.Map.Item1, 151, "nut65", true, Nut108Srgb.Wireless, true, Nut65Srgb.Strip.Item2 != null ? Nut65Srgb.Strip.Item1 : 71, 15, Nut65Srgb.Strip.Item2, null, null),
            Present = Nut65Srgb.Present,
        };
        // The callback stores a status message in BlockboyFK680.Issue on failure and clears it on
        // success. UnplugHint appends that Issue to this board's hint.
        BlockboyFK680Board = new Board
        {
            Id = "blockboy-fk680prov2", Title = "方块男孩 FK680 Pro V2 · 测试", P = "lights.blockboy-fk680prov2.", DeviceTag = "VID_FEED&PID_6060",
            Keys = BlockboyFK680.Map.Item1, Leds = 70,
            MakeLink = () => new SignalRgbLink(BlockboyFK680.Find, BlockboyFK680.Map.Item1, 110, "blockboy-fk680prov2", true, null, false, 115, 21, null, BlockboyFK680.Map.Item3,
                ok => BlockboyFK680.Issue = ok ? null : "这把 FK680 Pro V2 还是原厂固件，不支持实时灯效：需要先刷 Peldera 固件（固件和说明在 Peldera 群文件，或找作者要），刷之前先关掉 VIA 网页"),
            Present = BlockboyFK680.Present,
            Strips = HiveStrip.Load("blockboy_fk680prov2_extra.json").Item1,
        };
        Imk60Board = new Board
        {
            Id = "imk60", Title = "imk60 女战士 · 测试", P = "lights.imk60.", DeviceTag = "VID_1027&PID_0727",
            Keys = Imk60.Map.Item1, Leds = 65,
            MakeLink = () => new VialRgbLink(Imk60.Map.Item1, Imk60.Map.Item3),
            Present = Imk60.Present,
        };
        Halo96V2 = new Board
        {
            Id = "halo96", Title = "Halo96 V2", P = "lights.halo96.", DeviceTag = "VID_19F5&PID_3302",
            Keys = Halo96.Map.Item1, Leds = Halo96.Map.Item2,
            MakeLink = () => new SignalRgbLink(Halo96.Find, Halo96.Map.Item1, Halo96.Map.Item2, "halo96", false, null, false, 115, 21, null, null, null),
            Present = Halo96.Present,
        };
        // The tag prefix "VID_38A6&PID_27" has no Pids, so TagMatches also accepts LenovoRt60
        // (2759) and Al98Pro (273D) tags for this board.
        F87V2Board = new Board
        {
            Id = "f87v2", Title = "F87 Pro V2", P = "lights.f87v2.", DeviceTag = "VID_38A6&PID_27",
            Keys = F87V2.Map.Item1, Leds = 112,
            MakeLink = () => new F87V2Link(),
            FeedbackDevice = F87V2.Find,
            Present = F87V2.Present,
        };
        Nut87Board = new Board
        {
            Id = "nut87", Title = "NUT87", P = "lights.nut87.", DeviceTag = "VID_0C45&PID_880C",
            Keys = NUT87.Map.Item1, Leds = 126,
            MakeLink = () => new F87V2Link("nut87", NUT87.Find, 9, true, 60, 0, null),
            Present = NUT87.Present,
        };
        Dk108Board = new Board
        {
            Id = "dk108", Title = "前行者 DK108 · 测试", P = "lights.dk108.", DeviceTag = "VID_0C45&PID_8801",
            Keys = DK108.Map.Item1, Leds = 126,
            MakeLink = () => new F87V2Link("dk108", DK108.Find, 9, true, 60, 0, null),
            Present = DK108.Present,
        };
        Vega108Board = new Board
        {
            Id = "vega108", Title = "VEGA108 · 测试", P = "lights.vega108.", DeviceTag = "VID_0C45&PID_8802",
            Keys = Vega108.Map.Item1, Leds = 126,
            MakeLink = () => new F87V2Link("vega108", Vega108.Find, 9, true, 60, 0, null),
            Present = Vega108.Present,
        };
        LenovoRt60Board = new Board
        {
            Id = "lenovo-gk10-rt60", Title = "联想 极光 GK10 RT60 · 测试", P = "lights.lenovo-gk10-rt60.", DeviceTag = "VID_38A6&PID_2759",
            Keys = LenovoRt60.Map.Item1, Leds = 112,
            MakeLink = () => new F87V2Link("lenovo-gk10-rt60", LenovoRt60.Find, 8, true, 60, 0, null),
            Present = LenovoRt60.Present,
        };
        Gs3104Board = new Board
        {
            Id = "ganss-gs3104t-pro", Title = "GS3104T Pro · 测试", P = "lights.ganss-gs3104t-pro.", DeviceTag = "VID_05AC&PID_024F",
            Keys = GanssGs3104.Map.Item1, Leds = 126,
            MakeLink = () => new F87V2Link("ganss-gs3104t-pro", GanssGs3104.Find, 9, true, 60, 0, null),
            Present = GanssGs3104.Present,
        };
        Gs3075Board = new Board
        {
            Id = "ganss-gs3075t", Title = "GS3075T Pro · 测试", P = "lights.ganss-gs3075t.", DeviceTag = "VID_0C45&PID_800A",
            Keys = GanssGs3075.Map.Item1, Leds = 112,
            MakeLink = () => new F87V2Link("ganss-gs3075t", GanssGs3075.Find, 8, true, 60, 0, null),
            Present = GanssGs3075.Present,
        };
        // Shares the 05AC:024F tag with other boards, so InputProduct checks the product name
        // against "ZH980".
        Zh980HfdBoard = new Board
        {
            Id = "zuohe-zh980-hfd", Title = "佐赫 ZH980 HFD · 测试", P = "lights.zuohe-zh980-hfd.", DeviceTag = "VID_05AC&PID_024F",
            InputProduct = n => HidName.Same(n, "ZH980"),
            Keys = Zh980Hfd.Map.Item1, Leds = 112,
            MakeLink = () => new F87V2Link("zuohe-zh980-hfd", Zh980Hfd.Find, 8, true, 60, 0, null),
            Present = Zh980Hfd.Present,
        };
        Glow75Board = new Board
        {
            Id = "epomaker-glow75", Title = "EPOMAKER GLOW75 · 测试", P = "lights.epomaker-glow75.", DeviceTag = "VID_05AC&PID_024F",
            Keys = EpomakerGlow75.Map.Item1, Leds = 112,
            MakeLink = () => new F87V2Link("epomaker-glow75", EpomakerGlow75.Find, 8, true, 60, 0, null),
            Present = EpomakerGlow75.Present,
        };
        Gs3108Board = new Board
        {
            Id = "ganss-gs3108t-pro", Title = "GS3108T Pro", P = "lights.ganss-gs3108t-pro.", DeviceTag = "VID_05AC&PID_024F",
            Keys = GanssGs3108.Map.Item1, Leds = 126,
            MakeLink = () => new F87V2Link("ganss-gs3108t-pro", GanssGs3108.Find, 9, true, 60, 0, null),
            Present = GanssGs3108.Present,
        };
        Ak980Board = new Board
        {
            Id = "ajazz-ak980", Title = "AK980", P = "lights.ajazz-ak980.", DeviceTag = "VID_0C45&PID_8006",
            Keys = AK980.Map.Item1, Leds = 128,
            MakeLink = () => new F98WiredLink(AK980.Find, AK980.Map.Item1, "ajazz-ak980", 9, false, true, false, false, 8, true, 0, 0, true, false, false, null),
            Present = AK980.Present,
        };
        Lt104Board = new Board
        {
            Id = "langtu-lt104", Title = "狼途 LT104", P = "lights.langtu-lt104.", DeviceTag = "VID_0C45&PID_8009",
            InputProduct = name => HidName.Same(name, "LT104"),
            Keys = LangtuLT104.Map.Item1, Leds = 128,
            MakeLink = () => new F98WiredLink(LangtuLT104.Find, LangtuLT104.Map.Item1, "langtu-lt104", 8, true, true, true, false, 8, true, 0, 0, true, false, false, null),
            Present = LangtuLT104.Present,
        };
        AjazzMk87Board = new Board
        {
            Id = "ajazz-mk87", Title = "黑爵 MK87 · 测试", P = "lights.ajazz-mk87.", DeviceTag = "VID_0C45&PID_8009",
            Keys = AjazzMK87.Map.Item1, Leds = 128,
            MakeLink = () => new F98WiredLink(AjazzMK87.Find, AjazzMK87.Map.Item1, "ajazz-mk87", 8, true, true, true, false, 8, true, 0, 0, false, true, false, null),
            Present = AjazzMK87.Present,
        };
        MagFlash80Board = new Board
        {
            Id = "magpower-flash80", Title = "磁动力 Flash 80 · 测试", P = "lights.magpower-flash80.", DeviceTag = "VID_0C45&PID_8009",
            Keys = MagFlash80.Map.Item1, Leds = 128,
            MakeLink = () => new F98WiredLink(MagFlash80.Find, MagFlash80.Map.Item1, "magpower-flash80", 9, true, true, true, false, 8, true, 0, 0, false, true, false, null),
            Present = MagFlash80.Present,
        };
        LangtuT88Board = new Board
        {
            Id = "langtu-t88", Title = "狼途 T88 · 测试", P = "lights.langtu-t88.", DeviceTag = "VID_0C45&PID_8006",
            Keys = LangtuT88Sonix.Map.Item1, Leds = 128,
            MakeLink = () => new F98WiredLink(LangtuT88Sonix.Find, LangtuT88Sonix.Map.Item1, "langtu-t88", 8, true, true, false, false, 8, true, 0, 100.0 / 3, false, false, false, null),
            Present = LangtuT88Sonix.Present,
        };
        VterGalaxy100Board = new Board
        {
            Id = "vter-galaxy100", Title = "VTER Galaxy100 · 测试", P = "lights.vter-galaxy100.", DeviceTag = "VID_0C45&PID_8006",
            Keys = VterGalaxy100.Map.Item1, Leds = 128,
            MakeLink = () => new F98WiredLink(VterGalaxy100.Find, VterGalaxy100.Map.Item1, "vter-galaxy100", 8, true, true, true, false, 8, true, 0, 0, true, true, false, null),
            Present = VterGalaxy100.Present,
        };
        Nut75Board = new Board
        {
            Id = "nut75", Title = "NUT75", P = "lights.nut75.", DeviceTag = "VID_0C45&PID_880C",
            Keys = NUT75.Map.Item1, Leds = 126,
            MakeLink = () => new F87V2Link("nut75", NUT75.Find, 9, true, 60, 0, NUT75.Map.Item3),
            Present = NUT75.Present,
            Strips = NUT75.Zones,
        };
        Nut75RxBoard = new Board
        {
            Id = WeikavRx.Nut75.BoardId, Title = "维咖 NUT75 2.4G · 测试", P = "lights." + WeikavRx.Nut75.BoardId + ".", DeviceTag = "VID_0C45&PID_FEF9",
            Keys = WeikavRx.Nut75.Keys, Leds = 112,
            MakeLink = () => new Nut75RxLink(null),
            Present = WeikavRx.Nut75.Present,
        };
        Vega108RxBoard = new Board
        {
            Id = WeikavRx.Vega108.BoardId, Title = "维咖 VEGA108 2.4G · 测试", P = "lights." + WeikavRx.Vega108.BoardId + ".", DeviceTag = "VID_0C45&PID_FEF9",
            Keys = WeikavRx.Vega108.Keys, Leds = 126,
            MakeLink = () => new Nut75RxLink(WeikavRx.Vega108),
            Present = WeikavRx.Vega108.Present,
        };
        Sunny75Board = new Board
        {
            Id = "imk-sunny75", Title = "Sunny75", P = "lights.imk-sunny75.", DeviceTag = "VID_0C45&PID_8063",
            Keys = Sunny75.Map.Item1, Leds = 112,
            MakeLink = () => new F87V2Link("sunny75", Sunny75.Find, 8, true, 60, 0, null),
            Present = Sunny75.Present,
        };
        Sunny80HEBoard = new Board
        {
            Id = "latenpow-sunny80he", Title = "Latenpow Sunny80 HE · 测试", P = "lights.latenpow-sunny80he.", DeviceTag = "VID_0C45&PID_8063",
            Keys = Sunny80HE.Map.Item1, Leds = 112,
            MakeLink = () => new F87V2Link("sunny80he", Sunny80HE.Find, 8, true, 60, 0, null),
            Present = Sunny80HE.Present,
        };
        // One board per SK98 PID. 0x800F gets "ajazz-sk98" and every other PID gets
        // "ajazz-sk98-8k", so the ids stay distinct only while there is at most one other PID. All
        // of them share P.
        Sk98Boards = SK98.Pids.Select(pid => new Board
        {
            Id = pid == 0x800F ? "ajazz-sk98" : "ajazz-sk98-8k", Title = "黑爵 SK98 · 测试", P = "lights.ajazz-sk98.", DeviceTag = $"VID_0C45&PID_{pid:X4}",
            Keys = SK98.Map.Item1, Leds = 112,
            MakeLink = () => new F87V2Link("sk98", () => SK98.Find(pid), 8, true, 60, 0, null),
            Present = () => SK98.Present(pid),
        }).ToArray();
        X87Board = new Board
        {
            Id = "x87", Title = "X87", P = "lights.x87.", DeviceTag = "VID_0C45&PID_8006",
            Keys = X87.Map.Item1, Leds = 112,
            MakeLink = () => new F87V2Link("x87", X87.Find, 8, true, 60, 4, null),
            Present = X87.Present,
        };
        X87V2Board = new Board
        {
            Id = "x87v2", Title = "前行者 X87 V2 · 测试", P = "lights.x87v2.", DeviceTag = "VID_0C45&PID_80BB",
            Keys = X87V2.Map.Item1, Leds = 112,
            MakeLink = () => new F87V2Link("x87v2", X87V2.Find, 8, true, 60, 4, null),
            Present = X87V2.Present,
        };
        X75ProBoard = new Board
        {
            Id = "x75pro", Title = "X75 Pro", P = "lights.x75pro.", DeviceTag = "VID_0C45&PID_8006",
            Keys = X75Pro.Map.Item1, Leds = 126,
            MakeLink = () => new F87V2Link("x75pro", X75Pro.Find, 9, true, 60, 0, null),
            Present = X75Pro.Present,
        };
        Neo108Board = new Board
        {
            Id = "neo108", Title = "NEO108 · 测试", P = "lights.neo108.", DeviceTag = "VID_0C45&PID_8006",
            Keys = Neo108.Map.Item1, Leds = 126,
            MakeLink = () => new F87V2Link("neo108", () => Neo108.Find(0x8006), 9, true, 60, 0, null),
            Present = () => Neo108.Present(0x8006),
        };
        Neo108IsoBoard = new Board
        {
            Id = "neo108-8007", Title = "NEO108 · 测试", P = "lights.neo108.", DeviceTag = "VID_0C45&PID_8007",
            Keys = Neo108.IsoMap.Item1, Leds = 126,
            MakeLink = () => new F87V2Link("neo108", () => Neo108.Find(0x8007), 9, true, 60, 0, null),
            Present = () => Neo108.Present(0x8007),
        };
        Neo108V2Board = new Board
        {
            Id = "neo108v2", Title = "NEO108 V2 · 测试", P = "lights.neo108v2.", DeviceTag = "VID_0C45&PID_80C2",
            Keys = Neo108.Map.Item1, Leds = 126,
            MakeLink = () => new F87V2Link("neo108v2", () => Neo108.Find(0x80C2), 9, true, 60, 0, null),
            Present = () => Neo108.Present(0x80C2),
        };
        // PID 0x8006 keeps the plain id. Other PIDs add lowercase hex, e.g. 0x80A1 gives
        // "langtu-t87-80a1". UnplugHint matches them all through StartsWith("langtu-t87"). All
        // share P and the NameOk product check.
        LangtuT87Boards = LangtuT87.Pids.Select(pid => new Board
        {
            Id = pid == 0x8006 ? "langtu-t87" : $"langtu-t87-{pid:x4}",
            Title = pid == 0x80A1 ? "T87 Ultra · 测试" : pid == 0x8008 ? "T87 · 测试" : "T87 / T87 Ultra · 测试",
            P = "lights.langtu-t87.", DeviceTag = $"VID_0C45&PID_{pid:X4}",
            Keys = LangtuT87.Map.Item1, Leds = 112,
            MakeLink = () => new F87V2Link("langtu-t87", () => LangtuT87.Find(pid), 8, true, 60, 0, null),
            Present = () => LangtuT87.Present(pid),
            InputProduct = LangtuT87.NameOk,
        }).ToArray();
        // The prefix "VID_0C45&PID_80" matches a whole PID range, so WelnoraMini60.Pids decides which
        // PIDs belong to this board.
        WelnoraMini60Board = new Board
        {
            Id = "welnora-mini60", Title = "MINI 60 HE", P = "lights.welnora-mini60.", DeviceTag = "VID_0C45&PID_80",
            Pids = WelnoraMini60.Pids,
            Keys = WelnoraMini60.Map.Item1, Leds = 126,
            MakeLink = () => new F87V2Link("welnora-mini60", WelnoraMini60.Find, 9, true, 60, 0, null),
            FeedbackDevice = WelnoraMini60.Find,
            Present = WelnoraMini60.Present,
        };
        Al98ProBoard = new Board
        {
            Id = "yunzii-al98pro", Title = "AL98 PRO", P = "lights.yunzii-al98pro.", DeviceTag = "VID_38A6&PID_273D",
            Keys = AL98Pro.Map.Item1, Leds = 112,
            MakeLink = () => new F87V2Link("al98pro", AL98Pro.Find, 8, true, 60, 0, null),
            Present = AL98Pro.Present,
        };
        WelnoraF99MaxBoard = new Board
        {
            Id = "welnora-f99max", Title = "狼蛛 F99 MAX · 测试", P = "lights.welnora-f99max.", DeviceTag = "VID_0C45&PID_800A",
            Keys = WelnoraF99Max.Map.Item1, Leds = 112,
            MakeLink = () => new F87V2Link("welnora-f99max", WelnoraF99Max.Find, 8, true, 60, 0, null),
            Present = WelnoraF99Max.Present,
        };
        LeobogAmg65Board = new Board
        {
            Id = "leobog-amg65", Title = "莱奥伯格 AMG65 · 测试", P = "lights.leobog-amg65.", DeviceTag = "VID_0C45&PID_800A",
            Keys = LeobogAmg65.Map.Item1, Leds = 112,
            MakeLink = () => new F87V2Link("leobog-amg65", LeobogAmg65.Find, 8, true, 60, 4, null),
            Present = LeobogAmg65.Present,
        };
        Al98ProRxBoard = new Board
        {
            Id = "yunzii-al98pro-24g", Title = "AL98 PRO · 2.4G", P = "lights.yunzii-al98pro.", DeviceTag = "VID_0C45&PID_FEFC",
            Keys = AL98Pro.Map.Item1, Leds = 112,
            MakeLink = () => new AL98RxLink(),
            Present = AL98ProRx.Present,
        };
        // Edge63Board, Rs7V2Board, Fuzzy60V2Board, Hex80Board and several ATK boards all use the
        // prefix "VID_373B&PID_1". Their Pids lists separate them in TagMatches and SameKeyboard.
        Edge63Board = new Board
        {
            Id = "edge63", Title = "Edge 63HE", P = "lights.edge63.", DeviceTag = "VID_373B&PID_1",
            Pids = Edge63.Pids,
            Keys = Edge63.Map.Item1, Leds = 70,
            MakeLink = () => new Edge63Link(true, null),
            FeedbackDevice = Edge63.Find,
            Present = Edge63.Present,
        };
        Rs7V2Board = new Board
        {
            Id = "rs7v2", Title = "RS7 V2", P = "lights.rs7v2.", DeviceTag = "VID_373B&PID_1",
            Pids = Rs7V2.Pids,
            Keys = Rs7V2.Map.Item1, Leds = 90,
            MakeLink = () => new Edge63Link(true, Rs7V2.Model),
            FeedbackDevice = Rs7V2.Find,
            Present = Rs7V2.Present,
        };
        Fuzzy60V2Board = new Board
        {
            Id = "fuzzy60v2", Title = "FUZZY 60 V2", P = "lights.fuzzy60v2.", DeviceTag = "VID_373B&PID_1",
            Pids = Fuzzy60V2.Pids,
            Keys = Fuzzy60V2.Map.Item1, Leds = 140,
            MakeLink = () => new Edge63Link(true, Fuzzy60V2.Model),
            FeedbackDevice = Fuzzy60V2.Find,
            Present = Fuzzy60V2.Present,
        };
        Hex80Board = new Board
        {
            Id = "hex80", Title = "ATK x QK Hex80", P = "lights.hex80.", DeviceTag = "VID_373B&PID_1",
            Pids = Hex80.Pids,
            Keys = Hex80.Map.Item1, Leds = 102,
            MakeLink = () => new Edge63Link(true, Hex80.Model),
            FeedbackDevice = Hex80.Find,
            Present = Hex80.Present,
        };
        AtkRs6PlusBoard = new Board
        {
            Id = "atk-rs6plus", Title = "ATK RS6 Plus · 测试", P = "lights.atk-rs6plus.", DeviceTag = "VID_373B&PID_120F",
            Pids = AtkRs6Plus.Pids,
            Keys = AtkRs6Plus.Map.Item1, Leds = 75,
            MakeLink = () => new Edge63Link(true, AtkRs6Plus.Model),
            Present = AtkRs6Plus.Present,
        };
        AtkRs6Board = new Board
        {
            Id = "atk-rs6", Title = "ATK RS6 · 测试", P = "lights.atk-rs6.", DeviceTag = "VID_373B&PID_1",
            Pids = AtkRs6.Pids,
            Keys = AtkRs6.Map.Item1, Leds = 75,
            MakeLink = () => new Edge63Link(true, AtkRs6.Model),
            FeedbackDevice = AtkRs6.Find,
            Present = AtkRs6.Present,
        };
        AtkRs8AirBoard = new Board
        {
            Id = "atk-rs8air", Title = "ATK RS8 Air · 测试", P = "lights.atk-rs8air.", DeviceTag = "VID_373B&PID_1",
            Pids = AtkRs8Air.Pids,
            Keys = AtkRs8Air.Map.Item1, Leds = 91,
            RenderGeometry = AtkRs8Air.RenderKeys,
            MakeLink = () => new Edge63Link(true, AtkRs8Air.Model),
            FeedbackDevice = AtkRs8Air.Find,
            Present = AtkRs8Air.Present,
        };
        AtkRs6AirBoard = new Board
        {
            Id = "atk-rs6air", Title = "ATK RS6 Air · 测试", P = "lights.atk-rs6air.", DeviceTag = "VID_373B&PID_1",
            Pids = AtkRs6Air.Pids,
            Keys = AtkRs6Air.Map.Item1, Leds = 75,
            MakeLink = () => new Edge63Link(true, AtkRs6Air.Model),
            FeedbackDevice = AtkRs6Air.Find,
            Present = AtkRs6Air.Present,
        };
        // One LED per key slot. Leds tracks the map length, so editing the map changes the count.
        AtkFuzzy63V2Board = new Board
        {
            Id = "atk-fuzzy63v2", Title = "梵塔 FUZZY 63 V2 · 测试", P = "lights.atk-fuzzy63v2.", DeviceTag = "VID_373B&PID_12A6",
            Pids = AtkFuzzy63V2.Pids,
            Keys = AtkFuzzy63V2.Map.Item1, Leds = AtkFuzzy63V2.Map.Item1.Length,
            MakeLink = () => new Edge63Link(true, AtkFuzzy63V2.Model),
            Present = AtkFuzzy63V2.Present,
        };
        AtkRs6V2Board = new Board
        {
            Id = "atk-rs6v2", Title = "ATK RS6 V2 · 测试", P = "lights.atk-rs6v2.", DeviceTag = "VID_373B&PID_1330",
            Pids = AtkRs6V2.Pids,
            Keys = AtkRs6V2.Map.Item1, Leds = AtkRs6V2.Map.Item1.Length,
            MakeLink = () => new Edge63Link(true, AtkRs6V2.Model),
            Present = AtkRs6V2.Present,
        };
        // Loaded before Ace75 because Keys reads Item1 right away in the initializer. Ace75k16
        // reuses this map and P but gets neither the extra map nor the side bar.
        Ace75Map = UnitMap.Load("ace75_map.json");
        Ace75 = new Board
        {
            Id = "ace75", Title = "ACE 75", P = "lights.ace75.", DeviceTag = "VID_3837&PID_303C",
            Keys = Ace75Map.Item1,
            MakeLink = () =>
            {
                // The ExtraLink wrapper is added only when the map lists extra entries. Otherwise
                // the bare K99Link is used.
                if (Ace75Map.Item3.Length != 0)
                    return new ExtraLink(new K99Link(Gt75Vid, 0x303C, null, null, null, false), Ace75Map.Item3);
                return new K99Link(Gt75Vid, 0x303C, null, null, null, false);
            },
            Present = () => HidFind.Present(Gt75Vid, 0x303C),
            Side = SideBar.Ace75(Ace75Map.Item1, 95),
        };
        Ace75k16 = new Board
        {
            Id = "ace75k16", Title = "ACE 75", P = "lights.ace75.", DeviceTag = "VID_3837&PID_301D",
            Keys = Ace75Map.Item1,
            MakeLink = () => new K99Link(Gt75Vid, 0x301D, null, null, null, false),
            Present = () => HidFind.Present(Gt75Vid, 0x301D),
        };
        // Loaded before MchoseGt75Board for the same reason: its Keys and Side read the map
        // immediately.
        Gt75Map = UnitMap.Load("mchose_gt75_map.json");
        MchoseGt75Board = new Board
        {
            Id = "mchose-gt75", Title = "迈从 GT75", P = "lights.mchose-gt75.", DeviceTag = "VID_3837&PID_302D",
            Keys = Gt75Map.Keys,
            MakeLink = () =>
            {
                if (Gt75Map.Extra.Length != 0)
                    return new ExtraLink(new K99Link(Gt75Vid, Gt75Pid, null, null, null, false), Gt75Map.Extra);
                return new K99Link(Gt75Vid, Gt75Pid, null, null, null, false);
            },
            Present = () => HidFind.Present(Gt75Vid, Gt75Pid),
            Side = SideBar.Gt75(Gt75Map.Keys),
        };
        Ace68Models =
        [
            ("ace68",        "ACE 68",             0x41E4,  0x2114, "ace68_map.json"),
            ("ace68pro",     "ACE 68 Pro",         0x41E4,  0x2116, "ace68_map.json"),
            ("ace68iii",     "ACE 68",             Gt75Vid, 0x3003, "ace68iii_map.json"),
            ("ace68v2",      "ACE 68 V2",          Gt75Vid, 0x3024, "ace68v2_map.json"),
            ("ace68turbo",   "ACE 68 Turbo",       Gt75Vid, 0x3028, "ace68turbo_map.json"),
            ("ace68turbo16k","ACE 68 Turbo",       Gt75Vid, 0x3026, "ace68turbo16k_map.json"),
            ("ace68gt",      "ACE 68 GT",          Gt75Vid, 0x3007, "ace68turbo16k_map.json"),
            ("ace68airii",   "ACE 68 Air II",      0x41E4,  0x2120, "ace68_map.json"),
            ("ace68airiii",  "ACE 68 Air III",     0x41E4,  0x2132, "ace68_map.json"),
            ("ace68air2",    "ACE 68 Air 2",       Gt75Vid, 0x300A, "ace68air2_map.json"),
            ("mchose-zero75x", "迈从 ZERO 75X · 测试", 0x41E4, 0x211C, "mchose_zero75x_map.json"),
            ("mchose-jet75ii", "迈从 Jet75-II · 测试", 0x41E4, 0x211A, "mchose_jet75ii_map.json"),
        ];
        // Each model's map file is loaded once here, and the board's Keys and its MakeLink closure
        // share that result. ace68gt reuses the turbo16k map and is the only model given a side
        // bar.
        Ace68 = Ace68Models.Select(m =>
        {
            var map = UnitMap.Load(m.Json);
            return new Board
            {
                Id = m.Tag, Title = m.Name, P = "lights." + m.Tag + ".", DeviceTag = $"VID_{m.Vid:X4}&PID_{m.Pid:X4}",
                Keys = map.Item1,
                MakeLink = () =>
                {
                    // Models whose map has extra entries get the ExtraLink wrapper. That is why
                    // CalLink looks through ExtraLink for ace68gt.
                    if (map.Item3.Length != 0)
                        return new ExtraLink(new K99Link(m.Vid, m.Pid, null, null, null, false), map.Item3);
                    return new K99Link(m.Vid, m.Pid, null, null, null, false);
                },
                Present = () => HidFind.Present(m.Vid, m.Pid),
                Side = m.Tag == "ace68gt" ? SideBar.Ace68Gt(map.Item1) : null,
            };
        }).ToArray();
        GanssES101TBoard = new Board
        {
            Id = "ganss-es101t", Title = "GANSS ES101T · 测试", P = "lights.ganss-es101t.", DeviceTag = "VID_05AC&PID_024F",
            Keys = GanssES101T.Map.Item1, Leds = 128,
            InputProduct = GanssES101T.IsProduct,
            FeedbackDevice = GanssES101T.Find,
            MakeLink = () => new F98WiredLink(GanssES101T.Find, GanssES101T.Map.Item1, "ganss-es101t", 8, true, true, true, false, 8, true, 0, 0, true, false, false, null),
            Present = GanssES101T.Present,
        };
        Kt68Board = new Board
        {
            Id = "kt68", Title = "KT68", P = "lights.kt68.", DeviceTag = "VID_05AC&PID_024F",
            Keys = KT68.Map.Item1, Leds = 128,
            MakeLink = () => new F98WiredLink(KT68.Find, KT68.Map.Item1, "kt68", 8, true, false, true, false, 8, true, 0, 0, true, false, false, null),
            Present = KT68.Present,
        };
        Vk99V1Board = new Board
        {
            Id = "valkyrie-vk99v1", Title = "VK99", P = "lights.valkyrie-vk99v1.", DeviceTag = "VID_05AC&PID_024F",
            Keys = VK99V1.Map.Item1, Leds = 128,
            MakeLink = () => new F98WiredLink(VK99V1.Find, VK99V1.Map.Item1, "valkyrie-vk99v1", 8, true, true, true, false, 8, true, 0, 0, true, false, false, null),
            Present = VK99V1.Present,
        };
        Valkyrie75Board = new Board
        {
            Id = "valkyrie-vk75v1", Title = "瓦尔基里 VK75 三模一代 · 测试", P = "lights.valkyrie-vk75v1.", DeviceTag = "VID_05AC&PID_024F",
            Keys = Valkyrie75.Map.Item1, Leds = 128,
            MakeLink = () => new F98WiredLink(Valkyrie75.Find, Valkyrie75.Map.Item1, "valkyrie-vk75v1", 8, true, true, true, false, 8, true, 0, 0, true, false, false, null),
            Present = Valkyrie75.Present,
        };
        Pd100mBoard = new Board
        {
            Id = "xuanpai-pd100m", Title = "玄派 玄熊猫 PD100M", P = "lights.xuanpai-pd100m.", DeviceTag = "VID_05AC&PID_024F",
            Keys = PD100M.Map.Item1, Leds = 144,
            MakeLink = () => new F98WiredLink(PD100M.Find, PD100M.Map.Item1, "xuanpai-pd100m", 8, true, false, true, false, 9, false, 100, 200.0 / 3, false, false, false, null),
            Present = PD100M.Present,
        };
        JdRs2Board = new Board
        {
            Id = "jamesdonkey-rs2r", Title = "贱驴 RS2(R) · 测试", P = "lights.jamesdonkey-rs2r.", DeviceTag = "VID_05AC&PID_024F",
            Keys = JdRs2.Map.Item1, Leds = 128,
            MakeLink = () => new F98WiredLink(JdRs2.Find, JdRs2.Map.Item1, "jamesdonkey-rs2r", 8, true, false, true, false, 8, true, 15, 0, false, false, true, null),
            Present = JdRs2.Present,
        };
        RxStormRX870Board = new Board
        {
            Id = "rxstorm-rx870", Title = "RX-STORM RX870 · 测试", P = "lights.rxstorm-rx870.", DeviceTag = "VID_05AC&PID_024F",
            Keys = RxStormRX870.Map.Item1, Leds = 128,
            InputProduct = RxStormRX870.IsProduct,
            FeedbackDevice = RxStormRX870.Find,
            MakeLink = () => new F98WiredLink(RxStormRX870.Find, RxStormRX870.Map.Item1, "rxstorm-rx870", 8, true, false, true, false, 8, true, 15, 0, false, false, true, null),
            Present = RxStormRX870.Present,
        };
        Ak650Board = new Board
        {
            Id = "ak650", Title = "AK650", P = "lights.ak650.", DeviceTag = "VID_05AC&PID_024F",
            Keys = AK650.Map.Item1, Leds = 128,
            MakeLink = () => new F98WiredLink(AK650.Find, AK650.Map.Item1, "ak650", 8, true, true, true, false, 8, true, 0, 0, true, false, false, null),
            Present = AK650.Present,
        };
        K98ProBoard = new Board
        {
            Id = "k98pro", Title = "K98 Pro", P = "lights.k98pro.", DeviceTag = "VID_372E&PID_10E5",
            Keys = K98Pro.Map.Item1, Leds = 190,
            Strips = K98Pro.SideZones,
            MakeLink = () => new K98ProLink(K98Pro.Map.Item1, "k98pro", false, false, false, false, false, null, false, false, false),
            Present = K98Pro.Present,
        };
        Aurora65Board = new Board
        {
            Id = "aurora65", Title = "极光65", P = "lights.aurora65.", DeviceTag = "VID_372E&PID_105C",
            Keys = Aurora65.Map.Item1, Leds = 104,
            MakeLink = () => new K98ProLink(Aurora65.Map.Item1, "aurora65", true, false, false, false, false, null, false, false, false),
            Present = Aurora65.Present,
        };
        Hero68Board = new Board
        {
            Id = "hero68he", Title = "HERO 68 HE", P = "lights.hero68he.", DeviceTag = "VID_372E&PID_103E",
            Keys = Hero68.Map.Item1, Leds = 104,
            MakeLink = () => new K98ProLink(K98ProLink.WithCal("hero68he", Hero68.Map.Item1), "hero68he", false, true, false, false, false, null, false, false, false),
            Present = Hero68.Present,
        };
        Hero68XsBoard = new Board
        {
            Id = "hero68xs", Title = "狼蛛 HERO 68 XS · 测试", P = "lights.hero68xs.", DeviceTag = "VID_372E&PID_103E",
            Keys = Hero68xs.Map.Item1, Leds = 119,
            MakeLink = () => new K98ProLink(K98ProLink.WithCal("hero68xs", Hero68xs.Map.Item1), "hero68xs", false, false, false, false, false, null, false, true, false),
            Present = Hero68xs.Present,
        };
        DareuCool68v2Board = new Board
        {
            Id = "dareu-cool68v2", Title = "达尔优 COOL68 V2 · 测试", P = "lights.dareu-cool68v2.", DeviceTag = "VID_260D&PID_0255",
            Keys = DareuCool68v2.Map.Item1, Leds = 104,
            MakeLink = () => new K98ProLink(K98ProLink.WithCal("dareu-cool68v2", DareuCool68v2.Map.Item1), "dareu-cool68v2", false, true, false, false, false, null, false, false, false),
            Present = DareuCool68v2.Present,
        };
        Hero84Board = new Board
        {
            Id = "hero84he", Title = "HERO 84 HE", P = "lights.hero84he.", DeviceTag = "VID_372E&PID_103E",
            Keys = Hero84.Map.Item1, Leds = 104,
            MakeLink = () => new K98ProLink(K98ProLink.WithCal("hero84he", Hero84.Map.Item1), "hero84he", false, false, false, true, false, null, false, false, false),
            Present = Hero84.Present,
        };
        Hero99Board = new Board
        {
            Id = "hero99he", Title = "狼蛛 HERO 99 HE · 测试", P = "lights.hero99he.", DeviceTag = "VID_372E&PID_103E",
            Keys = Hero99.Map.Item1, Leds = 104,
            MakeLink = () => new K98ProLink(K98ProLink.WithCal("hero99he", Hero99.Map.Item1), "hero99he", false, false, false, false, false, null, true, false, false),
            Present = Hero99.Present,
        };
        Aurora75ppBoard = new Board
        {
            Id = "aurora75pp", Title = "极光75 PRO+", P = "lights.aurora75pp.", DeviceTag = "VID_372E&PID_10E0",
            Keys = Aurora75pp.Map.Item1, Leds = 104,
            MakeLink = () => new K98ProLink(Aurora75pp.Map.Item1, "aurora75pp", false, false, true, false, false, null, false, false, false),
            Present = Aurora75pp.Present,
        };
        Aurora75proBoard = new Board
        {
            Id = "aurora75pro", Title = "IPI 极光75 PRO · 测试", P = "lights.aurora75pro.", DeviceTag = "VID_372E&PID_105C",
            Keys = Aurora75pp.Map.Item1, Leds = 121,
            MakeLink = () => new K98ProLink(Calibration.Apply("aurora75pro", Aurora75pp.Map.Item1), "aurora75pro", false, false, false, false, true, null, false, false, false),
            Present = Aurora75pro.Present,
        };
        VgnV98v4Board = MakeVgnV98v4(VgnV98v4.K8, "VGN V98Pro V4 · 测试");
        VgnV98v4K1Board = MakeVgnV98v4(VgnV98v4.K1, "VGN V98Pro V4 · 测试");
        VgnV98v4TimiBoard = MakeVgnV98v4(VgnV98v4.Timi, "VGN V98Pro V4 TIMI · 测试");
        WelnoraS87ProBoard = new Board
        {
            Id = "welnora-s87pro", Title = "S87 Pro · 测试", P = "lights.welnora-s87pro.", DeviceTag = "VID_0C45&PID_800A",
            Keys = WelnoraS87Pro.Map.Item1, Leds = 128,
            MakeLink = () => new F98WiredLink(WelnoraS87Pro.Find, WelnoraS87Pro.Map.Item1, "welnora-s87pro", 9, false, true, true, false, 8, true, 0, 0, true, false, false, null),
            Present = WelnoraS87Pro.Present,
        };
        F98WiredBoard = new Board
        {
            Id = "f98wired", Title = "F98Pro V3", P = "lights.f98wired.", DeviceTag = "VID_0C45&PID_800A",
            Keys = F98Wired.Map.Item1, Leds = 128,
            MakeLink = () => new F98WiredLink(null, null, "f98wired", 9, false, false, true, false, 8, true, 0, 0, true, true, false, null),
            Present = F98Wired.Present,
        };
        Nova75Board = new Board
        {
            Id = "nova75", Title = "NOVA75", P = "lights.nova75.", DeviceTag = "VID_0C45&PID_800A",
            Keys = NOVA75.Map.Item1, Leds = 128,
            MakeLink = () => new F98WiredLink(NOVA75.Find, NOVA75.Map.Item1, "nova75", 9, false, true, false, false, 8, true, 0, 0, true, false, false, null),
            Present = NOVA75.Present,
        };
        F87V1Board = new Board
        {
            Id = "f87pro", Title = "F87 / F87 Pro 一代", P = "lights.f87pro.", DeviceTag = "VID_258A&PID_010C",
            Keys = F87V1.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(null, null, "f87pro", null, 40, 0.2, F87V1.Used("f87pro", F87V1.Map), null, null, false, 0, 0, false, false, 8, 0, 0),
            Present = F87V1.Present,
        };
        LeobogHi8Board = new Board
        {
            Id = "leobog-hi8", Title = "Hi8", P = "lights.leobog-hi8.", DeviceTag = "VID_258A&PID_010C",
            Keys = LeobogHi8.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, LeobogHi8.Keys, "leobog-hi8", null, 40, 0.2, null, null, null, false, 0, 0, false, false, 8, 0, 0),
            Present = LeobogHi8.Present,
        };
        LeobogHi98Board = new Board
        {
            Id = "leobog-hi98", Title = "Hi98C Pro", P = "lights.leobog-hi98.", DeviceTag = "VID_258A&PID_010C",
            Keys = LeobogHi98.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, LeobogHi98.Keys, "leobog-hi98", null, 40, 0.2, null, null, null, false, 0.1, 0, false, false, 8, 0, 0),
            Present = LeobogHi98.Present,
        };
        SG75Board = new Board
        {
            Id = "sg75", Title = "SG75", P = "lights.sg75.", DeviceTag = "VID_258A&PID_010C",
            Keys = SG75.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, SG75.Keys, "sg75", null, 40, 0.2, null, null, null, false, 0, 0, false, false, 8, 0, 0),
            Present = SG75.Present,
        };
        LeobogHi75Board = new Board
        {
            Id = "leobog-hi75", Title = "Hi75 系列 · 有线", P = "lights.leobog-hi75.", DeviceTag = "VID_258A&PID_010C",
            Keys = LeobogHi75.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(LeobogHi75.Find, LeobogHi75.Keys, "leobog-hi75", null, 60, 0.2, null, null, null, true, 0, 0, false, true, 0, 0, 0),
            Present = LeobogHi75.Present,
        };
        LingbaoK98Board = MakeLingbaoK98();
        K99V2Board = new Board
        {
            Id = "k99v2", Title = "迈从 K99 V2", P = "lights.k99v2.", DeviceTag = "VID_258A&PID_010C",
            Keys = K99V2.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(K99V2.Find, K99V2.Keys, "k99v2", null, 40, 0.2, null, null, null, false, 0, 0, true, false, 8, 30, 0),
            Present = K99V2.Present,
        };
        K99V1Board = new Board
        {
            Id = "mchose-k99v1", Title = "迈从 K99 一代 · 测试", P = "lights.mchose-k99v1.", DeviceTag = "VID_05AC&PID_024F",
            Keys = K99V2.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(K99V1.Find, K99V2.Keys, "mchose-k99v1", null, 40, 0.2, null, null, null, false, 0, 0, true, false, 8, 30, 0),
            Present = K99V1.Present,
        };
        KX75Board = new Board
        {
            Id = "kx75", Title = "迈从 KX75", P = "lights.kx75.", DeviceTag = "VID_258A&PID_010C",
            Keys = KX75.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, KX75.Keys, "kx75", null, 40, 0.2, null, null, null, false, 0, 0, false, false, 8, 0, 0),
            Present = KX75.Present,
        };
        MchoseX75V2Board = new Board
        {
            Id = "mchose-x75v2", Title = "迈从 X75 V2 · 测试", P = "lights.mchose-x75v2.", DeviceTag = "VID_258A&PID_010C",
            Keys = MchoseX75V2.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, MchoseX75V2.Keys, "mchose-x75v2", null, 40, 0.2, null, null, null, false, 0, 0, false, false, 8, 0, 0),
            Present = MchoseX75V2.Present,
        };
        MchoseX75V1Board = new Board
        {
            Id = "mchose-x75", Title = "迈从 X75 一代 · 测试", P = "lights.mchose-x75.", DeviceTag = "VID_258A&PID_010C",
            Keys = MchoseX75V1.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, MchoseX75V1.Keys, "mchose-x75", null, 40, 0.2, null, null, null, false, 0, 0, false, false, 8, 0, 0),
            Present = MchoseX75V1.Present,
        };
        XinmengX75Board = new Board
        {
            Id = "xinmeng-x75", Title = "新盟 X75 RGB · 测试", P = "lights.xinmeng-x75.", DeviceTag = "VID_258A&PID_010C",
            Keys = XinmengX75.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, XinmengX75.Keys, "xinmeng-x75", null, 100, 0.2, null, null, null, true, 0, 0, false, false, 0, 0, 200),
            Present = XinmengX75.Present,
        };
        AusdomH75Board = MakeAusdomH75();
        MxrsScc100Board = MakeMxrsScc100();
        InphicK87Board = new Board
        {
            Id = "inphic-k87", Title = "英菲克 K87 · 测试", P = "lights.inphic-k87.", DeviceTag = "VID_258A&PID_010C",
            Keys = InphicK87.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, InphicK87.Keys, "inphic-k87", null, 40, 0.2, null, null, null, false, 0, 0, false, false, 8, 0, 0),
            Present = InphicK87.Present,
        };
        InphicK87ProBoard = new Board
        {
            Id = "inphic-k87pro", Title = "英菲克 K87 Pro · 测试", P = "lights.inphic-k87pro.", DeviceTag = "VID_258A&PID_010C",
            Keys = InphicK87Pro.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, InphicK87Pro.Keys, "inphic-k87pro", null, 40, 0.2, null, null, null, false, 0, 0, false, false, 8, 0, 0),
            Present = InphicK87Pro.Present,
        };
        AusdomH87Board = new Board
        {
            Id = "ausdom-h87plus", Title = "阿斯盾 H87+ · 测试", P = "lights.ausdom-h87plus.", DeviceTag = "VID_258A&PID_010C",
            Keys = AusdomH87.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, AusdomH87.Keys, "ausdom-h87plus", null, 40, 0.2, null, null, null, false, 0, 0, false, false, 8, 0, 0),
            Present = AusdomH87.Present,
        };
        WelnoraF108Board = new Board
        {
            Id = "welnora-f108", Title = "狼蛛 F108 · 测试", P = "lights.welnora-f108.", DeviceTag = "VID_258A&PID_010C",
            Keys = WelnoraF108.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, WelnoraF108.Keys, "welnora-f108", null, 40, 0.2, null, null, null, false, 0, 0, false, false, 8, 0, 0),
            Present = WelnoraF108.Present,
        };
        WelnoraF99ProBoard = new Board
        {
            Id = "welnora-f99pro", Title = "狼蛛 F99 Pro · 测试", P = "lights.welnora-f99pro.", DeviceTag = "VID_258A&PID_010C",
            Keys = WelnoraF99Pro.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, WelnoraF99Pro.Keys, "welnora-f99pro", null, 40, 0.2, null, null, null, false, 0, 0, true, false, 8, 30, 0),
            Present = WelnoraF99Pro.Present,
        };
        GeekzbStory65Board = new Board
        {
            Id = "geekzb-story65", Title = "GEEKZB Story65 R3 · 测试", P = "lights.geekzb-story65.", DeviceTag = "VID_258A&PID_010C",
            Keys = GeekzbStory65.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, GeekzbStory65.Keys, "geekzb-story65", null, 30, 0.2, null, null, null, false, 0, 0, true, false, 0, 0, 0),
            Present = GeekzbStory65.Present,
        };
        GeekzbTaste65Board = new Board
        {
            Id = "geekzb-taste65", Title = "TASTE65 · 测试", P = "lights.geekzb-taste65.", DeviceTag = "VID_258A&PID_010C",
            Keys = GeekzbStory65.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, GeekzbStory65.Keys, "geekzb-taste65", null, 30, 0.2, null, null, null, false, 0, 0, true, false, 0, 0, 0),
            Present = GeekzbStory65.TastePresent,
        };
        HpGt75Board = new Board
        {
            Id = "hp-gt75", Title = "惠普 GT75 · 测试", P = "lights.hp-gt75.", DeviceTag = "VID_258A&PID_010C",
            Keys = HpGt75.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, HpGt75.Keys, "hp-gt75", null, 30, 0.2, null, null, null, false, 0, 0, false, false, 0, 0, 0),
            Present = HpGt75.Present,
        };
        HpGt98Board = new Board
        {
            Id = "hp-gt98", Title = "惠普 GT98 · 测试", P = "lights.hp-gt98.", DeviceTag = "VID_258A&PID_010C",
            Keys = HpGt98.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, HpGt98.Keys, "hp-gt98", null, 30, 0.2, null, null, null, false, 0, 0, false, false, 0, 0, 0),
            Present = HpGt98.Present,
        };
        HpGt87Board = new Board
        {
            Id = "hp-gt87", Title = "惠普 GT87 · 测试", P = "lights.hp-gt87.", DeviceTag = "VID_258A&PID_010C",
            Keys = HpGt87.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, HpGt87.Keys, "hp-gt87", null, 30, 0.2, null, null, null, false, 0, 0, false, false, 0, 0, 0),
            Present = HpGt87.Present,
        };
        MchoseG75ProBoard = new Board
        {
            Id = "mchose-g75pro", Title = "迈从 G75 Pro · 测试", P = "lights.mchose-g75pro.", DeviceTag = "VID_258A&PID_010C",
            Keys = MchoseG75Pro.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, MchoseG75Pro.Keys, "mchose-g75pro", null, 30, 0.2, null, null, null, false, 0, 0, false, false, 0, 0, 0),
            Present = MchoseG75Pro.Present,
        };
        // One K98 board per PID. 0x0195 gets "k98" and the title "K98". Others get "k98-" plus
        // lowercase hex, e.g. 0x027D gives "k98-027d", which is listed in unplugHintIds. All share
        // P "lights.k98.".
        K98Boards = K98.Pids.Select(pid =>
        {
            // The id is computed once and captured by MakeLink, so the link and the board use the
            // same string.
            string id = pid == 0x0195 ? "k98" : $"k98-{pid:x4}";
            return new Board
            {
                Id = id, Title = pid == 0x0195 ? "K98" : "K98 V2", P = "lights.k98.", DeviceTag = $"VID_258A&PID_{pid:X4}",
                Keys = K98.Keys, Leds = 126,
                MakeLink = () => new F87V1Link(() => K98.Find(pid), K98.Keys, id, null, 40, 3, null, null, null, false, 0, 0, false, false, 0, 0, 120),
                Present = () => K98.Present(pid),
            };
        }).ToArray();
        // WelnoraF3261Board and GK102Board share the 258A:0049 tag and the same header bytes. Only
        // the Find probe and keys differ.
        WelnoraF3261Board = new Board
        {
            Id = "welnora-f3261", Title = "狼蛛 F3261 · 测试", P = "lights.welnora-f3261.", DeviceTag = "VID_258A&PID_0049",
            Keys = WelnoraF3261.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(WelnoraF3261.Find, WelnoraF3261.Keys, "welnora-f3261", new byte[] { 8, 10, 122, 1 }, 40, 3, null, null, null, false, 0, 0, false, false, 8, 0, 0),
            Present = WelnoraF3261.Present,
        };
        GK102Board = new Board
        {
            Id = "gk102", Title = "GK102", P = "lights.gk102.", DeviceTag = "VID_258A&PID_0049",
            Keys = GK102.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(GK102.Find, GK102.Keys, "gk102", new byte[] { 8, 10, 122, 1 }, 40, 3, null, null, null, false, 0, 0, false, false, 8, 0, 0),
            Present = GK102.Present,
        };
        G87V1Board = new Board
        {
            Id = "g87v1", Title = "G87 V1", P = "lights.g87v1.", DeviceTag = "VID_41E4&PID_2201",
            Keys = G87V1.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(G87V1.Find, G87V1.Keys, "g87v1", null, 40, 0.1, null, null, null, false, 0, 0, true, false, 8, 0, 0),
            Present = G87V1.Present,
        };
        B75Board = B75.Spec.MakeBoard("B75");
        LingbaoK98ProBoard = B75.LingbaoK98Pro.MakeBoard("K98 Pro · 带屏");
        GravastarK98Board = B75.GravastarK98.MakeBoard("重力星球 K98");
        MchoseZ75Board = B75.MchoseZ75.MakeBoard("迈从 Z75");
        MchoseG98Board = new Board
        {
            Id = "mchose-g98", Title = "迈从 G98 · 测试", P = "lights.mchose-g98.", DeviceTag = "VID_258A&PID_010C",
            Keys = MchoseG98.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, MchoseG98.Keys, "mchose-g98", null, 40, 0.2, null, null, null, false, 0, 0, false, false, 8, 0, 0),
            Present = MchoseG98.Present,
        };
        MchoseG98ProBoard = B75.MchoseG98Pro.MakeBoard("迈从 G98 Pro · 测试");
        MchoseG98V2Board = B75.MchoseG98V2.MakeBoard("迈从 G98 V2 · 测试");
        RkR87ProRFBoard = B75.RkR87ProRF.MakeBoard("RK R87 Pro · 测试");
        RkT75Board = B75.RkT75.MakeBoard("RK T75");
        KzziK75v2ProBoard = B75.KzziK75v2Pro.MakeBoard("珂芝 K75 V2 Pro · 测试");
        // One board per KZZI model. PID 0x0186 gets P "lights.kzzi-k68pro." and every other model
        // shares "lights.kzzi-k75.".
        KzziK75Boards = KzziK75.Models.Select(m =>
        {
            string id = KzziK75.Id(m.Item1);
            // The map is loaded once per model, and the same array serves as Keys and as the key
            // list given to each new link.
            KeySlot[] keys = CMK87.Load(m.Item3).Item1;
            int pid = m.Item1;
            return new Board
            {
                Id = id, Title = m.Item2, P = pid == 0x0186 ? "lights.kzzi-k68pro." : "lights.kzzi-k75.", DeviceTag = $"VID_258A&PID_{pid:X4}",
                Keys = keys, Leds = 126,
                MakeLink = () => new F87V1Link(() => KzziK75.Find(pid), keys, id, null, 40, 1, null, null, KzziK75.Order, false, 0, 0, false, false, 0, 0, 120),
                Present = () => KzziK75.Find(pid) != null,
            };
        }).ToArray();
        VgnV98v3Board = B75.VgnV98v3.MakeBoard("V98Pro V3");
        VgnV98v3bBoard = B75.VgnV98v3b.MakeBoard("V98Pro V3");
        MchoseZ75SBoard = B75.MchoseZ75S.MakeBoard("迈从 Z75S · 测试");
        G87V2Board = new Board
        {
            Id = "g87v2", Title = "G87 V2 · 有线", P = "lights.g87v2.", DeviceTag = "VID_3837&PID_2015",
            Keys = G87V2.Keys,
            MakeLink = () => new ExtraLink(new K99Link(Gt75Vid, G87V2.Pid8k, null, null, null, false), G87V2.SpaceExtra),
            Present = G87V2.WiredPresent,
        };
        // Like K99, the 2.4G board reports present only when the wired G87 V2 is absent.
        G87V2Rx = new Board
        {
            Id = "g87v2rx", Title = "G87 V2 · 2.4G", P = "lights.g87v2.", DeviceTag = "VID_3837&PID_3033",
            Keys = G87V2.Keys,
            MakeLink = () => new ExtraLink(new K99Link(Gt75Vid, MCHOSE.Pid, G87V2.WiredPresent, "G87 V2", null, false), G87V2.SpaceExtra),
            Present = () => MCHOSE.Present("G87 V2", null) && !G87V2.WiredPresent(),
        };
        MchoseG75V2Board = new Board
        {
            Id = "mchose-g75v2", Title = "迈从 G75 V2 · 测试", P = "lights.mchose-g75v2.", DeviceTag = "VID_3837&PID_2021",
            Keys = G75V2.Keys,
            MakeLink = () => new ExtraLink(new K99Link(Gt75Vid, G75V2.Pid, null, null, null, false), G75V2.SpaceExtra),
            Present = G75V2.WiredPresent,
        };
        // Reports present only when the "G75 V2" receiver is found and the wired G75 V2 is not
        // connected.
        MchoseG75V2Rx = new Board
        {
            Id = "mchose-g75v2rx", Title = "迈从 G75 V2 · 2.4G · 测试", P = "lights.mchose-g75v2.", DeviceTag = "VID_3837&PID_3033",
            Keys = G75V2.Keys,
            MakeLink = () => new ExtraLink(new K99Link(Gt75Vid, MCHOSE.Pid, G75V2.WiredPresent, "G75 V2", null, false), G75V2.SpaceExtra),
            Present = () => MCHOSE.Present("G75 V2", null) && !G75V2.WiredPresent(),
        };
        MchoseG75V2K1Board = new Board
        {
            Id = "mchose-g75v2k1", Title = "迈从 G75 V2 · 1K · 测试", P = "lights.mchose-g75v2k1.", DeviceTag = "VID_3837&PID_3016",
            Keys = G75V2K1.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(G75V2K1.Find, G75V2K1.Keys, "mchose-g75v2k1", null, 40, 0.2, null, null, null, false, 0, 0, false, false, 8, 0, 0),
            Present = G75V2K1.Present,
        };
        // Present uses Find1k, the same lookup the link uses to open the device.
        G87V2K1 = new Board
        {
            Id = "g87v2k1", Title = "G87 V2 · 1K 有线", P = "lights.g87v2k1.", DeviceTag = "VID_3837&PID_201A",
            Keys = G87V2.Keys1k, Leds = 126,
            MakeLink = () => new F87V1Link(G87V2.Find1k, G87V2.Keys1k, "g87v2k1", G87V2.Head1k, 40, 3, null, null, null, false, 0, 0, false, false, 8, 0, 0),
            Present = () => G87V2.Find1k() != null,
        };
        // PID 0x00C1 gets "rk98". Others get "rk98-" plus lowercase hex, e.g. 0x00D8 gives
        // "rk98-00d8". UnplugHint covers them through StartsWith("rk98-"). Only 0x00D8 gets the
        // test title.
        Rk98 = RK98.Pids.Select(pid =>
        {
            string id = pid == 0x00C1 ? "rk98" : $"rk98-{pid:x4}";
            return new Board
            {
                Id = id, Title = pid == 0x00D8 ? "RK98 (00D8) · 测试" : "RK98", P = "lights.rk98.", DeviceTag = $"VID_258A&PID_{pid:X4}",
                Keys = RK98.Keys, Leds = 126,
                MakeLink = () => new RK98Link(pid, RK98.Keys, id),
                Present = () => RK98.Present(pid),
            };
        }).ToArray();
        RkR87SBoard = new Board
        {
            Id = "rk-r87s", Title = "RK R87S · 测试", P = "lights.rk-r87s.", DeviceTag = "VID_258A&PID_0129",
            Keys = RK98.R87SKeys, Leds = 126,
            MakeLink = () => new RK98Link(RK98.R87SPid, RK98.R87SKeys, "rk-r87s"),
            Present = () => RK98.Present(RK98.R87SPid),
        };
        // Keys is loaded when the board is built. MakeLink loads the same map file again each time
        // a link is made.
        RkR87Board = new Board
        {
            Id = "rk-r87", Title = "RK R87 RGB · 有线 · 测试", P = "lights.rk-r87.", DeviceTag = "VID_258A&PID_00F6",
            Keys = CMK87.Load("rk_r87_map.json").Item1, Leds = 126,
            MakeLink = () => new RK98Link(0x00F6, CMK87.Load("rk_r87_map.json").Item1, "rk-r87"),
            Present = () => RK98.Present(0x00F6),
        };
        AsusAzoth96WirelessBoard = new Board
        {
            Id = "asus-azoth96he-24g", Title = "ROG 夜魔 98 HE · 2.4G · 测试", P = "lights.asus-azoth96he.", DeviceTag = "VID_0B05&PID_1AD0",
            Keys = CMK87.Load("asus_azoth96he_map.json").Item1, Leds = 128,
            MakeLink = () => new SpeedNova8KLink(),
            Present = SpeedNova8K.Present,
        };
        // Built last, so every board field assigned above is already set. Boards from other
        // classes are read here as well. The finished array is passed through
        // VialRgbGeneric.WithVialRgb, and All holds what it returns.
        All = VialRgbGeneric.WithVialRgb(new Board[]
            {
                KeyverseInfi100.Board, Sweep1130G.K1Lite, MsiGk500w.Board, Sweep1130G.Ak039, Sweep1130G.Lt75, BY0031.Board, MachenikeGK80.Board, LangtuLT95Sonix.Board, WelnoraNB98.Board, GravastarK1.Board, AkkoAir01.Board, Hero68Mini.Board, Yogo75Pro.Board, KzziI75.Board, MchoseK87S.Board,
                K99, K99Wired, WelnoraS87ProBoard, WelnoraS75Pro.Board, WelnoraF108Pro.Board, WelnoraL99.Board, WelnoraS98Pro.Board, F98WiredBoard, Nova75Board, Zh980Sonix.Board, MsiGk600.Board, DareuA68.Board, Vk99V1Board, Valkyrie75Board, Ikbc108.Board,
                Gs3108Board, Gs3104Board, Gs3075Board, Glow75Board, Zh980HfdBoard, Hi8Rx.Board, K75V2Rx.Board, Sweep1129BY.GX87, Sweep1129BY.B87, Sweep1129BY.K87, Kt68Board, GanssES101TBoard, SknQinglong3.Board, AjazzAk870Pro.Board, Ak650Board,
                Pd100mBoard, JdRs2Board, RxStormRX870Board, Ak980Board, Lt104Board, AjazzMk87Board, MagFlash80Board, LangtuT88Board, VterGalaxy100Board, K98ProBoard, EweadnX98.Board, X98Rx.NativeBoard, X98Rx.LegacyBoard, Aurora65Board, Hero68Board,
                Hero68AirRx.Board, Hero68XsBoard, DareuCool68v2Board, Hero84Board, Hero99Board, Aurora75ppBoard, Aurora75proBoard, VgnV98v4Board, VgnV98v4K1Board, VgnV98v4TimiBoard, Spark1.Board, Spark1.Nd63Board, Mars68Peldera.Board, Beat75V2Peldera.Board, Zero75SPeldera.Board,
                HexMx68.Board, WelnoraF75.Board, WelnoraF99.Board, RkR98.Board, F87V1Board, LeobogHi98Board, LeobogHi8Board, LeobogHi75Board, LingbaoK98Board, K99V1Board, K99V2Board, MchoseG98Board, KX75Board, MchoseX75V1Board, MchoseX75V2Board,
                XinmengX75Board, AusdomH75Board, AusdomH87Board, GeekzbStory65Board, GeekzbTaste65Board, MxrsScc100Board, InphicK87ProBoard, InphicK87Board, WelnoraF108Board, WelnoraF99ProBoard, HpGt75Board, HpGt98Board, HpGt87Board, MchoseG75ProBoard, SG75Board,
                G87V1Board, G87V2Board, G87V2Rx, G87V2K1, MchoseG75V2Board, MchoseG75V2Rx, MchoseG75V2K1Board, WelnoraF3261Board, GK102Board, B75Board, LingbaoK98ProBoard, GravastarK98Board, KzziK75v2ProBoard, MchoseZ75Board, MchoseZ75SBoard,
                RkT75Board, VgnV98v3Board, VgnV98v3bBoard, B75.VgnV87v2Board, B75.VgnV108Board, B75.VgnV108bBoard, MchoseG98ProBoard, MchoseG98V2Board, RkR87ProRFBoard, G813, G610.Brown, G610.Red, Halo96V2, Nut108Board, IlovbeeB98Peldera.Board,
                Stars80Peldera.Board, MW75R4Peldera.Board, Ctrl100.Board, Nut65Board, BlockboyFK680Board, Imk60Board, Mix87, Mix87v1, Ace75, Ace75k16, MchoseGt75Board, Rs7V2Board, Fuzzy60V2Board, Hex80Board, AtkRs6PlusBoard,
                AtkRs6Board, AtkRs6AirBoard, AtkRs8AirBoard, AtkFuzzy63V2Board, AtkRs6V2Board, Cmk87, Cmk87Mac, Fl980, Fl980Mac, KzziI98.Board, HpGt06.Board, HpGt06Rx.Board, LeobogHi87.Board, LeobogHi87Rx.Board, Nova98.Board,
                Nova98Rx.Board, WelnoraF87S.Board, WelnoraWin60Se.Board, F87V2Board, Nut87Board, Dk108Board, Vega108Board, LenovoRt60Board, Nut75Board, Nut75RxBoard, Vega108RxBoard, Sunny75Board, Sunny80HEBoard, X87Board, X87V2Board,
                X75ProBoard, Sweep1203D.Ec75, Sweep1203D.X87Old, Neo108Board, Neo108IsoBoard, Neo108V2Board, WelnoraMini60Board, Al98ProBoard, Al98ProRxBoard, WelnoraF99MaxBoard, LeobogAmg65Board, Edge63Board, VxeV87.Board, Vgn98.Board, Vgn98.BoardV2,
                Vgn98.S99Board, Lio87.Board, AtkV75x.Board, AtkZ87.Board, AtkZ87.BoardV2, Rainy75.Board, Crush80.Board, NaviPeldera.Board, Neon75Extreme.Board, Max102Peldera.Board, VgnN75Pro.Board, VgnN75Rgb.Board, AjazzAk966.Board, IrokFe104.Board, Air108.Board,
                VK99V2.Board, VkRx.MaxBoard, VkRx.StdBoard, VK87V2.Std.Board, VK87V2.Max.Board, VK75.Max.Board, VK75.Std.Board, IlovbeeB75Pro.Pro.Board, Centauri80.Board, Made68V2.Board, Made68Ultra.Board, BrabenorMade68Pro.Board, BrabenorViva63.Board, BrabenorMade84V2.Board, Aurora80.Board,
                PmoP75.Board, RiccksRs8.Board, PmoWave75.Board, FekerC75.Board, VterGalaxy100V2.Board, RainyV2.Board, RainyV2Rx.Board, WobLab.Rainy75RtBoard, WobLab.J75RtBoard, WobLab.Zen65RtBoard, Moon75.Board, Ex60.Board, Ex60.Locus61ProBoard, Mad60Q.Board, Mad60Q.TitanBoard,
                Cherry20.Boards[0], Cherry20.Boards[1], Cherry20.Boards[2], Cherry20.Boards[3], Pixiu68.Board,
            }
            .Append(XinmengM87.Board)
            .Append(MachenikeKT84.Board)
            .Append(LeobogAmg65Sonix.Board)
            .Concat(EweadnM98.Boards)
            .Concat(LangtuT87Boards)
            .Concat(Sk98Boards)
            .Concat(Ace68)
            .Concat(Eweadn.Models.Select(Eweadn.MakeBoard))
            .Concat(Fly75.Models.Select(Fly75.MakeBoard))
            .Concat(Rk98)
            .Append(RkR87SBoard)
            .Append(RkR87Board)
            .Concat(K98Boards)
            .Concat(KzziK75Boards)
            .Concat(Nuvoton.Boards())
            .Concat(WootingKb.Boards)
            .Concat(Keychron.Boards)
            .Concat(FlAlpha.Boards)
            .Append(ReadsonHw108.Board)
            .Append(YjxF68.Board)
            .Append(SamaSm68.Board)
            .Concat(RkK99.Boards)
            .Append(RkR87ProV2.Board)
            .Append(KzziK98V2Glw.Board)
            .Append(KzziK75V2Glw.Board)
            .Append(KzziK75V2GlwRx.Board)
            .Concat(Nano68ProArb.Boards)
            .Concat(VgnFlash68.Boards)
            .Append(Hacker75M.Board)
            .Append(Agx60.Board)
            .Concat(Qk60He.Boards)
            .Concat(NuPhyHe.Boards)
            .Concat(NuPhyIo.Boards)
            .Concat(Smart875Via.Boards)
            .Concat(GTS68.Boards)
            .Concat(Age80.Boards)
            .Concat(KeyverseSt63.Boards)
            .Concat(AsusKb.Boards)
            .Append(AsusAzoth96WirelessBoard)
            .Append(Tx75.Board)
            .Append(Fal75.Board)
            .Concat(RazerKb.Boards)
            .Concat(RazerLegacy.Boards)
            .Append(Corsair.K70Mk2Board)
            .Append(Corsair.K100Board)
            .Concat(Mad60He.Boards)
            .Concat(Mad60Q.Mad60V2Boards)
            .Concat(Mad60Q.Mad68V2Boards)
            .Append(Mad60Q.Mad75DualBoard)
            .Append(Mad60Q.Mad75Dual32F3Board)
            .Concat(Mad60Q.Mad75SingleBoards)
            .Concat(Mad60Q.Titan75TurboBoards)
            .Append(Mad60Q.Titan75TurboDualBoard)
            .Append(Mad60Q.Nano68V2Board)
            .Append(Mad60Q.Nano68V2BBoard)
            .Concat(Hola87.Boards)
            .Append(KuroK89.Board)
            .Append(Gk6x.Board)
            .Append(Gk6x.Gk87Board)
            .Append(Gk6x.Gk96Board)
            .Append(Dareu.Board)
            .Concat(DareuEk87.Boards)
            .Append(Qhw.Board)
            .Append(Qhw.RxBoard)
            .Append(Qhw.K87Board)
            .Append(Qhw.K87RxBoard)
            .Append(Qhw.G87Board)
            .Append(Qhw.G87RxBoard)
            .Append(Ite8291.Board)
            .Concat(RogLaptop.Boards)
            .Append(MsiSseLaptop.Board)
            .Append(LegionSpectrum.Board)
            .Append(LenovoLegion7.Board)
            .Concat(LenovoLegionOld.Boards)
            .Concat(LenovoC197.Boards)
            .Concat(AlienwareLaptop.Boards)
            .Concat(SteelSeriesKb.Boards)
            .Concat(SteelSeriesM750.Boards)
            .Concat(LampArrayKb.Boards())
            .Append(TicktypeDp104.Board)
            .Append(TicktypeEvo75.Board)
            .Concat(G915.Boards)
            .Concat(G8080.Boards)
            .Concat(TunerUsb.Boards)
            .Concat(RoccatDirect.Boards)
            .Append(EndorfyOmnis.Board)
            .Concat(EvisionV2Generic.Boards)
            .Concat(TunerLogi8081.Boards)
            .Concat(CorsairBragi.Boards)
            .Concat(TunerSrgbQmk.Boards)
            .Concat(TunerNzxt.Boards)
            .Concat(TunerExact.Boards)
            .Concat(TunerCorsair.Boards)
            .Concat(TunerLogiCatalog.Boards)
            .Append(Gmk104Peldera.Board)
            .Concat(WelnoraF75Variants.Boards)
            .ToArray());
    }
}
