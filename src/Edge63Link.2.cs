/*
 * Drives per-key RGB frames to one keyboard over HID output reports. EnsureOpen opens the device
 * lazily and at most once a second, then reads the firmware number once and sizes each packet from
 * the output report length. On firmware below 200, Send first saves the current effect value and
 * switches the board into effect mode. It then pads the frame, optionally merges extra and
 * dual-zone LEDs, and writes it row by row in chunks of at most perPacket LEDs. Release writes
 * back the saved effect value when one was read, then closes the stream.
 */
using System;
using System.IO;
using System.Linq;
using HidSharp;

namespace DeviceBattery
{
    /// <summary>
    /// ATK 第三代磁轴键盘的灯光接口。
    /// </summary>
    internal sealed class Edge63Link : IFrameLink, IDualLedLink
    {
        public Edge63Link(bool builtinExtra = true, AtkModel model = null) { this.builtinExtra = builtinExtra; M = model ?? Edge63.Model; }
        private HidStream stream;
        private int outLen;
        // 报一次日志就够了；逐包记日志又太占盘。
        private bool logged;
        private int perPacket = 41;      // 每包能放的灯数：固件 ≥200 用 112，否则 41
        private int version = -1;        // 固件号；<200 才要先切灯效模式
        private bool modeSet;
        private bool warned;
        /// <summary>
        /// Time of the last open attempt; EnsureOpen returns false until a second has passed since
        /// it, so an unplugged board is not probed every frame.
        /// </summary>
        private DateTime lastTry = DateTime.MinValue;
        private DateTime lastFull = DateTime.MinValue;        // 上回整块发灯的时候（保活用）
        private byte[] prev;                     // 上回成功发出去的灯图
        private byte[] savedMode;                // 打开灯光之前的灯效值 —— 停的时候原样写回（6 字节）
        /// 双区这代设备的"另一边"灯图 —— 空则沿用本边。
        public byte[] AltFrame { get; set; }
        private readonly bool builtinExtra;      // 这台键盘自己的附加灯表要不要也发
        private readonly AtkModel M;             // 这台键盘的身份（型号/灯命令码/底光仿真…）默认 = Edge63.Model

        /// <summary>双区（左右灯组）的竖向偏移：另一组整体往下竖一点。</summary>
        public (double A, double B)? DualDy => M.Tag == "fuzzy60v2" || M.Tag == "atk-fuzzy63v2" || M.Tag == "atk-rs6v2" ? (-0.25, 0.25) : null;

        /// <summary>
        /// Appends one timestamped line, tagged with the model tag, to lights.log under the local
        /// application data folder; any I/O error is swallowed so logging can never break sending.
        /// </summary>
        private void Log(string s)
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{M.Tag}] {s}\n");
            }
            catch { }
        }
        private static string Hex(byte[] b, int off, int n) => string.Join(" ", b.Skip(off).Take(n).Select(x => x.ToString("X2")));
        private static string Safe(Func<string> f) { try { return f(); } catch { return "?"; } }

        /// <summary>组一个输出报文：整包就是输出报文的长度，第 0 字节是报文 ID（0），内容从第 1 字节起。</summary>
        private byte[] Report(params byte[] p) { var b = new byte[outLen]; Array.Copy(p, 0, b, 1, Math.Min(outLen - 1, p.Length)); return b; }
        /// <summary>发一条查询并等应答。应答有时会和别的包串着来 —— 等几个包，认回响的命令码。
        /// 设备没应答返回 null。</summary>
        private byte[] Query(params byte[] p)
        {
            try
            {
                // The short read timeout keeps an unanswered query to about three 100 ms waits;
                // the resulting TimeoutException is caught silently and the method returns null.
                stream.ReadTimeout = 100;
                stream.Write(Report(p));
                // Buffer of at least 65 bytes; byte 0 is the report ID, so the echoed command sits
                // at index 1.
                var r = new byte[Math.Max(65, outLen)];
                // Up to three reads, because unrelated input reports may arrive first; only a
                // reply whose byte 1 equals p[0] is accepted.
                for (int i = 0; i < 3; i++)
                {
                    int n = stream.Read(r);
                    // 应答回显查询码（r[1]）
                    if (n > 1 && r[1] == p[0]) return r.Take(n).ToArray();
                }
            }
            catch (TimeoutException) { }
            catch (Exception ex) { Log("查询 " + Hex(p, 0, p.Length) + " 出错:" + ex.Message); }
            return null;
        }

        private bool EnsureOpen()
        {
            if (stream != null) return true;
            // Returns false without touching lastTry until a second has passed since the last
            // attempt.
            if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;     // 没插着时别一帧一探
            lastTry = DateTime.UtcNow;
            HidDevice dev = null;
            try
            {
                dev = M.Find();
                stream = dev?.Open();
            }
            catch (Exception ex) { Log("打开失败:" + ex.Message); stream = null; }
            if (stream == null) return false;
            stream.WriteTimeout = 200;
            // Any reopen clears the previous frame and forces old firmware to switch into effect
            // mode again.
            prev = null;        // 重开 = 上回发过什么作废
            modeSet = false;    // <200 的机器要重新切一次灯效模式
            try { outLen = dev.GetMaxOutputReportLength(); } catch { outLen = 65; }
            if (version < 0)
            {
                var ver = Query(2, 150);
                // Each byte is printed in hex and the digits are joined, then parsed as decimal:
                // bytes 0x02 and 0x05 give "205", so 205. A missing or short reply leaves the
                // version at 0.
                version = ver != null && ver.Length > 7 && int.TryParse($"{ver[6]:x}{ver[7]:x2}", out var v) ? v : 0;
                if (!logged) Log("版本回包:" + (ver == null ? "没有回包" : Hex(ver, 0, Math.Min(ver.Length, 24))));
            }
            // With a 65-byte report, command 32 fits (65-1-5)/3 = 19 LEDs; otherwise the limit is
            // min(112 or 41, (65-1-4)/3 = 20) = 20, so the firmware limit only matters on longer
            // reports.
            perPacket = M.Cmd == 32 ? (outLen - 1 - 5) / 3      // 灯脚本表：包头 4 + 级 1（包头开头那个 0 是 Windows 的报文 ID）
                                    : Math.Min(version >= 200 ? 112 : 41, (outLen - 1 - 4) / 3);     // 包头开头那个 0 是 Windows 的报文 ID；≥200 的管线吃 112
            if (!logged)
            {
                logged = true;
                Log($"打开灯光接口 {dev.VendorID:X4}:{dev.ProductID:X4} 「{Safe(() => dev.GetProductName())}」 输出 {outLen} 字节(含 ID)·输入 {Safe(() => dev.GetMaxInputReportLength().ToString())} 字节,固件 {version},每包 {perPacket} 灯");
            }
            // A report too short for even one LED makes sending impossible, so the stream is
            // closed instead of sending empty packets.
            if (perPacket < 1) { Log("报文太短,发不了灯光包"); Drop(); return false; }
            if (M.MinVersion > 0 && version < M.MinVersion)
            {
                if (!warned) { warned = true; Log($"固件 {version} 低于官方灯光秀要求的 {M.MinVersion}(0 = 没读到),不推灯"); }
                // For models with a minimum version, older firmware is refused; the version is
                // reset to -1 so it is queried again on the next open.
                version = -1; Drop(); return false;      // 下回探测时要重读版本（键盘可能换了程序）
            }
            return true;
        }
        private void Drop() { try { stream?.Dispose(); } catch { } stream = null; }

        public bool Connected => stream != null;

        /// <summary>把灯图送上去（leds 只认 RGB）。成功返回 true。</summary>
        public bool Send(byte[] rgb)
        {
            if (!EnsureOpen()) return false;
            try
            {
                if (version < 200 && !modeSet)
                {
                    // 老固件要先切进灯效模式，并且要记住原来的值。
                    var b = Query(0x08, 0x41, 0x2E);        // 读当前灯效值
                    // 应答的灯效值紧跟在 41 2E 后面 —— 要按回写格式摘出来，存住 Release 时原样写回
                    savedMode = b is { Length: > 9 } && b[2] == 0x41 && b[3] == 0x2E ? b.Skip(4).Take(6).ToArray() : null;
                    // Once a warning has been logged for such a model, this diagnostic line is
                    // skipped, so repeated reconnects do not flood the log.
                    if (M.MinVersion <= 0 || !warned)       // 官方灯光秀那几家（MinVersion > 0）告警过就不再记 —— 别的家照旧诊断
                        Log("原灯效值:" + (b == null ? "没有回包" : Hex(b, 0, Math.Min(b.Length, 16))));
                    // For models with a minimum version, a missing 6-byte saved value blocks the
                    // mode switch, because Release could not restore the effect afterwards.
                    if (M.MinVersion > 0 && savedMode?.Length != 6)
                    {
                        if (!warned) { warned = true; Log("读不到原灯效值,为了停止后能写回,不切模式、不推灯"); }
                        Drop(); return false;
                    }
                    // 老固件认的是 07 41 2E 00 7F FF 00 FF 64（切进灯效模式）
                    stream.Write(Report(0x07, 0x41, 0x2E, 0x00, 0x7F, 0xFF, 0x00, 0xFF, 0x64));
                    modeSet = true;
                }

                // The block always holds M.Leds × 3 bytes; a short rgb input leaves the remaining
                // LEDs black, and any extra input is ignored.
                var blk = new byte[M.Leds * 3];
                Array.Copy(rgb, blk, Math.Min(rgb.Length, blk.Length));

                // 第二颜色灯块 —— 另一边的那张图。
                var dual = DualDy.HasValue ? AltFrame : null;

                // The dual-zone frame is used only for models that have DualDy offsets. Without
                // builtinExtra, the extra LEDs are merged only when a dual frame exists, and then
                // only entries on odd rows (per cup).
                if (builtinExtra) DualLed.Fill(blk, rgb, M.Extra, dual, cup, true);
                else if (dual != null) DualLed.Fill(blk, rgb, M.Extra.Where(e => cup(e.Item1)).ToArray(), dual, cup, false);

                // 亮度补偿
                if (M.Boost) for (int i = 0; i < blk.Length; i++) blk[i] = AtkModel.BoostLut[blk[i]];
                // Command 32 packets carry a five-byte header (32, 1, row, start, count); the
                // other layout uses four (29, row, start, count).
                int hdr = M.Cmd == 32 ? 5 : 4;
                // The row count is the ceiling of Leds / Cols: 70 LEDs with 16 columns give 5
                // rows.
                for (int row = 0; row < (M.Leds + M.Cols - 1) / M.Cols; row++)
                {
                    // Row length is RowLens[row] when a table exists (0 past its end), else Cols.
                    // It is capped at Cols and at the LEDs left: the fifth row of 70 LEDs with 16
                    // columns gets 70 − 64 = 6.
                    int rn = Math.Min(Math.Min(M.RowLens == null ? M.Cols : row < M.RowLens.Length ? M.RowLens[row] : 0, M.Cols), M.Leds - row * M.Cols);
                    // A row longer than perPacket is split: 30 LEDs with 20 per packet go out as
                    // two packets, with start 0 (20 LEDs) and start 20 (10 LEDs).
                    for (int start = 0; start < rn; start += perPacket)
                    {
                        int n = Math.Min(perPacket, rn - start);
                        int off = row * M.Cols + start;
                        int len = hdr + n * 3;
                        var p = new byte[len];
                        if (M.Cmd == 32) { p[0] = 32; p[1] = 1; p[2] = (byte)row; p[3] = (byte)start; p[4] = (byte)n; }   // 灯脚本表：行 / 起 / 数
                        else { p[0] = 29; p[1] = (byte)row; p[2] = (byte)start; p[3] = (byte)n; }
                        Array.Copy(blk, off * 3, p, hdr, n * 3);
                        stream.Write(Report(p));
                    }
                }
                prev = blk;
                return true;
            }
            catch (Exception ex) { Log("发送失败:" + ex.Message); Drop(); return false; }
        }

        /// <summary>停灯：切过灯效模式并读到了原灯效值时原样写回，然后关闭接口。</summary>
        public void Release()
        {
            // The effect is restored only when this session switched modes and a saved value
            // exists; a write failure is ignored so the stream still closes.
            if (stream != null && modeSet && savedMode != null)
            {
                try { stream.Write(Report(new byte[] { 0x07, 0x41, 0x2E }.Concat(savedMode).ToArray())); Log("已写回原灯效值"); } catch { }
            }
            modeSet = false;
            Drop();
        }

        /// <summary>
        /// Treats the LED index as row-major with Cols per row and reports whether it lies on an
        /// odd row; Max avoids division by zero.
        /// </summary>
        private bool cup(int l) => l / Math.Max(1, M.Cols) % 2 == 1;
    }
}
