using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HidSharp;

namespace DeviceBattery;

/// <summary>0xDD 实时灯光帧通道：读 07 默认键表配灯号，每包等 AA DD 回包。</summary>
internal sealed class FlAlphaLink : IFrameLink
{
    private readonly int pid;
    private readonly string tag;
    private readonly Func<HidDevice> find;
    private HidStream? stream;
    private bool loggedFail;
    private int acks;
    private int miss;
    private int frames;
    public bool AlwaysFull;
    private int nanoFail;
    private byte[]? prev;
    private DateTime prevAt;
    private DateTime fullAt;
    private bool? patched;
    private int probeTries;
    private int probeMiss;
    private int[]? boxSlots;
    private int[]? spaceSlots;
    private bool boxLogged;

    public bool TypingYieldUsesActivity => true;

    /// <summary>
    /// Packets of at most 56 bytes, rounded up: 384 bytes give 7, 336 give 6, 219 give 4.
    /// </summary>
    private int Packets => (ddBytes + 56 - 1) / 56;

    private readonly KeySlot[] keys = FlAlpha.Map.Item1;
    private readonly bool probe = true;
    private readonly int ddBytes = 384;
    private readonly int ddAckMs = 20;
    private DateTime lastTry = DateTime.MinValue;
    /// <summary>
    /// Until a key table is read, slot v drives LED v.
    /// </summary>
    private int[][] perm = Enumerable.Range(0, 128).Select(v => new[] { v }).ToArray();
    private int[] spare = Array.Empty<int>();
    private readonly byte[] rx = new byte[65];
    private int ackMs = 50;
    private DateTime statAt = DateTime.UtcNow;
    public string StatNote = "";
    private DateTime probeAt = DateTime.MinValue;

    public FlAlphaLink(int pid)
    {
        this.pid = pid;
        tag = $"alpha75he-{pid:x4}";
        find = () => FlAlpha.Find(pid, FlAlpha.Vid);
    }

    public FlAlphaLink(string tag, KeySlot[] keys, Func<HidDevice> find)
    {
        this.tag = tag;
        this.keys = keys;
        this.find = find;
        probe = false;
    }

    public FlAlphaLink(int pid, bool rk)
    {
        this.pid = pid;
        tag = $"rk-k99-{pid:x4}";
        keys = RkK99.Map.Item1;
        find = () => RkK99.Find(pid);
        ddBytes = 336;
    }

    public static FlAlphaLink Hacker() => new FlAlphaLink(0xFC20, false, true);

    /// <summary>
    /// The extra flag only picks this overload; probing stays on and the frame stays 384 bytes.
    /// </summary>
    private FlAlphaLink(int pid, bool rk, bool hacker)
    {
        this.pid = pid;
        tag = "hacker75m";
        keys = Hacker75M.Map.Item1;
        find = Hacker75M.Find;
    }

    public static FlAlphaLink R87() =>
        new FlAlphaLink(RkR87ProV2.Pid, "rk-r87prov2", RkR87ProV2.Map.Item1, RkR87ProV2.Find);

    public string? OfflineNote
    {
        get
        {
            if (tag != "nano68pro-arb") return null;
            return nanoFail switch
            {
                1 => "这批 NANO68 固件没有实时灯光通道（键盘不回实时口），Peldera 没有发送任何颜色",
                2 => "NANO68 的按键表读不全或和 68 键配列对不上，Peldera 没有发送任何颜色；先关掉 FGG HUB 再拔插一次",
                _ => null
            };
        }
    }

    public static FlAlphaLink Nano(int pid) =>
        new FlAlphaLink(pid, "nano68pro-arb", Nano68ProArb.Map.Item1, () => Nano68ProArb.Find(pid)) { AlwaysFull = true };

    public static FlAlphaLink K75Glw() =>
        new FlAlphaLink(KzziK75V2Glw.Pid, "kzzi-k75v2-glw", KzziK75V2Glw.Map.Item1, KzziK75V2Glw.Find) { AlwaysFull = true };

    public static FlAlphaLink K75GlwRx() =>
        new FlAlphaLink(KzziK75V2GlwRx.Pid, "kzzi-k75v2-glw-24g", KzziK75V2Glw.Map.Item1, KzziK75V2GlwRx.Find) { AlwaysFull = true };

    public static FlAlphaLink Kzzi() =>
        new FlAlphaLink(KzziK98V2Glw.Pid, "kzzi-k98v2-glw", KzziK98V2Glw.Map.Item1, KzziK98V2Glw.Find) { AlwaysFull = true };

    private FlAlphaLink(int pid, string tag, KeySlot[] keys, Func<HidDevice> find)
    {
        this.pid = pid;
        this.tag = tag;
        this.keys = keys;
        this.find = find;
    }

    public static FlAlphaLink Qk60(int pid) =>
        new FlAlphaLink(pid, Qk60He.Tag(pid), Qk60He.Map.Item1, () => Qk60He.Find(pid));

    public static FlAlphaLink NuPhy(NuPhyHe.Model m, int pid) =>
        new FlAlphaLink(pid, NuPhyHe.Tag(m, pid), m.Map.Item1, () => NuPhyHe.Find(pid), m.DdBytes);

    private FlAlphaLink(int pid, string tag, KeySlot[] keys, Func<HidDevice> find, int ddBytes)
    {
        this.pid = pid;
        this.tag = tag;
        this.keys = keys;
        this.find = find;
        this.ddBytes = ddBytes;
    }

    /// <summary>
    /// Flash68 uses a 219-byte frame, a 100 ms ack wait and no probing.
    /// </summary>
    public static FlAlphaLink Flash68(int pid) =>
        new FlAlphaLink(pid, pid == 0x2007 ? "vgn-flash68" : $"vgn-flash68-{pid:x4}", VgnFlash68.Map.Item1,
            () => VgnFlash68.Find(pid), 219, 100);

    private FlAlphaLink(int pid, string tag, KeySlot[] keys, Func<HidDevice> find, int ddBytes, int ddAckMs)
    {
        this.pid = pid;
        this.tag = tag;
        this.keys = keys;
        this.find = find;
        probe = false;
        this.ddBytes = ddBytes;
        this.ddAckMs = ddAckMs;
    }

    public bool Connected => stream != null;

    private bool Radio => Rk && RkK99.Wireless(pid);

    private bool K75Rx => tag == "kzzi-k75v2-glw-24g";

    private bool Wireless => Radio || K75Rx;

    public int FrameMs
    {
        get
        {
            // Frames are slowed while the user is typing on wireless links; otherwise one frame
            // every 33 ms.
            if (K75Rx) return TypingYieldWindow.Active(tag) ? 100 : 40;
            return Radio && TypingYieldWindow.Active(tag) ? 40 : 33;
        }
    }

    /// <summary>
    /// Logging failures are ignored so they never stop frames from being sent.
    /// </summary>
    private void Log(string s)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n");
        }
        catch
        {
        }
    }

    private static string Hex(byte[] b, int from, int n) =>
        string.Join(" ", b.Skip(from).Take(n).Select(x => x.ToString("x2")));

    /// <summary>只放行白名单里的包；无线时只许 01/02(全零)、03、07、DD。</summary>
    private bool Put(byte[]? p)
    {
        if (Radio)
        {
            // On the radio link only 65-byte 0x55 reports with command 01, 02, 03, 07 or DD get
            // through.
            if (p == null || p.Length != 65 || p[1] != 0x55 || p[2] is not (1 or 2 or 3 or 7 or 0xDD))
                return false;
            if (p[2] is 1 or 2)
            {
                // 01 and 02 pass only when every byte after the command is zero.
                if (p.Skip(3).Any(v => v != 0)) return false;
                stream!.Write(p);
                return true;
            }
        }
        if (p != null && p.Length == 65 && p[1] == 0x55 && p[2] == 0xDF)
        {
            // Lightbox DF packets need an RK board with the lightbox on and must fit the range
            // that ends at BoxEnd for the current spacebar setting.
            if (!Rk || !RkK99.Lightbox || !RkK99.DfAllowed(p, RkK99.BoxEnd(SpaceOn)))
            {
                Log("拦下灯箱包");
                return false;
            }
            stream!.Write(p);
            return true;
        }
        if (p != null && p.Length == 65 && p[1] == 0x55 && p[2] == 0xDE)
        {
            if (!Rk || !RkK99.DeAllowed(p))
            {
                if (tag != "nano68pro-arb" || !Nano68ProArb.ReadAllowed(p))
                {
                    Log("拦下 DE 包");
                    return false;
                }
            }
            stream!.Write(p);
            return true;
        }
        // Anything else not in the allowed set throws; links that do not probe may send only DD.
        if (p == null || p.Length != 65 || p[1] != 0x55 || !FlAlpha.Allowed.Contains(p[2]) || !probe && p[2] != 0xDD)
            throw new InvalidOperationException("Alpha75 拦下不许发的包");
        // Rejects any DD packet whose offset (bytes 6-7, little-endian) plus length (byte 5) runs
        // past the frame; with 384 bytes the last packet is offset 336 and length 48.
        if (p[2] == 0xDD && (p[6] | p[7] << 8) + p[5] > ddBytes)
            throw new InvalidOperationException("拦下越界的 DD 包");
        stream!.Write(p);
        return true;
    }

    /// <summary>
    /// Needs both the 336-byte frame and the rk-k99 tag.
    /// </summary>
    private bool Rk => ddBytes == 336 && tag.StartsWith("rk-k99");

    private bool WaitReply(byte cmd, int ms)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (true)
        {
            // Ceiling keeps a sub-millisecond remainder from becoming 0; reports that are not the
            // wanted ack loop until the deadline.
            int left = (int)Math.Ceiling((until - DateTime.UtcNow).TotalMilliseconds);
            if (left <= 0) return false;
            stream!.ReadTimeout = left;
            int n;
            try
            {
                n = stream.Read(rx);
            }
            catch (TimeoutException)
            {
                return false;
            }
            // An FA FB 06 00 report means the receiver has no keyboard; the IOException makes Send
            // drop the link.
            if (Radio && n >= 5 && rx[1] == 0xFA && rx[2] == 0xFB && rx[3] == 6 && rx[4] == 0)
                throw new IOException("星刃键盘未连接到接收器");
            if (tag == NuPhyHe.Air60He.Id && n != 65) continue;
            if (tag == "nano68pro-arb" && (cmd == 0xDE || cmd == 7) && n != 65) continue;
            // An ack is 0xAA in byte 1 followed by the command byte being answered.
            if (n > 2 && rx[1] == 0xAA && rx[2] == cmd) return true;
        }
    }

    private void Drain()
    {
        // Reads and discards queued reports, up to 64 with a 1 ms timeout, so an old ack cannot
        // answer the next request.
        stream!.ReadTimeout = 1;
        for (int i = 0; i < 64; i++)
        {
            try
            {
                if (stream.Read(rx) <= 0) break;
            }
            catch
            {
                break;
            }
        }
    }

    private byte[]? Ask(byte[]? p, int tries = 3, int timeout = 200)
    {
        for (int i = 0; i < tries; i++)
        {
            Drain();
            if (!Put(p)) return null;
            // rx is reused by every read, so the reply is returned as a copy.
            if (WaitReply(p![2], timeout)) return (byte[])rx.Clone();
        }
        return null;
    }

    private bool EnsureOpen()
    {
        if (stream != null) return true;
        // Opening is retried at most once a second; setting lastTry 29 s ahead stretches that to
        // 30 s.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
        lastTry = DateTime.UtcNow;
        try
        {
            stream = find()?.Open();
            if (stream != null) stream.WriteTimeout = 200;
        }
        catch
        {
            stream = null;
        }
        if (stream == null)
        {
            if (!loggedFail)
            {
                loggedFail = true;
                Log("找不到 / 打不开灯光接口(usagePage 1 / usage 0)");
            }
            return false;
        }
        loggedFail = false;
        frames = miss = acks = 0;
        statAt = DateTime.UtcNow;
        // Ack wait is 150 ms for the K75 receiver, 50 ms for probing links, otherwise ddAckMs (20
        // ms, or 100 ms for Flash68).
        ackMs = K75Rx ? 150 : probe ? 50 : ddAckMs;
        try
        {
            string rkNote = !Rk
                ? ""
                : (RkK99.Lightbox ? " / 灯箱 DF" : "") + (RkK99.SpacebarForce.HasValue ? "" : " / 判断固件用的只读 DE");
            Log($"灯光接口已连上(测试版:0xDD 一帧 {Packets} 包,每包等 AA DD 回包;只发"
                + (probe ? " 03 / 07 /" : "") + " DD" + rkNote + ")");
            if (!probe)
            {
                // Links that do not probe skip 03 and 07 and map each slot straight to the LED of
                // the same number.
                perm = Enumerable.Range(0, 128).Select(v => new[] { v }).ToArray();
                return true;
            }
            var info = Ask(FlAlpha.Pkt(3, 0, 0, null, 0, FlAlpha.Bytes), Wireless ? 1 : 3, 200);
            if (Wireless && info == null)
            {
                Drop();
                return false;
            }
            Log("03 固件信息:" + (info != null ? Hex(info, 1, 32) : "没回包"));
            bool air60 = tag == NuPhyHe.Air60He.Id;
            if (air60 && !NuPhyHe.Air60Version(info))
            {
                Log("Air60 HE 未读到已验证的 V120 固件");
                Drop();
                return false;
            }
            if (tag == "nano68pro-arb")
            {
                // 384 bytes are read in seven DE requests, 56 bytes each and 48 in the last.
                for (int off = 0; off < 384; off += 56)
                {
                    if (Ask(Nano68ProArb.Read(off, Math.Min(56, 384 - off)), 3, 200) == null)
                    {
                        Log("DE 实时能力未完整回应，不发送颜色");
                        nanoFail = 1;
                        Drop();
                        return false;
                    }
                }
                nanoFail = 0;
                Log("DE 7包实时能力已确认；只用DD，不发DF/配置命令");
            }
            var km = new byte[384];
            int missing = 0;
            // The key table has 384 bytes, 3 per LED for 128 LEDs; Air60 reads only ddBytes of it.
            int total = air60 ? ddBytes : 384;
            for (int off = 0; off < total; off += 56)
            {
                int n = Math.Min(56, total - off);
                var r = Ask(FlAlpha.Pkt(7, n, off, null, 0, FlAlpha.Bytes), Wireless ? 1 : 3, 200);
                // Air60 replies must echo the requested length and offset; key data starts at byte
                // 9.
                if (r != null && (!air60 || r[5] == n && r[6] == (byte)off && r[7] == off >> 8))
                {
                    Array.Copy(r, 9, km, off, n);
                    continue;
                }
                missing++;
            }
            Log($"07 默认键表(缺 {missing} 包):" + string.Concat(km.Select(b => b.ToString("x2"))));
            if (air60 && (missing != 0 || !NuPhyHe.Air60Matrix(km)))
            {
                Log("Air60 HE 默认键表与 V120 不符");
                Drop();
                return false;
            }
            var t = FlAlpha.LedTable(km, keys);
            if ((tag == "kzzi-k75v2-glw" || K75Rx) && (missing != 0 || t == null))
            {
                Drop();
                return false;
            }
            if (K75Rx && !KzziK75V2GlwRx.LooksLikeK75(t))
            {
                Log("07 键表和 K75 V2 对不上,接收器后面可能是别的型号,不推灯光帧");
                Drop();
                lastTry = DateTime.UtcNow.AddSeconds(29);
                return false;
            }
            if (Radio || tag == "nano68pro-arb")
            {
                if (missing != 0 || t == null || tag == "nano68pro-arb" && keys.Any(k => !t.ContainsKey(k.Code)))
                {
                    if (tag == "nano68pro-arb")
                    {
                        nanoFail = 2;
                        Log($"07 键表缺 {missing} 包或和 68 键对不上,不发送颜色");
                    }
                    Drop();
                    return false;
                }
            }
            if (Radio && !RkK99.LooksLikeK99(t!, RkK99.Map.Item1.Select(k => (k.Code, k.Slot)).ToArray()))
            {
                Log("07 键表和 K99 星刃对不上,接收器后面可能是 RK 别的型号,不推灯光帧");
                Drop();
                lastTry = DateTime.UtcNow.AddSeconds(29);
                return false;
            }
            perm = FlAlpha.Permute(t, keys);
            if (tag == "kzzi-k75v2-glw" || K75Rx)
            {
                // Slots with no matched key get no LED on the K75, so fallback LEDs are never lit.
                for (int v = 0; v < perm.Length; v++)
                {
                    if (!keys.Any(k => k.Slot == v && t!.ContainsKey(k.Code)))
                        perm[v] = Array.Empty<int>();
                }
            }
            // A triple that is all 00 or all FF counts as an LED with no key; packets that never
            // arrived are also zero and so land here.
            spare = Enumerable.Range(0, 128)
                .Where(i => km[i * 3] == 0 && km[i * 3 + 1] == 0 && km[i * 3 + 2] == 0
                         || km[i * 3] == 255 && km[i * 3 + 1] == 255 && km[i * 3 + 2] == 255)
                .ToArray();
            if (tag == "nano68pro-arb")
                Log("07 表里没有按键的灯号:" + string.Join(" ", spare));
            if (t != null)
            {
                var unmatched = keys.Where(k => !t.ContainsKey(k.Code)).Select(k => k.Name).ToArray();
                var multi = keys.Where(k => t.TryGetValue(k.Code, out var l) && l.Count > 1)
                    .Select(k => k.Name + "=" + string.Join("/", t[k.Code])).ToArray();
                Log($"按 07 键表配灯号:Esc = {t[41][0]}"
                    + (multi.Length != 0 ? ",一键多灯 " + string.Join(" ", multi) : "")
                    + $",对上 {keys.Length - unmatched.Length} / {keys.Length} 键"
                    + (unmatched.Length != 0 ? ",没对上(用后备灯号):" + string.Join(" ", unmatched) : ""));
            }
            else
            {
                Log("07 键表读不到 / 不像,用键位表里的后备灯号("
                    + (tag.StartsWith("nuphy-") ? "NuPhy 是固件里的 07 默认表,没实测"
                        : ddBytes < 384 ? "RK K99 是 10-28 测试者读回的 07 表"
                        : tag == "rk-r87prov2" ? "RK R87 Pro V2 按排序编号,没实测"
                        : tag == "kzzi-k98v2-glw" ? "珂芝 K98 V2 GLW 是 11-24 测试者读回的 07 表"
                        : "大多借 ACE 75,没实测")
                    + ";可以在灯效窗口做灯位校准)");
            }
        }
        catch (Exception ex)
        {
            Log("连上后读键表出错:" + ex.Message);
            Drop();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Clearing prev forces the next frame to be full, and firmware detection starts over on the
    /// next connection.
    /// </summary>
    private void Drop()
    {
        try
        {
            stream?.Dispose();
        }
        catch
        {
        }
        stream = null;
        prev = null;
        patched = null;
        probeTries = probeMiss = 0;
    }

    /// <summary>空格下灯带发不发：手动指定优先，否则按固件判断结果。</summary>
    private bool SpaceOn
    {
        get
        {
            var force = RkK99.SpacebarForce;
            // A forced setting wins; otherwise the probe result is used, and false while it is
            // undecided.
            if (!force.HasValue) return patched.GetValueOrDefault();
            return force.GetValueOrDefault();
        }
    }

    public bool Send(byte[] rgb)
    {
        if (!EnsureOpen()) return false;
        try
        {
            var buf = new byte[384];
            // A slot may drive several LEDs; if two slots share an LED, the later slot's colour
            // stays.
            for (int slot = 0; slot < Math.Min(128, rgb.Length / 3); slot++)
            {
                foreach (int led in perm[slot])
                {
                    buf[led * 3] = rgb[slot * 3];
                    buf[led * 3 + 1] = rgb[slot * 3 + 1];
                    buf[led * 3 + 2] = rgb[slot * 3 + 2];
                }
            }
            if (tag == "nano68pro-arb")
            {
                var test = Settings.String("lights.nano68pro-arb.spareTest");
                // The test colour is six hex digits, read as RRGGBB.
                if (test != null && test.Length == 6 && uint.TryParse(test, NumberStyles.HexNumber, null, out var color))
                {
                    foreach (int led in spare)
                    {
                        if (led * 3 + 2 < buf.Length)
                        {
                            buf[led * 3] = (byte)(color >> 16);
                            buf[led * 3 + 1] = (byte)(color >> 8);
                            buf[led * 3 + 2] = (byte)color;
                        }
                    }
                }
            }
            // An unchanged frame is skipped only for 0.1 s (AlwaysFull) or 0.3 s; after that it is
            // resent anyway.
            if (prev != null && buf.AsSpan().SequenceEqual(prev)
                && (DateTime.UtcNow - prevAt).TotalSeconds < (AlwaysFull ? 0.1 : 0.3))
                return true;
            // Radio and AlwaysFull links always send every packet; others send a full frame at
            // least every 0.3 s.
            bool full = Radio || AlwaysFull || prev == null || (DateTime.UtcNow - fullAt).TotalSeconds >= 0.3;
            // Radio frames are bracketed by Boundary(1) before and Boundary(2) after; a missing
            // ack for either drops the link.
            if (Radio && Ask(RkK99.Boundary(1), 1, 60) == null)
            {
                Drop();
                return false;
            }
            var last = prev;
            // Cleared while packets go out, so a frame that throws or returns early leaves no
            // baseline and the next frame is sent in full.
            prev = null;
            for (int off = 0; off < ddBytes; off += 56)
            {
                int n = Math.Min(56, ddBytes - off);
                // When full is false, prev was non-null, so last is set here; only 56-byte chunks
                // that differ from the last frame are resent.
                if (full || !last.AsSpan(off, n).SequenceEqual(buf.AsSpan(off, n)))
                {
                    Put(FlAlpha.Pkt(0xDD, n, off, buf, off, ddBytes));
                    if (WaitReply(0xDD, ackMs))
                    {
                        acks++;
                    }
                    else
                    {
                        if (Radio)
                        {
                            // Closes the frame boundary before dropping, so the board is not left
                            // inside an open frame.
                            Put(RkK99.Boundary(2));
                            Drop();
                            return false;
                        }
                        if (K75Rx)
                        {
                            Log("没等到 AA DD 回包(键盘睡了 / 断开),断开后 1 秒重连");
                            Drop();
                            return false;
                        }
                        if (tag == NuPhyHe.Air60He.Id)
                        {
                            Log("Air60 HE 灯光帧未确认，重新检查连接");
                            Drop();
                            return false;
                        }
                        // Wired links count the miss and carry on with the rest of the frame.
                        miss++;
                    }
                }
            }
            if (Radio)
            {
                if (Ask(RkK99.Boundary(2), 1, 60) == null)
                {
                    Drop();
                    return false;
                }
            }
            else if (Rk)
            {
                if (RkK99.Lightbox) SendBox(rgb);
                ProbePatch(buf);
            }
            frames++;
            prev = buf;
            prevAt = DateTime.UtcNow;
            if (full) fullAt = prevAt;
            // No ack in three frames' worth of packets (21 when Packets is 7) means the board does
            // not ack, so each packet waits only 5 ms.
            if (acks == 0 && miss >= Packets * 3 && ackMs > 5)
            {
                ackMs = 5;
                Log("连发 3 帧都没收到 AA DD 回包,改成每包只等 5ms");
            }
            double secs = (DateTime.UtcNow - statAt).TotalSeconds;
            if (secs >= 30)
            {
                Log($"30 秒 {frames} 帧({frames / secs:0.0} 帧/秒),回包 {acks} / 没等到 {miss}{StatNote}");
                // Counters restart every 30 s, so the 5 ms switch looks only at the current
                // window.
                miss = acks = frames = 0;
                statAt = DateTime.UtcNow;
            }
            return true;
        }
        catch (Exception ex)
        {
            Log("发送失败,断开重连:" + ex.Message);
            Drop();
            return false;
        }
    }

    /// <summary>用只读 DE 读回第一包，和推的比较，判断是原版还是补丁固件。</summary>
    private void ProbePatch(byte[] data)
    {
        // Runs at most once a second, after two frames, and stops once a result is known or
        // forced, or after 8 tries.
        if (RkK99.SpacebarForce.HasValue || patched.HasValue || probeTries >= 8
            || (DateTime.UtcNow - probeAt).TotalSeconds < 1 || frames < 2)
            return;
        bool lit = false;
        // An all-dark first packet cannot tell the firmware variants apart, so the probe waits for
        // a lit frame.
        for (int i = 0; i < 56; i++)
        {
            if (data[i] != 0)
            {
                lit = true;
                break;
            }
        }
        if (!lit) return;
        probeAt = DateTime.UtcNow;
        probeTries++;
        var back = Ask(RkK99.DePkt(), 3, 200);
        if (back == null || back.Length < 65)
        {
            Log($"判断固件:DE 没回包(第 {probeTries} 次)");
        }
        else if (back.AsSpan(9, 56).SequenceEqual(data.AsSpan(0, 56)))
        {
            patched = false;
            Log("判断固件:读回和推的一致 → 原版固件,空格下灯带不发(只有上方灯条)");
        }
        else
        {
            probeMiss++;
            // One mismatch is not enough; a second is needed before treating the firmware as
            // patched.
            if (probeMiss >= 2)
            {
                patched = true;
                Log($"判断固件:读回连续 {probeMiss} 次和推的不一致 → 补丁固件,空格下灯带也发");
            }
        }
        // After 8 tries with no answer, the original firmware is assumed so the spacebar strip is
        // never sent on a guess.
        if (!patched.HasValue && probeTries >= 8)
        {
            patched = false;
            Log("判断固件:8 次没判出来,按原版处理");
        }
    }

    /// <summary>每帧 DD 之后补发灯箱 DF 包。</summary>
    private void SendBox(byte[] rgb)
    {
        // Slot lists are built on first use and kept for the life of the link.
        boxSlots ??= RkK99.BoxSlots(keys, false, 49);
        spaceSlots ??= RkK99.BoxSlots(keys, true, 50);
        bool spaceOn = SpaceOn;
        int end = RkK99.BoxEnd(spaceOn);
        var box = RkK99.BuildBox(rgb, boxSlots, spaceSlots, spaceOn, RkK99.SpaceReverse);
        int acked = 0;
        int sent = 0;
        foreach (var (start, len) in RkK99.DfChunks(spaceOn))
        {
            // DF offsets continue after the 336 DD bytes, so the box buffer is indexed from start
            // - 336.
            var pkt = RkK99.DfPkt(start, box, start - RkK99.DdBytes, len, end);
            if (pkt == null || !Put(pkt)) return;
            sent++;
            // A DF packet with no ack within 20 ms is only counted and does not fail the frame.
            if (WaitReply(0xDF, 20)) acked++;
        }
        if (!boxLogged)
        {
            boxLogged = true;
            Log($"灯箱(上方灯条)开着:每帧 DD 后补发 DF {sent} 包(49 颗,取最上面一排的颜色),第一帧回包 {acked} / {sent}"
                + (spaceOn ? ";空格下灯带(补丁固件)也发" : ""));
        }
    }

    public void Release()
    {
        if (stream != null)
            Log("停止发送(不写灯效;如果键盘停在最后一帧,按 Fn 切一下灯效或拔插 USB)");
        Drop();
    }

    public void Reset()
    {
        Drop();
    }
}
