/*
 * Opens the keyboard's vendor HID interface and runs request/reply exchanges framed by QhwKeymap:
 * reading profile info, switching the onboard profile, reading a whole layer and writing one key.
 * Open must succeed first. It sets the report size and read buffer that every Transact uses, and
 * all exchanges share one sequence counter that ties each reply to its request. SwitchProfile
 * reads info before and after switching and tries to switch back on a mismatch. ReadLayer fills a
 * layer in variable-length batches, and WriteCell refuses out-of-range or locked cells before
 * sending.
 */
using HidSharp;

namespace DeviceBattery;

/// <summary>G98 V3 的组合键读写。VID 0x3837 PID 0x2025,Usage Page 0xFF80 那条。
/// 报文帧见 <see cref="QhwKeymap"/>。</summary>
internal sealed class QhwKeymapLink : IDisposable
{
    public string Name { get; private set; } = "";
    public Action<string> Log = _ => { };
    private HidStream? s;
    /// <summary>
    /// Replaced in Open by the device's output report length but never below 32; every frame is
    /// zero-padded to it.
    /// </summary>
    private int size = 32; // 报文长度,关键点用设备报的
    private byte[] rbuf = Array.Empty<byte>();
    /// <summary>
    /// Incremented before each send and wraps after 255; only replies echoing the current value are
    /// accepted.
    /// </summary>
    private byte seq;

    /// <summary>按 VID/PID、Usage 和产品名找 G98 V3 的控制口。</summary>
    public static HidDevice? FindDevice() => OnboardHid.Find(QhwKeymap.Vid, QhwKeymap.Pid, QhwKeymap.Usage, null,
        d => OnboardHid.Name(d).Contains(QhwKeymap.ProductLike, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Any exception from the search counts as not present.
    /// </summary>
    public static bool IsPresent { get { try { return FindDevice() != null; } catch { return false; } } }

    public void Open()
    {
        var d = FindDevice() ?? throw OnboardException.NoDevice("G98 V3(只支持插线)");
        try { s = d.Open(); } catch { throw OnboardException.OpenFailed(); }
        // The short read timeout lets Transact poll repeatedly inside its own 800 ms window.
        s.ReadTimeout = 50;
        s.WriteTimeout = 500;
        int so = 32;
        try { so = d.GetMaxOutputReportLength(); } catch { }
        size = so >= 32 ? so : 32;
        rbuf = new byte[Math.Max(65, d.GetMaxInputReportLength())];
        Name = "G98 V3 · 有线";
        Log($"[改键] 打开 G98 V3 控制口 0xFF80 / 1(Output 报告 {so} 字节,按 {size} 发)");
    }

    public void Dispose() { try { s?.Dispose(); } catch { } s = null; }

    /// <summary>
    /// Throws before Open has run or after Dispose.
    /// </summary>
    private byte[] Transact(int cmd, byte[] data, bool switching = false) { if (s == null) { throw OnboardException.NoDevice("G98 V3(只支持插线)"); }
        // Up to three attempts, each with a new sequence, so a late reply to an earlier attempt is
        // dropped as noise.
        for (int tries = 0; tries < 3; tries++)
        {
            seq++;
            // Only the switch command with switching set goes through SwitchPacket; the same
            // command without the flag hits Packet's sets and is refused.
            var req = switching && cmd == QhwKeymap.CmdSetProfileInfo ? QhwKeymap.SwitchPacket(data, seq, size) : QhwKeymap.Packet(cmd, seq, data, size);
            // A refused frame throws at once and is not retried; a failing write likewise aborts
            // without retry.
            if (req == null) { throw OnboardException.Refused($"命令 {cmd} 不在白名单"); }

            try { s.Write(req); }
            catch (Exception ex) { throw OnboardException.SendFailed(ex.Message); }
            var end = DateTime.UtcNow.AddMilliseconds(800);
            while (DateTime.UtcNow < end)
            {
                int n;
                try { n = s.Read(rbuf); }
                catch (TimeoutException) { continue; }
                catch (Exception ex) { throw OnboardException.SendFailed(ex.Message); }
                if (n <= 0) continue;
                var d = QhwKeymap.ReplyData(rbuf.AsSpan(0, n).ToArray(), cmd, seq);
                if (d != null) return d; // 别的帧是噪声,继续收
            }
        }
        // Reached after three 800 ms windows without a matching reply.
        throw OnboardException.Timeout($"cmd {cmd}");
    }

    /// <summary>读配置信息(2304)。cfg 取回包 byte4,不在 1..4 就当 1;d 是整个 data 区。</summary>
    public (int cfg, byte[] d) BaseInfo()
    {
        var d = Transact(QhwKeymap.CmdBase, Array.Empty<byte>());
        // cfg comes from data byte 4; short data or a value outside 1..4 gives 1.
        int ix = d.Length > 4 ? d[4] : 0xFF;
        int cfg = ix >= 1 && ix <= 4 ? ix : 1;
        return (cfg, d);
    }

    /// <summary>当前板载配置(0..3),配置信息认不出就是 null。</summary>
    public int? CurrentProfile() => QhwKeymap.ParseProfileInfo(BaseInfo().d)?.Current;

    /// <summary>切到板载配置 p,切完读回核对,对不上就尝试切回原来的。</summary>
    public void SwitchProfile(int p)
    {
        var before = BaseInfo().d;
        var st = QhwKeymap.ParseProfileInfo(before) ?? throw OnboardException.Refused("板载配置信息格式不认识,不切换");
        // p is 0-based like Current; log messages show it plus one.
        if (st.Current == p) return; // 已经是这个,不发

        var req = QhwKeymap.SwitchData(before, p) ?? throw OnboardException.Refused($"板载配置 {p + 1} 没启用");

        Log($"[改键] G98 V3 切换当前板载配置 {st.Current + 1} → {p + 1}(2321 [{string.Join(" ", req.Select(x => x.ToString("X2")))}])");
        var r = Transact(QhwKeymap.CmdSetProfileInfo, req, true);
        // A reply whose first data byte is not 0 is treated as an error code.
        if (r.Length == 0 || r[0] != 0) throw OnboardException.Refused("键盘回了错误码 " + (r.Length > 0 ? r[0].ToString() : "空"));
        var after = BaseInfo().d;
        var ai = QhwKeymap.ParseProfileInfo(after);
        // Success needs the new current profile with count and states unchanged; anything else
        // leads to a revert attempt.
        if (ai != null && ai.Value.Current == p && ai.Value.Count == st.Count && ai.Value.State.SequenceEqual(st.State)) return;
        // 键盘已经切了但回读对不上,切回去
        var back = QhwKeymap.SwitchData(after, st.Current);
        // The revert is built from the read-back info, so it is skipped when that info does not
        // parse or no longer lists the old profile; revert errors are swallowed and Refused is
        // thrown either way.
        if (back != null) { try { Transact(QhwKeymap.CmdSetProfileInfo, back, true); } catch { } }
        throw OnboardException.Refused($"切换后读回不对,已尝试切回板载配置 {st.Current + 1}");
    }

    // ---- 读一层 ----

    public byte[][] ReadLayer(int profile, int layer)
    {
        var index = QhwKeymap.LayerIndex(profile, layer);
        var keys = new byte[QhwKeymap.Cells][];
        for (int row = 0; row < QhwKeymap.Rows; row++)
        {
            int col = 0, fails = 0;
            while (col < QhwKeymap.Cols)
            {
                // At most 7 cells per request: 18 columns take 7, 7 and 4 when every batch parses
                // fully.
                int want = Math.Min(7, QhwKeymap.Cols - col);
                var data = Transact(QhwKeymap.CmdRead, new[] { index, QhwKeymap.Rc(row * QhwKeymap.Cols + col), checked((byte)want) });
                // 回包是连在一起的键值,按类型定长度切
                var keysRead = new List<byte[]>();
                int off = 0, got = 0;
                // A reply may hold fewer keys than asked; the next request then starts at the
                // first cell not yet filled.
                while (got < want && off < data.Length)
                {
                    var len = QhwKeymap.KeyLen(data[off]);
                    if (len == null || off + len.Value > data.Length) break; // 认不出或对不上,停
                    keysRead.Add(data.AsSpan(off, len.Value).ToArray());
                    off += len.Value;
                    got++;
                }
                // Three batches in a row with no key throw, showing the first eight data bytes;
                // any successful batch resets the count.
                if (got == 0)
                    if (++fails >= 3) throw OnboardException.Timeout($"配置 {profile + 1} 层 {layer + 1} 第 {row} 行第 {col} 格切不开({string.Join(" ", data.Take(8).Select(x => x.ToString("X2")))})");
                    else continue; // 这一批一个也没切出来,再读一次
                fails = 0;
                // got never exceeds the columns left in the row, and the row loop only ends when
                // all its columns are filled, so every one of the 108 slots is set on return.
                for (int j = 0; j < got; j++) keys[row * QhwKeymap.Cols + col + j] = keysRead[j];
                col += got;
            }
        }
        return keys;
    }

    // ---- 写一键 ----

    public void WriteCell(int profile, int layer, int slot, byte[] old, byte[] nw)
    {
        if (profile < 0 || profile >= QhwKeymap.MaxProfile || layer < 0 || layer >= QhwKeymap.Layers || slot < 0 || slot >= QhwKeymap.Cells)
            throw OnboardException.Refused("越界");
        if (!QhwKeymap.CellWritable(nw)) throw OnboardException.Refused($"格 {slot} 的新值不是可写类型");
        // old is the caller's copy of the cell's current bytes; a locked current value blocks the
        // write even when the new one is writable.
        if (!QhwKeymap.CellWritable(old)) throw OnboardException.Refused($"格 {slot} 现在是锁死的特殊键,不写");
        var index = QhwKeymap.LayerIndex(profile, layer);
        Log($"[改键] G98 V3 写 配置 {profile + 1} 层 {layer + 1} 格 {slot}:[{string.Join(", ", old)}] → [{string.Join(", ", nw)}]");
        // Data is layer index, Rc(slot), nw length plus 4 (7 for a three-byte key), then the key
        // bytes.
        var r = Transact(QhwKeymap.CmdWrite, new[] { index, QhwKeymap.Rc(slot), (byte)(nw.Length + 4) }.Concat(nw).ToArray());
        if (r.Length == 0 || r[0] != 0) throw OnboardException.Refused("键盘回了错误码 " + (r.Length > 0 ? r[0].ToString() : "空"));
    }

}
