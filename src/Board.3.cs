/*
 * Catalogs the keyboard models the program can drive. Each Board bundles an Id, a Title, a
 * settings prefix P, a device tag prefix with an optional PID filter, a key layout, an LED count,
 * and delegates that probe for the device and build its IFrameLink. Static fields build one board
 * each, or one per PID or model via LINQ Select, and All collects them together with boards held
 * by other classes. Static initializers run in textual order, so maps and model tables must stay
 * above the fields that read them, and All must stay below everything it lists. TagMatches,
 * SameKeyboard, UnplugHint, CalLink and CalKeys are the run-time queries on a chosen board.
 */
using HidSharp;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DeviceBattery
{
    // One keyboard model we can control.
    internal sealed class Board
    {
        /// <summary>
        /// Id keys calibration data and the hint chain. P is the settings prefix, and some boards
        /// share it (both K99 boards use "lights."), which makes SameKeyboard treat them as one
        /// keyboard. DeviceTag is a case-insensitive prefix tested by TagMatches, and Pids, when
        /// set, further restricts the PID. CalLink invokes MakeLink on every call, so a lambda such
        /// as () =&gt; new K99Link(...) gives each CalLink call its own link.
        /// </summary>
        public string Id, Title, P, DeviceTag; public int[] Pids; public KeySlot[] Keys; public System.Func<IFrameLink> MakeLink;
        /// <summary>
        /// Present is the detection probe. Most boards below close over their VID and PID, as in ()
        /// =&gt; HidFind.Present(14391, 12301) for Mix87.
        /// </summary>
        public System.Func<bool> Present; public bool Mono;
        /// <summary>
        /// Defaults to 128 for boards whose initializer leaves it out, such as K99, G813, Mix87,
        /// the ACE boards and the G87 V2 and G75 V2 K99Link boards. CalLink passes it to
        /// HiveStripRender as KeyLeds.
        /// </summary>
        public int Leds = 128;
        /// <summary>
        /// Starts as an empty array rather than null, so CalLink can test Strips.Length directly.
        /// Among the boards built here, only BlockboyFK680Board assigns it.
        /// </summary>
        public HiveZone[] Strips = System.Array.Empty<HiveZone>();
        /// <summary>
        /// Set here on K99, K99Wired and MchoseGt75Board. CalLink reads it only when MakeLink
        /// returns a K99Link and ignores it for any other link type.
        /// </summary>
        public SideBar Side;
        /// <summary>
        /// Gt75Vid equals 14391 and Gt75Pid equals 12333, the decimal forms that other boards write
        /// as literals. MchoseGt75Board builds its tag, link and presence probe from these
        /// constants.
        /// </summary>
        public const int Gt75Vid = 0x3837, Gt75Pid = 0x302D, Gt75BootPid = 0x302F;

        /// <summary>
        /// Cache behind CalKeys. It stays null until the first read of that property.
        /// </summary>
        private KeySlot[] calKeys;
        /// <summary>
        /// Example: DeviceTag "VID_3837&amp;PID_3033" with Pids null accepts
        /// "vid_3837&amp;pid_3033&amp;mi_02", because the prefix test ignores case. With Pids set,
        /// the prefix only selects a family. For instance, Edge63Board's "VID_373B&amp;PID_1" lets
        /// through any PID starting with 1, and the regex then requires the parsed PID (e.g.
        /// "PID_120F" gives 0x120F) to be in Pids.
        /// </summary>
        public bool TagMatches(string tag)
        {
            // A null or empty DeviceTag, or a null tag, rejects before any parsing, so a board
            // without a tag never matches. StartsWith with OrdinalIgnoreCase compares the raw
            // characters without culture rules.
            if (string.IsNullOrEmpty(DeviceTag) || tag == null || !tag.StartsWith(DeviceTag, System.StringComparison.OrdinalIgnoreCase)) return false;
            // A bare prefix can admit more than one model. For example, F87V2Board's
            // "VID_38A6&PID_27" also accepts Al98ProBoard's "VID_38A6&PID_273D".
            if (Pids == null) return true;
            // Takes the first "PID_" followed by four hex digits anywhere in the tag. A tag with
            // no such group fails on the next line when Pids is set.
            var m = Regex.Match(tag, @"PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
            // Convert.ToInt32 with base 16 parses the four captured digits. The pattern admits
            // only hex digits, so the parse cannot throw here.
            return m.Success && Pids.Contains(System.Convert.ToInt32(m.Groups[1].Value, 16));
        }
        /// <summary>
        /// Evaluated on every read as one chain of conditional expressions tested top to bottom, so
        /// the first matching branch wins and order matters. Prefix tests such as
        /// StartsWith("kzzi-k75") or StartsWith("mchose-z75") sit above the unplugHintIds fallback
        /// and take precedence over it. Branches that append EvModes.OfficialSeen or an Issue field
        /// read those statics at call time, so the text can change between reads. The result is
        /// null when no branch matches.
        /// </summary>
        public string UnplugHint
        {
            get
            {
                // Handled before the chain. The same id also gets its own playback link in CalLink
                // and its own key layout in CalKeys.
                if (Id == "kuro-k89pro") return KuroK89.Hint;
                // These two tests use ==, so they work with a null Id. The StartsWith calls below
                // would throw NullReferenceException on one, so Id must be set before the chain is
                // reached.
                if (Id == "zuohe-zh980-sonix") return "ZH980 实验测试：仅有线，先退出原厂驱动及网页测试页；每次短测约 10 秒。会闪或打字异常立即停止；停止不保证恢复原灯效。";
                // The EvModes.Of(Id) != null branch gives a shared text to several ids. It sits
                // after the atk-z87, dk108 and vgn-flash68 tests, so those ids keep their own
                // wording. Delegated branches such as RazerKb.HintFor, AsusKb.HintFor or the "is
                // St63Model st63" pattern take their text from the matched class or model.
                return Id.StartsWith("atk-z87") ? "只支持插线；用前先退出 ATK HUB" + (EvModes.OfficialSeen != null ? "。刚才检测到在运行：" + EvModes.OfficialSeen : "")
                : Id == "dk108" ? "只支持插线；用前先关掉官方驱动"
                : Id.StartsWith("vgn-flash68") ? "只支持插线；用前先关掉 VGN 驱动（V HUB）"
                : EvModes.Of(Id) != null
                    ? "用之前先退出官方驱动 / ATK HUB(任务管理器里也别有 game-power-service.exe、AudioRecord.exe),不然两边抢着写灯会闪"
                      + (EvModes.OfficialSeen != null ? "。刚才检测到在运行：" + EvModes.OfficialSeen : "")
                : Id == "fl-air108" ? "只支持插线（B 版）；用前先完全退出腹灵驱动（包括托盘图标）"
                : Id == "ganss-gs3108t-pro" || Id == "ganss-gs3104t-pro" || Id == "ganss-gs3075t" ? "只支持插线（拨到有线档）；先关掉高斯网页驱动（ganss.driveall.cn）；2.4G 接收器不支持；灯位不对请用校准"
                : Id == "ajazz-ak980" ? "只支持插线；先退出黑爵驱动；灯位不对请用校准"
                : Id == "jamesdonkey-rs2r" ? "只支持插线（拨到有线档）；先完全退出贱驴驱动（托盘图标也要退出）；2.4G 接收器不支持；灯位不对请用校准"
                : Id == "xuanpai-pd100m" ? "只支持插线（拨到有线档）；先退出玄派 MetaHub 驱动；2.4G 接收器不支持；灯位不对请用校准"
                : Id.StartsWith("langtu-t87") ? "只支持插线（拨到有线档）；先退出狼途驱动（托盘里的 LANGTU 和 Music.exe 也要关），网页驱动页面也关掉；2.4G / 蓝牙不支持；背后灯箱不归 Peldera 控制；灯位不对请用校准"
                : Id == "langtu-lt104" ? "只支持插线（拨到有线档）；先退出狼途驱动；单模有线版（1A2C:8780）不支持；灯位不对请用校准"
                : Id.StartsWith("valkyrie-") ? "只支持插线；用前先完全退出瓦尔基里驱动（Valkyrie Driver）和 vkhub 网页；灯位不对请用校准"
                : Id == "weikav-nut75-24g" ? "插原装 2.4G 接收器、键盘拨到 2.4G 档（拔掉数据线；线和接收器都插着时只推有线）；先关掉维咖官方网页驱动（weikav.driveall.cn）/ Music.exe；无线帧率比有线低（约 20 帧/秒）；测试版，灯位不对请用校准"
                + (Nut75Rx.Issue != null ? "。现在：" + Nut75Rx.Issue : "")
                : Id == "hexgears-mx68v2" ? "只支持插线；先关掉黑峡谷官方驱动；开始推灯时会把键盘灯效模式切到「驱动控制」(写一次)，停止 / 退出 Peldera 时自动改回原来的模式" + (HexMx68.Issue != null ? "。现在：" + HexMx68.Issue : "")
                : Id == "aurora65sl" ? "只支持插线；先关掉星闪官方驱动网页；灯效要先在官方驱动里切成『自定义』" + (Spark1.Issue != null ? "。现在：" + Spark1.Issue : "")
                : Id == "readson-hw108" ? "只支持插线（拨到有线档）；先关掉赤暴官方驱动"
                : Id == "yjx-f68" ? "只支持插线；先关掉键盘自带的驱动；灯位还没有资料，第一次用请先在 Peldera 里做一次『校准灯位』；停止后键盘自己回原来的灯效"
                : Id == "sama-sm68" ? "只支持插线（拨到有线档）；先关掉 ZA68 / SM68 官方驱动；2.4G / 蓝牙不支持；侧灯条和旋钮不归 Peldera 控制；灯位不对请用校准"
                : Id.StartsWith("rk-k99") ? "只支持插线，2.4G 接收器不支持；先关掉 RK 驱动（桌面版和网页版都关）"
                : NuPhyHe.Is(Id) ? "只支持插线；先关掉 NuPhy 网页驱动（drive.nuphy.io）和 NuPhyIO；先把键盘背光打开、亮度调高（灯效颜色会跟着键盘亮度变暗）；停止后约 3 秒自动回到原来的灯效"
                : Id.StartsWith("fl-alpha75he") ? "只支持插线；先关掉腹灵网页驱动。停止后如果灯停住不动，按 Fn 切一下灯效或拔插 USB"
                : Id == Ex60.Locus61Pro.Id ? "只支持插线；用前先关掉 MEETKB HUB 网页驱动（hub.meetkb.com）。测试版：上下灯位方向待实测，键位不对请用校准；22 颗氛围灯 Peldera 不控制（保持原来的颜色）；板载灯效是 13 号时进不了软件控灯（不亮），换一个板载灯效再试"
                : Id == "cherry-mx20s" ? "只支持插线；用前先退出 CHERRY Utility"
                : Id == "atk-rs6plus" ? "只支持插线（拨到有线档）；先关掉 ATK HUB 网页驱动（hub.atkgear.com）的页面；固件低于 1.00 不亮灯；灯位不对请用校准"
                : Id == "atk-rs6v2" ? "只支持插线（拨到有线档）；先关掉 ATK HUB 网页驱动（hub.atkgear.com）的页面；Ins / Del 和上下两层灯不对请用校准"
                : Id == "atk-fuzzy63v2" ? "只支持插线；先关掉 ATK HUB 网页驱动（hub.atkgear.com）的页面；固件低于 1.00 不亮灯；灯位不对请用校准"
                : Id == "hex80" ? "先关掉 ATK HUB 网页驱动（hub.atkgear.com），插线使用"
                : Id == "alienware-aw510k" ? "只支持插线；用前先退出 Alienware Command Center（AWCC）。停止后键盘停在最后一帧，拔插 USB 回到原灯效"
                : Id == "razer-v3pro-tkl" || RazerKb.Models.Any(m => m.Id == Id) ? RazerKb.HintFor(Id)
                : Id == "asus-falchion75he" ? "只支持插线；先彻底退出 Armoury Crate（任务管理器里也不要有 LightingService）、关掉 Gear Link 网页。开始控灯时键盘进「软件控灯模式」（只在内存里），停止 / 闲置暂停 / 退出 Peldera 时自动退出、回到原来的灯效"
                : Id == "asus-tx75" ? "只支持插线；先关掉 Gear Link 网页、退出 Armoury Crate。开始控灯时键盘会进「软件控灯模式」，停止 / 闲置暂停 / 退出 Peldera 时自动退出、回到原来的灯效（进、出各存一次设置，和官方软件控灯一样）"
                : AsusKb.Is(Id) ? AsusKb.HintFor(Id)
                : Id == "lingbao-k98pro" ? "只支持插线，2.4G 接收器不支持；先退出凌豹驱动；颜色顺序或灯位不对的话请用校准；拔线前先点「停止」，避免键盘卡住"
                : Id == "gravastar-k98" ? "只支持插线（拨到有线档），2.4G / 蓝牙不支持；先关掉重力星球网页驱动（support.gravastar.com/1khub）；屏幕和旋钮 Peldera 不控制；灯位不对请用校准；拔线前先点「停止」，避免键盘卡住"
                : Id.StartsWith("corsair-") ? "只支持插线；先完全退出 iCUE（Windows 还要停掉 Corsair Service 服务），不然会抢灯闪烁。测试版，灯位不对的话请用校准"
                : Id == "rk-r87s" ? "只支持插线，2.4G / 蓝牙不支持；先退出 RK 驱动（桌面版和网页版都关）"
                : Id == "rk-r87pro-rf" ? "只支持插线，2.4G / 蓝牙不支持；先退出 RK 驱动（桌面版和网页版都关）；拔线前先点「停止」"
                : Id == "mchose-g98v3" || Id == "mchose-g98v3rx" ? "支持插线和 2.4G 接收器（线和接收器都插着时只推有线），蓝牙不支持；先关掉迈从 M HUB 网页驱动；灯位不对请用校准"
                : Id == Qhw.K87V3.Tag || Id == Qhw.K87V3.RxTag ? "支持插线和 2.4G 接收器（线和接收器都插着时只推有线），蓝牙不支持；先关掉迈从 M HUB 网页驱动；环绕灯 / 指示灯 Peldera 控制不了；灯位不对请用校准"
                : Id == Qhw.G87V3.Tag || Id == Qhw.G87V3.RxTag ? "支持插线和 2.4G 接收器（线和接收器都插着时只推有线），蓝牙不支持；先关掉迈从 M HUB 网页驱动；滚轮旁的指示灯 Peldera 控制不了；灯位不对请用校准"
                : Id == "mchose-g98" || Id == "mchose-g98pro" ? "只支持插线，2.4G / 蓝牙不支持；先关掉迈从 M HUB 网页驱动；拔线前先点「停止」，避免键盘卡住"
                : Id == "inphic-k87pro" ? "只支持插线（拨到有线档）；先完全退出英菲克驱动；2.4G 接收器 / 蓝牙不支持；灯带 Peldera 不控制；灯位不对请用校准；拔线前先点「停止」，避免键盘卡住"
                : Id == "ausdom-h87plus" ? "只支持插线（拨到有线档）；先完全退出阿斯盾 H HUB / AHUB 驱动；2.4G 接收器 / 蓝牙不支持；键盘固件收包慢，灯效约 11 帧/秒；灯位不对请用校准；拔线前先点「停止」，避免键盘卡住"
                : Id == "geekzb-story65" || Id == "geekzb-taste65" ? "只支持插线（拨到有线档）；先完全退出 GEEKZB Keyboard 驱动；2.4G 接收器 / 蓝牙不支持；灯位不对请用校准；拔线前先点「停止」，避免键盘卡住"
                : Id == "welnora-f99max" ? "只支持插线（拨到有线档），2.4G / 蓝牙不支持；先完全退出 WELNORA F99MAX 驱动；屏幕和旋钮 Peldera 不控制；灯位不对请用校准"
                : Id.StartsWith("kzzi-k75") ? "只支持插线（拨到有线档），2.4G / 蓝牙不支持；先完全退出 KZZI HUB（托盘图标也要退出）；灯位或颜色不对请用校准；拔线前先点「停止」，避免键盘卡住"
                : Id == "welnora-f99pro" ? "只支持插线（拨到有线档）；先完全退出 WELNORA F99 驱动（OemDrv.exe）；2.4G 接收器 / 蓝牙不支持；灯位不对请用校准；拔线前先点「停止」，避免键盘卡住"
                : Id == "hp-gt75" ? "只支持插线（拨到有线档）；先完全退出 HP 驱动（网页版和电脑版都关）；2.4G 接收器 / 蓝牙不支持；旋钮灯 Peldera 不控制；灯位不对请用校准；拔线前先点「停止」，避免键盘卡住"
                : Id == "mchose-g75pro" ? "只支持插线（拨到有线档）；先关掉迈从 M HUB 网页驱动；2.4G 接收器 / 蓝牙不支持；灯位不对请用校准；拔线前先点「停止」，避免键盘卡住"
                : Id == "welnora-f108" ? "只支持插线（拨到有线档）；先完全退出 WELNORA F108 驱动；2.4G 接收器 / 蓝牙不支持；灯位不对请用校准；拔线前先点「停止」，避免键盘卡住"
                : Id == "rk-t75" ? "只支持插线，2.4G / 蓝牙不支持；先退出 RK 驱动；拔线前先点「停止」"
                : Id == "vgn-v98pro-v3" || Id == "vgn-v98pro-v3b" ? "只支持插线，2.4G 不支持；先关掉 VGN V HUB 网页 / 桌面驱动；空格下面那颗灯是键盘单独的装饰灯（不在逐键灯里），Peldera 控制不了，要关或换颜色请用 VGN 驱动"
                : Id == "welnora-s75pro" ? "只支持插线（拨到有线档、用 USB 线连接），2.4G / 蓝牙不支持；先完全退出 WELNORA S75Pro 驱动；屏幕和旋钮 Peldera 不控制；灯位不对请用校准"
                : Id == "welnora-f108pro" ? "只支持插线（拨到有线档、用 USB 线连接），2.4G / 蓝牙不支持；先完全退出 WELNORA F108Pro 驱动；屏幕和旋钮 Peldera 不控制；灯位不对请用校准"
                : Id == "welnora-l99" ? "只支持插线（拨到有线档、用 USB 线连接），2.4G / 蓝牙不支持；先完全退出 WELNORA L99 驱动；屏幕 Peldera 不控制；灯位不对请用校准"
                : Id == "vgn-v87-v2" ? "只支持插线，2.4G 接收器不支持；先关掉 VGN V HUB 网页 / 桌面驱动；颜色顺序或灯位不对的话请用校准；装饰灯 / Logo 灯 Peldera 控制不了"
                : Id.StartsWith("mchose-z75") ? "只支持插线，2.4G / 蓝牙不支持；先关掉迈从 M HUB 网页驱动；拔线前先点「停止」，避免键盘卡住"
                : KeyverseSt63.Model(Id) is St63Model st63 ? st63.Hint
                : Id == "gts68" || Id == "gts68pro" ? "只支持插线；两侧侧灯不归 Peldera 控制；停止或退出 Peldera 后键盘自动恢复原来的灯效"
                : Id == "dareu-cool98" ? "只支持 USB 线连接（2.4G 接收器、蓝牙不支持）；先关掉达尔优网页驱动（driver.dareu.com）并退出 DareuAutoService；停止 / 闲置暂停 / 退出 Peldera 时会把原来的灯效原样写回一次；灯位不对请用校准"
                : LampArrayKb.Is(Id) ? LampArrayKb.Hint
                : Id == "rog-laptop" ? RogLaptop.Hint
                : Id == "msi-sse-laptop" ? "先退出 SteelSeries GG 和 MSI Center(Mystic Light)；只支持带赛睿逐键 RGB 的微星笔记本(如泰坦 18 Pro 锐龙版 / Raider A18 HX)；停止后键盘停在最后的颜色，重开 MSI Center 或重启恢复"
                : Id == "ite8291-600b" ? Ite8291.Hint
                : Id == "gk104pro" ? "只支持插线（三模版拨到有线档）；先完全退出 GK6X 驱动（托盘图标也退掉）；停止或退出 Peldera 后键盘回到原来的灯效" + (Gk6x.Issue != null ? "。现在：" + Gk6x.Issue : "")
                : Id == Gk6x.Gk87.Tag ? "测试版，还没在真机上推过颜色；只支持插线（三模版拨到有线档）；先完全退出 GK6X 驱动（托盘图标也退掉）；只开放 GK87 RGB（FWID 0x84222510）；灯位不对请用校准；停止或退出 Peldera 后键盘回到原来的灯效" + (Gk6x.Gk87.Issue != null ? "。现在：" + Gk6x.Gk87.Issue : "")
                : Id.StartsWith("smart875via") ? "只支持整板单色：只支持插线（CABLE 档）；大部分逐键灯效会变成整板一个颜色，音乐律动只会整板明暗变色"
                : Id == "pmo-p75" ? "只支持插线；用前先关掉 PMO 网页驱动。停止后如果灯没回原样，拔插一次 USB 线即可"
                : Id == "pmo-wave75" ? "只支持插线（2.4G / 蓝牙不支持）；用前先关掉 PMO 网页驱动 / VIA 网页；VIA 版固件不支持。灯位不对请用校准"
                : Id == "wobkey-rainy75v2" ? "插线用（2.4G 接收器请用「雨75 V2 · 2.4G · 测试」）；先关掉 WOBHub 网页驱动（wobwxe.com 所有标签页）；旋钮 / 屏幕 / 矩阵灯不控制；灯位不对请用校准"
                : Id == "mr-moon75" ? "只支持插线；先关掉官方驱动；停止时会把你原来的灯光设置写回键盘（和官方驱动一样）。"
                : Id == "wobkey-rainy75v2-24g" ? (RainyV2Rx.Issue != null ? RainyV2Rx.Issue + "；" : "") + "插原装 2.4G 接收器、键盘拨到 2.4G 档（拔掉数据线；线和接收器都插着时只推有线）；先关掉 WOBHub 网页驱动（wobwxe.com 所有标签页）；无线帧率可能比有线低；旋钮 / 屏幕 / 矩阵灯不控制；测试版，灯位不对请用校准"
                : Id.StartsWith("mad60he") ? Mad60He.Hint
                : Id == Mad60He.Rs7V1.Id ? Mad60He.Rs7V1.Hint
                : Id == "imk60" ? "只支持插线；先关掉 Vial / 网页驱动"
                : Id == "blockboy-fk680prov2" ? "只支持插线；需要先刷 Peldera 固件（固件和刷机说明在 Peldera 群文件，或找作者要），原厂固件不支持实时灯效；刷之前先关掉 VIA 网页" + (BlockboyFK680.Issue != null ? "。现在：" + BlockboyFK680.Issue : "")
                : Id == "ikbc-108s" ? "只支持插线（有线档）；用前先关掉 ikbc 网页驱动页面" + (Ikbc108.Issue != null ? "。现在：" + Ikbc108.Issue : "")
                : Id == "lenovo-gk10-80" ? "只支持插线（有线档），2.4G 接收器不支持；用前先退出联想极光（Lenovo Aurora）软件"
                : Id == "langtu-t98" ? "只支持插线（拨到有线档），2.4G 接收器 / 蓝牙不支持；用前先退出狼途驱动（含网页驱动）；灯位不对请用校准"
                : Id.StartsWith("ausdom-hola87") ? "只支持插线（有线档），2.4G 接收器不支持；用前先退出阿斯盾驱动"
                : Id == "ticktype-dp104-lm" ? "只认刷了 Peldera 测试固件的 DP104；原厂固件 Peldera 不发任何灯光命令。灯位按网页测试页导出的映射为准；不对用校准"
                : Id == "hero68he" || Id == "hero84he" ? "只支持插线；用前先关掉狼蛛官方驱动"
                : Id == "hero99he" ? "只支持插线；用前先关掉狼蛛官方驱动。测试版，灯位不对用「校准」"
                : Id == "aurora75pp" ? "只支持插线；用前先关掉 IPI 官方驱动 / 网页驱动的页面"
                : Id == "aurora75pro" ? "只支持插线；用前先关掉 IPI 官方驱动 / 网页驱动的页面。侧面灯条不控制"
                : Id.StartsWith(VgnV98v4.K8.Tag) ? "只支持插线，2.4G / 蓝牙不支持；用前先关掉 VGN V HUB 网页驱动和桌面驱动。7×7 点阵屏不控制"
                : unplugHintIds.Contains(Id) ? "三模键盘拔线前先点「停止」，避免键盘卡住"
                : null;
            }
        }

        /// <summary>
        /// A constant true for every Board instance, with no per-model override.
        /// </summary>
        public bool Calibratable => true;
        /// <summary>
        /// Any one of four tests counts: same instance, same Id, same P, or equal non-null
        /// DeviceTag. Shared values create groups: K99 and K99Wired, Cmk87 and Cmk87Mac, all
        /// LangtuT87Boards, K98Boards, Rk98 or KzziK75Boards entries, and all boards tagged
        /// "VID_258A&amp;PID_010C" or "VID_05AC&amp;PID_024F". A null o throws once ReferenceEquals
        /// fails.
        /// </summary>
        public bool SameKeyboard(Board o) => ReferenceEquals(o, this) || o.Id == Id || o.P == P || (DeviceTag != null && o.DeviceTag == DeviceTag);
        /// <summary>
        /// Builds the link used for playback. For kuro-k89pro it returns KuroK89.PlaybackLink
        /// unwrapped. Otherwise a fresh link from MakeLink gets optional side bar and strip
        /// renderers attached according to its type, and is then passed to Calibration.Wrap with
        /// this board's Id and uncalibrated Keys.
        /// </summary>
        public IFrameLink CalLink()
        {
            if (Id == "kuro-k89pro") return KuroK89.PlaybackLink();
            IFrameLink inner = MakeLink();
            // Applies only when Side is set and the link is a K99Link. Side.Tuned() runs once per
            // CalLink call, and P is copied to a local. The SideSampler (built on the calibrated
            // CalKeys) and the Active predicate, which is called later, both work from those
            // captured values.
            if (Side != null && inner is K99Link kl) { var sb = Side.Tuned(); var post = P; kl.Side = (new SideSampler(sb, CalKeys, post), () => sb.Active(post)); }
            // Strip rendering attaches only to Centauri80Link or SignalRgbLink. With empty Strips,
            // as on most boards, neither assignment runs. KeyLeds is the board's Leds, e.g. 70 for
            // BlockboyFK680Board.
            if (Strips.Length != 0 && inner is Centauri80Link cb) cb.Strips = new HiveStripRender(Strips, P) { KeyLeds = Leds };
            // BlockboyFK680Board builds a SignalRgbLink and loads its Strips from JSON, so it
            // takes this branch whenever that file yields any strips.
            if (Strips.Length != 0 && inner is SignalRgbLink sr) sr.Strips = new HiveStripRender(Strips, P) { KeyLeds = Leds };
            // Wrap gets the board's raw Keys, not CalKeys. Some MakeLink lambdas, such as
            // Aurora75proBoard's and those of the VgnV98v4 boards, already pass a
            // Calibration.Apply result into their links.
            return Calibration.Wrap(Id, inner, Keys);
        }
        /// <summary>
        /// Computed on first read and then kept. kuro-k89pro takes KuroK89.PlaybackKeys(); other
        /// boards run Calibration.Apply on Keys and pass the result, along with the raw Keys, to
        /// KeyFit.Carry. Once a non-null array is cached, later reads return it without calling
        /// Calibration.Apply again, so anything that call would return later is not seen through
        /// this instance.
        /// </summary>
        public KeySlot[] CalKeys => calKeys ?? (calKeys = Id == "kuro-k89pro" ? KuroK89.PlaybackKeys() : KeyFit.Carry(Calibration.Apply(Id, Keys), Keys));

        /// <summary>
        /// Shared builder for the three VgnV98v4 boards. Id and the settings prefix come from
        /// m.Tag, and the PID is formatted as four uppercase hex digits, so a Pid of 0x1A2B gives
        /// DeviceTag "VID_391D&amp;PID_1A2B". The link receives the map after Calibration.Apply for
        /// m.Tag, evaluated when MakeLink runs, plus the model m itself.
        /// </summary>
        private static Board MakeVgnV98v4(VgnV98v4.Model m, string title) => new Board
        {
            Id = m.Tag,
            Title = title,
            P = "lights." + m.Tag + ".",
            DeviceTag = $"VID_391D&PID_{m.Pid:X4}",
            Keys = VgnV98v4.Map.Item1,
            Leds = 104,
            MakeLink = () => new K98ProLink(Calibration.Apply(m.Tag, VgnV98v4.Map.Item1), m.Tag, false, false, false, false, false, m, false),
            Present = () => VgnV98v4.Present(m),
        };

        /// <summary>
        /// A method rather than an inline initializer, because KeyFit.HeartAs must run before the
        /// board captures LingbaoK98.Keys, and an object initializer cannot hold a statement. It is
        /// called once, from the LingbaoK98Board field.
        /// </summary>
        private static Board MakeLingbaoK98()
        {
            // The dictionary maps 53 to 230 for this layout. MakeAusdomH75 passes the same pair,
            // and MakeMxrsScc100 keys it at 65 instead.
            KeyFit.HeartAs(LingbaoK98.Keys, new Dictionary<int, int> { [53] = 230 });
            return new Board
            {
                Id = "lingbao-k98",
                Title = "K98 · 101 键",
                P = "lights.lingbao-k98.",
                DeviceTag = "VID_258A&PID_010C",
                Keys = LingbaoK98.Keys,
                Leds = 126,
                MakeLink = () => new F87V1Link(F87V1.Find, LingbaoK98.Keys, "lingbao-k98", null, 40, 0.2, null, null, null, false, 0, 0),
                Present = LingbaoK98.Present,
            };
        }

        /// <summary>
        /// Same shape as MakeLingbaoK98, applied to AusdomH75.Keys and called once from
        /// AusdomH75Board. The board shares the "VID_258A&amp;PID_010C" tag with the other
        /// F87V1Link boards, and its Present probe tells it apart.
        /// </summary>
        private static Board MakeAusdomH75()
        {
            KeyFit.HeartAs(AusdomH75.Keys, new Dictionary<int, int> { [53] = 230 });
            return new Board
            {
                Id = "ausdom-h75",
                Title = "阿斯盾 H75",
                P = "lights.ausdom-h75.",
                DeviceTag = "VID_258A&PID_010C",
                Keys = AusdomH75.Keys,
                Leds = 126,
                MakeLink = () => new F87V1Link(F87V1.Find, AusdomH75.Keys, "ausdom-h75", null, 40, 0.2, null, null, null, false, 0, 0),
                Present = AusdomH75.Present,
            };
        }

        /// <summary>
        /// Same shape again for MxrsScc100.Keys, with the HeartAs entry keyed at 65 instead of 53.
        /// It is called once from MxrsScc100Board.
        /// </summary>
        private static Board MakeMxrsScc100()
        {
            KeyFit.HeartAs(MxrsScc100.Keys, new Dictionary<int, int> { [65] = 230 });
            return new Board
            {
                Id = "mxrskey-scc100",
                Title = "火星之钥 SCC100",
                P = "lights.mxrskey-scc100.",
                DeviceTag = "VID_258A&PID_010C",
                Keys = MxrsScc100.Keys,
                Leds = 126,
                MakeLink = () => new F87V1Link(F87V1.Find, MxrsScc100.Keys, "mxrskey-scc100", null, 40, 0.2, null, null, null, false, 0, 0),
                Present = MxrsScc100.Present,
            };
        }

        /// <summary>
        /// Last-resort list for UnplugHint. Several ids here, such as "rk-t75", "welnora-f108",
        /// "lingbao-k98pro" and the "kzzi-k75-..." ids, already match an earlier Id == or
        /// StartsWith branch, so the chain never reaches this set for them. Ids must match exactly;
        /// e.g. the K98Boards entry for PID 0x027D is spelled "k98-027d" in lowercase.
        /// </summary>
        private static readonly HashSet<string> unplugHintIds = new HashSet<string>
        {
            "k98", "k98-027d", "f87pro", "leobog-hi98", "leobog-hi75", "lingbao-k98", "k99v2", "kx75", "ausdom-h75", "sg75", "g87v1", "g87v2k1", "gk102", "ilovbee-b75",
            "lingbao-k98pro", "gravastar-k98", "mchose-g75v2k1", "mchose-z75", "mchose-z75s", "rk-t75", "mxrskey-scc100", "inphic-k87pro", "welnora-f108", "welnora-f99pro",
            "hp-gt75", "mchose-g75pro", "mchose-g98", "mchose-g98pro", "rk-r87pro-rf", "kzzi-k75v2pro", "kzzi-k75-0149", "kzzi-k75-01aa", "kzzi-k75-01b0", "kzzi-k75-0253",
            "kzzi-k75-00cf", "kzzi-k75-0112", "ausdom-h87plus", "geekzb-story65",
        };

        /// <summary>
        /// Receiver board: 14391 and 12339 are 0x3837 and 0x3033, matching the tag. Present is true
        /// only while the wired K99 is absent, so with both cable and receiver attached, only
        /// K99Wired reports present. G87V2Rx and MchoseG75V2Rx use the same receiver tag and are
        /// told apart by the name and filter arguments to MCHOSE.Present.
        /// </summary>
        public static readonly Board K99 = new Board
        {
            Id = "k99",
            Title = "K99 V3 · 2.4G",
            P = "lights.",
            DeviceTag = @"VID_3837&PID_3033",
            Keys = KeyMap.K99,
            MakeLink = () => new K99Link(14391, 12339, MCHOSE.WiredPresent, null, MCHOSE.NotK99, true),
            Present = () => MCHOSE.Present(null, MCHOSE.NotK99) && !MCHOSE.WiredPresent(),
            Side = SideBar.K99Fw(KeyMap.K99),
        };

        /// <summary>
        /// 8224 is 0x2020, the PID in the tag. It shares P "lights." and KeyMap.K99 with K99, so
        /// both read the same settings and SameKeyboard pairs them.
        /// </summary>
        public static readonly Board K99Wired = new Board
        {
            Id = "k99wired",
            Title = "K99 V3 · 有线",
            P = "lights.",
            DeviceTag = "VID_3837&PID_2020",
            Keys = KeyMap.K99,
            MakeLink = () => new K99Link(14391, 8224, null, null, null, true),
            Present = MCHOSE.WiredPresent,
            Side = SideBar.K99Fw(KeyMap.K99),
        };

        /// <summary>
        /// DeviceBattery.G813 is fully qualified because, inside Board, the plain name G813
        /// resolves to this static field rather than to the type.
        /// </summary>
        public static readonly Board G813 = new Board
        {
            Id = "g813",
            Title = "G813",
            P = "lights.g813.",
            DeviceTag = @"VID_046D&PID_C33F",
            Keys = DeviceBattery.G813.Keys,
            MakeLink = () => new G813Link(),
            Present = DeviceBattery.G813.Present,
        };

        /// <summary>
        /// 12301 is 0x300D. The K99Link is wrapped in an ExtraLink that adds KeyMap.Mix87Extra, and
        /// the key layout comes from KeyMap.Mix87For, keyed by this board's Id.
        /// </summary>
        public static readonly Board Mix87 = new Board
        {
            Id = "mix87",
            Title = "MIX 87",
            P = "lights.mix87.",
            DeviceTag = @"VID_3837&PID_300D",
            Keys = KeyMap.Mix87For("mix87"),
            MakeLink = () => new ExtraLink(new K99Link(14391, 12301), KeyMap.Mix87Extra),
            Present = () => HidFind.Present(14391, 12301),
        };

        /// <summary>
        /// 16868 is 0x41E4, and the PID is written as 0x2122 directly. Otherwise this is the same
        /// construction as Mix87, with its own layout and settings prefix.
        /// </summary>
        public static readonly Board Mix87v1 = new Board
        {
            Id = "mix87v1",
            Title = "MIX 87",
            P = "lights.mix87v1.",
            DeviceTag = @"VID_41E4&PID_2122",
            Keys = KeyMap.Mix87For("mix87v1"),
            MakeLink = () => new ExtraLink(new K99Link(16868, 0x2122), KeyMap.Mix87Extra),
            Present = () => HidFind.Present(16868, 0x2122),
        };

        /// <summary>
        /// Cmk87Link gets null as its third argument here, while the FL980 boards pass
        /// FL980.Map.Item2. Leds is 132 on all four of these boards.
        /// </summary>
        public static readonly Board Cmk87 = new Board
        {
            Id = "cmk87",
            Title = "CMK87",
            P = "lights.cmk87.",
            DeviceTag = @"VID_0416&PID_C345",
            Keys = CMK87.Map.Item1,
            Leds = 132,
            MakeLink = () => new Cmk87Link(0x0416, 0xC345, null),
            Present = () => CMK87.Present(0x0416, 0xC345),
        };

        /// <summary>
        /// Same map, prefix and link type as Cmk87, for the other VID/PID pair. The shared P makes
        /// SameKeyboard pair the two. The tag "VID_05AC&amp;PID_024F" is also used by Fl980Mac and
        /// several F98WiredLink and F87V2Link boards, so TagMatches alone does not single out one
        /// board.
        /// </summary>
        public static readonly Board Cmk87Mac = new Board
        {
            Id = "cmk87mac",
            Title = "CMK87",
            P = "lights.cmk87.",
            DeviceTag = @"VID_05AC&PID_024F",
            Keys = CMK87.Map.Item1,
            Leds = 132,
            MakeLink = () => new Cmk87Link(0x05AC, 0x024F, null),
            Present = () => CMK87.Present(0x05AC, 0x024F),
        };

        /// <summary>
        /// Like Cmk87, but with FL980's map and FL980.Map.Item2 as the third link argument.
        /// </summary>
        public static readonly Board Fl980 = new Board
        {
            Id = "fl980",
            Title = "FL980",
            P = "lights.fl980.",
            DeviceTag = @"VID_0416&PID_B23C",
            Keys = FL980.Map.Item1,
            Leds = 132,
            MakeLink = () => new Cmk87Link(0x0416, 0xB23C, FL980.Map.Item2),
            Present = () => FL980.Present(0x0416, 0xB23C),
        };

        /// <summary>
        /// Pairs with Fl980 in SameKeyboard through the shared prefix "lights.fl980.".
        /// </summary>
        public static readonly Board Fl980Mac = new Board
        {
            Id = "fl980mac",
            Title = "FL980",
            P = "lights.fl980.",
            DeviceTag = @"VID_05AC&PID_024F",
            Keys = FL980.Map.Item1,
            Leds = 132,
            MakeLink = () => new Cmk87Link(0x05AC, 0x024F, FL980.Map.Item2),
            Present = () => FL980.Present(0x05AC, 0x024F),
        };

        /// <summary>
        /// Leds 115 matches the eighth link argument. The third argument, 230, is where Nut65Board
        /// passes 151 and BlockboyFK680Board passes 110.
        /// </summary>
        public static readonly Board Nut108Board = new Board
        {
            Id = "nut108",
            Title = "NUT108",
            P = "lights.nut108.",
            DeviceTag = @"VID_342D&PID_E554",
            Keys = Nut108Srgb.Map.Item1,
            Leds = 115,
            MakeLink = () => new SignalRgbLink(Nut108Srgb.Find, Nut108Srgb.Map.Item1, 230, "nut108", true, Nut108Srgb.Wireless, true, 115, 21, null, null, null),
            Present = Nut108Srgb.Present,
        };

        /// <summary>
        /// The eighth link argument depends on Nut65Srgb.Strip: it is Strip.Item1 when Strip.Item2
        /// is non-null, otherwise 71, the same as Leds. Strip.Item2 itself is passed as the tenth
        /// argument. The Wireless argument is Nut108Srgb.Wireless.
        /// </summary>
        public static readonly Board Nut65Board = new Board
        {
            Id = "nut65",
            Title = "NUT65",
            P = "lights.nut65.",
            DeviceTag = @"VID_342D&PID_E51A",
            Keys = Nut65Srgb.Map.Item1,
            Leds = 71,
            MakeLink = () => new SignalRgbLink(Nut65Srgb.Find, Nut65Srgb.Map.Item1, 151, "nut65", true, Nut108Srgb.Wireless, true,
                Nut65Srgb.Strip.Item2 != null ? Nut65Srgb.Strip.Item1 : 71, 15, Nut65Srgb.Strip.Item2, null, null),
            Present = Nut65Srgb.Present,
        };

        /// <summary>
        /// The last link argument is a callback. Given true it clears BlockboyFK680.Issue; given
        /// false it stores a message there, and UnplugHint appends whatever Issue holds. Strips
        /// loaded from JSON at type initialization make CalLink attach a HiveStripRender with
        /// KeyLeds 70.
        /// </summary>
        public static readonly Board BlockboyFK680Board = new Board
        {
            Id = "blockboy-fk680prov2",
            Title = "方块男孩 FK680 Pro V2 · 测试",
            P = "lights.blockboy-fk680prov2.",
            DeviceTag = @"VID_FEED&PID_6060",
            Keys = BlockboyFK680.Map.Item1,
            Leds = 70,
            MakeLink = () => new SignalRgbLink(BlockboyFK680.Find, BlockboyFK680.Map.Item1, 110, "blockboy-fk680prov2", true, null, false, 115, 21, null,
                BlockboyFK680.Map.Item3,
                ok => BlockboyFK680.Issue = ok ? null : "这把 FK680 Pro V2 还是原厂固件，不支持实时灯效：需要先刷 Peldera 固件（固件和说明在 Peldera 群文件，或找作者要），刷之前先关掉 VIA 网页"),
            Present = BlockboyFK680.Present,
            Strips = HiveStrip.Load("blockboy_fk680prov2_extra.json").Item1,
        };

        /// <summary>
        /// VialRgbLink is built from the layout and Imk60.Map.Item3, with Leds 65.
        /// </summary>
        public static readonly Board Imk60Board = new Board
        {
            Id = "imk60",
            Title = "imk60 女战士 · 测试",
            P = "lights.imk60.",
            DeviceTag = @"VID_1027&PID_0727",
            Keys = Imk60.Map.Item1,
            Leds = 65,
            MakeLink = () => new VialRgbLink(Imk60.Map.Item1, Imk60.Map.Item3),
            Present = Imk60.Present,
        };

        /// <summary>
        /// Leds and the link's third argument both read Halo96.Map.Item2, so the two stay equal.
        /// </summary>
        public static readonly Board Halo96V2 = new Board
        {
            Id = "halo96",
            Title = "Halo96 V2",
            P = "lights.halo96.",
            DeviceTag = @"VID_19F5&PID_3302",
            Keys = Halo96.Map.Item1,
            Leds = Halo96.Map.Item2,
            MakeLink = () => new SignalRgbLink(Halo96.Find, Halo96.Map.Item1, Halo96.Map.Item2, "halo96", false, null, false, 115, 21, null, null, null),
            Present = Halo96.Present,
        };

        /// <summary>
        /// Constructed with no arguments, unlike the other F87V2Link boards. Its tag is only a
        /// prefix ending in "PID_27" and Pids is null, so TagMatches also accepts Al98ProBoard's
        /// "PID_273D" tag.
        /// </summary>
        public static readonly Board F87V2Board = new Board
        {
            Id = "f87v2",
            Title = "F87 Pro V2",
            P = "lights.f87v2.",
            DeviceTag = @"VID_38A6&PID_27",
            Keys = F87V2.Map.Item1,
            Leds = 112,
            MakeLink = () => new F87V2Link(),
            Present = F87V2.Present,
        };

        /// <summary>
        /// Among the F87V2Link boards in this file, the third argument and Leds move together: 9
        /// goes with 126 and 8 with 112. This board shares its tag "VID_0C45&amp;PID_880C" with
        /// Nut75Board.
        /// </summary>
        public static readonly Board Nut87Board = new Board
        {
            Id = "nut87",
            Title = "NUT87",
            P = "lights.nut87.",
            DeviceTag = @"VID_0C45&PID_880C",
            Keys = NUT87.Map.Item1,
            Leds = 126,
            MakeLink = () => new F87V2Link("nut87", NUT87.Find, 9, true, 60, 0, null),
            Present = NUT87.Present,
        };

        /// <summary>
        /// Same link settings as Nut87Board, for PID 0x8801, with its own Find and layout. It also
        /// has its own UnplugHint branch.
        /// </summary>
        public static readonly Board Dk108Board = new Board
        {
            Id = "dk108",
            Title = "前行者 DK108 · 测试",
            P = "lights.dk108.",
            DeviceTag = @"VID_0C45&PID_8801",
            Keys = DK108.Map.Item1,
            Leds = 126,
            MakeLink = () => new F87V2Link("dk108", DK108.Find, 9, true, 60, 0, null),
            Present = DK108.Present,
        };

        /// <summary>
        /// Same settings again, for PID 0x8802.
        /// </summary>
        public static readonly Board Vega108Board = new Board
        {
            Id = "vega108",
            Title = "VEGA108 · 测试",
            P = "lights.vega108.",
            DeviceTag = @"VID_0C45&PID_8802",
            Keys = Vega108.Map.Item1,
            Leds = 126,
            MakeLink = () => new F87V2Link("vega108", Vega108.Find, 9, true, 60, 0, null),
            Present = Vega108.Present,
        };

        /// <summary>
        /// Uses 9 and 126 like Gs3108Board, and shares the "VID_05AC&amp;PID_024F" tag with it.
        /// </summary>
        public static readonly Board Gs3104Board = new Board
        {
            Id = "ganss-gs3104t-pro",
            Title = "GS3104T Pro · 测试",
            P = "lights.ganss-gs3104t-pro.",
            DeviceTag = @"VID_05AC&PID_024F",
            Keys = GanssGs3104.Map.Item1,
            Leds = 126,
            MakeLink = () => new F87V2Link("ganss-gs3104t-pro", GanssGs3104.Find, 9, true, 60, 0, null),
            Present = GanssGs3104.Present,
        };

        /// <summary>
        /// Uses the 8/112 pairing, where Gs3104Board and Gs3108Board use 9/126. All three get one
        /// shared UnplugHint branch.
        /// </summary>
        public static readonly Board Gs3075Board = new Board
        {
            Id = "ganss-gs3075t",
            Title = "GS3075T Pro · 测试",
            P = "lights.ganss-gs3075t.",
            DeviceTag = @"VID_0C45&PID_800A",
            Keys = GanssGs3075.Map.Item1,
            Leds = 112,
            MakeLink = () => new F87V2Link("ganss-gs3075t", GanssGs3075.Find, 8, true, 60, 0, null),
            Present = GanssGs3075.Present,
        };

        public static readonly Board Gs3108Board = new Board
        {
            Id = "ganss-gs3108t-pro",
            Title = "GS3108T Pro · 测试",
            P = "lights.ganss-gs3108t-pro.",
            DeviceTag = @"VID_05AC&PID_024F",
            Keys = GanssGs3108.Map.Item1,
            Leds = 126,
            MakeLink = () => new F87V2Link("ganss-gs3108t-pro", GanssGs3108.Find, 9, true, 60, 0, null),
            Present = GanssGs3108.Present,
        };

        /// <summary>
        /// F98WiredLink takes fifteen positional arguments, and the boolean flags differ from board
        /// to board. This tag is shared with X87Board, X75ProBoard, Neo108Board and any
        /// LangtuT87Boards entry for PID 0x8006.
        /// </summary>
        public static readonly Board Ak980Board = new Board
        {
            Id = "ajazz-ak980",
            Title = "AK980",
            P = "lights.ajazz-ak980.",
            DeviceTag = @"VID_0C45&PID_8006",
            Keys = AK980.Map.Item1,
            Leds = 128,
            MakeLink = () => new F98WiredLink(AK980.Find, AK980.Map.Item1, "ajazz-ak980", 9, false, true, false, false, 8, true, 0, 0, true, false, false),
            Present = AK980.Present,
        };

        /// <summary>
        /// Differs from Ak980Board in the fourth argument (8, not 9) and in the first and third
        /// booleans that follow it.
        /// </summary>
        public static readonly Board Lt104Board = new Board
        {
            Id = "langtu-lt104",
            Title = "狼途 LT104",
            P = "lights.langtu-lt104.",
            DeviceTag = @"VID_0C45&PID_8009",
            Keys = LangtuLT104.Map.Item1,
            Leds = 128,
            MakeLink = () => new F98WiredLink(LangtuLT104.Find, LangtuLT104.Map.Item1, "langtu-lt104", 8, true, true, true, false, 8, true, 0, 0, true, false, false),
            Present = LangtuLT104.Present,
        };

        /// <summary>
        /// Passes NUT75.Map.Item3 as the last argument, where the other F87V2Link boards pass null.
        /// </summary>
        public static readonly Board Nut75Board = new Board
        {
            Id = "nut75",
            Title = "NUT75",
            P = "lights.nut75.",
            DeviceTag = @"VID_0C45&PID_880C",
            Keys = NUT75.Map.Item1,
            Leds = 112,
            MakeLink = () => new F87V2Link("nut75", NUT75.Find, 8, true, 60, 0, NUT75.Map.Item3),
            Present = NUT75.Present,
        };

        /// <summary>
        /// Receiver variant with the same layout and Leds as Nut75Board, but its own link, probe,
        /// tag and settings prefix, so SameKeyboard does not pair the two.
        /// </summary>
        public static readonly Board Nut75RxBoard = new Board
        {
            Id = "weikav-nut75-24g",
            Title = "维咖 NUT75 2.4G · 测试",
            P = "lights.weikav-nut75-24g.",
            DeviceTag = @"VID_0C45&PID_FEF9",
            Keys = NUT75.Map.Item1,
            Leds = 112,
            MakeLink = () => new Nut75RxLink(),
            Present = Nut75Rx.Present,
        };

        /// <summary>
        /// The link's name argument is "sunny75", while Id is "imk-sunny75". CalLink and CalKeys
        /// key calibration by the Id.
        /// </summary>
        public static readonly Board Sunny75Board = new Board
        {
            Id = "imk-sunny75",
            Title = "Sunny75",
            P = "lights.imk-sunny75.",
            DeviceTag = @"VID_0C45&PID_8063",
            Keys = Sunny75.Map.Item1,
            Leds = 112,
            MakeLink = () => new F87V2Link("sunny75", Sunny75.Find, 8, true, 60, 0, null),
            Present = Sunny75.Present,
        };

        /// <summary>
        /// Passes 4 as the sixth argument, where the other F87V2Link boards pass 0.
        /// </summary>
        public static readonly Board X87Board = new Board
        {
            Id = "x87",
            Title = "X87",
            P = "lights.x87.",
            DeviceTag = @"VID_0C45&PID_8006",
            Keys = X87.Map.Item1,
            Leds = 112,
            MakeLink = () => new F87V2Link("x87", X87.Find, 8, true, 60, 4, null),
            Present = X87.Present,
        };

        public static readonly Board X75ProBoard = new Board
        {
            Id = "x75pro",
            Title = "X75 Pro",
            P = "lights.x75pro.",
            DeviceTag = @"VID_0C45&PID_8006",
            Keys = X75Pro.Map.Item1,
            Leds = 126,
            MakeLink = () => new F87V2Link("x75pro", X75Pro.Find, 9, true, 60, 0, null),
            Present = X75Pro.Present,
        };

        /// <summary>
        /// Find and Present are wrapped in lambdas to fix PID 0x8006. Neo108IsoBoard (0x8007) and
        /// Neo108V2Board (0x80C2) repeat this with their own PIDs. This board and the ISO one also
        /// share the prefix "lights.neo108." and the link name "neo108".
        /// </summary>
        public static readonly Board Neo108Board = new Board
        {
            Id = "neo108",
            Title = "NEO108 · 测试",
            P = "lights.neo108.",
            DeviceTag = @"VID_0C45&PID_8006",
            Keys = Neo108.Map.Item1,
            Leds = 126,
            MakeLink = () => new F87V2Link("neo108", () => Neo108.Find(0x8006), 9, true, 60, 0, null),
            Present = () => Neo108.Present(0x8006),
        };

        /// <summary>
        /// ISO layout from Neo108.IsoMap. The shared P pairs it with Neo108Board in SameKeyboard.
        /// </summary>
        public static readonly Board Neo108IsoBoard = new Board
        {
            Id = "neo108-8007",
            Title = "NEO108 · 测试",
            P = "lights.neo108.",
            DeviceTag = @"VID_0C45&PID_8007",
            Keys = Neo108.IsoMap.Item1,
            Leds = 126,
            MakeLink = () => new F87V2Link("neo108", () => Neo108.Find(0x8007), 9, true, 60, 0, null),
            Present = () => Neo108.Present(0x8007),
        };

        /// <summary>
        /// Reuses Neo108.Map rather than IsoMap, under its own prefix and link name.
        /// </summary>
        public static readonly Board Neo108V2Board = new Board
        {
            Id = "neo108v2",
            Title = "NEO108 V2 · 测试",
            P = "lights.neo108v2.",
            DeviceTag = @"VID_0C45&PID_80C2",
            Keys = Neo108.Map.Item1,
            Leds = 126,
            MakeLink = () => new F87V2Link("neo108v2", () => Neo108.Find(0x80C2), 9, true, 60, 0, null),
            Present = () => Neo108.Present(0x80C2),
        };

        /// <summary>
        /// One board per entry of LangtuT87.Pids, with each lambda capturing its own pid. PID
        /// 0x8006 gets the plain Id "langtu-t87"; others get a lowercase suffix, while DeviceTag
        /// uses uppercase. For example, pid 0x80A1 gives Id "langtu-t87-80a1", DeviceTag
        /// "VID_0C45&amp;PID_80A1" and the T87 Ultra title. All of them share P, Keys and the link
        /// name.
        /// </summary>
        public static readonly Board[] LangtuT87Boards = LangtuT87.Pids.Select(pid => new Board
        {
            Id = pid == 0x8006 ? "langtu-t87" : $"langtu-t87-{pid:x4}",
            Title = pid == 0x80A1 ? "T87 Ultra · 测试" : pid == 0x8008 ? "T87 · 测试" : "T87 / T87 Ultra · 测试",
            P = "lights.langtu-t87.",
            DeviceTag = $"VID_0C45&PID_{pid:X4}",
            Keys = LangtuT87.Map.Item1,
            Leds = 112,
            MakeLink = () => new F87V2Link("langtu-t87", () => LangtuT87.Find(pid), 8, true, 60, 0, null),
            Present = () => LangtuT87.Present(pid),
        }).ToArray();
        /// <summary>
        /// The prefix "VID_0C45&amp;PID_80" covers every PID from 0x8000 to 0x80FF. Pids then
        /// narrows this: "PID_80A1" is accepted only if 0x80A1 is in WelnoraMini60.Pids.
        /// </summary>
        public static readonly Board WelnoraMini60Board = new Board
        {
            Id = "welnora-mini60",
            Title = "MINI 60 HE",
            P = "lights.welnora-mini60.",
            DeviceTag = @"VID_0C45&PID_80",
            Pids = WelnoraMini60.Pids,
            Keys = WelnoraMini60.Map.Item1,
            Leds = 126,
            MakeLink = () => new F87V2Link("welnora-mini60", WelnoraMini60.Find, 9, true, 60, 0, null),
            Present = WelnoraMini60.Present,
        };

        /// <summary>
        /// Its tag also passes F87V2Board's shorter "VID_38A6&amp;PID_27" prefix. The link name is
        /// "al98pro", not the Id.
        /// </summary>
        public static readonly Board Al98ProBoard = new Board
        {
            Id = "yunzii-al98pro",
            Title = "AL98 PRO",
            P = "lights.yunzii-al98pro.",
            DeviceTag = @"VID_38A6&PID_273D",
            Keys = AL98Pro.Map.Item1,
            Leds = 112,
            MakeLink = () => new F87V2Link("al98pro", AL98Pro.Find, 8, true, 60, 0, null),
            Present = AL98Pro.Present,
        };

        /// <summary>
        /// Uses the 8/112 pairing on the shared "VID_0C45&amp;PID_800A" tag, which
        /// WelnoraS87ProBoard, F98WiredBoard, Nova75Board and Gs3075Board also use.
        /// </summary>
        public static readonly Board WelnoraF99MaxBoard = new Board
        {
            Id = "welnora-f99max",
            Title = "狼蛛 F99 MAX · 测试",
            P = "lights.welnora-f99max.",
            DeviceTag = @"VID_0C45&PID_800A",
            Keys = WelnoraF99Max.Map.Item1,
            Leds = 112,
            MakeLink = () => new F87V2Link("welnora-f99max", WelnoraF99Max.Find, 8, true, 60, 0, null),
            Present = WelnoraF99Max.Present,
        };

        /// <summary>
        /// Receiver variant that shares P with Al98ProBoard, so SameKeyboard pairs the two.
        /// </summary>
        public static readonly Board Al98ProRxBoard = new Board
        {
            Id = "yunzii-al98pro-24g",
            Title = "AL98 PRO · 2.4G",
            P = "lights.yunzii-al98pro.",
            DeviceTag = @"VID_0C45&PID_FEFC",
            Keys = AL98Pro.Map.Item1,
            Leds = 112,
            MakeLink = () => new AL98RxLink(),
            Present = AL98ProRx.Present,
        };

        /// <summary>
        /// Edge63Board, Rs7V2Board, Fuzzy60V2Board and Hex80Board all use the prefix
        /// "VID_373B&amp;PID_1", and each one's Pids set decides which PIDs it claims. Edge63Link
        /// gets a null model here; the others pass their own Model.
        /// </summary>
        public static readonly Board Edge63Board = new Board
        {
            Id = "edge63",
            Title = "Edge 63HE",
            P = "lights.edge63.",
            DeviceTag = @"VID_373B&PID_1",
            Pids = Edge63.Pids,
            Keys = Edge63.Map.Item1,
            Leds = 70,
            MakeLink = () => new Edge63Link(true, null),
            Present = Edge63.Present,
        };

        /// <summary>
        /// Passes Rs7V2.Model to the shared Edge63Link type, with Leds 90.
        /// </summary>
        public static readonly Board Rs7V2Board = new Board
        {
            Id = "rs7v2",
            Title = "RS7 V2",
            P = "lights.rs7v2.",
            DeviceTag = @"VID_373B&PID_1",
            Pids = Rs7V2.Pids,
            Keys = Rs7V2.Map.Item1,
            Leds = 90,
            MakeLink = () => new Edge63Link(true, Rs7V2.Model),
            Present = Rs7V2.Present,
        };

        public static readonly Board Fuzzy60V2Board = new Board
        {
            Id = "fuzzy60v2",
            Title = "FUZZY 60 V2",
            P = "lights.fuzzy60v2.",
            DeviceTag = @"VID_373B&PID_1",
            Pids = Fuzzy60V2.Pids,
            Keys = Fuzzy60V2.Map.Item1,
            Leds = 140,
            MakeLink = () => new Edge63Link(true, Fuzzy60V2.Model),
            Present = Fuzzy60V2.Present,
        };

        /// <summary>
        /// Same Edge63Link pattern with Hex80.Model and Leds 102. Hex80 also has its own UnplugHint
        /// branch.
        /// </summary>
        public static readonly Board Hex80Board = new Board
        {
            Id = "hex80",
            Title = "ATK x QK Hex80",
            P = "lights.hex80.",
            DeviceTag = @"VID_373B&PID_1",
            Pids = Hex80.Pids,
            Keys = Hex80.Map.Item1,
            Leds = 102,
            MakeLink = () => new Edge63Link(true, Hex80.Model),
            Present = Hex80.Present,
        };

        /// <summary>
        /// Here the prefix already holds the full PID 0x120F. TagMatches therefore accepts only
        /// tags starting with it whose parsed PID is also listed in AtkRs6Plus.Pids.
        /// </summary>
        public static readonly Board AtkRs6PlusBoard = new Board
        {
            Id = "atk-rs6plus",
            Title = "ATK RS6 Plus · 测试",
            P = "lights.atk-rs6plus.",
            DeviceTag = @"VID_373B&PID_120F",
            Pids = AtkRs6Plus.Pids,
            Keys = AtkRs6Plus.Map.Item1,
            Leds = 75,
            MakeLink = () => new Edge63Link(true, AtkRs6Plus.Model),
            Present = AtkRs6Plus.Present,
        };

        /// <summary>
        /// Same pattern for PID 0x12A6, with Leds 150.
        /// </summary>
        public static readonly Board AtkFuzzy63V2Board = new Board
        {
            Id = "atk-fuzzy63v2",
            Title = "梵塔 FUZZY 63 V2 · 测试",
            P = "lights.atk-fuzzy63v2.",
            DeviceTag = @"VID_373B&PID_12A6",
            Pids = AtkFuzzy63V2.Pids,
            Keys = AtkFuzzy63V2.Map.Item1,
            Leds = 150,
            MakeLink = () => new Edge63Link(true, AtkFuzzy63V2.Model),
            Present = AtkFuzzy63V2.Present,
        };

        /// <summary>
        /// Same pattern for PID 0x1330, with Leds 160.
        /// </summary>
        public static readonly Board AtkRs6V2Board = new Board
        {
            Id = "atk-rs6v2",
            Title = "ATK RS6 V2 · 测试",
            P = "lights.atk-rs6v2.",
            DeviceTag = @"VID_373B&PID_1330",
            Pids = AtkRs6V2.Pids,
            Keys = AtkRs6V2.Map.Item1,
            Leds = 160,
            MakeLink = () => new Edge63Link(true, AtkRs6V2.Model),
            Present = AtkRs6V2.Present,
        };

        /// <summary>
        /// Loaded once at type initialization and shared by Ace75 and Ace75k16. It must stay above
        /// both, because static initializers run in order and a later declaration would leave them
        /// reading the default tuple with null keys.
        /// </summary>
        public static readonly (KeySlot[], int, (int, int)[]) Ace75Map = UnitMap.Load("ace75_map.json");
        /// <summary>
        /// 12348 is 0x303C. The Item3 check runs inside MakeLink, so the ExtraLink wrapper is added
        /// only when the map lists extra entries.
        /// </summary>
        public static readonly Board Ace75 = new Board
        {
            Id = "ace75",
            Title = "ACE 75",
            P = "lights.ace75.",
            DeviceTag = @"VID_3837&PID_303C",
            Keys = Ace75Map.Item1,
            MakeLink = () => Ace75Map.Item3.Length > 0
                ? new ExtraLink(new K99Link(14391, 12348), Ace75Map.Item3)
                : new K99Link(14391, 12348),
            Present = () => HidFind.Present(14391, 12348),
        };

        /// <summary>
        /// 12317 is 0x301D. This variant always builds a bare K99Link without the Item3 extras,
        /// even though it shares the map and prefix with Ace75.
        /// </summary>
        public static readonly Board Ace75k16 = new Board
        {
            Id = "ace75k16",
            Title = "ACE 75",
            P = "lights.ace75.",
            DeviceTag = @"VID_3837&PID_301D",
            Keys = Ace75Map.Item1,
            MakeLink = () => new K99Link(14391, 12317),
            Present = () => HidFind.Present(14391, 12317),
        };

        /// <summary>
        /// Same load-once pattern as Ace75Map, placed above MchoseGt75Board for the same ordering
        /// reason.
        /// </summary>
        public static readonly (KeySlot[], int, (int, int)[]) Gt75Map = UnitMap.Load("mchose_gt75_map.json");
        /// <summary>
        /// Tag, link and probe all derive from Gt75Vid and Gt75Pid. Side is built from the same
        /// map's keys that the board exposes as Keys.
        /// </summary>
        public static readonly Board MchoseGt75Board = new Board
        {
            Id = "mchose-gt75",
            Title = "迈从 GT75 · 测试",
            P = "lights.mchose-gt75.",
            DeviceTag = @"VID_3837&PID_302D",
            Keys = Gt75Map.Item1,
            MakeLink = () => Gt75Map.Item3.Length > 0
                ? new ExtraLink(new K99Link(Gt75Vid, Gt75Pid), Gt75Map.Item3)
                : new K99Link(Gt75Vid, Gt75Pid),
            Present = () => HidFind.Present(Gt75Vid, Gt75Pid),
            Side = SideBar.Gt75(Gt75Map.Item1),
        };

        /// <summary>
        /// Model table for Ace68: Id, Title, VID, PID and map file. Several rows share a map file;
        /// for example, ace68gt reads "ace68turbo16k_map.json".
        /// </summary>
        private static readonly (string Id, string Title, int Vid, int Pid, string Map)[] Ace68Models =
        {
            ("ace68", "ACE 68", 0x41E4, 0x2114, "ace68_map.json"),
            ("ace68pro", "ACE 68 Pro", 0x41E4, 0x2116, "ace68_map.json"),
            ("ace68iii", "ACE 68", 0x3837, 0x3003, "ace68iii_map.json"),
            ("ace68v2", "ACE 68 V2", 0x3837, 0x3024, "ace68v2_map.json"),
            ("ace68turbo", "ACE 68 Turbo", 0x3837, 0x3028, "ace68turbo_map.json"),
            ("ace68turbo16k", "ACE 68 Turbo", 0x3837, 0x3026, "ace68turbo16k_map.json"),
            ("ace68gt", "ACE 68 GT", 0x3837, 0x3007, "ace68turbo16k_map.json"),
            ("ace68airii", "ACE 68 Air II", 0x41E4, 0x2120, "ace68_map.json"),
            ("ace68airiii", "ACE 68 Air III", 0x41E4, 0x2132, "ace68_map.json"),
            ("ace68air2", "ACE 68 Air 2", 0x3837, 0x300A, "ace68air2_map.json"),
        };

        /// <summary>
        /// One board per row, with each row's map loaded inside the lambda, so rows naming the same
        /// file load it separately. For example, the ace68v2 row with 0x3837 and 0x3024 gives
        /// DeviceTag "VID_3837&amp;PID_3024" and P "lights.ace68v2.".
        /// </summary>
        public static readonly Board[] Ace68 = Ace68Models.Select(m =>
        {
            // map is a local captured by MakeLink, so each board's link checks its own Item3 for
            // extras.
            var map = UnitMap.Load(m.Map);
            return new Board
            {
                Id = m.Id,
                Title = m.Title,
                P = $"lights.{m.Id}.",
                DeviceTag = $"VID_{m.Vid:X4}&PID_{m.Pid:X4}",
                Keys = map.Item1,
                MakeLink = () => map.Item3.Length > 0
                    ? new ExtraLink(new K99Link(m.Vid, m.Pid), map.Item3)
                    : new K99Link(m.Vid, m.Pid),
                Present = () => HidFind.Present(m.Vid, m.Pid),
            };
        }).ToArray();

        /// <summary>
        /// Kt68Board, Vk99V1Board, Valkyrie75Board, Pd100mBoard, JdRs2Board and Ak650Board all
        /// share the "VID_05AC&amp;PID_024F" tag. They differ in Find, layout and F98WiredLink
        /// arguments.
        /// </summary>
        public static readonly Board Kt68Board = new Board
        {
            Id = "kt68",
            Title = "KT68",
            P = "lights.kt68.",
            DeviceTag = @"VID_05AC&PID_024F",
            Keys = KT68.Map.Item1,
            Leds = 128,
            MakeLink = () => new F98WiredLink(KT68.Find, KT68.Map.Item1, "kt68", 8, true, false, true, false, 8, true, 0, 0, true, false, false),
            Present = KT68.Present,
        };

        public static readonly Board Vk99V1Board = new Board
        {
            Id = "valkyrie-vk99v1",
            Title = "VK99",
            P = "lights.valkyrie-vk99v1.",
            DeviceTag = @"VID_05AC&PID_024F",
            Keys = VK99V1.Map.Item1,
            Leds = 128,
            MakeLink = () => new F98WiredLink(VK99V1.Find, VK99V1.Map.Item1, "valkyrie-vk99v1", 8, true, true, true, false, 8, true, 0, 0, true, false, false),
            Present = VK99V1.Present,
        };

        public static readonly Board Valkyrie75Board = new Board
        {
            Id = "valkyrie-vk75v1",
            Title = "瓦尔基里 VK75 三模一代 · 测试",
            P = "lights.valkyrie-vk75v1.",
            DeviceTag = @"VID_05AC&PID_024F",
            Keys = Valkyrie75.Map.Item1,
            Leds = 128,
            MakeLink = () => new F98WiredLink(Valkyrie75.Find, Valkyrie75.Map.Item1, "valkyrie-vk75v1", 8, true, true, true, false, 8, true, 0, 0, true, false, false),
            Present = Valkyrie75.Present,
        };

        /// <summary>
        /// Departs most from the other F98WiredLink boards: Leds 144, 9 as the ninth argument with
        /// false after it, and 100 and 66.66666666666667 where the others pass 0 and 0.
        /// </summary>
        public static readonly Board Pd100mBoard = new Board
        {
            Id = "xuanpai-pd100m",
            Title = "玄派 玄熊猫 PD100M",
            P = "lights.xuanpai-pd100m.",
            DeviceTag = @"VID_05AC&PID_024F",
            Keys = PD100M.Map.Item1,
            Leds = 144,
            MakeLink = () => new F98WiredLink(PD100M.Find, PD100M.Map.Item1, "xuanpai-pd100m", 8, true, false, true, false, 9, false, 100, 66.66666666666667, false, false, false),
            Present = PD100M.Present,
        };

        /// <summary>
        /// Passes 15 as the eleventh argument and true as the last, with false in the thirteenth
        /// where most others pass true.
        /// </summary>
        public static readonly Board JdRs2Board = new Board
        {
            Id = "jamesdonkey-rs2r",
            Title = "贱驴 RS2(R) · 测试",
            P = "lights.jamesdonkey-rs2r.",
            DeviceTag = @"VID_05AC&PID_024F",
            Keys = JdRs2.Map.Item1,
            Leds = 128,
            MakeLink = () => new F98WiredLink(JdRs2.Find, JdRs2.Map.Item1, "jamesdonkey-rs2r", 8, true, false, true, false, 8, true, 15, 0, false, false, true),
            Present = JdRs2.Present,
        };

        public static readonly Board Ak650Board = new Board
        {
            Id = "ak650",
            Title = "AK650",
            P = "lights.ak650.",
            DeviceTag = @"VID_05AC&PID_024F",
            Keys = AK650.Map.Item1,
            Leds = 128,
            MakeLink = () => new F98WiredLink(AK650.Find, AK650.Map.Item1, "ak650", 8, true, true, true, false, 8, true, 0, 0, true, false, false),
            Present = AK650.Present,
        };

        /// <summary>
        /// K98ProLink's five boolean arguments after the name are all false here. In this file each
        /// K98ProLink board sets at most one of them, and Hero99Board sets the final argument
        /// instead.
        /// </summary>
        public static readonly Board K98ProBoard = new Board
        {
            Id = "k98pro",
            Title = "K98 Pro",
            P = "lights.k98pro.",
            DeviceTag = @"VID_372E&PID_10E5",
            Keys = K98Pro.Map.Item1,
            Leds = 104,
            MakeLink = () => new K98ProLink(K98Pro.Map.Item1, "k98pro", false, false, false, false, false, null, false),
            Present = K98Pro.Present,
        };

        /// <summary>
        /// Sets the first of the five flags, and shares its tag with Aurora75proBoard.
        /// </summary>
        public static readonly Board Aurora65Board = new Board
        {
            Id = "aurora65",
            Title = "极光65",
            P = "lights.aurora65.",
            DeviceTag = @"VID_372E&PID_105C",
            Keys = Aurora65.Map.Item1,
            Leds = 104,
            MakeLink = () => new K98ProLink(Aurora65.Map.Item1, "aurora65", true, false, false, false, false, null, false),
            Present = Aurora65.Present,
        };

        /// <summary>
        /// Hero68, Hero84 and Hero99 share the tag "VID_372E&amp;PID_103E". Hero68 sets the second
        /// flag and Hero84 the fourth.
        /// </summary>
        public static readonly Board Hero68Board = new Board
        {
            Id = "hero68he",
            Title = "HERO 68 HE",
            P = "lights.hero68he.",
            DeviceTag = @"VID_372E&PID_103E",
            Keys = Hero68.Map.Item1,
            Leds = 104,
            MakeLink = () => new K98ProLink(Hero68.Map.Item1, "hero68he", false, true, false, false, false, null, false),
            Present = Hero68.Present,
        };

        public static readonly Board Hero84Board = new Board
        {
            Id = "hero84he",
            Title = "HERO 84 HE",
            P = "lights.hero84he.",
            DeviceTag = @"VID_372E&PID_103E",
            Keys = Hero84.Map.Item1,
            Leds = 104,
            MakeLink = () => new K98ProLink(Hero84.Map.Item1, "hero84he", false, false, false, true, false, null, false),
            Present = Hero84.Present,
        };

        /// <summary>
        /// The only board here that sets K98ProLink's last argument to true.
        /// </summary>
        public static readonly Board Hero99Board = new Board
        {
            Id = "hero99he",
            Title = "狼蛛 HERO 99 HE · 测试",
            P = "lights.hero99he.",
            DeviceTag = @"VID_372E&PID_103E",
            Keys = Hero99.Map.Item1,
            Leds = 104,
            MakeLink = () => new K98ProLink(Hero99.Map.Item1, "hero99he", false, false, false, false, false, null, true),
            Present = Hero99.Present,
        };

        /// <summary>
        /// Sets the third of the five flags.
        /// </summary>
        public static readonly Board Aurora75ppBoard = new Board
        {
            Id = "aurora75pp",
            Title = "极光75 PRO+",
            P = "lights.aurora75pp.",
            DeviceTag = @"VID_372E&PID_10E0",
            Keys = Aurora75pp.Map.Item1,
            Leds = 104,
            MakeLink = () => new K98ProLink(Aurora75pp.Map.Item1, "aurora75pp", false, false, true, false, false, null, false),
            Present = Aurora75pp.Present,
        };

        /// <summary>
        /// Reuses Aurora75pp's layout, but with Leds 121 and the fifth flag set. The link receives
        /// the layout after Calibration.Apply for "aurora75pro", evaluated when MakeLink runs.
        /// </summary>
        public static readonly Board Aurora75proBoard = new Board
        {
            Id = "aurora75pro",
            Title = "IPI 极光75 PRO · 测试",
            P = "lights.aurora75pro.",
            DeviceTag = @"VID_372E&PID_105C",
            Keys = Aurora75pp.Map.Item1,
            Leds = 121,
            MakeLink = () => new K98ProLink(Calibration.Apply("aurora75pro", Aurora75pp.Map.Item1), "aurora75pro", false, false, false, false, true, null, false),
            Present = Aurora75pro.Present,
        };

        /// <summary>
        /// Three variants built through MakeVgnV98v4. The first two share a title and differ only
        /// in the model passed.
        /// </summary>
        public static readonly Board VgnV98v4Board = MakeVgnV98v4(VgnV98v4.K8, "VGN V98Pro V4 · 测试");
        public static readonly Board VgnV98v4K1Board = MakeVgnV98v4(VgnV98v4.K1, "VGN V98Pro V4 · 测试");
        public static readonly Board VgnV98v4TimiBoard = MakeVgnV98v4(VgnV98v4.Timi, "VGN V98Pro V4 TIMI · 测试");

        public static readonly Board WelnoraS87ProBoard = new Board
        {
            Id = "welnora-s87pro",
            Title = "S87 Pro · 测试",
            P = "lights.welnora-s87pro.",
            DeviceTag = @"VID_0C45&PID_800A",
            Keys = WelnoraS87Pro.Map.Item1,
            Leds = 128,
            MakeLink = () => new F98WiredLink(WelnoraS87Pro.Find, WelnoraS87Pro.Map.Item1, "welnora-s87pro", 9, false, true, true, false, 8, true, 0, 0, true, false, false),
            Present = WelnoraS87Pro.Present,
        };

        /// <summary>
        /// Passes null for both Find and layout, unlike the other F98WiredLink boards.
        /// </summary>
        public static readonly Board F98WiredBoard = new Board
        {
            Id = "f98wired",
            Title = "F98Pro V3",
            P = "lights.f98wired.",
            DeviceTag = @"VID_0C45&PID_800A",
            Keys = F98Wired.Map.Item1,
            Leds = 128,
            MakeLink = () => new F98WiredLink(null, null, "f98wired", 9, false, false, true, false, 8, true, 0, 0, true, false, false),
            Present = F98Wired.Present,
        };

        public static readonly Board Nova75Board = new Board
        {
            Id = "nova75",
            Title = "NOVA75",
            P = "lights.nova75.",
            DeviceTag = @"VID_0C45&PID_800A",
            Keys = NOVA75.Map.Item1,
            Leds = 128,
            MakeLink = () => new F98WiredLink(NOVA75.Find, NOVA75.Map.Item1, "nova75", 9, false, true, false, false, 8, true, 0, 0, true, false, false),
            Present = NOVA75.Present,
        };

        /// <summary>
        /// Passes null Find and layout like F98WiredBoard, and gives F87V1Link the result of
        /// F87V1.Used for "f87pro" in the seventh slot.
        /// </summary>
        public static readonly Board F87V1Board = new Board
        {
            Id = "f87pro",
            Title = "F87 Pro",
            P = "lights.f87pro.",
            DeviceTag = @"VID_258A&PID_010C",
            Keys = F87V1.Keys,
            Leds = 126,
            MakeLink = () => new F87V1Link(null, null, "f87pro", null, 40, 0.2, F87V1.Used("f87pro", F87V1.Map), null, null, false, 0, 0),
            Present = F87V1.Present,
        };

        /// <summary>
        /// Most F87V1Link boards follow this shape: F87V1.Find, the model's keys, the Id as name, a
        /// null header, then 40 and 0.2. They share the tag "VID_258A&amp;PID_010C", and each
        /// board's Present tells them apart.
        /// </summary>
        public static readonly Board LeobogHi8Board = new Board
        {
            Id = "leobog-hi8",
            Title = "Hi8",
            P = "lights.leobog-hi8.",
            DeviceTag = @"VID_258A&PID_010C",
            Keys = LeobogHi8.Keys,
            Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, LeobogHi8.Keys, "leobog-hi8", null, 40, 0.2, null, null, null, false, 0, 0),
            Present = LeobogHi8.Present,
        };

        public static readonly Board LeobogHi98Board = new Board
        {
            Id = "leobog-hi98",
            Title = "Hi98C Pro",
            P = "lights.leobog-hi98.",
            DeviceTag = @"VID_258A&PID_010C",
            Keys = LeobogHi98.Keys,
            Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, LeobogHi98.Keys, "leobog-hi98", null, 40, 0.2, null, null, null, false, 0, 0),
            Present = LeobogHi98.Present,
        };

        public static readonly Board SG75Board = new Board
        {
            Id = "sg75",
            Title = "SG75",
            P = "lights.sg75.",
            DeviceTag = @"VID_258A&PID_010C",
            Keys = SG75.Keys,
            Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, SG75.Keys, "sg75", null, 40, 0.2, null, null, null, false, 0, 0),
            Present = SG75.Present,
        };

        /// <summary>
        /// Differs only in the tenth argument, which is true here and false on the other F87V1Link
        /// boards.
        /// </summary>
        public static readonly Board LeobogHi75Board = new Board
        {
            Id = "leobog-hi75",
            Title = "Hi75 系列 · 有线",
            P = "lights.leobog-hi75.",
            DeviceTag = @"VID_258A&PID_010C",
            Keys = LeobogHi75.Keys,
            Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, LeobogHi75.Keys, "leobog-hi75", null, 40, 0.2, null, null, null, true, 0, 0),
            Present = LeobogHi75.Present,
        };

        /// <summary>
        /// Runs MakeLingbaoK98 during type initialization, at this point in textual order.
        /// </summary>
        public static readonly Board LingbaoK98Board = MakeLingbaoK98();

        public static readonly Board K99V2Board = new Board
        {
            Id = "k99v2",
            Title = "迈从 K99 V2",
            P = "lights.k99v2.",
            DeviceTag = @"VID_258A&PID_010C",
            Keys = K99V2.Keys,
            Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, K99V2.Keys, "k99v2", null, 40, 0.2, null, null, null, false, 0, 0),
            Present = K99V2.Present,
        };

        public static readonly Board KX75Board = new Board
        {
            Id = "kx75",
            Title = "迈从 KX75",
            P = "lights.kx75.",
            DeviceTag = @"VID_258A&PID_010C",
            Keys = KX75.Keys,
            Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, KX75.Keys, "kx75", null, 40, 0.2, null, null, null, false, 0, 0),
            Present = KX75.Present,
        };

        public static readonly Board AusdomH75Board = MakeAusdomH75();
        public static readonly Board MxrsScc100Board = MakeMxrsScc100();

        public static readonly Board InphicK87ProBoard = new Board
        {
            Id = "inphic-k87pro",
            Title = "英菲克 K87 Pro · 测试",
            P = "lights.inphic-k87pro.",
            DeviceTag = @"VID_258A&PID_010C",
            Keys = InphicK87Pro.Keys,
            Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, InphicK87Pro.Keys, "inphic-k87pro", null, 40, 0.2, null, null, null, false, 0, 0),
            Present = InphicK87Pro.Present,
        };

        public static readonly Board AusdomH87Board = new Board
        {
            Id = "ausdom-h87plus",
            Title = "阿斯盾 H87+ · 测试",
            P = "lights.ausdom-h87plus.",
            DeviceTag = @"VID_258A&PID_010C",
            Keys = AusdomH87.Keys,
            Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, AusdomH87.Keys, "ausdom-h87plus", null, 40, 0.2, null, null, null, false, 0, 0),
            Present = AusdomH87.Present,
        };

        public static readonly Board WelnoraF108Board = new Board
        {
            Id = "welnora-f108",
            Title = "狼蛛 F108 · 测试",
            P = "lights.welnora-f108.",
            DeviceTag = @"VID_258A&PID_010C",
            Keys = WelnoraF108.Keys,
            Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, WelnoraF108.Keys, "welnora-f108", null, 40, 0.2, null, null, null, false, 0, 0),
            Present = WelnoraF108.Present,
        };

        public static readonly Board WelnoraF99ProBoard = new Board
        {
            Id = "welnora-f99pro",
            Title = "狼蛛 F99 Pro · 测试",
            P = "lights.welnora-f99pro.",
            DeviceTag = @"VID_258A&PID_010C",
            Keys = WelnoraF99Pro.Keys,
            Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, WelnoraF99Pro.Keys, "welnora-f99pro", null, 40, 0.2, null, null, null, false, 0, 0),
            Present = WelnoraF99Pro.Present,
        };

        /// <summary>
        /// Uses 30 instead of 40 as the fifth argument, as do GeekzbTaste65Board, HpGt75Board and
        /// MchoseG75ProBoard.
        /// </summary>
        public static readonly Board GeekzbStory65Board = new Board
        {
            Id = "geekzb-story65",
            Title = "GEEKZB Story65 R3 · 测试",
            P = "lights.geekzb-story65.",
            DeviceTag = @"VID_258A&PID_010C",
            Keys = GeekzbStory65.Keys,
            Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, GeekzbStory65.Keys, "geekzb-story65", null, 30, 0.2, null, null, null, false, 0, 0),
            Present = GeekzbStory65.Present,
        };

        /// <summary>
        /// Same layout and link settings as Story65, under its own Id and prefix.
        /// GeekzbStory65.TastePresent separates the two on the shared tag.
        /// </summary>
        public static readonly Board GeekzbTaste65Board = new Board
        {
            Id = "geekzb-taste65",
            Title = "TASTE65 · 测试",
            P = "lights.geekzb-taste65.",
            DeviceTag = @"VID_258A&PID_010C",
            Keys = GeekzbStory65.Keys,
            Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, GeekzbStory65.Keys, "geekzb-taste65", null, 30, 0.2, null, null, null, false, 0, 0),
            Present = GeekzbStory65.TastePresent,
        };

        public static readonly Board HpGt75Board = new Board
        {
            Id = "hp-gt75",
            Title = "惠普 GT75 · 测试",
            P = "lights.hp-gt75.",
            DeviceTag = @"VID_258A&PID_010C",
            Keys = HpGt75.Keys,
            Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, HpGt75.Keys, "hp-gt75", null, 30, 0.2, null, null, null, false, 0, 0),
            Present = HpGt75.Present,
        };

        public static readonly Board MchoseG75ProBoard = new Board
        {
            Id = "mchose-g75pro",
            Title = "迈从 G75 Pro · 测试",
            P = "lights.mchose-g75pro.",
            DeviceTag = @"VID_258A&PID_010C",
            Keys = MchoseG75Pro.Keys,
            Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, MchoseG75Pro.Keys, "mchose-g75pro", null, 30, 0.2, null, null, null, false, 0, 0),
            Present = MchoseG75Pro.Present,
        };

        /// <summary>
        /// One board per K98.Pids entry. PID 0x195 gets Id "k98" and Title "K98"; any other, e.g.
        /// 0x27D, gets "k98-027d" and "K98 V2". DeviceTag pads to four uppercase digits, giving
        /// "VID_258A&amp;PID_0195". The link uses 3 instead of 0.2 and is named with the Id.
        /// </summary>
        public static readonly Board[] K98Boards = K98.Pids.Select(pid =>
        {
            // Lowercase x4 formatting produces the "k98-027d" spelling that unplugHintIds lists.
            var id = pid == 0x195 ? "k98" : $"k98-{pid:x4}";
            return new Board
            {
                Id = id,
                Title = pid == 0x195 ? "K98" : "K98 V2",
                P = "lights.k98.",
                DeviceTag = $"VID_258A&PID_{pid:X4}",
                Keys = K98.Keys,
                Leds = 126,
                MakeLink = () => new F87V1Link(() => K98.Find(pid), K98.Keys, id, null, 40, 3, null, null, null, false, 0, 0),
                Present = () => K98.Present(pid),
            };
        }).ToArray();

        /// <summary>
        /// Passes a four-byte header where most others pass null. The array literal sits inside the
        /// lambda, so every created link gets a new array.
        /// </summary>
        public static readonly Board GK102Board = new Board
        {
            Id = "gk102",
            Title = "GK102",
            P = "lights.gk102.",
            DeviceTag = @"VID_258A&PID_0049",
            Keys = GK102.Keys,
            Leds = 126,
            MakeLink = () => new F87V1Link(GK102.Find, GK102.Keys, "gk102", new byte[] { 8, 10, 122, 1 }, 40, 3, null, null, null, false, 0, 0),
            Present = GK102.Present,
        };

        /// <summary>
        /// Own tag and Find, otherwise the common 40/0.2 F87V1Link shape.
        /// </summary>
        public static readonly Board G87V1Board = new Board
        {
            Id = "g87v1",
            Title = "G87 V1",
            P = "lights.g87v1.",
            DeviceTag = @"VID_41E4&PID_2201",
            Keys = G87V1.Keys,
            Leds = 126,
            MakeLink = () => new F87V1Link(G87V1.Find, G87V1.Keys, "g87v1", null, 40, 0.2, null, null, null, false, 0, 0),
            Present = G87V1.Present,
        };

        /// <summary>
        /// Built by B75's MakeBoard, with only the title supplied here.
        /// </summary>
        public static readonly Board B75Board = B75.Spec.MakeBoard("B75");
        public static readonly Board LingbaoK98ProBoard = B75.LingbaoK98Pro.MakeBoard("K98 Pro · 带屏");
        public static readonly Board GravastarK98Board = B75.GravastarK98.MakeBoard("重力星球 K98 · 测试");
        public static readonly Board MchoseZ75Board = B75.MchoseZ75.MakeBoard("迈从 Z75");

        public static readonly Board MchoseG98Board = new Board
        {
            Id = "mchose-g98",
            Title = "迈从 G98 · 测试",
            P = "lights.mchose-g98.",
            DeviceTag = @"VID_258A&PID_010C",
            Keys = MchoseG98.Keys,
            Leds = 126,
            MakeLink = () => new F87V1Link(F87V1.Find, MchoseG98.Keys, "mchose-g98", null, 40, 0.2, null, null, null, false, 0, 0),
            Present = MchoseG98.Present,
        };

        public static readonly Board MchoseG98ProBoard = B75.MchoseG98Pro.MakeBoard("迈从 G98 Pro · 测试");
        public static readonly Board RkR87ProRFBoard = B75.RkR87ProRF.MakeBoard("RK R87 Pro · 测试");
        public static readonly Board RkT75Board = B75.RkT75.MakeBoard("RK T75");
        public static readonly Board KzziK75v2ProBoard = B75.KzziK75v2Pro.MakeBoard("珂芝 K75 V2 Pro · 测试");

        /// <summary>
        /// One board per KzziK75.Models row: Item1 is the PID, Item2 the title, and Item3 a layout
        /// file loaded once through CMK87.Load and shared by Keys and the link. Present is
        /// Find(pid) != null, the same lookup the link uses. The link passes 1 and KzziK75.Order.
        /// </summary>
        public static readonly Board[] KzziK75Boards = KzziK75.Models.Select(m =>
        {
            var id = KzziK75.Id(m.Item1);
            var keys = CMK87.Load(m.Item3).Item1;
            var pid = m.Item1;
            return new Board
            {
                Id = id,
                Title = m.Item2,
                P = "lights.kzzi-k75.",
                DeviceTag = $"VID_258A&PID_{pid:X4}",
                Keys = keys,
                Leds = 126,
                MakeLink = () => new F87V1Link(() => KzziK75.Find(pid), keys, id, null, 40, 1, null, null, KzziK75.Order, false, 0, 0),
                Present = () => KzziK75.Find(pid) != null,
            };
        }).ToArray();

        public static readonly Board VgnV98v3Board = B75.VgnV98v3.MakeBoard("V98Pro V3");
        public static readonly Board VgnV98v3bBoard = B75.VgnV98v3b.MakeBoard("V98Pro V3");

        /// <summary>
        /// 0x2015 matches the tag. The ExtraLink adds G87V2.SpaceExtra around the K99Link.
        /// </summary>
        public static readonly Board G87V2Board = new Board
        {
            Id = "g87v2",
            Title = "G87 V2 · 有线",
            P = "lights.g87v2.",
            DeviceTag = @"VID_3837&PID_2015",
            Keys = G87V2.Keys,
            MakeLink = () => new ExtraLink(new K99Link(14391, 0x2015), G87V2.SpaceExtra),
            Present = G87V2.WiredPresent,
        };

        /// <summary>
        /// Receiver board on the same "VID_3837&amp;PID_3033" tag as K99. MCHOSE.Present is asked
        /// for "G87 V2", and the board counts as absent while the wired G87 V2 is present.
        /// </summary>
        public static readonly Board G87V2Rx = new Board
        {
            Id = "g87v2rx",
            Title = "G87 V2 · 2.4G",
            P = "lights.g87v2.",
            DeviceTag = @"VID_3837&PID_3033",
            Keys = G87V2.Keys,
            MakeLink = () => new ExtraLink(new K99Link(14391, 12339, G87V2.WiredPresent, "G87 V2", null, false), G87V2.SpaceExtra),
            Present = () => MCHOSE.Present("G87 V2", null) && !G87V2.WiredPresent(),
        };

        /// <summary>
        /// Wired G75 V2 on PID 0x2021, wrapped with G75V2.SpaceExtra.
        /// </summary>
        public static readonly Board MchoseG75V2Board = new Board
        {
            Id = "mchose-g75v2",
            Title = "迈从 G75 V2 · 测试",
            P = "lights.mchose-g75v2.",
            DeviceTag = @"VID_3837&PID_2021",
            Keys = G75V2.Keys,
            MakeLink = () => new ExtraLink(new K99Link(14391, 0x2021), G75V2.SpaceExtra),
            Present = G75V2.WiredPresent,
        };

        /// <summary>
        /// Same receiver pattern as G87V2Rx, naming "G75 V2".
        /// </summary>
        public static readonly Board MchoseG75V2Rx = new Board
        {
            Id = "mchose-g75v2rx",
            Title = "迈从 G75 V2 · 2.4G · 测试",
            P = "lights.mchose-g75v2.",
            DeviceTag = @"VID_3837&PID_3033",
            Keys = G75V2.Keys,
            MakeLink = () => new ExtraLink(new K99Link(14391, 12339, G75V2.WiredPresent, "G75 V2", null, false), G75V2.SpaceExtra),
            Present = () => MCHOSE.Present("G75 V2", null) && !G75V2.WiredPresent(),
        };

        /// <summary>
        /// 1K variant driven through F87V1Link instead of K99Link, with its own tag and prefix.
        /// </summary>
        public static readonly Board MchoseG75V2K1Board = new Board
        {
            Id = "mchose-g75v2k1",
            Title = "迈从 G75 V2 · 1K · 测试",
            P = "lights.mchose-g75v2k1.",
            DeviceTag = @"VID_3837&PID_3016",
            Keys = G75V2K1.Keys,
            Leds = 126,
            MakeLink = () => new F87V1Link(G75V2K1.Find, G75V2K1.Keys, "mchose-g75v2k1", null, 40, 0.2, null, null, null, false, 0, 0),
            Present = G75V2K1.Present,
        };

        /// <summary>
        /// Uses G87V2's 1K layout, header and Find. Present is Find1k() != null, and the link
        /// passes 3 instead of 0.2.
        /// </summary>
        public static readonly Board G87V2K1 = new Board
        {
            Id = "g87v2k1",
            Title = "G87 V2 · 1K 有线",
            P = "lights.g87v2k1.",
            DeviceTag = @"VID_3837&PID_201A",
            Keys = G87V2.Keys1k,
            Leds = 126,
            MakeLink = () => new F87V1Link(G87V2.Find1k, G87V2.Keys1k, "g87v2k1", G87V2.Head1k, 40, 3, null, null, null, false, 0, 0),
            Present = () => G87V2.Find1k() != null,
        };

        /// <summary>
        /// One board per RK98.Pids entry. PID 0xC1 gets Id "rk98"; others get "rk98-" plus four
        /// lowercase hex digits. RK98Link receives the pid directly.
        /// </summary>
        public static readonly Board[] Rk98 = RK98.Pids.Select(pid =>
        {
            var id = pid == 0xC1 ? "rk98" : $"rk98-{pid:x4}";
            return new Board
            {
                Id = id,
                Title = "RK98",
                P = "lights.rk98.",
                DeviceTag = $"VID_258A&PID_{pid:X4}",
                Keys = RK98.Keys,
                Leds = 126,
                MakeLink = () => new RK98Link(pid, RK98.Keys, id),
                Present = () => RK98.Present(pid),
            };
        }).ToArray();
        /// <summary>
        /// PID 0x129 matches "PID_0129" in the tag. R87S uses RK98Link with its own key list and
        /// Id.
        /// </summary>
        public static readonly Board RkR87SBoard = new Board
        {
            Id = "rk-r87s",
            Title = "RK R87S · 测试",
            P = "lights.rk-r87s.",
            DeviceTag = "VID_258A&PID_0129",
            Keys = RK98.R87SKeys,
            Leds = 126,
            MakeLink = () => new RK98Link(0x129, RK98.R87SKeys, "rk-r87s"),
            Present = () => RK98.Present(0x129),
        };

        /// <summary>
        /// Master list in a fixed order: the literal array first, then generated arrays and boards
        /// from other classes, added with Concat for sequences and Append for single boards, and
        /// materialized once by ToArray. It is initialized last here, so every field of this class
        /// it names is already set; moving it above one of them would insert null.
        /// </summary>
        public static readonly Board[] All = new Board[]
        {
            K99, K99Wired, WelnoraS87ProBoard, WelnoraS75Pro.Board, WelnoraF108Pro.Board, WelnoraL99.Board, F98WiredBoard, Nova75Board, Zh980Sonix.Board, Vk99V1Board, Valkyrie75Board,
            Ikbc108.Board, Gs3108Board, Gs3104Board, Gs3075Board, Kt68Board, Ak650Board, Pd100mBoard, JdRs2Board, Ak980Board, Lt104Board, K98ProBoard, Aurora65Board,
            Hero68Board, Hero84Board, Hero99Board, Aurora75ppBoard, Aurora75proBoard, VgnV98v4Board, VgnV98v4K1Board, VgnV98v4TimiBoard, Spark1.Board, HexMx68.Board,
            WelnoraF75.Board, WelnoraF99.Board, RkR98.Board, F87V1Board, LeobogHi98Board, LeobogHi8Board, LeobogHi75Board, LingbaoK98Board, K99V2Board, MchoseG98Board,
            KX75Board, AusdomH75Board, AusdomH87Board, GeekzbStory65Board, GeekzbTaste65Board, MxrsScc100Board, InphicK87ProBoard, WelnoraF108Board, WelnoraF99ProBoard,
            HpGt75Board, MchoseG75ProBoard, SG75Board, G87V1Board, G87V2Board, G87V2Rx, G87V2K1, MchoseG75V2Board, MchoseG75V2Rx, MchoseG75V2K1Board, GK102Board,
            B75Board, LingbaoK98ProBoard, GravastarK98Board, KzziK75v2ProBoard, MchoseZ75Board, RkT75Board, VgnV98v3Board, VgnV98v3bBoard, B75.VgnV87v2Board,
            MchoseG98ProBoard, RkR87ProRFBoard, G813, G610.Brown, G610.Red, Halo96V2, Nut108Board, Nut65Board, BlockboyFK680Board, Imk60Board, Mix87, Mix87v1,
            Ace75, Ace75k16, MchoseGt75Board, Rs7V2Board, Fuzzy60V2Board, Hex80Board, AtkRs6PlusBoard, AtkFuzzy63V2Board, AtkRs6V2Board, Cmk87, Cmk87Mac, Fl980,
            Fl980Mac, KzziI98.Board, HpGt06.Board, HpGt06Rx.Board, LeobogHi87.Board, LeobogHi87Rx.Board, Nova98.Board, Nova98Rx.Board, WelnoraF87S.Board,
            WelnoraWin60Se.Board, F87V2Board, Nut87Board, Dk108Board, Vega108Board, Nut75Board, Nut75RxBoard, Sunny75Board, X87Board, X75ProBoard, Neo108Board,
            Neo108IsoBoard, Neo108V2Board, WelnoraMini60Board, Al98ProBoard, Al98ProRxBoard, WelnoraF99MaxBoard, Edge63Board, Vgn98.Board, Vgn98.BoardV2, Lio87.Board,
            AtkV75x.Board, AtkZ87.Board, AtkZ87.BoardV2, Rainy75.Board, VgnN75Pro.Board, Air108.Board, VK99V2.Board, VK87V2.Std.Board, VK87V2.Max.Board,
            VK75.Max.Board, VK75.Std.Board, Centauri80.Board, Made68V2.Board, Made68Ultra.Board, BrabenorViva63.Board, Aurora80.Board, PmoP75.Board, PmoWave75.Board,
            RainyV2.Board, RainyV2Rx.Board, Moon75.Board, Ex60.Board, Ex60.Locus61ProBoard, Mad60Q.Board, Mad60Q.TitanBoard, Cherry20.Board,
        }
            .Concat(LangtuT87Boards)
            .Concat(Ace68)
            .Concat(Eweadn.Models.Select(m => Eweadn.MakeBoard(m)))
            .Concat(Fly75.Models.Select(m => Fly75.MakeBoard(m)))
            .Concat(Rk98)
            .Append(RkR87SBoard)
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
            .Concat(VgnFlash68.Boards)
            .Append(Hacker75M.Board)
            .Append(Agx60.Board)
            .Concat(Qk60He.Boards)
            .Concat(NuPhyHe.Boards)
            .Concat(Smart875Via.Boards)
            .Concat(GTS68.Boards)
            .Concat(KeyverseSt63.Boards)
            .Concat(AsusKb.Boards)
            .Append(Tx75.Board)
            .Append(Fal75.Board)
            .Concat(RazerKb.Boards)
            .Append(Corsair.K70Mk2Board)
            .Append(Corsair.K100Board)
            .Concat(Mad60He.Boards)
            .Concat(Mad60Q.Mad60V2Boards)
            .Concat(Mad60Q.Mad68V2Boards)
            .Append(Mad60Q.Mad75DualBoard)
            .Append(Mad60Q.Mad75Dual32F3Board)
            .Concat(Mad60Q.Mad75SingleBoards)
            .Concat(Hola87.Boards)
            .Append(KuroK89.Board)
            .Append(Gk6x.Board)
            .Append(Gk6x.Gk87Board)
            .Append(Dareu.Board)
            .Append(Qhw.Board)
            .Append(Qhw.RxBoard)
            .Append(Qhw.K87Board)
            .Append(Qhw.K87RxBoard)
            .Append(Qhw.G87Board)
            .Append(Qhw.G87RxBoard)
            .Append(Ite8291.Board)
            .Append(RogLaptop.Board)
            .Append(MsiSseLaptop.Board)
            .Concat(LampArrayKb.Boards())
            .Append(TicktypeDp104.Board)
            .ToArray();
    }
}
