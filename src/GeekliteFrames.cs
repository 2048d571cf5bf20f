/*
 * Keeps an EasyV keyboard in its 0xFE lighting mode while the app streams frames, and puts the
 * original mode back afterwards. TakeOver reads the current profile record and stores the original
 * mode (and, for StrictRec layouts, the whole record) in settings before writing the record with
 * mode 0xFE. Restore, EndNow and the delayed startup thread write it back, and the pending entry
 * is cleared only after a verified write or when nothing is left to undo. Every exchange goes
 * through Q, which drains stale reports and waits for the matching reply, and the public steps
 * take Gate so only one caller talks to a keyboard at a time. EvModes holds one instance per
 * supported board and maps board Ids to them.
 */
using System.Diagnostics;
using HidSharp;

namespace DeviceBattery;

/// <summary>保持一块 EasyV 键盘处于「外部驱动」模式。</summary>
internal sealed class EvSoftMode(EvLayout l, EvStream st, string key, string name, Func<HidDevice> find)
{
    public readonly EvLayout L = l;
    public readonly EvStream Stream = st;
    /// <summary>
    /// Settings key holding the pending (profile, original mode) entry; ClearPending sets it to
    /// null once the write-back is settled.
    /// </summary>
    public readonly string Key = key;
    public readonly string Name = name;
    /// <summary>
    /// Used by EndNow to locate and open the keyboard itself, because exit and startup have no
    /// stream to pass in.
    /// </summary>
    public readonly Func<HidDevice> Find = find;

    public volatile bool Held;                 // 0xFE 还在写着
    public volatile bool Calibrating;          // 校准（12 帧白块）正在写
    public volatile bool KeepForRestart;       // 「设定 → 语言」切换：这次结束不写回原灯效，下一次启动接着用
    public volatile bool Quitting;             // 正在退出
    public volatile bool Yielded;              // 推流中读到灯效不是 FE（多半按了 Fn）：停推让给键盘自己的灯效，点「停止」再「播放」才重新接管
    public readonly object Gate = new();       // 一台键盘只允许一条 HID 流在写，别在启动/写回/推流/UI 之间打架
    /// <summary>
    /// Reset to -1 at the start of TakeOver and on yield, and set only once the keyboard is
    /// confirmed in 0xFE.
    /// </summary>
    public int FeProfile = -1;                 // 最近一次「已经切到 0xFE」的配置号

    public void Log(string s)
    {
        try
        {
            // Logs go to LocalApplicationData/Peldera/lights.log, tagged with the layout; any I/O
            // error is swallowed so logging never throws into HID code.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{L.Tag}] {s}\n");
        }
        catch { }
    }

    /// <summary>丢掉流里残留的读报，免得下一条命令的读报读成上一个包。</summary>
    static void Drain(HidStream s)
    {
        var buf = new byte[Math.Max(64, s.Device.GetMaxInputReportLength())];
        // A 1 ms timeout plus the 256-read cap keeps draining short; it stops at the first empty
        // read or exception, usually the timeout.
        s.ReadTimeout = 1;
        for (var i = 0; i < 256; i++) try { if (s.Read(buf) <= 0) break; } catch { break; }
    }

    /// <summary>存在设置里的整条原记录（只有 StrictRec 才记）。</summary>
    string RecKey => L.Tag + ".pendingRec";
    byte[] OrigRec
    {
        // Returns null unless the layout is StrictRec and the stored hex parses to exactly RecLen
        // bytes, so an entry of the wrong length is never used as a record.
        get => L.StrictRec && Lio87Proto.Unhex(Settings.String(RecKey)) is { } b && b.Length == L.RecLen ? b : null;
        set => Settings.Set(RecKey, value is null ? null : Lio87Proto.Hex(value));
    }
    /// <summary>
    /// Removes the pending entry and, on StrictRec layouts, the saved full record too.
    /// </summary>
    void ClearPending() { Settings.Set(Key, null); if (L.StrictRec) OrigRec = null; }

    static bool Ok(byte[] reply) => reply != null && Lio87Proto.Ok(reply);

    /// <summary>发一条包，等配对的那条读报。StrictRec 的键盘上先过 Lio87Proto.Crush80Block，拦下就不发。</summary>
    byte[] Q(HidStream s, byte[] req, string what, int ms = 600, bool quiet = false)
    {
        // A blocked request returns null just like a missed reply, so callers fail the same way;
        // logs show only the first 8 + req[4] bytes of each packet.
        if (L.StrictRec && Lio87Proto.Crush80Block(req, OrigRec) is { } block) { Log($"拦下没发({block}):{what} {Lio87Proto.Hex(req, 8 + req[4])}"); return null; }
        Drain(s);
        s.Write(req);
        var buf = new byte[Math.Max(64, s.Device.GetMaxInputReportLength())];
        // Unmatched reports are skipped until the deadline, and the timeout is recomputed per
        // read: with ms = 600 and 450 ms already spent on other reports, the next read waits at
        // most 150 ms.
        var deadline = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < deadline)
        {
            s.ReadTimeout = Math.Max(1, (int)(deadline - DateTime.UtcNow).TotalMilliseconds);
            int n;
            // Only a timeout ends the wait quietly; other read errors propagate to the caller's
            // catch.
            try { n = s.Read(buf); } catch (TimeoutException) { break; }
            if (Lio87Proto.IsReply(buf, n, req)) { var just = buf.Take(n).ToArray(); if (!quiet) Log($"{what} 发 {Lio87Proto.Hex(req, 8 + req[4])} · 回 {Lio87Proto.Hex(just, 8 + req[4])}"); return just; }
        }
        Log($"{what} 发 {Lio87Proto.Hex(req, 8 + req[4])} · {ms}ms 没等到回包");
        return null;
    }

    /// <summary>读当前配置的功能信息。profile &lt; 0 且 L.ReadsProfile 时先读当前配置号；L.VerifyLen &gt; 0 时再整包读一遍核对。返回（配置号，整条记录）。</summary>
    (int p, byte[] rec)? ReadRec(HidStream s, int profile = -1)
    {
        // Layouts that don't report a profile number always use profile 0.
        if (profile < 0 && !L.ReadsProfile) profile = 0;
        if (profile < 0)
        {
            var req = Lio87Proto.ReadPkt(1, 0);
            var q = Lio87Proto.ReadData(Q(s, req, "读当前配置号"), req);
            if (q is null) return null;
            // The first data byte is taken as the profile; values above MaxProfile abort the read.
            profile = q[0];
            if (profile > L.MaxProfile) { Log($"当前配置号 {profile} 不在 0~{L.MaxProfile},不动"); return null; }
        }
        var rec = new List<byte>();
        // Chunks are appended in packet order, and one missing chunk fails the whole read.
        foreach (var p in Lio87Proto.ReadRecPkts(profile, L))
        {
            var part = Lio87Proto.ReadData(Q(s, p, $"读 {profile} 号配置功能信息(偏移 {p[5] | p[6] << 8},{p[4]} 字节)"), p);
            if (part is null) return null;
            rec.AddRange(part);
        }
        if (L.VerifyLen > 0)   // 校验：拿一整包去读、前 RecLen 字节和分块读的结果该一致
        {
            var req = Lio87Proto.ReadPkt(L.VerifyLen, Lio87Proto.RecOff(profile, L));
            var full = Lio87Proto.ReadData(Q(s, req, $"核对 {profile} 号配置功能信息({L.VerifyLen} 字节)"), req);
            if (full is null) { Log($"核对读({L.VerifyLen} 字节)没读到,当读不到"); return null; }
            // Any mismatch between the chunked record and the first RecLen bytes of the full read
            // counts as unreadable.
            if (!full.AsSpan(0, L.RecLen).SequenceEqual(rec.ToArray())) { Log("两次读到的记录不一样:" + Lio87Proto.Hex(rec.ToArray()) + " · " + Lio87Proto.Hex(full)); return null; }
        }
        return (profile, rec.ToArray());
    }

    /// <summary>写一份记录到指定配置（L.Wraps 时前后包上开始包/结束包）；不核对，返回是不是照发完了。</summary>
    bool WriteRec(HidStream s, int p, byte[] rec)
    {
        // On wrapping layouts nothing is written unless the begin packet is acknowledged.
        if (L.Wraps && !Ok(Q(s, Lio87Proto.BeginPkt(), "开始包(01)"))) { Log("开始包没成功,不写"); return false; }
        var okAll = true;
        foreach (var w in Lio87Proto.WriteRecPkts(p, rec, L))
        {
            // Stops at the first unacknowledged chunk; rec[1] is the mode byte shown in the log.
            if (!Ok(Q(s, w, $"写 {p} 号配置功能信息(06,偏移 {w[5] | w[6] << 8},{w[4]} 字节,灯效 {rec[1]:X2})"))) { okAll = false; break; }
        }
        if (!L.Wraps && !okAll) Log("写功能信息没成功");
        if (!L.Wraps) return okAll;
        Delay.Ms(10);
        // The end packet is still sent after a failed chunk; the result is true only if every
        // chunk and the end packet were acknowledged.
        var end = Q(s, Lio87Proto.EndPkt(), "结束包(02)");
        if (!okAll) { Log("写功能信息没成功"); return false; }
        if (!Ok(end)) { Log("结束包没成功"); return false; }
        return true;
    }

    /// <summary>写一份记录并读回核对。</summary>
    bool WriteVerify(HidStream s, int p, byte[] rec)
    {
        if (!WriteRec(s, p, rec)) return false;
        Delay.Ms(50);
        // Reads back the same profile and compares every byte, not just the mode.
        var back = ReadRec(s, p);
        var same = back is not null && back.Value.rec.SequenceEqual(rec);
        Log(same ? "读回核对一致" : "读回核对不一致:想要 " + Lio87Proto.Hex(rec) + " · 读到 " + Lio87Proto.Hex(back?.rec));
        return same;
    }

    /// <summary>读存下的 pending（配置号，原灯效）；旧格式先迁移再存回。</summary>
    bool PendingNow(out int p, out byte m)
    {
        // Migrated or cleared entries are saved back to settings before parsing, so an old-format
        // entry is converted once.
        if (Lio87Proto.MigratePending(Settings.String(Key), out var v, out var why, L) is Lio87Proto.Mig.Migrated or Lio87Proto.Mig.Cleared)
        { Settings.Set(Key, v); Log(why); }
        return Lio87Proto.ParsePending(v, out p, out m, L);
    }

    /// <summary>推流前调用：切到软件模式并记下原配置/灯效（存进设置，下次启动再写回）。<paramref name="s"/> 必须是唯一的那条 HID 流。返回（配置号，原灯效）；不写回时返回 null。</summary>
    public (int p, byte orig)? TakeOver(HidStream s)
    {
        lock (Gate)
        {
            FeProfile = -1;
            try
            {
                var cur = ReadRec(s);
                if (cur is null) { Log("读不到功能信息,不切软件模式"); return null; }
                var why = Lio87Proto.Check(cur.Value.p, cur.Value.rec, L);
                if (why is not null) { Log($"功能信息不像预期({why}):{Lio87Proto.Hex(cur.Value.rec)},不切软件模式"); return null; }
                // held says whether a pending original is stored; pp and pm are its profile and
                // mode.
                var held = PendingNow(out var pp, out var pm);

                // Decide weighs the current profile and mode byte against the stored pending
                // entry; any result other than Apply means the keyboard is already in 0xFE.
                var plan = Lio87Proto.Decide(cur.Value.p, cur.Value.rec[1], held, pp);
                if (plan != Lio87Proto.Plan.Apply)   // 键盘已经是 0xFE
                {
                    FeProfile = cur.Value.p;
                    // If OrigRec is missing, OrigRec?[1] is null and compares unequal to pm, so a
                    // StrictRec layout with no saved full record also ends here.
                    if (plan == Lio87Proto.Plan.Resume && L.StrictRec && OrigRec?[1] != pm)   // 整条原记录没存下来、不能还原；留着 0xFE
                    { Log("键盘已经是 0xFE、存着原灯效档但原记录整条没存好:不改,停止时也不写回(要换灯效按 Fn + 灯效键)"); FeProfile = -1; return null; }
                    if (plan == Lio87Proto.Plan.Resume)
                    {
                        Held = true;                   // 就当原灯效是存下来那个,停止/退出时写回
                        Log($"键盘已经是 0xFE(上次没写回),原灯效按存下的 {pm:X2}");
                        return (cur.Value.p, pm);
                    }
                    Log("键盘已经是 0xFE,但不知道原来的灯效:不改,停止时也不写回(要换灯效按 Fn + 灯效键)");
                    return null;
                }
                // A stored entry next to a non-FE keyboard is stale, so it is discarded and the
                // keyboard's current mode becomes the original.
                if (held)   // 存下来的那个作废，按键盘现在的灯效重新接管
                {
                    Log($"存过的原灯效 {pm:X2}(配置 {pp})作废:键盘现在是 {cur.Value.rec[1]:X2}(暂停期间按 Fn 换过),按新的来、重新切 0xFE");
                    ClearPending();
                }

                var orig = cur.Value.rec[1];
                if (L.StrictRec) OrigRec = cur.Value.rec;   // 整条记下来，写回时原样写这条
                Settings.Set(Key, Lio87Proto.Pending(cur.Value.p, orig, L));   // 先存好再写：写到一半断电也能下次启动认出来
                Log($"切软件模式:配置 {cur.Value.p},原灯效 {orig:X2} → 新灯效 FE");
                if (WriteVerify(s, cur.Value.p, Lio87Proto.WithMode(cur.Value.rec, 0xFE)))
                {
                    Held = true;
                    FeProfile = cur.Value.p;
                    return (cur.Value.p, orig);
                }
                // 写没成功：读回看是键盘没变还是记录变了
                var back2 = ReadRec(s, cur.Value.p);
                if (back2 is not null && back2.Value.rec.SequenceEqual(cur.Value.rec)) { Log("键盘没变(还是原记录)"); ClearPending(); return null; }
                Log("没切成且记录变了,原样写回读到的原记录");
                if (WriteVerify(s, cur.Value.p, cur.Value.rec)) ClearPending();
                return null;
            }
            catch (Exception e) { Log("切软件模式出错:" + e.Message); return null; }
        }
    }

    /// <summary>读当前灯效（ProbePkt 那条包），读不到回 -1。</summary>
    public int Probe(HidStream s, int p)
    {
        lock (Gate)
        {
            // Uses the stream's AckMs as the timeout, and quiet: true keeps successful probes out
            // of the log.
            try { var req = Lio87Proto.ProbePkt(p, L); return Lio87Proto.ProbeMode(Q(s, req, $"确认灯效(05,偏移 {req[5] | req[6] << 8})", Stream.AckMs, quiet: true), req); }
            catch (Exception e) { Log("确认灯效出错:" + e.Message); return -1; }
        }
    }

    /// <summary>推流中读到灯效不是 FE（多半按了 Fn）：停推、放手灯效，不写回也不验证。</summary>
    public void YieldToFirmware(int now)
    {
        lock (Gate)
        {
            Yielded = true;
            Held = false;
            // Nothing is written here; clearing Held and the pending entry leaves no stored
            // original for a later EndNow to write back.
            FeProfile = -1;
            if (PendingNow(out var pp, out var pm)) Log($"存的原灯效 {pm:X2}(配置 {pp})作废:用户已经自己换了灯效");
            ClearPending();
            Log($"推流中读到灯效变成 {now:X2}(不是 FE,多半按了 Fn 换灯效):照官方停推,让给键盘自己的灯效;点「停止」再「播放」或重启 Peldera 才重新接管");
        }
    }

    /// <summary>
    /// Returns true when there was nothing to undo or the write-back verified; false keeps the
    /// pending entry so the next startup can retry. StrictRec layouts write the saved full record
    /// instead of the current record with its mode byte swapped, and refuse if that record's mode
    /// disagrees with orig.
    /// </summary>
    public bool Restore(HidStream s, int p, byte orig)
    {
        lock (Gate)
        {
            try
            {
                var cur = ReadRec(s, p);
                if (cur is null) { Log("写回前读不到功能信息,下次启动再写回"); return false; }
                var why = Lio87Proto.Check(p, cur.Value.rec, L);
                if (why is not null) { Log("写回前记录不像预期(" + why + "),不写"); return false; }
                // A keyboard already off 0xFE counts as done: pending is cleared without writing.
                if (cur.Value.rec[1] != 0xFE) { Log($"键盘已经不是 0xFE(现在 {cur.Value.rec[1]:X2}),不写回"); ClearPending(); Held = false; return true; }
                Log($"写回原灯效:配置 {p},FE → {orig:X2}");
                var back = Lio87Proto.WithMode(cur.Value.rec, orig);
                if (L.StrictRec) { var o = OrigRec; if (o is null || o[1] != orig) { Log("存下的原记录整条读不出 / 和原灯效号对不上,不写(要换灯效按 Fn + 灯效键)"); return false; } back = o; }
                if (!WriteVerify(s, p, back)) { Log("写回没成功,下次启动再试"); return false; }
                ClearPending(); Held = false;
                return true;
            }
            catch (Exception e) { Log("写回出错:" + e.Message); return false; }
        }
    }

    /// <summary>退出和停推时写回（持锁、限时短写）。</summary>
    public void EndNow(string why)
    {
        // Only clears the flag and logs; the keyboard is not touched here.
        if (Yielded) { Yielded = false; Log(why + ":之前让给了键盘自己的灯效,下次播放重新接管"); }   // 键盘端已经放手了;这里只提一句,不去碰
        // Returns before taking Gate and leaves the pending entry in place for the next process.
        if (KeepForRestart)
        { if (PendingNow(out _, out var kp)) Log($"{why}:要重启 Peldera,保持 0xFE(原灯效 {kp:X2} 还存着,新进程接着用)"); return; }
        lock (Gate)
        {
            try
            {
                var held = PendingNow(out var p, out var orig);
                // RestoreOnEnd uses the restart flag, Held and whether a pending entry exists to
                // decide whether to write back.
                if (!Lio87Proto.RestoreOnEnd(KeepForRestart, Held, held)) return;
                var d = Find();
                if (d is null) { Log($"{why}:存着原灯效 {orig:X2} 没写回,键盘没插(有线),下次启动再写"); return; }
                // EndNow opens its own short-lived stream with a 200 ms write timeout; Restore
                // takes Gate again, which lock allows on the same thread.
                using var s = d.Open(); s.WriteTimeout = 200;
                Log($"{why}:写回原灯效 {orig:X2}");
                // The result is ignored, because a failed Restore already leaves the pending entry
                // for the next startup.
                Restore(s, p, orig);
            }
            catch (Exception e) { Log(why + ":写回出错:" + e.Message); }
        }
    }

    /// <summary>启动时：上次没写回就先写回。</summary>
    public void RestorePendingAtStartup()
    {
        if (!PendingNow(out _, out _)) return;
        // The write-back runs on a background thread after a 5 s sleep, so startup is not blocked
        // and the thread does not keep the process alive.
        new Thread(() => { Thread.Sleep(5000); EndNow("启动"); }) { IsBackground = true, Name = L.Tag + "-restore" }.Start();
    }
}

/// <summary>各块 EasyV 键盘的软件模式。</summary>
internal static class EvModes
{
    /// <summary>
    /// Each instance has its own settings key; Z87 and Z87V2 share one EvStream but keep separate
    /// layouts and pending keys.
    /// </summary>
    public static readonly EvSoftMode Lio87 = new(EvLayout.Lio87, EvStream.Lio87, "lio87.pendingMode", "Lio87", () => DeviceBattery.Lio87.Find());
    public static readonly EvSoftMode V75x = new(EvLayout.V75x, EvStream.V75x, "v75x.pendingMode", "V75X", () => AtkV75x.Find());
    public static readonly EvSoftMode V98 = new(EvLayout.V98, EvStream.V98, "vgn98.pendingMode", "V98Pro", () => Vgn98.Find(false));
    public static readonly EvSoftMode Crush80 = new(EvLayout.Crush80, EvStream.Crush80, "crush80.pendingMode", "Crush 80", () => DeviceBattery.Crush80.Find());
    public static readonly EvSoftMode Z87 = new(EvLayout.Z87, EvStream.Z87, "z87.pendingMode", "Z87", () => AtkZ87.Find(false));
    public static readonly EvSoftMode Z87V2 = new(EvLayout.Z87V2, EvStream.Z87, "z87v2.pendingMode", "Z87Pro V2", () => AtkZ87.Find(true));
    public static readonly EvSoftMode[] All = [Lio87, V75x, V98, Crush80, Z87, Z87V2];

    /// <summary>提示：用之前先退出官方驱动。</summary>
    public const string Hint = "用之前先退出官方驱动 / ATK HUB(任务管理器里也别有 game-power-service.exe、AudioRecord.exe),不然两边抢着写灯会闪";

    /// <summary>EvModes 里按 Id 找软件模式：这块是普通灯板（非 EvSoftMode 管的那几块）时返回 null。</summary>
    public static EvSoftMode Of(string boardId) => boardId switch
    {
        "geekelite-lio87" => Lio87, "atk-v75x" => V75x, "vgn98" => V98,
        "wobkey-crush80" => Crush80, "atk-z87" => Z87, "atk-z87v2" => Z87V2, _ => null,
    };

    public static volatile string OfficialSeen;   // 最近一次查到在跑的官方驱动进程名

    /// <summary>按文件名认官方进程(进程列表只有名字)。</summary>
    public static List<string> OfficialRunning()
    {
        var names = new List<string>();
        // Names that can't be read are skipped, every Process is disposed, and a failure to list
        // processes leaves the list empty.
        try { foreach (var p in Process.GetProcesses()) { try { names.Add(p.ProcessName); } catch { } finally { p.Dispose(); } } } catch { }
        var hits = Lio87Proto.OfficialHits(names);
        // OfficialSeen becomes null when nothing matched, otherwise the hits joined with 、.
        OfficialSeen = hits.Count == 0 ? null : string.Join("、", hits);
        return hits;
    }
}
