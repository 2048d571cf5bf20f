namespace DeviceBattery;

/// <summary>IMiscCore 的具体实现:头文件里那两个核就是 new 这个类的(不重复维护一份)。</summary>
internal sealed class MiscSt63Core : IMiscCore
{
    private readonly MiscBoardInfo board;
    private readonly MiscHid hid;
    private readonly MiscSt63.Model m;
    private bool irokConfigs;                              // 艾洛/L4 的板载配置开关

    public Action<string>? Log { get; set; } = _ => { };

    public MiscSt63Core(MiscBoardInfo b)
    {
        board = b;
        // An unknown Pid falls back to the ST63 model.
        m = MiscSt63.ModelFor(b.Pid) ?? MiscSt63.St63;
        hid = new MiscHid(b);
    }
    public void Open()
    {
        // This copies the delegate once, so a Log assigned after Open does not reach the HID
        // layer.
        hid.Log = Log;
        hid.Open();
    }
    public void Dispose() => hid.Dispose();

    private static string Hx(byte[] a) => string.Join(" ", a.Select(b => b.ToString("X2")));

    /// <summary>发一条白名单里的读包,返回到的那条回包;收不到就抛。</summary>
    private byte[] Ask(byte[] p, string what, int minLen = 64)
    {
        // Write packets (first byte 0x20) are refused here even when they pass the allow-list, so
        // the read path can never send a write.
        if (p is null || !MiscSt63.PacketOK(p, m) || p[0] == 0x20)
            throw OnboardException.Refused($"拦下不在白名单的包({what})");
        byte cmd = p[0];
        // E5 回包能带命令壳(E5 在第二字节):两种都认
        return hid.Transact(p, r => r.Length >= minLen && (r[0] == cmd || (cmd == 0xE5 && r.Length > 1 && r[1] == cmd)),
            what, tries: 3, timeoutMs: 600);
    }

    /// <summary>
    /// 当前板载配置号(0-3)。
    /// ST63:51 01 回包里 buf[1] 就是;越界就拒绝。
    /// 艾洛/L4:先看配置包回包的 data[4],越界或读不到再问 51 01(回包 data[2])。
    /// </summary>
    private int ReadCurrentProfile()
    {
        if (m.Irok)
        {
            if (!irokConfigs) return 0;            // 没宣称板载配置:永远只有 1 个
            try
            {
                var cfg = Ask(MiscSt63.IrokConfigPacket(), "读当前配置 E1", 5);
                if (cfg[4] < 4) return cfg[4];      // data[4] = 当前配置号(0-3;越界 = 再问 51 01)
            }
            catch (OnboardException) { /* 往下走 */ }
            var pr0 = Ask(MiscSt63.ProfileIndexPacket(), "读当前配置 51 01", 3);
            if (pr0[2] >= 4) throw OnboardException.Refused($"当前配置号 {pr0[2]} 不对");
            return pr0[2];
        }
        var pr = Ask(MiscSt63.ProfileIndexPacket(), "读当前配置 51 01", 2);
        if (pr[1] >= 4) throw OnboardException.Refused($"当前配置号 {pr[1]} 不对");
        return pr[1];
    }

    public MiscProbe Probe()
    {
        var ver = Ask(MiscSt63.VersionPacket(), "读固件版本 E5", 8);
        int o = ver[0] != 0xE5 ? 1 : 0;                  // 首字节不是 E5 = 前面多一个壳字节
        if (ver.Length < o + 7) throw OnboardException.Refused("E5 回包太短");
        // Example: fw = {1, 0x0A, 2, 0x03} gives "chip1 1.0a / chip2 2.03"; the minor part prints
        // as two hex digits.
        var fw = new[] { ver[o + 1], ver[o + 2], ver[o + 5], ver[o + 6] };
        string chips = $"chip1 {fw[0]}.{fw[1]:x2} / chip2 {fw[2]}.{fw[3]:x2}";
        // This must run before ReadCurrentProfile, which returns 0 for Irok while irokConfigs is
        // still false.
        if (m.Irok)
            irokConfigs = MiscSt63.IrokHasConfigs(fw[0], fw[1], ver.Length > o + 63 && ver[o + 63] == 1);
        int cur = ReadCurrentProfile();
        for (int l = 0; l < m.Layers; l++)              // 每层读一个包,看回包的命令壳
            Ask(MiscSt63.KeysPacket(cur, l, 0, m), $"探测层 {l}");
        Log?.Invoke($"[写进键盘] {board.Title} {chips},当前配置 {cur + 1}" + (m.Irok && !irokConfigs ? "(固件没有板载配置)" : ""));
        return new MiscProbe
        {
            Firmware = chips,
            Serial = hid.Serial,
            Profiles = m.Irok && !irokConfigs ? 1 : 4,
            CurrentProfile = cur,
            LayerNames = m.LayerNames,
            Slots = m.Slots,
            Info = fw,
        };
    }

    public byte[][] ReadLayer(int profile, int layer)
    {
        if (profile < 0 || profile >= 4 || layer < 0 || layer >= m.Layers)
            throw OnboardException.Refused("配置 / 层越界");
        var pkts = new List<byte[]>();
        for (int i = 0; i < m.KeyPackets; i++)
            pkts.Add(Ask(MiscSt63.KeysPacket(profile, layer, i, m), $"读键位 配置{profile} 层{layer} 包{i}"));
        return MiscSt63.ParseKeys(pkts, m);
    }

    public byte[][]? ReadDefaults(int profile, int layer) => null;     // ST63 没有厂方默认可还原

    /// <summary>
    /// 备份用的配套区:ST63 读 4 个配置的**配置区**(E1)、**宏名区**(8B)和宏本体(E3)。
    /// 某个读不到就这一块缺(别让一块坏了整份丢)。
    /// </summary>
    public Dictionary<string, byte[]> ReadExtra()
    {
        var ex = new Dictionary<string, byte[]>();
        if (m.Irok) return ex;                      // 艾洛没有这些区
        for (int p = 0; p < 4; p++)
        {
            // 配置区:读 9 次,每次取 60 字节,拼起来截到 512 字节
            try { ex[$"e1-profile{p}"] = Enumerable.Range(0, 9).SelectMany(k => Ask(MiscSt63.ProfileCfgPacket(p, k), "读配置区 E1").Skip(4).Take(60)).ToArray().Take(512).ToArray(); }
            catch { }
            // 宏名区:同样 9 个 60 字节拼起来,截到 512 字节
            try { ex[$"8b-profile{p}"] = Enumerable.Range(0, 9).SelectMany(k => Ask(MiscSt63.AppDataPacket(p, k), "读宏名区 8B").Skip(4).Take(60)).ToArray().Take(512).ToArray(); }
            catch { }
            // 宏本体:E3 读,最多 2 次;读不全的配置不进备份
            try
            {
                var macro = new List<byte>();
                for (int k = 0; k < 2; k++)
                {
                    var rsp = Ask(MiscSt63.MacroPacket(p, k), "读宏 E3");
                    // A zero count means none was reported, so both packets are kept.
                    if (rsp[3] > 0 && k >= rsp[3]) break;       // 自报条数:往后全 00
                    macro.AddRange(rsp.Skip(4).Take(60));
                }
                ex[$"e3-profile{p}"] = macro.ToArray();
            }
            catch (Exception ex3) { Log?.Invoke($"[写进键盘] 配置 {p + 1} 宏读不全,不进备份:{ex3.Message}"); }
        }
        return ex;
    }

    public void Write(int profile, int layer, Dictionary<int, byte[]> cells, byte[][]? current)
    {
        // Empty input returns before any device traffic, including the profile read.
        if (cells is null || cells.Count == 0) return;
        // 板载按键命令只写**正在生效**的那个配置,
        // 写别的配置 = 假执行(20 应答 + 回读真值不变)。现在生效的不是要写的那个就拒绝。
        int cur = ReadCurrentProfile();
        if (profile != cur)
            throw OnboardException.Refused($"ST63 只能写当前板载配置(现在是配置 {cur + 1}),配置 {profile + 1} 不写");
        // Cells are sent in ascending key order, whatever order the dictionary holds.
        var pkts = MiscSt63.WritePackets(layer, cells.OrderBy(kv => kv.Key).Select(kv => (kv.Key, kv.Value)).ToList(), m)
                   ?? throw OnboardException.Refused("写包没过白名单(层 / 键号 / 值不对)");
        foreach (var p in pkts)
        {
            if (!MiscSt63.PacketOK(p, m)) throw OnboardException.Refused("写包没过白名单");
            // 等不到 20 回包就继续,靠回读核对
            try { hid.Transact(p, r => r.Length > 0 && r[0] == 0x20, "写键位 20", tries: 1, timeoutMs: 500); }
            catch (OnboardException ex) when (ex.Message.StartsWith("键盘没应答"))
            { Log?.Invoke($"[写进键盘] 20 没等到回包({Hx(p.Take(8).ToArray())} …),继续,靠读回核对"); }
            // Irok boards get a 150 ms gap between write packets, others 10 ms.
            MiscHid.Pump(m.Irok ? 150 : 10);
        }
    }

    public MKKey ToMK(byte[] raw) => MiscSt63.ToMK(raw, m);
    public byte[]? FromMK(MKKey k, byte[]? old) => MiscSt63.FromMK(k, old, m);

    /// <summary>写完后到断电保留的时间。</summary>
    public int SettleMs => 500;
}
