/*
 * Registers the 8020-series keyboard models this driver handles and self-checks that registry and
 * its helpers. Wired holds models identified by their own VID/PID. Receivers holds 2.4G / 8K
 * models that all share RxPid, are told apart by a product-name fragment, and each carry the PID
 * of their own cable. SelfTest checks the merged list for id, PID and key-table rules. It then
 * exercises BuildIndex, ToSlots, the command filter in MchoseKeymap.Packet, driver matching and
 * the backup JSON round trip, adding one message per failed check instead of throwing.
 */
using HidSharp;
using System.Text.Json;

namespace DeviceBattery {

    /// <summary>麦科 8020 系 2.4G / 8K 有线型号登记表一条。</summary>
    /// <param name="Id">型号 id(界面与备份里认它)。</param>
    /// <param name="Title">显示名。</param>
    /// <param name="Vid">厂商 id。</param>
    /// <param name="Pid">这一型号自己的 PID(有线键盘或 2.4G / 8K 接收器)。</param>
    /// <param name="Map">键表表名。</param>
    /// <param name="Boards">物理键盘文件名(不含扩展名),找到第一把就用它布局。</param>
    /// <param name="MacroBytes">宏区字节数。</param>
    /// <param name="RxLike">2.4G / 8K 型号的接收器产品名片段;普通型号为 null。</param>
    /// <param name="WiredPid">2.4G / 8K 型号自己那根线的 PID;普通型号为 null。</param>
    internal sealed record MchoseCzModel(
        string Id, string Title, int Vid, int Pid, string Map, string[] Boards,
        int MacroBytes = 8192, string? RxLike = null, int? WiredPid = null);

    /// <summary>8020 系登记表。</summary>
    internal static class MchoseCz {

        /// <summary>所有 2.4G / 8K 型号的接收器 PID。</summary>
        public const int RxPid = 0x3033;

        /// <summary>命中率警戒线(和 K99 同一条)。</summary>
        public const double MinHitRate = 0.90;

        /// <summary>
        /// Display names for the four layers, in the order the driver reads them as layer indexes 0
        /// to 3.
        /// </summary>
        public static readonly string[] LayerNames =
            { "Win 默认层", "Win Fn 层", "Mac 默认层", "Mac Fn 层" };

        /// <summary>
        /// Models matched on their own PID; SelfTest reports any entry here whose PID is RxPid. G87
        /// V2 passes 4096 as MacroBytes and the others keep 8192, which ReadFull uses as the macro
        /// read length.
        /// </summary>
        public static readonly MchoseCzModel[] Wired = new[]
        {
            new MchoseCzModel("mchose-mix87", "MIX 87", 0x3837, 0x300D, "mix87_map", new[] { "mix87" }),
            new MchoseCzModel("mchose-mix87v1", "MIX 87 一代", 0x41E4, 0x2122, "mix87_map", new[] { "mix87v1" }),
            new MchoseCzModel("mchose-ace75", "ACE 75 8K", 0x3837, 0x303C, "ace75_map", new[] { "ace75" }),
            new MchoseCzModel("mchose-ace75k16", "ACE 75 16K", 0x3837, 0x301D, "ace75_map", new[] { "ace75k16" }),
            new MchoseCzModel("mchose-gt75", "GT75", 0x3837, 0x302D, "mchose_gt75_map", new[] { "mchose-gt75" }),
            new MchoseCzModel("mchose-ace68", "ACE 68", 0x41E4, 0x2114, "ace68_map", new[] { "ace68" }),
            new MchoseCzModel("mchose-ace68pro", "ACE 68 Pro", 0x41E4, 0x2116, "ace68_map", new[] { "ace68pro" }),
            new MchoseCzModel("mchose-ace68iii", "ACE 68 III", 0x3837, 0x3003, "ace68iii_map", new[] { "ace68iii" }),
            new MchoseCzModel("mchose-ace68v2", "ACE 68 V2", 0x3837, 0x3024, "ace68v2_map", new[] { "ace68v2" }),
            new MchoseCzModel("mchose-ace68turbo", "ACE 68 Turbo 8K", 0x3837, 0x3028, "ace68turbo_map", new[] { "ace68turbo" }),
            new MchoseCzModel("mchose-ace68turbo16k", "ACE 68 Turbo 16K", 0x3837, 0x3026, "ace68turbo16k_map", new[] { "ace68turbo16k" }),
            new MchoseCzModel("mchose-ace68gt", "ACE 68 GT", 0x3837, 0x3007, "ace68turbo16k_map", new[] { "ace68gt" }),
            new MchoseCzModel("mchose-ace68airii", "ACE 68 Air II", 0x41E4, 0x2120, "ace68_map", new[] { "ace68airii" }),
            new MchoseCzModel("mchose-ace68airiii", "ACE 68 Air III", 0x41E4, 0x2132, "ace68_map", new[] { "ace68airiii" }),
            new MchoseCzModel("mchose-ace68air2", "ACE 68 Air 2", 0x3837, 0x300A, "ace68air2_map", new[] { "ace68air2" }),
            new MchoseCzModel("mchose-g87v2", "G87 V2 8K", 0x3837, 0x2015, "g87v2_map",
                new[] { "g87v2", "g87v2rx" }, 4096),
            new MchoseCzModel("mchose-g75v2", "G75 V2 8K", 0x3837, 0x2021, "mchose_g75v2_map",
                new[] { "mchose-g75v2", "mchose-g75v2rx" }),
        };

        /// <summary>
        /// Receiver entries all share RxPid, so each must set both RxLike and WiredPid, and Matches
        /// tells them apart by the product name.
        /// </summary>
        public static readonly MchoseCzModel[] Receivers = new[]
        {
            new MchoseCzModel("mchose-g87v2rx", "G87 V2 8K · 2.4G", 0x3837, RxPid, "g87v2_map",
                new[] { "g87v2", "g87v2rx" }, 4096, "G87 V2", 0x2015),
            new MchoseCzModel("mchose-g75v2rx", "G75 V2 8K · 2.4G", 0x3837, RxPid, "mchose_g75v2_map",
                new[] { "mchose-g75v2", "mchose-g75v2rx" }, 8192, "G75 V2", 0x2021),
        };

        /// <summary>自测。返回问题列表(空 = 通过)。</summary>
        public static List<string> SelfTest()
        {
            // Every check appends a message and carries on, so one run reports all problems
            // together.
            var problems = new List<string>();
            var all = Wired.Concat(Receivers).ToArray();
            // Ids must be unique across both lists together, since backups and the interface
            // identify a model by id alone.
            if (all.Select(m => m.Id).Distinct().Count() != all.Length) problems.Add("型号 id 重复");
            // 刷机用的 PID 一个都不能进登记表
            var known = new HashSet<int>
            {
                0x201F, 0x2019, 0x2022, 0x2010, 0x2123, 0x302F, 0x2115, 0x2117,
                0x302A, 0x3025, 0x3029, 0x3027, 0x3009, 0x2121, 0x2133, 0x300B,
            };
            foreach (var m in all)
            {
                // PID 0x2020 or an id containing k99 marks a K99 V3 entry, which must not be
                // registered here.
                if (m.Pid is 0x2020 || m.Id.Contains("k99")) problems.Add($"{m.Id}:K99 V3 不归这组");
                if (known.Contains(m.Pid)) problems.Add($"{m.Id}:刷机 PID");
                // Three things must agree: PID equal to RxPid, non-null RxLike and a WiredPid
                // value. For example, a receiver entry without WiredPid makes the second
                // comparison true and is reported.
                if ((m.Pid == RxPid) != (m.RxLike != null) || (m.Pid == RxPid) != m.WiredPid.HasValue)
                    problems.Add($"{m.Id}:接收器要带产品名和有线 PID");
                // Each Map must resolve to a non-empty key table; EnsureFactory refuses a model
                // whose table is empty.
                if (OnboardMchoseMore.PelderaKeys(m.Map).Length == 0) problems.Add($"{m.Id}:找不到键表 {m.Map}");
            }
            if (Wired.Any(m => m.Pid == RxPid)) problems.Add("接收器混进了登记列表");
            // Builds a 128-cell fake device layer with Esc at cell 50, Caps at 3, Shift at 9 and A
            // in two cells (20 and 21), plus an Fn entry and a multimedia entry that must not be
            // collected.
            var km = Enumerable.Repeat(MKKey.Empty, 128).ToArray();
            km[50] = MKKey.Key(0x29, 0);            // Esc
            km[3] = MKKey.Key(0x39, 0);             // Caps
            km[7] = new MKKey(240, 255, 0);         // Fn
            km[9] = new MKKey(16, 2, 0);            // Shift
            km[20] = MKKey.Key(0x04, 0);            // A
            km[21] = MKKey.Key(0x04, 0);            // A(同一代码两个键位)
            km[30] = new MKKey(144, 0, 5);          // 多媒体键,不是普通键,不该被收
            // Each tuple is (slot, key code, name); B has no cell in the fake layer.
            var itemsIdx = new (int, int, string)[]
            {
                (0, 0x29, "Esc"), (1, 0x39, "Caps"), (2, 255, "Fn"), (3, 225, "Shift"),
                (21, 4, "A"),
                (5, 5, "B"),
            };
            // Expected: Esc slot 0 → cell 50, Caps 1 → 3, Shift 3 → 9 (item code 225 against the
            // MKKey(16, 2, 0) cell), and A 21 → 21 because slot 21 is one of A's two cells. Fn and
            // B stay out. A total of 5 for six items means one item is not counted.
            var (index, matched, total) = OnboardMchoseMore.BuildIndex(km, itemsIdx);
            var expected = new Dictionary<int, int>
            {
                [0] = 50,
                [1] = 3,
                [3] = 9,
                [21] = 21,
            };
            if (index.Count != 4 || expected.Any(kv => !index.TryGetValue(kv.Key, out int v) || v != kv.Value)
                || total != 5 || matched != 4)
                problems.Add($"BuildIndex {string.Join(",", index)} {matched}/{total}");
            // A 在 KM 里有两格,槽号 22 不在其中——不该匹配
            var badIdx = OnboardMchoseMore.BuildIndex(km, new[] { (22, 4, "A") }).Item1;
            if (badIdx.Count != 0) problems.Add("A 有两格、槽号不在其中:应当不对");
            // 槽位组装
            var items = OnboardMchoseMore.ToSlots(km, index, 25);
            if (items[0] != MKKey.Key(0x29, 0) || items[3] != new MKKey(16, 2, 0)
                || items[2] != OnboardMchoseMore.Unmapped || items[2].Editable
                || items.Length != 25)
                problems.Add("ToSlots");
            // 只读块绝不能进写口子
            if (new MKKey(144, 0, 5).Editable || new MKKey(149, 0, 0).Editable || new MKKey(240, 255, 0).Editable)
                problems.Add("144~149 / 240 被当成可写");
            // Commands 3, 4, 7, 8 and 12 with no payload and a length of 56 must still build a
            // packet; 3 and 12 are the numbers the driver passes to ReadRaw.
            foreach (byte cmd in new byte[] { 3, 4, 7, 8, 12 })
                if (MchoseKeymap.Packet(cmd, 0, null, 56) == null) problems.Add($"只读命令 {cmd} 被拦");
            // Each of these commands must be refused (null), both with a three-byte payload and as
            // a length-8 read.
            foreach (byte cmd in new byte[] { 0xEE, 6, 11, 13, 14, 0xA0, 0xA1, 0xA7, 0xB1, 0xDD, 0xDF })
                if (MchoseKeymap.Packet(cmd, 0, new byte[] { 0x10, 0, 4 }, 0) != null
                    || MchoseKeymap.Packet(cmd, 0, null, 8) != null) problems.Add($"命令 {cmd} 没被拦");

            // Drivers are built only from Wired, so the receiver PID, 0x2020, 0x2025 and 0x302F
            // (from the flashing set) must match none of them.
            var drivers = Wired.Select(m => new MchoseCzDriver(m)).ToArray();
            foreach (var (v, p) in new[] { (0x3837, RxPid), (0x3837, 0x2020), (0x3837, 0x2025), (0x3837, 0x302F) })
                if (drivers.Any(x => x.Matches(v, p, ""))) problems.Add($"{v:X4}:{p:X4} 不该匹配");
            // Each driver must match its own VID/PID with an empty product name, and its title
            // must end with the experimental suffix.
            foreach (var dr in drivers)
                if (!dr.Matches(dr.Model.Vid, dr.Model.Pid, "") || !dr.Title.EndsWith("(实验)"))
                    problems.Add($"{dr.Id} 匹配 / 标题");

            // 备份:来回 / 数据号 / 跟 K99 的类型区分开
            var backup = new MchoseCzBackup
            {
                Kind = "factory", Model = "mchose-ace68iii", Device = "x", Serial = "",
                Created = new DateTime(2027, 1, 15, 8, 0, 0, DateTimeKind.Utc),
                Info = new byte[] { 0x01, 0xFA },
                Base = new byte[] { 0, 1 },
                UserLayers = new[] { new[] { new[] { MKKey.Key(4, 0) } } },
                DefaultLayers = new[] { new[] { new[] { MKKey.Key(0x29, 0) } } },
                KeyIndex = new[] { new[] { 0, 50 } },
                HitRate = 0.95
            };
            // The JSON must omit the null macros, use the explicit keys such as keyIndex, write
            // Info's 0xFA as the number 250 rather than base64, and write Created in UTC with a Z
            // suffix.
            var json = JsonSerializer.Serialize(backup, OnboardBackups.Json);
            if (json.Contains("macros") || !json.Contains("\"keyIndex\"")
                || !json.Contains("250") || !json.Contains("\"userLayers\"")
                || !json.Contains("2027-01-15T08:00:00Z"))
                problems.Add("备份 JSON:" + json[..Math.Min(160, json.Length)]);
            // A round trip must stay Valid, compare equal under SameData and keep the slot 0 → 50
            // index entry.
            var back = JsonSerializer.Deserialize<MchoseCzBackup>(json, OnboardBackups.Json);
            if (!back.Valid || !back.SameData(backup) || back.Index()[0] != 50) problems.Add("备份来回不一致");
            // The K99 backup class must reject this JSON, so the two kinds of backup cannot be
            // taken for each other.
            if (JsonSerializer.Deserialize<MKFullBackup>(json, OnboardBackups.Json).Valid)
                problems.Add("K99 的备份类认得这份");

            // Pretty-printed, key-sorted JSON with no macros key; its code1 8 / code2 4 / type 16
            // entry must read back as MKKey.Key(4, 8).
            var sourceDump = "{ \"base\" : [ 0, 1 ], \"created\" : \"2026-11-14T08:00:00Z\", \"defaultLayers\" : "
                + "[ [ [ { \"code1\" : 0, \"code2\" : 41, \"type\" : 16 } ] ] ], \"device\" : \"MCHOSE ACE 68\", "
                + "\"hitRate\" : 0.97, \"info\" : [ 7 ], \"keyIndex\" : [ [ 26, 0 ] ], \"kind\" : \"before\", "
                + "\"model\" : \"mchose-ace68iii\", \"serial\" : \"\", \"userLayers\" : "
                + "[ [ [ { \"code1\" : 8, \"code2\" : 4, \"type\" : 16 } ] ] ] }";
            var fromMacDump = JsonSerializer.Deserialize<MchoseCzBackup>(sourceDump, OnboardBackups.Json);
            if (!fromMacDump.Valid || fromMacDump.UserLayers[0][0][0] != MKKey.Key(4, 8)
                || fromMacDump.Index()[26] != 0 || fromMacDump.Macros != null)
                problems.Add("读 Mac 的 CZ 备份不对");
            // An empty list means every check passed.
            return problems;
        }
    }
}
