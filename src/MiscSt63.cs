namespace DeviceBattery;

// ST63 / 艾洛 L4 板载键位(实验):64 字节报告、报告号 0。回包前 4 字节是命令壳,后 60 字节是数据。
// 白名单里的命令:E5 固件、51 01 当前配置、E1 配置区(艾洛:回包 data[4] 是当前配置)、8B 宏名区、E3 宏、
// 21 读键位(每包 15 格、每格 4 字节)、20 写键位(只写正在生效的配置)。
// 一格:类型, 码 1, 码 2, 00 —— 类型 10 键盘键(修饰, HID 码)、30 多媒体(低, 高)、00 空,其余类型只读。
// 这一份里没有这些板子的 VID / PID,型号先不登记(Registered = false),Drivers 为空,核对后再开。
internal static class MiscSt63
{
    public const int Len = 64, Data = 60, PerPacket = 15;
    const byte CmdVersion = 0xE5, CmdProfile = 0x51, CmdConfig = 0xE1, CmdAppData = 0x8B, CmdMacro = 0xE3, CmdRead = 0x21, CmdWrite = 0x20;

    public sealed class Model
    {
        public MiscBoardInfo Board;
        public bool Irok;
        public int Layers, Cells;
        public int KeyPackets => (Cells + PerPacket - 1) / PerPacket;
        public string[] LayerNames => Board.LayerNames;
        /// <summary>Probe slots: slot n is cell n.</summary>
        public Dictionary<int, int> Slots => Enumerable.Range(0, Cells).ToDictionary(i => i, i => i);
    }

    public static readonly Model St63 = new()
    {
        Board = new MiscBoardInfo { Id = "keyverse-st63", Title = "Keyverse ST63(实验)", UsagePage = 0xFF60, Usage = 0x61, MinReport = Len,
            LayerNames = new[] { "主层", "Fn1 层", "Fn2 层", "Fn3 层", "Fn4 层" }, Pause = new[] { "keyverse-st63" },
            Note = "只支持插线;只改键盘当前板载配置", Confidence = 40, Registered = false },
        Layers = 5, Cells = 61,
    };
    public static readonly Model IrokL4 = new()
    {
        Board = new MiscBoardInfo { Id = "irok-l4", Title = "艾洛 L4(实验)", UsagePage = 0xFF60, Usage = 0x61, MinReport = Len,
            LayerNames = new[] { "主层", "Fn 层" }, Pause = new[] { "irok-l4" },
            Note = "只支持插线;只改键盘当前板载配置", Confidence = 40, Registered = false },
        Irok = true, Layers = 2, Cells = 61,
    };
    public static readonly Model[] Models = { St63, IrokL4 };

    public static Model? ModelFor(int pid) => Models.FirstOrDefault(m => m.Board.Pid == pid && pid != 0);

    public static IOnboardKeymapDriver[] Drivers =>
        Models.Where(m => m.Board.Registered).Select(m => (IOnboardKeymapDriver)new MiscOnboard(m.Board, () => new MiscSt63Core(m.Board))).ToArray();

    static byte[] P(params byte[] head) { var p = new byte[Len]; Array.Copy(head, p, head.Length); return p; }
    public static byte[] VersionPacket() => P(CmdVersion);
    public static byte[] ProfileIndexPacket() => P(CmdProfile, 0x01);
    public static byte[] IrokConfigPacket() => P(CmdConfig);
    public static byte[] ProfileCfgPacket(int profile, int part) => P(CmdConfig, (byte)profile, (byte)part);
    public static byte[] AppDataPacket(int profile, int part) => P(CmdAppData, (byte)profile, (byte)part);
    public static byte[] MacroPacket(int profile, int part) => P(CmdMacro, (byte)profile, (byte)part);
    public static byte[] KeysPacket(int profile, int layer, int index, Model m) => P(CmdRead, (byte)profile, (byte)layer, (byte)index);

    /// <summary>A firmware that announces configs (byte 63 of the E5 reply) and reports a version has them.</summary>
    public static bool IrokHasConfigs(byte major, byte minor, bool announced) => announced && (major | minor) != 0;

    /// <summary>The cells of one layer from its read replies, 4 bytes each; a short reply leaves its cells empty.</summary>
    public static byte[][] ParseKeys(List<byte[]> replies, Model m)
    {
        var cells = new byte[m.Cells][];
        for (int i = 0; i < m.Cells; i++)
        {
            int o = 4 + i % PerPacket * 4; var r = i / PerPacket < replies.Count ? replies[i / PerPacket] : null;
            cells[i] = r != null && r.Length >= o + 4 ? r.Skip(o).Take(4).ToArray() : new byte[4];
        }
        return cells;
    }

    /// <summary>Write packets for the cells in key order: runs of consecutive keys, up to 15 a packet. Null when any cell is not allowed.</summary>
    public static List<byte[]>? WritePackets(int layer, List<(int Key, byte[] Cell)> cells, Model m)
    {
        if (layer < 0 || layer >= m.Layers || cells.Any(c => c.Key < 0 || c.Key >= m.Cells || !ValueOK(c.Cell))) return null;
        var list = new List<byte[]>();
        for (int i = 0; i < cells.Count;)
        {
            int n = 1;
            while (i + n < cells.Count && n < PerPacket && cells[i + n].Key == cells[i].Key + n) n++;
            var p = P(CmdWrite, (byte)layer, (byte)cells[i].Key, (byte)n);
            for (int j = 0; j < n; j++) Array.Copy(cells[i + j].Cell, 0, p, 4 + j * 4, 4);
            list.Add(p); i += n;
        }
        return list;
    }

    static bool ValueOK(byte[]? c) => c is { Length: 4 } && c[3] == 0 && (c[0] is 0x10 or 0x30 || c.All(b => b == 0));

    /// <summary>Only whitelisted commands with arguments in range, nothing past their data.</summary>
    public static bool PacketOK(byte[] p, Model m)
    {
        if (p == null || p.Length != Len) return false;
        int used;
        switch (p[0])
        {
            case CmdVersion: used = 1; break;
            case CmdProfile: if (p[1] != 0x01) return false; used = 2; break;
            case CmdConfig: case CmdAppData: case CmdMacro:
                if (p[1] >= 4 || p[2] >= 9) return false; used = 3; break;
            case CmdRead:
                if (p[1] >= 4 || p[2] >= m.Layers || p[3] >= m.KeyPackets) return false; used = 4; break;
            case CmdWrite:
                int n = p[3];
                if (p[1] >= m.Layers || n < 1 || n > PerPacket || p[2] + n > m.Cells) return false;
                for (int j = 0; j < n; j++) if (!ValueOK(p.Skip(4 + j * 4).Take(4).ToArray())) return false;
                used = 4 + n * 4; break;
            default: return false;
        }
        return p.Skip(used).All(b => b == 0);
    }

    public static MKKey ToMK(byte[] raw, Model m) => raw is { Length: >= 3 } ? new MKKey(raw[0], raw[1], raw[2]) : MKKey.Empty;

    /// <summary>The cell for a key; null for a type the board keeps read-only.</summary>
    public static byte[]? FromMK(MKKey k, byte[]? old, Model m) =>
        k.Editable || k == MKKey.Empty ? new[] { k.Type, k.Code1, k.Code2, (byte)0 } : null;

    public static List<string> SelfTest()
    {
        var bad = new List<string>();
        foreach (var m in Models)
        {
            var reads = Enumerable.Range(0, m.Layers).SelectMany(l => Enumerable.Range(0, m.KeyPackets).Select(i => KeysPacket(0, l, i, m)));
            if (!new[] { VersionPacket(), ProfileIndexPacket(), IrokConfigPacket(), ProfileCfgPacket(3, 8), AppDataPacket(0, 0), MacroPacket(1, 1) }.Concat(reads).All(p => PacketOK(p, m)))
                bad.Add(m.Board.Id + " 读包没过白名单");
            if (PacketOK(KeysPacket(0, m.Layers, 0, m), m) || PacketOK(P(0x99), m)) bad.Add(m.Board.Id + " 白名单放过了越界 / 未知命令");
            var want = Enumerable.Range(0, m.Cells).Select(i => FromMK(MKKey.Key(4 + i % 30), null, m)!).ToArray();
            var pkts = WritePackets(0, want.Select((c, i) => (i, c)).ToList(), m);
            if (pkts == null || pkts.Count != m.KeyPackets || !pkts.All(p => PacketOK(p, m))) { bad.Add(m.Board.Id + " 写包不对"); continue; }
            // A read reply has the same shape as a write packet, so the written packets parse back to the cells.
            var back = ParseKeys(pkts, m);
            if (!back.Zip(want, (a, b) => a.SequenceEqual(b)).All(x => x) || ToMK(back[5], m) != MKKey.Key(9)) bad.Add(m.Board.Id + " 读回 / 解码不一致");
            if (WritePackets(0, new() { (0, new byte[] { 0x70, 1, 0, 0 }) }, m) != null) bad.Add(m.Board.Id + " 只读类型也给写了");
        }
        return bad;
    }
}
