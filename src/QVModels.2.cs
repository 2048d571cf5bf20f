/*
 * Defines the table of supported keyboard models, matches a device's product string to a model,
 * and runs a self-test. Each model is a QVModel built by an object initializer or by the Atk
 * helper, and several models share the static layer-name arrays. ProductOK filters devices by
 * product name. SelfTest feeds hand-built packets to QmkVia.Check and QmkVia.Matches, round-trips
 * keycodes through QVKeycode, and checks every entry of All. For each entry it builds a synthetic
 * keymap and passes it through QVMap.Resolve, QVLogic.Incomplete and QVLogic.UI. It returns one
 * message per failed expectation, so an empty list means every check passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery
{
    /// 各型号的 VIA 数据,这里保留 Windows 端要用到的字段。
    internal static class QVModels
    {
        /// <summary>
        /// Models assign this array directly as LayerNames, so they share one instance and a change
        /// to its contents shows up in all of them; the entries that use Append(...).ToArray() get
        /// their own new array instead.
        /// </summary>
        static readonly string[] WinMac = { "Win 默认层", "Win Fn 层", "Mac 默认层", "Mac Fn 层" };
        /// <summary>
        /// Same names as WinMac with the two pairs swapped; models that use it set MacLayers to
        /// {0,1} and BaseLayers to {2,0}, where WinMac users set {2,3} and {0,2}.
        /// </summary>
        static readonly string[] MacWin = { "Mac 默认层", "Mac Fn 层", "Win 默认层", "Win Fn 层" };
        /// <summary>
        /// Used twice for the same model: as its Pids and as input to PerPid for its Pause tags, so
        /// the two stay in step when a PID is added here.
        /// </summary>
        static readonly int[] MadPids = { 4180, 4546, 4610, 4181, 4182, 4189, 4385, 4386 };
        /// <summary>
        /// Expression-bodied, so every read builds a new dictionary and no two models share one
        /// instance; SelfTest requires both keys (1, 3) and both values (0, 2) to be below the
        /// model's LayerNames length.
        /// </summary>
        static Dictionary<int, int> Fn13 => new Dictionary<int, int> { [1] = 0, [3] = 2 };

        /// <summary>
        /// SelfTest reaches All[0] and All[2] by index for its product-name checks, so reordering
        /// entries changes what those checks test; it also requires every DriverId and every
        /// Vid:Pid pair to be unique across the table.
        /// </summary>
        public static readonly QVModel[] All =
        {
            new()
            {
                // Append gives five names here, so ReadOnlyLayers index 4 is the appended name,
                // and the two Mac entries sit at indices 2 and 3.
                Id = "nut108", Title = "维咖 NUT108", Vid = 0x342d, Pids = new[] { 58708 }, Flavor = QVFlavor.Qmk,
                Rows = 7, Cols = 21, LayerNames = WinMac.Append("系统层(只读)").ToArray(), MacLayers = new[] { 2, 3 },
                FnLayers = Fn13, BaseLayers = new[] { 0, 2 }, ReadOnlyLayers = new[] { 4 }, ProductNot = new[] { "WIRELESS" },
                Table = QVTables.T["nut108"], Pause = new[] { "nut108" },
                Confidence = "90%:标准 VIA v12,矩阵来自我们固件 keyboard.json"
            },
            new()
            {
                Id = "nut65", Title = "维咖 NUT65", Vid = 0x342d, Pids = new[] { 58650 }, Flavor = QVFlavor.Qmk,
                Rows = 6, Cols = 15, LayerNames = WinMac.Append("系统层(只读)").ToArray(), MacLayers = new[] { 2, 3 },
                FnLayers = Fn13, BaseLayers = new[] { 0, 2 }, ReadOnlyLayers = new[] { 4 }, ProductNot = new[] { "WIRELESS" },
                Table = QVTables.T["nut65"], Pause = new[] { "nut65" },
                Confidence = "85%:同 NUT108,固件没上过真机"
            },
            new()
            {
                Id = "fk680prov2", Title = "方块男孩 FK680 Pro V2", Vid = 0xfeed, Pids = new[] { 24672 }, Flavor = QVFlavor.Qmk,
                Rows = 5, Cols = 15, LayerNames = new[] { "默认层", "Fn 层", "层 3(只读)", "层 4" },
                FnLayers = new Dictionary<int, int> { [1] = 0 }, BaseLayers = new[] { 0 }, ReadOnlyLayers = new[] { 2 },
                Product = new[] { "FK680ProV2" }, Table = QVTables.T["fk680"], Pause = new[] { "blockboy-fk680prov2" },
                Confidence = "Peldera 固件 85% / 原厂固件 60%(VIA 9 老键码,只改普通键;特殊键名字可能不准)"
            },
            new()
            {
                Id = "halo96v2", Title = "NuPhy Halo96 V2", Vid = 0x19f5, Pids = new[] { 13058 }, Flavor = QVFlavor.Qmk,
                Rows = 6, Cols = 21, LayerNames = MacWin.Concat(new[] { "功能层", "层 6", "层 7", "层 8" }).ToArray(),
                MacLayers = new[] { 0, 1 }, FnLayers = Fn13, BaseLayers = new[] { 2, 0 },
                Table = QVTables.T["halo96"], Pause = new[] { "halo96" },
                Confidence = "75%:第三方 SRGB 固件,层数以 0x11 为准"
            },
            new()
            {
                Id = "q6ultra", Title = "Keychron Q6 Ultra", Vid = 0x3434, Pids = new[] { 4704 }, Flavor = QVFlavor.Keychron,
                Rows = 6, Cols = 20, LayerNames = MacWin, MacLayers = new[] { 0, 1 }, FnLayers = Fn13, BaseLayers = new[] { 2, 0 },
                Product = new[] { "Q6 Ultra" }, Table = QVTables.T["q6ultra"], SaveDelay = 2, Pause = new[] { "q6ultra" },
                Confidence = "80%:ZMK launcher 照搬 VIA,矩阵 6×20 来自 ZMK overlay"
            },
            new()
            {
                Id = "z5ultra", Title = "渴创 Z5 Ultra", Vid = 0x3434, Pids = new[] { 1070 }, Flavor = QVFlavor.Keychron,
                Rows = 6, Cols = 19, ColsAlt = new[] { 20, 21 }, LayerNames = MacWin, MacLayers = new[] { 0, 1 },
                FnLayers = Fn13, BaseLayers = new[] { 2, 0 }, Product = new[] { "Z5" }, ProductNot = new[] { "Link" },
                Table = QVTables.T["z5ultra"], Trust = false, SaveDelay = 2, Pause = new[] { "z5ultra", "z5ultra-24g" },
                Confidence = "70%:源码没公开,键位借 Q5 Max,列数连上时用 04 单读挑,按键码对位"
            },
            new()
            {
                Id = "k15max", Title = "Keychron K15 Max", Vid = 0x3434, Pids = new[] { 2800 }, Flavor = QVFlavor.Keychron,
                Rows = 6, Cols = 16, LayerNames = MacWin, MacLayers = new[] { 0, 1 }, FnLayers = Fn13, BaseLayers = new[] { 2, 0 },
                Product = new[] { "K15 Max" }, Table = QVTables.T["k15max"], Pause = new[] { "k15max" },
                Confidence = "80%:QMK keychron 分支,via_json 6×16"
            },
            new()
            {
                Id = "k15max-iso", Title = "Keychron K15 Max ISO", Vid = 0x3434, Pids = new[] { 2801 }, Flavor = QVFlavor.Keychron,
                Rows = 6, Cols = 16, LayerNames = MacWin, MacLayers = new[] { 0, 1 }, FnLayers = Fn13, BaseLayers = new[] { 2, 0 },
                Product = new[] { "K15 Max" }, Table = QVTables.T["k15max-iso"], Pause = new[] { "k15max-iso" },
                Confidence = "80%:同 K15 Max"
            },
            new()
            {
                Id = "qinglongjt", Title = "SKN 青龙·惊碳", Vid = 0x362d, Pids = new[] { 4905 }, Flavor = QVFlavor.Keychron,
                Rows = 6, Cols = 19, ColsAlt = new[] { 20 }, LayerNames = MacWin, MacLayers = new[] { 0, 1 },
                FnLayers = Fn13, BaseLayers = new[] { 2, 0 }, Product = new[] { "QingLong JT" },
                Table = QVTables.T["qinglongjt"], SaveDelay = 2, Pause = new[] { "qinglongjt", "qinglongjt-24g" },
                Confidence = "70%:Keychron Ultra 方案,矩阵按固件 A8 06 灯号表 6×19,04 单读核对列数"
            },
            Atk("edge63", "ATK Edge 63HE", 5, 14, new[] { 4411, 4412, 4413, 4456, 4457, 4458, 4789, 4959 }, QVTables.T["edge63"]),
            Atk("rs7v2", "ATK RS7 V2", 6, 15, new[] { 4468, 4525, 4527, 4575, 4570, 4538, 4520, 4640, 4921, 4695, 4918, 4696, 4888, 4641, 4651, 4757, 4917, 4503, 4504, 4526, 4528 }, QVTables.T["rs7v2"]),
            Atk("fuzzy60v2", "ATK FUZZY 60 V2", 5, 14, new[] { 4711, 4701 }, QVTables.T["fuzzy60v2"]),
            Atk("hex80", "ATK x QK Hex80", 6, 17, new[] { 4470, 4471, 4688 }, QVTables.T["hex80"]),
            Atk("atk-rs6plus", "ATK RS6 Plus", 5, 15, new[] { 4623 }, QVTables.T["rs6plus"]),
            Atk("atk-fuzzy63v2", "梵塔 FUZZY 63 V2", 5, 15, new[] { 4774 }, QVTables.T["fuzzy63v2"]),
            Atk("atk-rs6v2", "ATK RS6 V2", 5, 16, new[] { 4912 }, QVTables.T["rs6v2"]),
            new()
            {
                Id = "mad60he", Title = "美加狮 MAD 60 HE", Vid = 0x373b, Pids = MadPids, Flavor = QVFlavor.Duckbread,
                Rows = 5, Cols = 14, LayerNames = WinMac, MacLayers = new[] { 2, 3 }, FnLayers = Fn13, BaseLayers = new[] { 0, 2 },
                Product = new[] { "MAD60" }, NewKeycodes = true, Table = QVTables.T["mad60he"], Trust = false, FixedLayers = 4,
                Advanced = 16, Encoders = false, Pause = PerPid("mad60he", MadPids, false),
                Note = "只支持插线;用前关掉 FGG HUB 网页",
                Confidence = "85%:有官方 HUB 抓包 + OpenMAD 同控制器实机"
            },
            new()
            {
                Id = "atk-rs7v1", Title = "ATK RS7 一代", Vid = 0x373b, Pids = new[] { 4164 }, Flavor = QVFlavor.Duckbread,
                Rows = 6, Cols = 16, LayerNames = WinMac, MacLayers = new[] { 2, 3 }, FnLayers = Fn13, BaseLayers = new[] { 0, 2 },
                NewKeycodes = true, Table = QVTables.T["rs7v1"], Trust = false, FixedLayers = 4,
                Advanced = 16, Encoders = false, Pause = new[] { "atk-rs7v1" },
                Note = "只支持插线;用前关掉 ATK HUB 网页",
                Confidence = "75%:6×16 来自 ATK HUB 配置,没实物"
            }
        };

        /// <summary>
        /// Builds the Pause tag list: the plain tag first, then one "tag-xxxx" per PID in
        /// four-digit lowercase hex. With firstPlain the first PID yields the plain tag, which
        /// Distinct merges with the prepended one. For example, PerPid("hex80", {4470, 4471, 4688},
        /// true) gives {"hex80", "hex80-1177", "hex80-1250"}, while mad60he (firstPlain false) gets
        /// its plain tag plus eight suffixed tags, starting with "mad60he-1054".
        /// </summary>
        static string[] PerPid(string tag, int[] pids, bool firstPlain)
            => pids.Select((p, i) => i == 0 && firstPlain ? tag : $"{tag}-{p:x4}")
                   .Prepend(tag).Distinct().ToArray();

        /// 比特原 ATK 系键盘共用的块参数。
        static QVModel Atk(string id, string title, int rows, int cols, int[] pids, string table) => new()
        {
            Id = id, Title = title, Vid = 0x373b, Pids = pids, Flavor = QVFlavor.Bityuan,
            Rows = rows, Cols = cols, LayerNames = WinMac, MacLayers = new[] { 2, 3 },
            FnLayers = Fn13, BaseLayers = new[] { 0, 2 }, OutLen = null, NewKeycodes = true,
            Table = table, Trust = false, FixedLayers = 4,
            Advanced = 20, Encoders = false,
            Pause = PerPid(id, pids, true),
            Note = "只支持插线;只改当前板载档,用前关掉 ATK HUB 网页",
            Confidence = "协议 85% / 整体 70%:ATK HUB 3.2.28 / 3.2.33 静态,没有任何 BITYUAN 改键抓包或实测"
        };

        /// <summary>
        /// Null becomes empty, and only the ASCII space character is removed before upper-casing
        /// with the invariant culture, so "Q6 Ultra" and "q6ultra" compare equal but a tab would
        /// not be stripped.
        /// </summary>
        static string Norm(string s) => (s ?? "").Replace(" ", "").ToUpperInvariant();

        /// <summary>
        /// Matches by substring after Norm on both sides. Exclusion is checked first and wins even
        /// when a Product entry also matches. An empty Product list accepts any name not excluded.
        /// </summary>
        public static bool ProductOK(QVModel m, string name)
        {
            string n = Norm(name);
            // E.g. "NUT108 2.4G WIRELESS" normalizes to "NUT1082.4GWIRELESS", which contains
            // "WIRELESS", so it is rejected here before the Product test runs.
            if (m.ProductNot.Any(x => n.Contains(Norm(x)))) return false;
            return m.Product.Length == 0 || m.Product.Any(x => n.Contains(Norm(x)));
        }

        /// <summary>
        /// Each check appends a message instead of stopping, so one run reports every failing
        /// expectation at once.
        /// </summary>
        public static List<string> SelfTest()
        {
            // Each int is cast to byte, so a value above 255 would wrap; the packets are written
            // as short byte lists and passed to QmkVia.Pkt before checking.
            static byte[] B(params int[] dy) => dy.Select(x => (byte)x).ToArray();
            var r = new List<string>();
            // The allow and deny cases are written against these bounds. B(4, 3, 4, 13) is allowed
            // with each byte one below Layers, Rows or Cols. B(4, 4, 0, 0), B(4, 0, 5, 0) and B(4,
            // 0, 0, 14) each put one byte equal to that bound and must be rejected.
            var ctx = new QVCtx { Layers = 4, Rows = 5, Cols = 14, MacroSize = 100, Advanced = 16 };
            // Check returns null for an accepted packet, so Ok is true only when nothing was
            // objected to; the flavor defaults to Qmk.
            bool Ok(byte[] b, QVFlavor f = QVFlavor.Qmk) => QmkVia.Check(QmkVia.Pkt(b), f, ctx) == null;
            // 该放行的
            foreach (byte[] b in new[] { B(1), B(0x11), B(0x0c), B(0x0d), B(0x12, 0, 0, 0x1c), B(0x12, 2, 0x14, 0x1c), B(4, 3, 4, 13), B(5, 0, 0, 0, 0, 4), B(5, 1, 2, 3, 8, 6), B(5, 0, 0, 0, 0, 0xa8), B(5, 0, 0, 0, 0, 1), B(5, 0, 0, 0, 0, 0), B(0x0e, 0, 0x48, 0x1c), B(0x14, 3, 3, 0) })
                if (!Ok(b)) r.Add("该放行的被拦:" + QmkVia.Hex(b, 8));
            // 该拦的
            foreach (byte[] b in new[] { B(6), B(0x0a), B(0x0b), B(0x10), B(0x13, 0, 0, 0x1c), B(0x15, 0, 0, 1, 0, 4), B(0x0f, 0, 0, 1, 0), B(3, 2, 0), B(7, 3, 1, 0), B(8, 3, 1), B(9), B(0x22), B(0x24, 0, 1, 0xff, 0, 0), B(0x26), B(0xa0), B(0xa8, 6, 0, 0xff, 0xff, 0xff), B(0xab), B(0xfe, 0), B(0x1d, 0, 0, 1, 1, 1, 1), B(0x20, 1, 0, 0, 1), B(0x12, 0, 0, 0x1d), B(0x12, 2, 0x24, 0x1c), B(0x0e, 0, 0x50, 0x1c), B(4, 4, 0, 0), B(4, 0, 5, 0), B(4, 0, 0, 14), B(5, 0, 0, 0, 0x7c, 0), B(5, 0, 0, 0, 0x7c, 3), B(5, 0, 0, 0, 0x52, 0x21), B(5, 0, 0, 0, 0x20, 4), B(5, 0, 0, 0, 0, 0xcd), B(5, 0, 0, 0, 0, 0xa5), B(5, 0, 0, 0, 1, 0xe0), B(5, 4, 0, 0, 0, 4), B(2, 3, 0), B(2, 0x96, 0x15), B(2, 0x96, 0x13), B(0x99) })
                if (Ok(b) || Ok(b, QVFlavor.Bityuan)) r.Add("该拦的放行了:" + QmkVia.Hex(b, 8));
            // ATK 协议分发
            if (!Ok(B(2, 0x96, 0x23), QVFlavor.Bityuan) || Ok(B(2, 0x96, 0x23), QVFlavor.Duckbread)) r.Add("02 96 23 只给 BITYUAN");
            // Accepted only when the two index bytes agree and stay below ctx.Advanced (16): the
            // pair (15, 15) passes, while (16, 16) and the mismatched (3, 4) must both be
            // rejected.
            if (!Ok(B(2, 0x96, 0x20, 0, 0, 1, 15, 0, 15), QVFlavor.Duckbread) || Ok(B(2, 0x96, 0x20, 0, 0, 1, 16, 0, 16), QVFlavor.Duckbread) || Ok(B(2, 0x96, 0x20, 0, 0, 1, 3, 0, 4), QVFlavor.Duckbread)) r.Add("02 96 20 序号检查");
            // Command 0x1E must pass only for the Bityuan flavor and be refused under Qmk.
            if (!Ok(B(0x1e, 0, 0, 0x1c), QVFlavor.Bityuan) || Ok(B(0x1e, 0, 0, 0x1c), QVFlavor.Qmk)) r.Add("1E 只给 BITYUAN");
            // Under Bityuan, command 0x14 must be refused even though the same command with other
            // bytes is on the Qmk allow list.
            if (Ok(B(0x14, 0, 0, 1), QVFlavor.Bityuan)) r.Add("ATK 不该读旋钮");
            // 其它
            if (QmkVia.Check(new byte[31], QVFlavor.Qmk, ctx) == null || QmkVia.Check(QmkVia.Pkt(B(1, 0, 0, 0, 0, 0, 0, 0, 1)), QVFlavor.Qmk, ctx) == null) r.Add("包长 / 尾巴没查");
            // 层数没读出来时 12 要拦
            var p12 = QmkVia.Pkt(B(0x12, 0, 0, 0x01));
            // The same 0x12 packet that would pass with layer counts known must be refused when a
            // default(QVCtx) is passed in place of the filled context.
            if (QmkVia.Check(p12, QVFlavor.Qmk, default(QVCtx)) == null) r.Add("层数没读出来就放行了 12");
            // 回包 / 回显识别
            var e12 = QmkVia.Pkt(B(0x12, 0, 0x1c, 0x1c));
            // A reply that echoes the request's first four bytes and then carries data counts as
            // the answer to e12.
            if (QmkVia.Matches(QmkVia.Pkt(B(0x12, 0, 0x1c, 0x1c, 0, 0x29)), e12) != QmkVia.Match.Yes) r.Add("12 回包");
            // Only the third byte differs from e12 (0x38 instead of 0x1c), and that alone must
            // make it a non-match.
            if (QmkVia.Matches(QmkVia.Pkt(B(0x12, 0, 0x38, 0x1c)), e12) != QmkVia.Match.No) r.Add("12 偏移不同当成回包");
            // A packet whose command byte is not handled must yield Unhandled rather than No.
            if (QmkVia.Matches(QmkVia.Pkt(B(0xff, 0, 0x1c, 0x1c)), e12) != QmkVia.Match.Unhandled) r.Add("FF 不认");
            // The 0x05 echo is compared through its last byte: 0x1b matches itself, and the same
            // header ending in 0x1c must be No.
            var e05 = QmkVia.Pkt(B(5, 1, 2, 3, 0, 0x1b));
            if (QmkVia.Matches(e05, e05) != QmkVia.Match.Yes || QmkVia.Matches(QmkVia.Pkt(B(5, 1, 2, 3, 0, 0x1c)), e05) != QmkVia.Match.No) r.Add("05 回显");
            // 高级键回包(32 字节)/ 主动上报 02 96 14(键盘自己发的状态)
            var e96 = QmkVia.Pkt(B(2, 0x96, 0x20, 0, 0, 1, 0, 0, 0));
            // Reused below as the first advanced-key entry of the parsed backup, so changing its
            // bytes also changes what that check expects.
            var r96 = QmkVia.Pkt(B(2, 0x96, 0x20, 0, 0, 1, 0, 2, 0, 0, 100, 0, 1, 2, 1, 2, 3));
            // The reply r96 must match its request, and an unsolicited 02 96 14 report must not be
            // taken as that reply.
            if (QmkVia.Matches(r96, e96) != QmkVia.Match.Yes || QmkVia.Matches(QmkVia.Pkt(B(2, 0x96, 0x14, 1)), e96) != QmkVia.Match.No) r.Add("高级键回包 / 主动上报 02 96 14 没丢");
            // QMK 键码往返表
            foreach (var (v, m) in new[]
            {
                ((ushort)0x0000, MKKey.Disabled), ((ushort)0x0001, MKKey.Empty), ((ushort)0x0004, MKKey.Key(4)), ((ushort)0x0029, MKKey.Key(41)),
                ((ushort)0x00e0, new MKKey(0x10, 1, 0)), ((ushort)0x00e7, new MKKey(0x10, 0x80, 0)), ((ushort)0x0806, MKKey.Key(6, 0x08)), ((ushort)0x0329, MKKey.Key(41, 3)),
                ((ushort)0x1104, MKKey.Key(4, 0x10)), ((ushort)0x1a06, MKKey.Key(6, 0xa0)), ((ushort)0x02e0, new MKKey(0x10, 3, 0)), ((ushort)0x00a8, MKKey.Media(0xe2)),
                ((ushort)0x00ae, MKKey.Media(0xcd)), ((ushort)0x00ad, MKKey.Media(0xb7)), ((ushort)0x00bd, MKKey.Media(0x6f))
            })
            {
                // Each pair is checked both ways and for writability, so every listed code must
                // convert to exactly that MKKey and back.
                if (QVKeycode.ToMK(v) != m) r.Add($"ToMK {v:X4} = {QVKeycode.ToMK(v)}");
                if (QVKeycode.FromMK(m) != v) r.Add($"FromMK → {v:X4} 错");
                if (!QVKeycode.Writable(v)) r.Add($"{v:X4} 应可写");
            }
            // 不归我们写的
            foreach (ushort v in new ushort[] { 0x7c00, 0x7c01, 0x7c03, 0x5221, 0x5223, 0x2004, 0x4104, 0x7700, 0x7800, 0x7e05, 0x00cd, 0x00a5, 0x01e0, 0x00c2, 0x0100, 0x8000 })
                if (QVKeycode.Writable(v)) r.Add($"{v:X4} 不该可写");
            // 不退化:老键码的特殊键还是原来的样子
            {
                // Guards the classification of special keys: these codes must keep mapping to the
                // listed types or Special values.
                var m = QVKeycode.ToMK(0x5221);
                if (m.Type != 0xf0 || QVKeycode.ToMK(0x7703) != new MKKey(0x70, 3, 0) || QVKeycode.ToMK(0x7c00) != QVKeycode.Special(0x38)) r.Add("特殊键分类");
                // The false second argument makes ToMK use a different keycode set, under which
                // 0x5100, 0x5c00 and 0x00f0 must still land in their special classes.
                m = QVKeycode.ToMK(0x5100, false);
                if (m.Type != 0xf0 || QVKeycode.ToMK(0x5c00, false) != QVKeycode.Special(0x38) || QVKeycode.ToMK(0x00f0, false) != QVKeycode.Special(0)) r.Add("老键码分类");
            }
            // 双手类混用、Peldera 没有用到的媒体键 / Fn、超界值
            if (QVKeycode.FromMK(new MKKey(0x10, 0x11, 0x04)) != null || QVKeycode.FromMK(MKKey.Media(0x123)) != null || QVKeycode.FromMK(new MKKey(0xf0, 0, 0)) != null)
                r.Add("左右手混用 / 非 Peldera 媒体 / Fn 应为 null");
            // 总表自洽
            var ids = new HashSet<string>(); var pidSet = new HashSet<string>();
            // Per-model consistency checks, run over every entry of All.
            foreach (var m in QVModels.All)
            {
                // HashSet.Add returns false on a repeat, so a duplicate DriverId, or a Vid:Pid
                // pair registered under two models, is reported by name.
                if (!ids.Add(m.DriverId)) r.Add("driver id 重复 " + m.DriverId);
                foreach (int p in m.Pids) if (!pidSet.Add($"{m.Vid:X4}:{p:X4}")) r.Add($"{m.Vid:X4}:{p:X4} 重复登记");
                var tab = m.Slots;
                // The slot table must hold at least 50 entries, and every slot number must occur
                // only once.
                if (tab.Length < 50 || tab.Select(x => x.Slot).Distinct().Count() != tab.Length) r.Add(m.Id + " 槽号表不对(" + tab.Length + ")");
                // Only Trust models must give every slot its own matrix cell; the Row*100+Col key
                // stays unique only while Col stays below 100.
                if (m.Trust && tab.Select(x => x.Row * 100 + x.Col).Distinct().Count() != tab.Length) r.Add(m.Id + " 矩阵位置重复");
                // The table must fit the narrowest column count a model can have, e.g. z5ultra
                // with Cols 19 and ColsAlt {20, 21} gives minC = 19.
                int minC = new[] { m.Cols }.Concat(m.ColsAlt).Min();
                if (tab.Any(x => x.Row >= m.Rows || x.Col >= minC)) r.Add(m.Id + " 槽号表超出矩阵");
                if (m.BaseLayers.Length == 0 || m.LayerNames.Length < 4) r.Add(m.Id + " 层表");
                foreach (var p in m.FnLayers) if (p.Key >= m.LayerNames.Length || p.Value >= m.LayerNames.Length) r.Add(m.Id + " FnLayers 越界");
                // 合成键表应该能把我们自己生成的"伪备份"认出来
                int L = m.LayerNames.Length, R = m.Rows, K = m.Cols;
                // The synthetic keymap uses two big-endian bytes per key, laid out layer, then
                // row, then column. With 5 rows and 14 columns, layer 2, row 1, col 3 sits at
                // ((2*5+1)*14+3)*2 = 314.
                var sim = new byte[L * R * K * 2];
                // When two slots share one matrix cell, which only non-Trust models allow, only
                // the first slot's code is written there.
                var done = new HashSet<int>();
                foreach (var t in tab)
                    if (done.Add(t.Row * K + t.Col))
                        foreach (int l in m.BaseLayers.Where(l => l < L))
                        {
                            // A slot with no positive code is filled with 0x5221 rather than left
                            // zero; such slots are also left out of total below.
                            ushort code = t.Code > 0 ? (ushort)t.Code : (ushort)0x5221;
                            int o = ((l * R + t.Row) * K + t.Col) * 2;
                            sim[o] = (byte)(code >> 8); sim[o + 1] = (byte)code;
                        }
                // Resolve must recover at least 95% of the positive codes from the synthetic
                // keymap; cls then becomes the backup's Slots.
                var (cls, hits, cnt) = QVMap.Resolve(m, sim, L, R, K);
                int total = tab.Count(x => x.Code > 0);
                if (hits < 0.95 * total) r.Add($"{m.Id} 合成键表只对上 {hits} / {total}");
                // Defaults and Profile are set only for the Bityuan flavor, and Advanced holds
                // m.Advanced zeroed 32-byte entries, or null when that count is zero.
                var backup = new QVBackup
                {
                    Kind = "factory", Driver = m.DriverId, Model = m.Title, Device = "t", Vid = m.Vid, Pid = m.Pids[0],
                    Created = DateTimeOffset.FromUnixTimeSeconds(1800000000).UtcDateTime,
                    ViaVersion = 12, NewKeycodes = true, Layers = L, Rows = R, Cols = K,
                    Keymap = sim, Defaults = m.Flavor == QVFlavor.Bityuan ? sim : null,
                    MacroCount = 16, Macros = new byte[2], Profile = m.Flavor == QVFlavor.Bityuan ? 0 : (int?)null,
                    Advanced = m.Advanced > 0 ? Enumerable.Range(0, m.Advanced).Select(_ => new byte[32]).ToArray() : null,
                    Slots = cls
                };
                // Incomplete returns null for a complete backup, so any text here means a backup
                // built from the model's own table was refused.
                string why = QVLogic.Incomplete(m, backup);
                if (why != null) r.Add(m.Id + " 合成备份判不完整:" + why);
                var ui = QVLogic.UI(m, backup);
                // The UI array must have one row per layer, and each row must hold MaxSlot + 1
                // keys so every slot number can be used as an index.
                if (ui.Length != L || ui.Any(a => a.Length != m.MaxSlot + 1)) r.Add(m.Id + " 界面数组尺寸");
                var esc = tab.FirstOrDefault(x => x.Code == 0x29);
                // Looks for a slot whose code is 0x29 and checks that it shows as Key(41) on the
                // first base layer; models with no such slot skip the check.
                if (esc.Code == 0x29 && ui[m.BaseLayers[0]][esc.Slot] != MKKey.Key(41)) r.Add(m.Id + " Esc 没显示成 Esc");
                // 换了列数还写旧表:必须拦住
                if (m.Trust)
                {
                    // The bytes are copied unchanged into a keymap one column wider, so every key
                    // after the first row is shifted. Incomplete must refuse this backup because
                    // it claims K + 1 columns.
                    var grown = new byte[L * R * (K + 1) * 2];
                    Array.Copy(sim, grown, Math.Min(sim.Length, grown.Length));
                    var bad = new QVBackup { Kind = backup.Kind, Driver = backup.Driver, Layers = L, Rows = R, Cols = K + 1, Keymap = grown, Defaults = backup.Defaults, MacroCount = 16, Macros = backup.Macros, Profile = backup.Profile, Advanced = backup.Advanced, Slots = cls, NewKeycodes = true };
                    if (QVLogic.Incomplete(m, bad) == null) r.Add(m.Id + " 列数错了没拦");
                }
            }
            // edge63:换行后按键码还找得回来
            var k = All.First(x => x.Id == "edge63");
            // Four layers are used here, and only layers 0 and 2 are filled below.
            int kl = 4, kr = k.Rows, kc = k.Cols;
            var km = new byte[kl * kr * kc * 2];
            foreach (var s in k.Slots.Where(x => x.Code > 0))
            {
                // Moves every key down one row and wraps at the bottom: with edge63's 5 rows, row
                // 4 goes to row 0.
                int nr = (s.Row + 1) % kr;
                // Only the low byte is written, so each code lands as a single byte with a zero
                // high byte.
                foreach (int fn in new[] { 0, 2 }) km[((fn * kr + nr) * kc + s.Col) * 2 + 1] = (byte)s.Code;
            }
            var (cl2, h2, c2) = QVMap.Resolve(k, km, kl, kr, kc);
            // Integer arithmetic: with c2 = 60 the bar is 54 hits.
            if (h2 < c2 * 9 / 10) r.Add("edge63 换行后按键码找回只有 " + h2 + " / " + c2);
            {
                // The slot whose code is 4 must resolve to the row it was moved to, not the row in
                // the slot table.
                var a = k.Slots.First(x => x.Code == 4);
                var ca = cl2.FirstOrDefault(c => c.Slot == a.Slot);
                if (ca == null || ca.Row != (a.Row + 1) % kr) r.Add("edge63 A 键没找到新位置");
            }
            // 高级键表解析
            var n = new QVBackup { Layers = 4, Rows = 5, Cols = 14, Advanced = new[] { r96, QmkVia.Pkt(B(2, 0x96, 0x20, 0, 0, 1, 1, 0, 255, 0, 150, 1, 0, 255, 255, 255, 255)) } };
            // The two advanced entries must yield exactly the protected cells 0x1d and 0x1f, and
            // the table as given must pass AdvancedOK.
            if (!n.ProtectedCells.SetEquals(new[] { 0x1d, 0x1f }) || !n.AdvancedOK) r.Add("高级键表解析:" + string.Join(",", n.ProtectedCells));
            n.Advanced![1][7] = 2;                       // 越界下标
            // Only the second packet, built inline, is changed, so r96 keeps its bytes; after the
            // change the whole table must fail AdvancedOK.
            if (n.AdvancedOK) r.Add("越界的高级键条目没判出来");
            // halo96 的还原顺序
            var h96 = All.First(x => x.Id == "halo96v2");
            // BaseLayers {2, 0} come first in that order, followed by the remaining layers in
            // ascending order.
            if (!h96.RestoreOrder(8).SequenceEqual(new[] { 2, 0, 1, 3, 4, 5, 6, 7 }))
                r.Add("Halo96 还原顺序 " + string.Join(",", h96.RestoreOrder(8)));
            // 固件层数对不上时,层名还是对的
            if (!h96.Names(5).SequenceEqual(new[] { "层 1", "层 2", "层 3", "层 4", "层 5" }) || !h96.Names(8).SequenceEqual(h96.LayerNames))
                r.Add("层数对不上时的层名");
            // 接收器 / 有线
            if (!ProductOK(All[0], "NUT108") || ProductOK(All[0], "NUT108 2.4G WIRELESS")) r.Add("NUT108 接收器没排除");
            // Substring matching works one way: "FK680Pro" does not contain the full "FK680PROV2",
            // so the shorter name must be refused.
            if (!ProductOK(All[2], "FK680ProV2") || ProductOK(All[2], "FK680Pro")) r.Add("FK680 产品名");
            // An empty list means every expectation held.
            return r;
        }
    }
}
