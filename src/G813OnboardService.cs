/*
 * Provides a serialisable snapshot of onboard profiles and the HID connection that reads and
 * writes sectors. G813OnboardLink must be opened first, which finds the device and learns the
 * feature index. ReadDesc then fixes the sector size and the readable sectors, and AllowWrite
 * opens chosen sectors before WriteSector. Every request goes through Req, which builds the frame
 * with G813Onboard.Packet and sends it through Transact over one shared stream and receive buffer.
 * G813OnboardBackup holds the raw descriptor, directory and sector bytes; Valid checks their shape
 * and SameData compares their contents.
 */
using System.Text.Json.Serialization;

namespace DeviceBattery;

/// 完整可恢复快照
sealed class G813OnboardBackup
{
    [JsonPropertyName("format")] public string Format { get; set; } = "peldera-g813-onboard";
    [JsonPropertyName("version")] public int Version { get; set; } = 1;
    [JsonPropertyName("model")] public string Model { get; set; } = "g813";
    [JsonPropertyName("kind")] public string Kind { get; set; }
    [JsonPropertyName("created")] public DateTime Created { get; set; }
    [JsonPropertyName("desc")] public byte[] Desc { get; set; }
    [JsonPropertyName("mode")] public int Mode { get; set; }
    [JsonPropertyName("current")] public int Current { get; set; }
    [JsonPropertyName("dir")] public byte[] Dir { get; set; }
    [JsonPropertyName("dirValid")] public bool DirValid { get; set; }
    [JsonPropertyName("sectors")] public int[] Sectors { get; set; }
    [JsonPropertyName("fromRom")] public bool[] FromRom { get; set; }
    [JsonPropertyName("profiles")] public byte[][] Profiles { get; set; }
    [JsonPropertyName("rom")] public byte[][] Rom { get; set; }
    /// <summary>
    /// Kind is required here but not compared by SameData. Sectors, FromRom and Profiles must line
    /// up one entry per profile.
    /// </summary>
    [JsonIgnore] public bool Valid => Format == "peldera-g813-onboard" && Model == "g813" && Kind != null && Desc != null && Dir != null
        && Sectors != null && FromRom != null && Profiles != null && Rom != null && Sectors.Length == Profiles.Length && FromRom.Length == Profiles.Length;

    /// 字节级比较
    public bool SameData(G813OnboardBackup o) =>
        OnboardCmp.Bytes(Desc, o.Desc) && OnboardCmp.Bytes(Dir, o.Dir)
        && Sectors.SequenceEqual(o.Sectors) && FromRom.SequenceEqual(o.FromRom)
        && OnboardCmp.Same(Profiles, o.Profiles, OnboardCmp.Bytes) && OnboardCmp.Same(Rom, o.Rom, OnboardCmp.Bytes);
}

/// 罗技 G813 HID 连接:根功能 / 描述 / 读写扇区
sealed class G813OnboardLink : IDisposable
{
    HidSharp.HidStream s;
    /// <summary>
    /// Receive buffer shared by every transaction; Transact copies out the bytes it returns, so
    /// later reads do not alter earlier results.
    /// </summary>
    readonly byte[] rbuf = new byte[64];
    /// <summary>
    /// Starts empty, so Packet refuses all requests until Open sets the feature index.
    /// </summary>
    public G813Onboard.Plan Plan { get; private set; } = new();

    /// <summary>
    /// Any lookup failure is reported as null, which Open turns into a no-device error.
    /// </summary>
    public static HidSharp.HidDevice Find()
    {
        try { return OnboardHid.Find(G813Onboard.Vid, G813Onboard.Pid, null, 20, null); }
        catch { return null; }
    }

    public void Open()
    {
        var dev = Find() ?? throw OnboardException.NoDevice("罗技 G813(只支持插线)");
        try { s = dev.Open(); } catch { throw OnboardException.OpenFailed(); }
        // The short read timeout keeps Transact's 600 ms reply loop polling in small steps.
        s.ReadTimeout = 50; s.WriteTimeout = 500;
        // The root query gets three tries. A reply index of 0 or 0xFF closes the stream before
        // refusing.
        var r = Transact(G813Onboard.RootPacket, "问 0x8100 功能下标", 3);
        if (r[4] == 0 || r[4] == 0xFF) { Dispose(); throw OnboardException.Refused("键盘没有板载配置功能(0x8100)"); }
        // A fresh Plan also drops any earlier Desc and sector permissions, so ReadDesc must run
        // again after reopening.
        Plan = new() { FeatIdx = r[4] };
        Log($"[改键] 打开 G813,0x8100 下标 {r[4]}");
    }

    /// <summary>
    /// Errors on close are ignored and the stream is cleared, so Transact reports no device
    /// afterwards.
    /// </summary>
    public void Dispose() { try { s?.Dispose(); } catch { } s = null; }

    // ---------------------------------------------------------------- 收发

    byte[] Transact(byte[] p, string what, int tries)
    {
        if (s == null) throw OnboardException.NoDevice("罗技 G813");
        for (int t = 0; t < tries; t++)
        {
            // Drains leftover input with a 1 ms timeout before each attempt, so a late reply to an
            // earlier request is not taken for this one; the timeout returns to 50 ms either way.
            try { s.ReadTimeout = 1; while (s.Read(rbuf) > 0) { } }
            catch { } finally { s.ReadTimeout = 50; }
            try { s.Write(p); } catch (Exception e) { throw OnboardException.SendFailed(e.Message); }
            // Each attempt waits up to 600 ms. Read timeouts just keep polling, while other read
            // errors end the call.
            var until = DateTime.UtcNow.AddMilliseconds(600);
            while (DateTime.UtcNow < until)
            {
                int n;
                try { n = s.Read(rbuf); } catch (TimeoutException) { continue; } catch (Exception e) { throw OnboardException.SendFailed(e.Message); }
                var r = rbuf.Take(n).ToArray();
                var err = G813Onboard.ErrorOf(r, p);
                // A device error packet ends all attempts at once instead of retrying.
                if (err != null) throw OnboardException.Refused(what + ":键盘回错误 " + err);
                if (G813Onboard.IsReply(r, p)) return r;
            }
        }
        // Reached only when no attempt saw a matching reply.
        throw OnboardException.Timeout(what);
    }

    byte[] Req(byte fn, byte[] ps, string what)
    {
        var p = G813Onboard.Packet(Plan, fn, ps) ?? throw OnboardException.Refused(what + ":命令不在白名单 / 扇区不在允许范围");
        // Write start, data and end (function 6 and above) are sent once, so a lost reply fails
        // the write instead of resending a chunk.
        return Transact(p, what, fn >= G813Onboard.FnWStart ? 1 : 3);
    }

    // ---------------------------------------------------------------- 读

    public (G813Onboard.Desc, byte[]) ReadDesc()
    {
        // The descriptor is the 16 bytes after the 4-byte frame header.
        var d = Req(G813Onboard.FnDesc, null, "读板载配置描述").Skip(4).Take(16).ToArray();
        var desc = new G813Onboard.Desc(d);
        var p = desc.Problem;
        if (p != null) throw OnboardException.Refused("板载配置描述不认识(" + p + "),先不开放");
        Plan.Desc = desc;
        Plan.Readable = new();
        Plan.Readable.UnionWith(new[] { 0 });                 // 目录一定能读
        Plan.Readable.UnionWith(Enumerable.Range(1, desc.Count));
        // Example: Count 3 and Oob 1 give readable sectors 0, 1, 2, 3 and 257; Oob 0 still opens
        // 257.
        Plan.Readable.UnionWith(Enumerable.Range(1, Math.Max(1, desc.Oob)).Select(i => 256 + i));
        return (desc, d);
    }

    /// <summary>
    /// The mode is reply byte 4, while Current reads the profile from byte 5.
    /// </summary>
    public int Mode() => Req(G813Onboard.FnGetMode, null, "读板载模式")[4];
    public int Current() => Req(G813Onboard.FnGetCur, null, "读当前配置")[5];

    /// 按 16 字节分段读满整个扇区,最后一段和前一段重叠
    public byte[] ReadSector(int sec)
    {
        var d = Plan.Desc ?? throw OnboardException.Refused("还没读描述");
        var full = new byte[d.Size];
        for (int o = 0; o < d.Size; o += 16)
        {
            // Clamping the last offset keeps every read inside the sector. With Size 98 the
            // offsets are 0, 16 … 80, then 82 instead of 96, re-reading 14 bytes.
            int off = Math.Min(o, d.Size - 16);
            var p = Req(G813Onboard.FnRead, [(byte)(sec >> 8), (byte)sec, (byte)(off >> 8), (byte)off], $"读扇区 0x{sec:X4} 偏移 {off}");
            Array.Copy(p, 4, full, off, 16);
        }
        return full;
    }

    // ---------------------------------------------------------------- 写

    /// 给本次编辑会话临时打开指定扇区的写入权
    public void AllowWrite(IEnumerable<int> ss) => Plan.Writable = new(ss);

    public void WriteSector(int sec, byte[] data)
    {
        var d = Plan.Desc;
        // The data must already carry its trailing CRC, for example from G813Onboard.WithCrc.
        if (d == null || data == null || data.Length != d.Size || !G813Onboard.CrcOK(data)) throw OnboardException.Refused("扇区数据长度 / CRC 不对,不写");
        Log($"[改键] 写扇区 0x{sec:X4}({d.Size} 字节)");
        // Packet refuses this start unless sec was passed to AllowWrite and passes its range
        // checks; in that case Req throws and nothing is sent.
        Req(G813Onboard.FnWStart, [(byte)(sec >> 8), (byte)sec, 0, 0, (byte)(d.Size >> 8), (byte)d.Size], "开始写扇区");
        for (int o = 0; o < d.Size; o += 16)
        {
            var part = new byte[16];
            // If the size is not a multiple of 16, the final chunk is zero-padded: with Size 98,
            // the last chunk carries 2 bytes.
            Array.Copy(data, o, part, 0, Math.Min(16, d.Size - o));
            Req(G813Onboard.FnWData, part, $"写扇区数据 {o}");
        }
        Req(G813Onboard.FnWEnd, null, "结束写扇区");
    }

    /// <summary>
    /// Does nothing by default; callers assign it to collect log lines.
    /// </summary>
    public Action<string> Log = _ => { };
}
