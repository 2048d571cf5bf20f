using System.Diagnostics;
using HidSharp;

namespace DeviceBattery;

/// <summary>HP GT06（38A6:275B 接收器）的灯光链路：串行 HID IO，握手读 82 01/82 02/82 0F，
/// 按机型发 08 01/08 02/08 04 色帧。本文件不写配置。</summary>
internal sealed class HpGt06Link : IFrameLink, IFrameGapLink
{
    public bool TypingYieldUsesActivity => true;
    public double MaxFrameGap => 1.0;
    private readonly Func<IHpGt06Transport?> open; private readonly Func<double> now;
    private readonly Action<string> log;
    private readonly HpGt06Clock clock;
    private readonly object gate = new();
    private IHpGt06Transport? transport; private bool fault, prepared, fullColor;
    private int handshakeFails;
    private byte[]? previous; private byte[][]? beads;
    private double sendMs, sendMaxMs, waitMs;
    private int attempts, writes, packets, cache, errors;
    private readonly bool battery;
    private bool capSkipLogged;   // 这辆车的 82 0F 没回包记一次就够
    private volatile bool releasing;
    private int writeFails, writeFailsTotal;
    private int busySkips;
    private bool throttled;   // 本拍敲键让位没发
    private bool probing;     // 试探帧阶段出错:异常行文案换说法,免得跟帧故障行对不上
    private bool hung;        // 上次发颜色出硬错:键盘固件可能卡死,握手退避至少 10 秒
    private bool yielding;    // 有线也插着:停发
    public bool Throttled => throttled;
    private double retryAt = -1;
    private HpGt06Protocol.Memory memory = new();
    private double lastSent = -1, statsAt = -1;
    private double busyUntil = -1, lastYieldCheck = -1;
    private readonly List<double> samples = new();
    static double Now => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
    private double batAt = -1;
    // 推流中顺带读电量(每 60 秒一次):只在发帧路径上读,没有流的时候不会开出来挡 UI。
    private void BatteryTick()
    {
        if (!BatteryGate.ReadsWhileStreaming || !battery || transport == null
            || !BytechBattery.Direct.Contains(profile.Tag)) return;
        double t = now();
        // The first read comes 5 seconds after the link opens (batAt is set to t - 55), then every
        // 60 seconds.
        if (batAt < 0) { batAt = t - 60 + 5; return; }
        if (t - batAt < 60) return;
        batAt = t;
        byte[] q = BytechBatteryProto.Query();
        if (!BytechBatteryProto.IsQuery(q)) return;
        try
        {
            transport.Write(q);
            double until = now() + 0.3;
            var buf = new byte[64];
            while (now() < until)
            {
                int n;
                // Each read waits only for what is left of the 0.3 s window, at least 1 ms, so a
                // late wake never passes a zero or negative timeout.
                try { n = transport.Read(buf, Math.Max(1, (int)Math.Ceiling((until - now()) * 1000))); }
                catch (TimeoutException) { break; }
                if (BytechBatteryProto.Any(buf.Take(n).ToArray()) is { } lv) { BatteryTap.Shared.Note(profile.Tag, BatteryFamily.Bytech87, lv, ""); return; }
            }
            BatterySources.Say(profile.Tag, "推流中顺带读 0x87 没回包");
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) { BatterySources.Say(profile.Tag, "推流中顺带读 0x87 出错:" + ex.Message); }
    }
    public HpGt06Link() : this(HpGt06Profile.Gt06) { }
    private readonly HpGt06Profile profile;

    public HpGt06Link(HpGt06Profile profile)
    {
        this.profile = profile;
        var timer = new HiResWait(); now = () => Now;
        clock = new HpGt06Clock(now, s => timer.Ms(s * 1000), profile.Fps);
        open = () => { var d = profile.Find(); return d == null ? null : new HpGt06Transport(d, profile.Tag); };
        // 日志行带车名
        log = s => Log(profile.Tag, s);
        // Only this constructor turns battery reads on; the injectable constructor leaves them
        // off, so no battery traffic goes over a substitute transport.
        battery = true;
    }
    internal HpGt06Link(Func<IHpGt06Transport?> open, Func<double> now,
        Action<double> wait, Action<string> log, HpGt06Profile? profile = null)
    {
        this.profile = profile ?? HpGt06Profile.Gt06;
        this.open = open; this.now = now; this.log = log; clock = new HpGt06Clock(now, wait, this.profile.Fps);
    }
    static void Log(string tag, string s)
    { try { var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera"); Directory.CreateDirectory(d); File.AppendAllText(Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n"); } catch { } }
    public bool Connected => transport != null && !fault;
    /// <summary>掉线/停发的说明。</summary>
    public string? OfflineNote => profile.Offline != null
        ? (fault ? "灯光通道出错已停发：" + profile.Offline + "，再完全退出并重开 Peldera" : profile.Offline)
        : (fault ? "灯光通道出错已停发：退出官方驱动(任务管理器里的 OemDrv、LightingService)、关掉" + (profile.KeyIds != null ? " hia.leobog.com 网页" : "官方网页驱动") + "，再完全退出并重开 Peldera"
                 : (profile.KeyIds != null ? "插线的键盘没回应：退出官方驱动(任务管理器里的 OemDrv、LightingService)、关掉 hia.leobog.com 网页，再拔插一次键盘" : "插线的键盘没回应：退出官方驱动(任务管理器里的 OemDrv、LightingService)、关掉官方网页驱动，再拔插一次键盘"));
    // 键入期按机型帧率,平时至少 30fps。
    private double FrameStep => 1.0 / (TypingYieldWindow.Active(profile.Tag) ? profile.Fps : Math.Max(30, profile.Fps));
    public bool SelfPaced => true;
    /// <summary>
    /// Rounded up; at 30 fps that is 34 ms.
    /// </summary>
    public int FrameMs => (int)Math.Ceiling(FrameStep * 1000);
    public bool BeforeRender(System.Threading.WaitHandle wake)
    {
        // Setting prepared stops Send from waiting again for the same frame.
        lock (gate) { clock.Step = FrameStep; waitMs += clock.Wait() * 1000; prepared = true; return true; }
    }

    /// <summary>82 查询：回包必须同头同param且长度>=dataSize才接受。</summary>
    private byte[] Query(byte param, int dataSize)
    {
        transport!.Write(HpGt06Protocol.Pack(130, param, new byte[dataSize])[0]);
        // Models with KeyIds get 1.0 s to reply to a query, the others 0.5 s.
        double until = now() + (profile.KeyIds != null ? 1.0 : 0.5);
        var buf = new byte[64];
        while (now() < until)
        {
            int len = transport.Read(buf, Math.Max(1, (int)Math.Ceiling((until - now()) * 1000)));
            if (HpGt06Protocol.Reply(buf, len, param) is { } payload) return payload;
            // A 0F reply of the wrong length is used only on KeyIds models; other models keep
            // waiting until timeout.
            if (param == 0x0f && profile.KeyIds != null && CapLoose(HpGt06Protocol.ReadReply(buf, len, 0x82, 0x0f)) is { } loose) return loose;
        }
        throw new TimeoutException($"GT06 82 {param:X2} reply missing");
    }
    /// <summary>82 0F 回包不是 10 字节时按 10 字节用:多的截掉,不足补 0 且 bit0 当 1。只给有 KeyIds 的机型走。</summary>
    private byte[]? CapLoose(byte[]? data)
    {
        if (data == null) return null;
        // Example: a 4-byte reply copies bytes 0–3, leaves 4–8 at zero and sets byte 9 to 1, the
        // byte the capability checks read.
        var fixd = new byte[10]; Array.Copy(data, fixd, Math.Min(10, data.Length)); if (data.Length < 10) fixd[9] = 1;
        log($"82 0F 能力位回包 {data.Length} 字节(不是 10):按 10 字节用,缺的补 0" + (data.Length < 10 ? "、bit0 当 1" : ""));
        return fixd;
    }
    /// <summary>A1 查询 104 键与右上角两颗(槽 105/106)的灯珠表。
    /// null = 这把不支持/回包无效,只能 08 01。</summary>
    private byte[][]? ProbeBeads()
    {
        // Slots 1–104 take the keys and 105/106 the two top-right keys; a key with no reply keeps
        // an empty array.
        var table = new byte[107][]; for (int i = 0; i < table.Length; i++) table[i] = Array.Empty<byte>();
        for (int start = 1; start <= 104; start += 10)   // 每次查 10 个键号
        {
            // Batches start at 1, 11, …, 101, so the last batch asks for only 101–104.
            var ids = Enumerable.Range(start, Math.Min(10, 105 - start)).ToArray();
            // Each key id goes out as two bytes, high byte first.
            transport!.Write(HpGt06Protocol.Pack(0xa1, 0, ids.SelectMany(id => new[] { (byte)(id >> 8), (byte)id }).ToArray())[0]);
            double until = now() + 0.5;
            var buf = new byte[64];
            Dictionary<int, byte[]>? parsed = null;
            try
            {
                while (parsed == null && now() < until)
                {
                    int n = transport.Read(buf, Math.Max(1, (int)Math.Ceiling((until - now()) * 1000)));
                    // A reply is accepted with or without a leading 0x09 byte.
                    if (n >= 3 && buf[0] == 9 && buf[1] == 0xa1 && buf[2] == 0 || n >= 2 && buf[0] == 0xa1 && buf[1] == 0)
                    {
                        parsed = HpGt06Protocol.BeadRecords(HpGt06Protocol.ReadReply(buf, n, 0xa1, 0), ids);
                        // A matching header that does not parse ends the wait at once instead of
                        // reading on.
                        if (parsed == null) break;
                    }
                }
            }
            catch (TimeoutException) { parsed = null; }
            // One failed batch drops the whole table, so a partial table is never used.
            if (parsed == null)
            {
                log($"A1灯珠表 {ids[0]}~{ids[ids.Length - 1]} 无有效回包，不用08 04，只发08 01(空格只亮中间)；不重复查询");
                return null;
            }
            foreach (var kv in parsed) table[kv.Key] = kv.Value;
        }
        {
            var extra = HpGt06Protocol.ExtraSlots.Select(e => e.Id).ToArray();
            transport!.Write(HpGt06Protocol.Pack(0xa1, 0, extra.SelectMany(id => new[] { (byte)(id >> 8), (byte)id }).ToArray())[0]);
            double extraUntil = now() + 0.5;
            var extraBuf = new byte[64];
            Dictionary<int, byte[]>? extraParsed = null;
            try
            {
                while (extraParsed == null && now() < extraUntil)
                {
                    int n = transport.Read(extraBuf, Math.Max(1, (int)Math.Ceiling((extraUntil - now()) * 1000)));
                    if (n >= 3 && extraBuf[0] == 9 && extraBuf[1] == 0xa1 && extraBuf[2] == 0 || n >= 2 && extraBuf[0] == 0xa1 && extraBuf[1] == 0)
                    {
                        extraParsed = HpGt06Protocol.BeadRecords(HpGt06Protocol.ReadReply(extraBuf, n, 0xa1, 0), extra);
                        if (extraParsed == null) break;
                    }
                }
            }
            catch (TimeoutException) { extraParsed = null; }
            // If the extra keys fail, the 104-key table is still kept and those two slots stay
            // empty.
            if (extraParsed is not null)
            {
                foreach (var e in HpGt06Protocol.ExtraSlots)
                    table[e.Section] = extraParsed.TryGetValue(e.Id, out var v) ? v : Array.Empty<byte>();
                log($"A1右上角特殊键灯珠：Calculator(3584)=[{string.Join(",", table[105])}]、Mute(2304)=[{string.Join(",", table[106])}]；槽105/106");
            }
            else log("A1右上角特殊键(3584/2304)无有效回包，这两颗不亮；104键照常");
        }
        if (!HpGt06Protocol.BeadTableOK(table))
        { log("A1灯珠表不符合预期(缺键/重号/空格非3颗)，不用08 04，只发08 01"); return null; }
        log($"A1灯珠表齐全：共{table.Sum(b => b.Length)}颗，空格ID70=[{string.Join(",", table[70])}]；动态帧改发整表08 04(官方Mural同款)，纯色{(ExtrasLit(table) ? "也走08 04(含右上角两颗)" : "仍08 02")}");
        return table;
    }
    /// <summary>右上角两颗有灯珠时,纯色也不走 08 02。</summary>
    private static bool ExtrasLit(byte[][] t) => HpGt06Protocol.ExtraSlots.Any(e => t[e.Section].Length != 0);

    /// <summary>有线也插着时接收器这边停发;每 0.25 秒(或 refresh 时)查一次,状态变了就关接口重来。</summary>
    private bool YieldForWired(double n, bool refresh = false)
    {
        if (profile.YieldToWired == null) return false;
        // The wired check runs at most every 0.25 s unless refresh forces it.
        if (refresh || lastYieldCheck < 0 || n - lastYieldCheck >= 0.25)
        {
            lastYieldCheck = n;
            bool wired = profile.YieldToWired();
            if (wired != yielding)
            {
                yielding = wired;
                // Closing on either change means the next send does a full handshake, including
                // the UUID check.
                Close();
                clock.Reset();
                busyUntil = retryAt = -1;
                lastSent = -1;
                log(wired ? "有线也插着，接收器这边停发；未发送颜色或恢复命令" : "有线拔了，接收器重新核验UUID后恢复");
            }
        }
        return yielding;
    }

    private void Close()
    {
        try { transport?.Dispose(); } catch { }
        // Clearing previous means the first frame after a reopen is never skipped as a repeat, and
        // frame memory starts fresh with the new connection.
        transport = null; previous = null; beads = null;
        memory = new HpGt06Protocol.Memory();
        batAt = -1;
        if (battery) BatteryTap.Shared.LinkClosed(profile.Tag);
    }

    public bool Send(byte[] rgb) { lock (gate)
    {
        clock.Step = FrameStep;
        if (!prepared) waitMs += clock.Wait() * 1000;
        prepared = false; throttled = false;
        double t = now();
        if (statsAt < 0) statsAt = t;
        attempts++;
        // fault is never cleared here, so once set every Send returns false.
        if (YieldForWired(t, false) || fault) { Stats(); return false; }
        try {
        if (transport == null)
        {
            // retryAt = -1 means no backoff is pending.
            if (retryAt >= 0 && t < retryAt) { Stats();return false; }
            string step = "打开接口";
            if (battery && !BatteryTap.Shared.LinkOpening(profile.Tag)) { Stats();return false; }
            byte[] uuidData, fw, n;
            try {
            transport = open();
            if (transport == null) { if (battery) BatteryTap.Shared.LinkClosed(profile.Tag); Stats();return false; }
            step = "82 01 读UUID";
            uuidData = Query(1, 6);
            step = "82 02 读固件";
            fw = Query(2, 2);
            step = "82 0F 读能力位";
            try { n = Query(15, 0); }
            catch (TimeoutException) when (profile.KeyIds != null)
            { n = new byte[10]; n[9] = 1; if (!capSkipLogged) { capSkipLogged = true; log("82 0F 读能力位没回包:这把固件不答能力位,只用 08 01,按支持继续(UUID 照旧核对)"); } }
            }
            catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
            {
                // Backoff is 5, 10, 15 … capped at 30 seconds; after a hang it is at least 10.
                handshakeFails++; double back = Math.Min(30, 5 * handshakeFails); if (hung) back = Math.Max(back, 10);
                retryAt = now() + back;
                // Log the first three failures, then every 20th.
                if (handshakeFails <= 3 || handshakeFails % 20 == 0) log($"握手第{handshakeFails}次没回应({step}：{ex.Message})；只读查询，{back:F0}秒后重试；未发颜色、未写配置。" + (hung ? "上次发颜色后键盘就不回话了：键盘固件可能卡死，需拔插键盘(拔掉 USB 线再插上)" : "插线时先退出官方驱动(OemDrv / LightingService)和官方网页驱动"));
                Close(); Stats();return false;
            }
            if (handshakeFails > 0) log($"握手前面失败{handshakeFails}次，这次{step}有回包");
            handshakeFails = 0;
            retryAt = -1;
            // hung is cleared only by a handshake that succeeds.
            hung = false;
            // 核对 UUID 候选、固件与能力位。
            if (!HpGt06Protocol.Identity(uuidData, fw, n, profile.Uuids, profile.Firmware)) throw new Exception(profile.Name + " UUID/fw/capbit0 mismatch");
            // Bit1 of byte 9 decides whether the single-colour 08 02 command may be used.
            fullColor = profile.FullColor && (n[9] & 2) != 0;
            beads = null;
            if (profile.KeyIds != null)
            {
                // Folds the UUID bytes into one number, first byte most significant.
                ulong uuid = 0; foreach (var b in uuidData) uuid = (uuid << 8) | b;
                if (writeFailsTotal == 0 || writeFailsTotal % 20 == 0)
                    log($"{profile.Name} UUID{uuid:X} fw{fw[0] | fw[1] << 8:X4}(只记录不卡) cap{n[9]}；目标{profile.Fps:F0}fps；只发08 01({profile.KeyIds.Length}个键号，每帧≤{profile.MaxGroups}组/≤{profile.MaxPackets}包)，不读A1、不用08 04/08 02；未写配置");
                if (YieldForWired(now(), true)) { Stats(); return false; }
                probing = true;
                // The probe uses its own Memory and at most 6 groups, so it leaves the regular
                // frame memory alone and must fit in two packets.
                byte[] probe = HpGt06Protocol.FrameData(rgb, new HpGt06Protocol.Memory(), profile.KeyIds, 6);
                var pkts = HpGt06Protocol.Pack(8, 1, probe);
                if (pkts.Count > 2 || !HpGt06Protocol.ValidGroups(probe, profile.KeyIds)) throw new InvalidDataException("Hi87 first frame exceeds its two-packet budget");
                foreach (var p in pkts) { transport.Write(p); packets++; }
                // 试探帧发完再读一次 82 01,回包的 UUID 对得上才放开正常帧。
                byte[] again = Query(1, 6);
                probing = false;
                if (YieldForWired(now(), true)) { Stats(); return false; }
                if (!again.AsSpan().SequenceEqual(uuidData)) throw new IOException("试探帧后 82 01 UUID 对不上");
                if (writeFailsTotal == 0 || writeFailsTotal % 20 == 0) log("首帧（当前灯效，最多两包）发完 82 01 正常回包，放开正常帧");
            }
            else
            {
                if (!Settings.Bool("lights.hp-gt06.spaceAux", true)) log("lights.hp-gt06.spaceAux=false：只发08 01，空格左右辅灯不亮");
                else if ((n[9] & 24) == 24) beads = ProbeBeads();
                else log("缺capbit3/4，未查询灯珠表，只发08 01");
                log("已验证38A6:275B HP GT06，UUID150000000005 fw1027 capbit0；目标30fps；纯色且capbit1时仅08 02单包；动态帧" + (beads != null ? "整表08 04(RGB565，≤49组)" : "08 01(≤37组)") + "，每帧只发一种命令；超预算聚类时纯黑单独一组；未写配置");
            }
            clock.Reanchor();
        }
        // The 08 02 payload takes bytes 3–5 of rgb as its one colour.
        bool uniform = fullColor && HpGt06Protocol.Uniform(rgb, profile.KeyIds) && (beads is null || !ExtrasLit(beads));
        byte cmd = (byte)(uniform ? 2 : beads != null ? 4 : 1);
        byte[] data = uniform ? new[] { rgb[3], rgb[4], rgb[5] }
            : beads != null ? HpGt06Protocol.BeadFrameData(rgb, beads, memory)
            : HpGt06Protocol.FrameData(rgb, memory, profile.KeyIds, profile.MaxGroups);
        if (cmd == 1 && profile.KeyIds != null && !HpGt06Protocol.ValidGroups(data, profile.KeyIds)) throw new InvalidDataException(profile.Name + " 08 01 key ids");
        var payload = new byte[data.Length + 1]; payload[0] = cmd; Array.Copy(data, 0, payload, 1, data.Length);
        t = now();
        // An identical payload is skipped for up to 0.2 s and counts as success; after that it is
        // sent again.
        if (previous != null && payload.AsSpan().SequenceEqual(previous) && t - lastSent < 0.2) { cache++;Stats();return true; }
        // The typing hold-off applies only to KeyIds models.
        if (TypingYieldWindow.Active(profile.Tag) && profile.KeyIds != null && t < busyUntil)
        { busySkips++; throttled = true; Stats();return false; }
        var frames = HpGt06Protocol.Pack(8, cmd, data);
        if (profile.MaxPackets is { } max && frames.Count > max) throw new InvalidDataException($"{profile.Name} 08 01 {frames.Count} 包超过 {max}");
        waitMs += clock.WriteSlot() * 1000;
        double io = now();
        try {
            foreach (var p in frames)
            {
                // 被调度打断却已超过 IO 期限时,不能再补发剩余色包。
                if (now() - io > 0.25) throw new TimeoutException("GT06 frame IO exceeds250ms before remaining packets");
                transport.Write(p); packets++;
                // Checked again after each write, so no packet goes out once the 250 ms budget is
                // spent.
                if (now() - io > 0.25) throw new TimeoutException("GT06 frame IO exceeds250ms; remaining packets suppressed");
            }
        } finally {
            // Timing is recorded even when a write throws.
            double w = (now() - io) * 1000; sendMs += w; sendMaxMs = Math.Max(sendMaxMs, w); samples.Add(w); }
        if (now() - io > 0.25) throw new TimeoutException("GT06 frame IO exceeds250ms");
        writes++;
        lastSent = now();
        // writeFails resets on every good frame; writeFailsTotal only grows and sets how often to
        // log.
        previous = payload; writeFails = 0;
        // Example: an 8 ms write while typing holds the next frame back about 4 ms longer.
        if (profile.KeyIds != null) busyUntil = TypingYieldWindow.Active(profile.Tag)
            ? lastSent + (lastSent - io) * 0.5 : lastSent;   // 键入期:写完后再停本次 IO 时长的一半;平日不再额外停
        BatteryTick();
        // Errors caused by Release cancelling IO only close the link and never set fault.
        Stats();return true; } catch (Exception) when (releasing) { Close(); return false; }
        catch (Exception ex) when (transport != null && (ex is IOException || ex is TimeoutException))
        {
            // A probe error, or either of these two Win32 codes, counts as a hard error and marks
            // the keyboard as hung.
            bool hard = probing || ex.InnerException is System.ComponentModel.Win32Exception w
                && (w.NativeErrorCode == 31 || w.NativeErrorCode == 0x48F);
            writeFails++; writeFailsTotal++; errors++;
            // Hard errors back off 10, 20 … up to 60 seconds; others 1, 2 … up to 5.
            double back = hard ? Math.Min(60, 10 * writeFails) : Math.Min(5, writeFails);
            retryAt = now() + back;
            if (hard) hung = true;
            if (writeFailsTotal <= 3 || writeFailsTotal % 20 == 0)
                log($"发颜色第{writeFailsTotal}次出错({(probing ? "握手后试探帧：" : "")}{Detail(ex)})；" + (hard ? "键盘固件可能卡死，需拔插键盘(拔掉 USB 线再插上)；" : "") + $"丢掉这帧，关接口{back:F0}秒后重新握手(只读，UUID照旧核对)再发；{(profile.KeyIds != null ? "只发08 01，" : "")}未写配置{GameEco.Tail}");
            probing = false;
            Close(); Stats();return false;
        }
        catch (Exception ex) { fault = true; errors++; log("异常停发；禁止自动重发，完全重启Lumo后再测：" + Detail(ex)); Close(); Stats();return false; }
    } }
    static string Detail(Exception e) => e.Message + (e.InnerException == null ? "" : $"({e.InnerException.GetType().Name} 0x{e.InnerException.HResult:X8} {e.InnerException.Message}{(e.InnerException is System.ComponentModel.Win32Exception w ? $" Win32={w.NativeErrorCode}" : "")})") + $" [{e.GetType().Name}]";
    /// <summary>每满 10 秒记一行发帧统计,然后清零。</summary>
    private void Stats()
    {
        double dt = now() - statsAt; if (dt < 10) return;
        var sorted = samples.OrderBy(x => x).ToArray();
        double avg = sorted.Length > 0 ? sendMs / sorted.Length : 0,
               p95 = sorted.Length > 0 ? sorted[Math.Max(0, (int)Math.Ceiling(sorted.Length * .95) - 1)] : 0;
        log($"{dt:F1}秒 renderFps={attempts / dt:F1} writeFps={writes / dt:F1} cacheFps={cache / dt:F1} writes={writes} packets={packets} sendAvgMs={avg:F2} sendP95Ms={p95:F2} sendMaxMs={sendMaxMs:F2} waitMs={waitMs:F1} errors={errors} fault={fault}"
            + (profile.KeyIds != null ? $" busySkips={busySkips} writeFailsTotal={writeFailsTotal}" : ""));
        // writeFailsTotal is not reset, so its log spacing spans windows.
        statsAt = now(); busySkips = 0; attempts = writes = packets = cache = 0; sendMs = sendMaxMs = waitMs = 0; samples.Clear();
    }
    public void Release()
    {
        // Set outside the lock so a Send blocked in IO while holding the lock sees it in its
        // exception filter.
        releasing = true;
        // 先唤醒阻塞中的 IO,再拿锁收尾。
        try { transport?.Cancel(); } catch { }
        lock(gate)
        {
            releasing = false;
            Close();
            clock.Reset(); prepared = false; lastSent = -1; retryAt = -1;
            log("已停发，等待原厂实时模式超时；未发送配置恢复或未知坐标");
        }
    }
}
