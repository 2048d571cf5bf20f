/*
 * Talks to one keyboard over its settings HID interface. The constructor finds the device, picks
 * the report ID, derives the slot list from the key map and, when the model has a uuid, refuses a
 * device whose info answer differs. Every exchange goes through Ask, which wraps Packet and Reply
 * with retries. Layers must run before WriteLayer, since writes go only to layers it cached.
 */
using System.Buffers.Binary;
using static DeviceBattery.WelnoraByv3;
namespace DeviceBattery;

internal sealed class WelnoraByv3Session : IWelnoraOBSession
{
    private readonly WelnoraOBPort port;
    private readonly byte rid;
    private readonly int[] slots;
    private readonly Action<string> log;
    private List<WelnoraOBLayerDef>? probed;

    public int Width => 4;
    public int SlotCount { get; }
    public string DeviceName { get; }
    public string Serial { get; }
    public int Vid { get; }
    public int Pid { get; }

    public WelnoraByv3Session(WelnoraByv3Model m, WelnoraOBMap map, Action<string> log)
    {
        Vid = m.Vid;
        Pid = m.Pid;
        var dev = WelnoraOBHid.Find(m.Vid, m.Pid, 0xFF600061u, 64, null, m.Name) ?? throw OnboardException.NoDevice(m.Title + "(插线,FF60 设置接口)");
        rid = m.FixedRid ?? WelnoraOBHid.OutputReportID(dev) ?? throw OnboardException.Refused("读不到设置接口的 report ID");
        slots = map.Slots.Where(s => s is > 0 and < 1024).ToArray();
        // Blobs are indexed by slot number, not by position. With slots up to 100, SlotCount is
        // 101 and a layer blob is 404 bytes.
        SlotCount = (slots.Length == 0 ? 0 : slots.Max()) + 1;  // 层表按键位表的最大号
        Serial = WelnoraOBHid.Serial(dev);
        this.log = log;
        var n = OnboardHid.Name(dev).Trim();
        DeviceName = n.Length == 0 ? m.Title : n;   // 固件报啥就是啥
        port = new WelnoraOBPort(dev);
        if (m.Uuid is { } want)
        {
            // The first 6 payload bytes are read big-endian into a 48-bit uuid. The port is
            // disposed here because a throwing constructor returns no object for the caller to
            // dispose.
            var got = Ask(CmdInfo, 1, new byte[6]).Take(6).Aggregate(0UL, (a, x) => a << 8 | x);
            if (got != want) { port.Dispose(); throw OnboardException.Refused($"uuid 0x{got:X12} 不是 {m.Title}(应为 0x{want:X12}),先不开放"); }
        }
        log($"[改键] 打开 {DeviceName}(BYTech v3,report {rid})");
    }

    public void Dispose() => port.Dispose();

    private byte[] Ask(byte cmd, byte param, byte[] data)
    {
        var f = Packet(rid, cmd, param, data) ?? throw OnboardException.Refused($"0x{cmd:X2} 组包被拦");
        for (var i = 0; i < 4; i++)
        {
            // Up to four tries, each waiting 0.3. Only a frame that passes Reply counts as the
            // answer.
            var r = port.Ask(f, 0.3, x => Reply(x, cmd, param, rid) is not null);
            if (r is not null) return Reply(r, cmd, param, rid)!;   // 不会是 null,前面已过 accept 检查
            WelnoraOB.Sleep(0.01);
        }
        throw OnboardException.Timeout($"0x{cmd:X2} 参数 {param}");
    }

    /// <summary>参数 1 + 参数 2 的信息;参数 2 读不到只当空。</summary>
    public byte[] Info()
    {
        var a = Ask(CmdInfo, 1, new byte[6]);
        byte[] b; try { b = Ask(CmdInfo, 2, new byte[6]); } catch { b = []; }
        return a.Concat(b).ToArray();
    }

    /// <summary>逐层读两遍,两遍一致且不全空才算探到;Win 主层读不回或是空的就不开放。</summary>
    public List<WelnoraOBLayerDef> Layers()
    {
        if (probed is not null) return probed;
        var have = new List<WelnoraOBLayerDef>();
        foreach (var code in WelnoraK916.LayerCodes)
        {
            byte[] a; byte[] b;
            try { a = ReadLayer(code); b = ReadLayer(code); }
            catch { if (code == 0) throw OnboardException.Refused("Win 主层读不回,先不开放写进键盘"); continue; }
            // A layer whose two reads differ refuses the whole probe, not just that layer. A
            // failed or blank layer other than 0 is only left out.
            if (!WelnoraOB.Eq(a, b)) throw OnboardException.Refused($"层 {code} 两遍读出来不一样,读得不稳定,先不开放");
            var nums = slots.Select(s => WelnoraOB.Cell(a, s, 4)).ToList();
            if (nums.All(v => v.All(x => x == 0xff)) || nums.All(v => v.All(x => x == 0x00)))
            { if (code == 0) throw OnboardException.Refused("Win 主层是空的,不像完整的键表"); continue; }
            have.Add(WelnoraK916.LayerDef(code));
        }
        log($"[改键] BYTech v3 探到 {have.Count} 层:{string.Join(" / ", have.Select(x => x.Name))}");
        return probed = have;
    }

    public byte[] ReadLayer(int code)
    {
        if (code is < 0 or > 7) throw OnboardException.Refused("层号越界");
        // Prefilled with ff, so slot 0 and slots missing from the map read as empty, which ToMK
        // turns into MKKey.Empty. Example: 20 slots go out as three frames of 9, 9 and 2 IDs.
        var blob = Enumerable.Repeat((byte)0xff, SlotCount * 4).ToArray();
        for (var off = 0; off < slots.Length; off += PerPacket)
        {
            var ch = slots.Skip(off).Take(PerPacket).ToArray();
            var r = Ask(CmdRead, (byte)code, Ids(ch));
            for (var j = 0; j < ch.Length; j++)
            {
                // Each reply entry is 6 bytes: a big-endian key ID, then the 4-byte value. The ID
                // must echo the requested one in the same order.
                if (r.Length < j * 6 + 6 || ((r[j * 6] << 8) | r[j * 6 + 1]) != ch[j])
                    throw OnboardException.Timeout($"层 {code} 键 {ch[j]} 回包键号对不上");
                Array.Copy(r, j * 6 + 2, blob, ch[j] * 4, 4);
            }
            WelnoraOB.Sleep(0.003);
        }
        return blob;
    }

    public byte[]? ReadDefaults(int code) => null;
    public List<WelnoraOBBlob> Extras(Action<string> log) => [];

    /// <summary>只写 ch 里的键,每包最多 9 个;原值是特殊键就不覆盖。</summary>
    public void WriteLayer(int code, byte[] old, byte[] neu, List<int> ch, Action<string> log)
    {
        if (probed is null || !probed.Any(x => x.Code == code)) throw OnboardException.Refused($"层 {code} 没探到,不写");
        // Every slot is checked before any frame is sent. The special-key check below runs per
        // batch, so a refusal in a later batch comes after earlier batches were already written.
        foreach (var s in ch) if (!slots.Contains(s)) throw OnboardException.Refused($"键号 {s} 不在键位表里,不写");
        for (var off = 0; off < ch.Count; off += PerPacket)
        {
            var batch = ch.Skip(off).Take(PerPacket).ToList();
            var data = new List<byte>();
            foreach (var s in batch)
            {
                if (!WelnoraU32.Editable(WelnoraOB.Cell(old, s, 4))) throw OnboardException.Refused($"键 {s} 现在是特殊键,不覆盖");
                data.Add((byte)(s >> 8)); data.Add((byte)(s & 0xff));
                data.AddRange(WelnoraOB.Cell(neu, s, 4));
            }
            log($"[改键] BYTech v3 写层 {code} 键 {string.Join(",", batch)}");
            // Packet also checks the new values, so a special or all-ff target makes Ask throw
            // Refused.
            Ask(CmdWrite, (byte)code, data.ToArray());   // 回包合法才算写进去
            WelnoraOB.Sleep(0.01);
        }
    }

    public MKKey ToMK(byte[] raw, int slot, int layer, byte[] defaultRaw) => raw.All(x => x == 0xff) ? MKKey.Empty : WelnoraU32.ToMK(raw);  // 全 ff = 空
    public byte[] FromMK(MKKey k, int slot, int layer, byte[] defaultRaw) => WelnoraU32.FromMK(k);
    public bool RawEditable(byte[] raw) => WelnoraU32.Editable(raw);
}
