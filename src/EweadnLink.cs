/*
 * Drives the per-key lighting of one keyboard model over a HID stream, in one of two ways chosen
 * by the model's Direct flag. In direct mode the first Send runs a read-only handshake (Probe) and
 * then streams 05 05 packets each frame. In takeover mode it backs up the lighting settings and
 * colour table, switches the keyboard to mode 0x14 and rewrites the colour table with 05 04. Every
 * request goes through Req, which checks the packet against a whitelist and waits for the matching
 * reply. Release writes the saved or re-read settings back and closes the stream, and later Send
 * calls can reopen it.
 */
using System.Diagnostics;
using System.Text.Json;
using NAudio.CoreAudioApi;

namespace DeviceBattery;

internal sealed class EweadnLink : IFrameLink
{
    /// <summary>
    /// Product id that gets 40ms frames, its own pacer and the extra Nexus queries during Probe.
    /// </summary>
    private const int PidNexus = 27141;
    private readonly int pid;
    private readonly KeySlot[] keys;
    /// <summary>
    /// Pairs (k, s): a key k that comes in fully black borrows the colour of key s before sending.
    /// </summary>
    private readonly (int b, int a)[] extra;
    private readonly string tag;
    private readonly bool direct;
    /// <summary>
    /// Set after a successful Probe; Drop clears it so a reconnected stream is probed again.
    /// </summary>
    private bool probed;
    private HidSharp.HidStream? stream;
    /// <summary>
    /// Last open attempt, used to limit reopen attempts to one per second.
    /// </summary>
    private DateTime lastTry = DateTime.MinValue;
    private DateTime lastSent = DateTime.MinValue;
    private DateTime lastBaseRead = DateTime.MinValue;
    /// <summary>
    /// Keeps the "cannot open" message to one log line until a connection succeeds.
    /// </summary>
    private bool logged;
    /// <summary>
    /// Takeover mode's original 05 01 reply. When it is non-null a takeover is active, and Req uses
    /// it as the whitelist context.
    /// </summary>
    private byte[]? baseCfg;
    /// <summary>
    /// The nine 60-byte colour table chunks read before takeover; Release writes them back.
    /// </summary>
    private byte[][]? table;
    /// <summary>
    /// Direct mode's validated 05 01 reply; bytes 4..9 are written back on Release.
    /// </summary>
    private byte[]? directBase;
    /// <summary>
    /// Last frame sent, as 126×3 RGB bytes. It is used to skip repeats, and it is nulled on reopen
    /// so that takeover switches modes again.
    /// </summary>
    private byte[]? prev;
    private bool loggedOdd;
    private string[]? lampHint;
    /// <summary>
    /// Decorative areas: for each area index, one array per LED listing the key indices whose
    /// colours are averaged into it.
    /// </summary>
    private List<(int idx, int[][] rows)> decos = [];
    /// <summary>
    /// Stopwatch timestamp of the previous paced direct frame; 0 means there is no previous frame
    /// to pace against.
    /// </summary>
    private long frameAt;
    private readonly NexusFramePacer nexusPacer;
    private readonly HiResWait wait = new();
    public EweadnLink(int pid, KeySlot[] keys, (int, int)[] extra, string tag)
    {
        this.pid = pid;
        this.keys = keys;
        this.extra = extra;
        this.tag = tag;
        direct = Eweadn.ModelOf(pid)?.Direct ?? false;
        nexusPacer = new(null, wait.Ms);
    }
    /// <summary>校准期间置上:不把键盘让给官方驱动(Eweadn 的自动让出)。</summary>
    public bool NoYield;
    public bool Connected => stream != null;
    /// <summary>此型号一整轮要走这么久:Nexus 40ms;慢回传机型 16ms;其他直驱 8ms;接管模式 32ms</summary>
    public int FrameMs => pid == PidNexus ? 40 : SlowRx ? 16 : direct ? 8 : 32;
    public bool SelfPaced => pid == PidNexus;
    /// <summary>直驱节拍:只补总节拍,等不到就不插入</summary>
    private double DirectPaceMs => pid == PidNexus ? FrameMs : SlowRx ? 1000.0 / 30 : 1000.0 / 60;
    /// <summary>这两个机型发直驱回传快了会繁忙</summary>
    private bool SlowRx => direct && (pid == 12298 || pid == 12301);
    /// <summary>慢回传机型的底灯每隔一帧发一轮</summary>
    private int decoTick;
    /// <summary>
    /// Appends a timestamped, tagged line to lights.log under local application data; any I/O error
    /// is swallowed so logging can never break a frame.
    /// </summary>
    private void Log(string s)
    {
        try { var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera"); Directory.CreateDirectory(d); File.AppendAllText(Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n"); } catch { }
    }
    /// <summary>
    /// Returns true if a stream is open. Otherwise it tries to open one at most once per second, so
    /// a missing keyboard is not searched for on every frame.
    /// </summary>
    private bool EnsureOpen()
    {
        if (stream != null) { return true; }
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) { return false; }
        lastTry = DateTime.UtcNow;
        try { stream = Eweadn.Find(pid)?.Open(); } catch { stream = null; }
        if (stream == null)
        {
            if (!logged) { logged = true; Log("找不到 / 打不开灯光接口(要用有线连接)"); }
            return false;
        }
        // A 200ms write timeout keeps a stalled device from blocking the frame loop.
        stream.WriteTimeout = 200;
        prev = null;
        logged = false;
        Log("灯光接口已连上");
        return true;
    }
    /// <summary>
    /// Closes the stream and resets the probe and pacing state; backups such as baseCfg and table
    /// survive for the next connection.
    /// </summary>
    private void Drop()
    {
        try { stream?.Dispose(); } catch { }
        stream = null; probed = false; frameAt = 0; nexusPacer.Reset();
    }
    /// <summary>写一个白名单内的包并读配对回复;没有回复返回空</summary>
    private byte[] Req(byte[] p, int waitMs = 60)
    {
        // 不在白名单里就不发
        if (!Eweadn.Safe(p, baseCfg ?? directBase)) { Log("白名单外的包不发:" + BitConverter.ToString(p, 0, Math.Min(6, p.Length))); return []; }
        // Byte 0 is the report id (0), so the 64-byte payload starts at byte 1.
        var pkt = new byte[65];
        Array.Copy(p, 0, pkt, 1, Math.Min(64, p.Length));
        stream!.Write(pkt);
        var end = DateTime.UtcNow.AddMilliseconds(waitMs);
        // The loop drops unrelated input reports until one echoes the request's first two bytes or
        // the deadline passes; an empty array means no reply.
        var buf = new byte[stream!.Device.GetMaxInputReportLength()];
        while (DateTime.UtcNow < end)
        {
            stream.ReadTimeout = Math.Max(1, (int)(end - DateTime.UtcNow).TotalMilliseconds);
            int n;
            try { n = stream.Read(buf); } catch (TimeoutException) { break; }
            // 长度是 65 时最前面是报告 id,跳过再比对
            var o = n == 65 ? 1 : 0;
            if (n - o >= 2 && buf[o] == p[0] && buf[o + 1] == p[1]) { return [.. buf.Skip(o).Take(64)]; }
        }
        return [];
    }
    /// <summary>握手并核对要用到的查询报文;这一步只读,不写任何颜色</summary>
    private bool Probe()
    {
        // 握手只查询,不写灯
        var proto = Req([0x01, 0x01], 300);
        var info = Req([0x01, 0x02], 300);
        var feat = Req([0x01, 0x03], 300);
        var areas = Req([0x02, 0x08, 0x00], 300);
        var map0 = Req([0x02, 0x0A, 0x00], 300);
        var map1 = Req([0x02, 0x0B, 0x00], 300);
        var _base = Req([0x05, 0x01, 0x00, 0x00], 300);
        // 读键码表,同时找 Esc 的灯号
        int esc = -1;
        var rows = new List<string>();
        // Reads 6 blocks of 21 key codes, or no blocks when the model sets KeyRead to false.
        for (int blk = 0; blk < (Eweadn.ModelOf(pid)?.KeyRead == false ? 0 : 6); blk++)
        {
            var r = Req([0x03, 0x01, 0x00, (byte)blk], 300);
            if (r.Length < 4 + 21 * 2) { rows.Add("-"); continue; }
            // Each code is a little-endian 16-bit value starting at offset 4. Esc is the first
            // code whose low byte is 0x29; for example, block 1 at position 0 gives LED 21.
            var c = Enumerable.Range(0, 21).Select(i => r[4 + i * 2] | r[5 + i * 2] << 8).ToArray();
            var fi = Array.FindIndex(c, v => (v & 0xFF) == 0x29);
            if (esc < 0 && fi >= 0) { esc = blk * 21 + fi; }
            rows.Add(string.Join(",", c));
        }
        string Bit(byte[] r, int i) => r.Length > i ? r[i].ToString() : "?";
        // map1[3] values 0, 1 and 2 map to 1, 3 and 5 space-bar LEDs; any other value gives 0.
        int cap = map0.Length > 3 ? map0[3] : 0, spc = map1.Length > 3 && map1[3] < 3 ? (new[] { 1, 3, 5 })[map1[3]] : 0;
        Log($"握手 proto {Hx(proto)} / info {Hx(info, 40)} / feature {Hx(feat)} / areas {Hx(areas)} / base {Hx(_base)}");
        Log($"双灯位 {cap}、空格灯珠 {spc}、Esc 灯号 {(esc < 0 ? "没找到(按 21)" : esc.ToString())}{(esc >= 0 && esc != 21 ? "(键码表和默认不一样,灯位不对请校准)" : "")};键码表 {string.Join(" | ", rows)}");
        // The probe fails only when both the protocol query and the 05 01 read go unanswered; Send
        // then drops the stream.
        if (proto.Length == 0 && _base.Length < 10) { Log("01 01 / 05 01 都没回包(官方驱动开着?),不发颜色"); return false; }
        // 05 01 回包像样才在停止时写回
        directBase = Eweadn.Sane(_base);
        Log(directBase == null ? "05 01 回包不像样,停止时不写回" : $"原模式 {directBase[5]}(开关 {directBase[4]}、亮度 {directBase[6]}),停止时写回");
        // 装饰灯区按 02 08 回包登记
        decos = [];
        var decoRx = false;                                  // 有底灯区回报开关为 0
        if (Eweadn.ModelOf(pid)?.Deco ?? false)
        {
            foreach (var (idx, width, height) in Eweadn.DecoAreas(areas))
            {
                var r = Req([0x05, 0x01, (byte)idx, 0x00], 300);
                // A well-formed reply with byte 4 equal to 0 means the keyboard reports this
                // under-glow area as switched off; this feeds LampHint.
                var ok = r.Length >= 10 && r[0] == 0x05 && r[1] == 0x01 && r[2] == idx && r[4] == 0;
                if (ok) { decoRx = true; }
                decos.Add((idx, Eweadn.DecoSample(keys, width, height)));
                Log($"底灯区 {idx}:{width}×{height} = {width * height} 颗,05 05 0{idx} 补发 {(width * height + 14) / 15} 包;设置 {Hx(r)}{(ok ? "(开关 0:底灯在键盘里是关的)" : "")}");
            }
            if (decos.Count == 0) { Log("02 08 没读到装饰灯区,只推主键区"); }
        }
        if (pid == PidNexus)
        {
            var dual = Req([0x0A, 0x01, 0x01, 0x05], 300);
            var sync = Req([0x0A, 0x01, 0x01, 0x03], 300);
            var caps = Req([0x0A, 0x01, 0x01, 0x06, 0x01, 0x05, 0x00], 300);
            Log($"Nexus 下灯:双灯异色 {Bit(dual, 4)}、底灯同步 {Bit(sync, 4)};能力 {Hx(caps, 14)}(版本 {Bit(caps, 7)} 异色 {Bit(caps, 8)} 底灯同步 {Bit(caps, 9)} 音乐直驱 {Bit(caps, 10)} 下灯跟随上灯 {Bit(caps, 12)})");
        }
        lampHint = Eweadn.LampHint(cap, directBase?[4] ?? 0x03, decoRx);
        if (lampHint != null) { Log($"提示:{lampHint[0]}。{lampHint[1]}(Peldera 不发 05 02 改开关)"); }
        if (directBase != null)
        {
            Eweadn.SetNote(tag, directBase[6], lampHint);
            if (directBase[6] < 80)
            { Log($"键盘亮度 {directBase[6]} < 80,直驱颜色会被压暗:提示用 Fn + 亮度键调高(不发 05 02 改亮度)"); }
        }
        lastBaseRead = DateTime.UtcNow;
        return true;
    }
    /// <summary>推送中重读灯光基准:Fn 调过亮度时,停止时带着调节值一起写回</summary>
    private void RefreshBase(int waitMs)
    {
        var old = directBase; if (old == null) { return; }
        var r = Eweadn.Sane(Req([0x05, 0x01, 0x00, 0x00], waitMs));
        if (r == null) { return; }
        lastBaseRead = DateTime.UtcNow;
        if (r[4] != old[4] || r[5] != old[5])
        {
            // 开关 / 模式变了只记一次,写回仍用原值
            if (!loggedOdd) { loggedOdd = true; Log($"直驱中读到的开关 / 模式和原来不一样({r[4]} / {r[5]}),停止时仍按原值写回"); }
        }
        else if (!r.AsSpan().SequenceEqual(old))
        {
            Log($"键盘灯光设置变了(Fn 调过?):亮度 {old[6]} → {r[6]}、模式 {old[5]} → {r[5]},停止时按新值写回");
            directBase = r; Eweadn.SetNote(tag, r[6], lampHint);
        }
    }
    /// <summary>读原灯光模式与全部颜色表,备份后再切成直驱</summary>
    private bool TakeOver()
    {
        // Backups kept from before a drop stay; a new stream (prev is null) only switches again.
        if (baseCfg != null) { Req([0x05, 0x02, 0x00, 0x00, 0x01, 0x14, baseCfg[6], baseCfg[7], baseCfg[8], baseCfg[9]], 300); return true; }
        var cfg = Req([0x05, 0x01, 0x00, 0x00], 300);
        if (cfg.Length < 10) { Log("读不到灯光设置,不接管"); return false; }
        var saved = new byte[9][];
        for (int g = 0; g < 9; g++)
        {
            var r = Req([0x05, 0x03, 0x00, (byte)g], 300);   // 颜色表 9 包逐一收
            if (r.Length < 64) { Log($"读不到颜色表第 {g} 包,不接管"); return false; }
            // Drops the 4-byte header, so each chunk holds 60 bytes: 15 LEDs × 4 bytes.
            saved[g] = r[4..];
        }
        baseCfg = cfg; table = saved;
        // 切到 0x14 模式,其余设置沿用原值
        Req([0x05, 0x02, 0x00, 0x00, 0x01, 0x14, cfg[6], cfg[7], cfg[8], cfg[9]], 300);
        Log($"接管灯光:原模式 {cfg[5]},已存颜色表");
        return true;
    }
    public bool Send(byte[] rgb)
    {
        if (!EnsureOpen()) { return false; }
        try
        {
            if (direct)
            {
                if (!probed)
                {
                    if (!Probe()) { Drop(); return false; }
                    probed = true;
                    Log("05 05 直驱开始(不切模式、不写颜色表)");
                    if (pid == PidNexus) { Log("Nexus25 测试已启用:25fps上限/40ms，静态去重与150ms保活，待实机按键复测"); }
                }
            }
            else if ((baseCfg == null || prev == null) && !TakeOver()) { return false; }
            // Input beyond 126 LEDs is ignored and missing entries stay black.
            var vals = new byte[126 * 3];
            Array.Copy(rgb, vals, Math.Min(vals.Length, rgb.Length));
            foreach (var (k, s) in extra)
            {
                if (k < 126 && s < 126 && vals[k * 3] == 0 && vals[k * 3 + 1] == 0 && vals[k * 3 + 2] == 0) { Array.Copy(vals, s * 3, vals, k * 3, 3); }
            }
            if (direct)
            {
                if (pid == PidNexus)
                {
                    // Nexus 由节拍器决定发不发:静态画面去重并定时保活
                    var static_ = prev != null && vals.AsSpan().SequenceEqual(prev);
                    // The pacer decides whether to send, given whether the frame is unchanged and
                    // how long ago the last send was.
                    if (!nexusPacer.ShouldSend(static_, () => (DateTime.UtcNow - lastSent).TotalMilliseconds)) { return true; }
                }
                else
                {
                    // 静态画面 150ms 内不重发
                    if (prev != null && vals.AsSpan().SequenceEqual(prev) && (DateTime.UtcNow - lastSent).TotalSeconds < 0.15) { return true; }
                    // 节拍补时间,不够才停住
                    if (frameAt != 0)
                    {
                        // Sleeps only for the remaining gap. For example, a frame 10ms after the
                        // previous one at 60fps waits about 6.7ms; a late frame is sent at once.
                        var gap = Compat.Elapsed(frameAt).TotalMilliseconds;
                        if (gap < DirectPaceMs) { wait.Ms(DirectPaceMs - gap); }
                    }
                    frameAt = Stopwatch.GetTimestamp();
                }
                // 126 LEDs fill 9 blocks of 15; block 8 carries only LEDs 120..125.
                for (int g = 0; g < 9; g++)
                {
                    var pkt = new byte[65];
                    pkt[1] = 5; pkt[2] = 5; pkt[4] = (byte)g;   // 05 05 直驱,区 0,块号 g
                    for (int j = 0; j < 15; j++)
                    {
                        int k = g * 15 + j;
                        if (k >= 126) { break; }
                        pkt[5 + j * 4] = vals[k * 3 + 2];   // 颜色按 B G R 排
                        pkt[6 + j * 4] = vals[k * 3 + 1];
                        pkt[7 + j * 4] = vals[k * 3];
                        pkt[8 + j * 4] = 0xFF;
                    }
                    // The check skips the report-id byte; a refused packet aborts the frame
                    // without dropping the stream.
                    if (!Eweadn.Safe(pkt[1..], null)) { return false; }
                    stream!.Write(pkt);
                    if (SlowRx) { Delay.Ms(1); }
                }
                // 底灯区按登记的键位取平均色,逐块写
                var decoTurn = !SlowRx || (decoTick++ & 1) == 0;
                foreach (var (idx, rows) in SideBar.Follow("lights." + tag + ".") & decoTurn ? decos : [])
                {
                    // One packet per 15 LEDs: a 40-LED area needs (40 + 14) / 15 = 3 packets.
                    for (int b = 0; b < (rows.Length + 14) / 15; b++)
                    {
                        var pkt = new byte[65];
                        pkt[1] = 5; pkt[2] = 5; pkt[3] = (byte)idx; pkt[4] = (byte)b;
                        for (int j = 0; j < 15; j++)
                        {
                            int row = b * 15 + j;
                            if (row >= rows.Length) { break; }
                            pkt[8 + j * 4] = 0xFF;
                            var group = rows[row];
                            if (group.Length == 0) { continue; }   // 没有对应键的灯珠不写颜色
                            int r = 0, gg = 0, bb = 0;
                            // The channel sums are divided by the group size, so keys (255,0,0)
                            // and (0,0,255) give (127,0,127).
                            foreach (int i in group) { r += vals[i * 3]; gg += vals[i * 3 + 1]; bb += vals[i * 3 + 2]; }
                            pkt[5 + j * 4] = (byte)(bb / group.Length);
                            pkt[6 + j * 4] = (byte)(gg / group.Length);
                            pkt[7 + j * 4] = (byte)(r / group.Length);
                        }
                        if (!Eweadn.Safe(pkt[1..], null)) { return false; }
                        stream!.Write(pkt);
                        if (SlowRx) { Delay.Ms(1); }
                    }
                }
                prev = vals; lastSent = DateTime.UtcNow;
                // The 3-second check runs only after a successful frame, and the short wait limits
                // how much one reread can delay the frame.
                if (directBase != null && (DateTime.UtcNow - lastBaseRead).TotalSeconds > 3) { RefreshBase(50); }   // 只等 50ms,免得拖慢这一帧
                return true;
            }
            // 接管模式:画面没变时每秒重写一次颜色表
            if (prev != null && vals.AsSpan().SequenceEqual(prev) && (DateTime.UtcNow - lastSent).TotalSeconds < 1) { return true; }
            for (int g = 0; g < 9; g++)
            {
                var pkt = new byte[64];
                // Takeover packets have no report-id byte because Req adds one.
                pkt[0] = 5; pkt[1] = 4; pkt[3] = (byte)g;
                for (int j = 0; j < 15; j++)
                {
                    int k = g * 15 + j;
                    if (k >= 126) { break; }
                    pkt[4 + j * 4] = vals[k * 3 + 2];
                    pkt[5 + j * 4] = vals[k * 3 + 1];
                    pkt[6 + j * 4] = vals[k * 3];
                    pkt[7 + j * 4] = 0xFF;
                }
                // Each chunk waits for its reply, up to 60ms per chunk.
                Req(pkt);
            }
            prev = vals; lastSent = DateTime.UtcNow;
            return true;
        }
        catch (Exception ex) { Log("发送失败:" + ex.Message); Drop(); return false; }
    }
    public void Release()
    {
        // 直驱:先重读基准再按读到的写回(推送中 Fn 调过亮度也跟着变)
        if (stream != null && baseCfg == null && directBase != null)
        {
            // RefreshBase runs first, so a brightness change made during streaming is carried into
            // the write-back; if the reread fails, the last known values are used.
            try { try { RefreshBase(300); } catch (Exception ex) { Log("重读灯光设置失败:" + ex.Message); } var d = directBase!; Req([0x05, 0x02, 0x00, 0x00, d[4], d[5], d[6], d[7], d[8], d[9]], 300); Log($"已写回原模式 {d[5]}(亮度 {d[6]})"); }
            catch (Exception ex) { Log("写回失败:" + ex.Message); }
        }
        // Cleared before the takeover restore, so the next connection probes afresh.
        directBase = null;
        if (stream != null && baseCfg != null)
        {
            try
            {
                for (int g = 0; g < 9; g++)
                {
                    var pkt = new byte[64];
                    pkt[0] = 5; pkt[1] = 4; pkt[3] = (byte)g;
                    // Restores the 60 bytes saved from each chunk.
                    Array.Copy(table![g], 0, pkt, 4, 60);
                    Req(pkt);
                }
                Req([0x05, 0x02, 0x00, 0x00, baseCfg[4], baseCfg[5], baseCfg[6], baseCfg[7], baseCfg[8], baseCfg[9]], 300);
                Log($"已写回颜色表和原模式 {baseCfg[5]}");
            }
            catch (Exception ex) { Log("写回失败:" + ex.Message); }
        }
        // Clearing baseCfg and table means the next takeover reads fresh backups.
        baseCfg = null; table = null; prev = null;
        Drop();
    }
    /// <summary>
    /// Hex dump of the first n bytes separated by spaces; an empty reply is shown as "无回包".
    /// </summary>
    internal static string Hx(byte[] r, int n = 12) => r.Length == 0 ? "无回包" : BitConverter.ToString(r, 0, Math.Min(n, r.Length)).Replace('-', ' ');
}
