/*
 * Drives an ST63 keyboard's onboard keymap over HID, with every outgoing packet checked by
 * MiscSt63.PacketOK before it is sent through hid.Transact. Open hands Log to the HID channel and
 * then opens it, so Log should be set before Open. Probe reads the firmware version and the
 * current profile, then touches each layer. ReadLayer gathers nine packets per layer. ReadExtra
 * collects backup regions and skips any that fail. Write accepts only the currently active profile
 * and relies on a later read-back rather than on write acknowledgements.
 */
namespace DeviceBattery;

/// <summary>ST63 键盘的板载键位:4 个配置、5 层。
/// 只写当前生效的那个配置。</summary>
internal sealed class MiscSt63Core : IMiscCore, System.IDisposable
{
    readonly MiscBoardInfo board;
    readonly MiscHid hid;

    public System.Action<string> Log { get; set; } = _ => { };

    public MiscSt63Core(MiscBoardInfo b) { board = b; hid = new MiscHid(b); }

    public void Open() { hid.Log = Log; hid.Open(); }
    public void Dispose() => hid.Dispose();

    static string Hx(byte[] a) => string.Join(" ", a.Select(b => b.ToString("X2")));

    byte[] Ask(byte[] p, string what, int minLen = 64)
    {
        // Ask refuses null packets, packets that fail PacketOK, and any 0x20 packet, because 0x20
        // packets are the key writes that only Write sends.
        if (p == null || !MiscSt63.PacketOK(p) || (p[0] == 0x20))
            throw OnboardException.Refused("拦下不在白名单的包(" + what + ")");
        var c = p[0];
        // A reply matches when it is at least minLen bytes long and echoes the command byte at
        // index 0. For E5 the echo may instead sit at index 1, as in a reply starting 00 E5.
        return hid.Transact(p, r => r.Length >= minLen && (r[0] == c || (c == 0xE5 && r.Length > 1 && r[1] == c)),
                            what, 0, 600, 3);
    }

    int ReadCurrentProfile()
    {
        var r = Ask(MiscSt63.ProfileIndexPacket(), "读当前配置 51 01", 2);
        // The active profile index is byte 1 of the reply and must be below 4.
        if (r[1] >= 4) throw OnboardException.Refused($"当前配置号 {r[1]} 不对");
        return r[1];
    }

    public MiscProbe Probe()
    {
        var r = Ask(MiscSt63.VersionPacket(), "读固件版本 E5", 8);
        // If the reply does not start with E5, every field shifts one byte later. The highest
        // index read is o+6, so o+7 bytes are required.
        int o = r[0] == 0xE5 ? 0 : 1;
        if (r.Length < o + 7) throw OnboardException.Refused("E5 回包太短");
        var info = new[] { r[o + 1], r[o + 2], r[o + 5], r[o + 6] };   // chip1 mm.mn, chip2 mm.mn
        var fw = $"chip1 {info[0]}.{info[1]:x2} / chip2 {info[2]}.{info[3]:x2}";
        int cur = ReadCurrentProfile();
        // Reads packet 0 of each layer, so a layer that is refused or does not answer aborts the
        // probe.
        for (int l = 0; l < MiscSt63.Layers; l++) Ask(MiscSt63.KeysPacket(cur, l, 0), $"探测层 {l}");
        Log($"[写进键盘] ST63 {fw},当前配置 {cur + 1}");
        return new MiscProbe
        {
            Firmware = fw, Serial = hid.Serial, Profiles = MiscSt63.Profiles, CurrentProfile = cur,
            LayerNames = MiscSt63.LayerNames, Slots = new Dictionary<int, int>(MiscSt63.Slots), Info = info,
        };
    }

    /// <summary>读配置里的一层,共 9 包。</summary>
    public byte[][] ReadLayer(int profile, int layer)
    {
        if (profile < 0 || profile >= MiscSt63.Profiles || layer < 0 || layer >= MiscSt63.Layers)
            throw OnboardException.Refused("配置 / 层越界");
        var pkts = new List<byte[]>();
        for (int p = 0; p < 9; p++)
            pkts.Add(Ask(MiscSt63.KeysPacket(profile, layer, p), $"读键位 配置{profile} 层{layer} 包{p}"));
        return MiscSt63.ParseKeys(pkts);
    }

    /// <summary>
    /// This board offers no default keymap, so callers get null.
    /// </summary>
    public byte[][] ReadDefaults(int profile, int layer) => null;

    /// <summary>备份用:配置区(E1)、宏名区(8B)和宏区一、宏区二(E3),能读回来的就录。</summary>
    public Dictionary<string, byte[]> ReadExtra()
    {
        var d = new Dictionary<string, byte[]>();
        for (int p = 0; p < MiscSt63.Profiles; p++)
        {
            // Each region is nine reads of payload bytes 4 to 63, giving 540 bytes that are
            // trimmed to 512. A failing region is left out of the backup silently.
            try { d[$"e1-profile{p}"] = Enumerable.Range(0, 9)
                    .SelectMany(k => Ask(MiscSt63.ProfileCfgPacket(p, k), "读配置区 E1").Skip(4).Take(60)).ToArray().Take(512).ToArray(); }
            catch { }
            try { d[$"8b-profile{p}"] = Enumerable.Range(0, 9)
                    .SelectMany(k => Ask(MiscSt63.AppDataPacket(p, k), "读宏名区 8B").Skip(4).Take(60)).ToArray().Take(512).ToArray(); }
            catch { }
            try
            {
                var bytes = new List<byte>();
                for (int b = 0; b < 2; b++)           // 区一、区二
                {
                    var r = Ask(MiscSt63.MacroPacket(p, b), "读宏 E3");
                    // Byte 3 holds the macro block total. With a total of 1, only block one is
                    // read. With a total of 0, both blocks are read.
                    if (r[3] > 0 && b >= r[3]) break;               // @+3 总数
                    bytes.AddRange(r.Skip(4).Take(60));
                }
                d[$"e3-profile{p}"] = bytes.ToArray();
            }
            catch (Exception ex) { Log($"[写进键盘] 配置 {p + 1} 宏读不全,不进备份:{ex.Message}"); }
        }
        return d;
    }

    public void Write(int profile, int layer, Dictionary<int, byte[]> cells, byte[][] current)
    {
        // An empty change set returns before any device traffic.
        if (cells == null || cells.Count == 0) return;
        int cur = ReadCurrentProfile();
        if (profile != cur)
            throw OnboardException.Refused($"ST63 只能写当前板载配置(现在是配置 {cur + 1}),配置 {profile + 1} 不写");
        // Cells are sorted by key number before packets are built. A null result means the layer,
        // key or value failed validation.
        var pkts = MiscSt63.WritePackets(layer,
            cells.OrderBy(kv => kv.Key).Select(kv => (kv.Key, kv.Value)).ToList())
            ?? throw OnboardException.Refused("写包没过白名单(层 / 键号 / 值不对)");
        foreach (var pk in pkts)
        {
            if (!MiscSt63.PacketOK(pk)) throw OnboardException.Refused("写包没过白名单");
            try
            {
                // Makes a single attempt with a 500 ms wait. Only the no-reply timeout is logged
                // and skipped; any other error propagates and stops the remaining packets.
                hid.Transact(pk, r => r.Length > 0 && r[0] == 0x20, "写键位 20", 0, 500, 1);
            }
            catch (OnboardException ex) when (ex.Message.StartsWith("键盘没应答"))
            {
                // 20 没准时回:继续,靠读回核对
                Log($"[写进键盘] 20 没等到回包({Hx(pk.Take(8).ToArray())} …),继续,靠读回核对");
            }
            MiscHid.Pump(10);
        }
    }

    public MKKey ToMK(byte[] raw) => MiscSt63.ToMK(raw);
    public byte[] FromMK(MKKey k, byte[] old) => MiscSt63.FromMK(k, old);

    /// <summary>写完等键盘落盘的时间(毫秒)。</summary>
    public int SettleMs => 500;
}
