using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using HidSharp;

namespace DeviceBattery;

// 键盘软件模式接管 / 写回:读功能信息记录 → 能做就切 0xFE(WhiteAt 非负的机型
// 同时把板载颜色改白)→ 读回核对;原灯效号 / 原记录整条暂存在设置里,停止时写回,
// 启动时见暂存就写回。切不了就回退方式 A(照推 0x12,固件把推流颜色和板载灯效
// 颜色按通道相乘)。
sealed class EvSoftMode
{
    public readonly EvLayout L;
    public readonly EvStream Stream;
    public readonly string Key;   // 暂存原灯效号的设置键
    public readonly string Name;
    public readonly Func<HidDevice?> Find;
    public volatile bool Held;
    public volatile bool Calibrating;
    public volatile bool KeepForRestart; // 托盘重启:只结束进程,保持 0xFE 让新进程接着推,原灯效靠暂存键传下去
    public volatile bool Quitting;
    public volatile bool Yielded;       // 推流中读到灯效不是 FE:让给键盘自己的灯效,下次播放重新接管
    // 当前怎么接管的:FE(切 0xFE)/ White(板载颜色改白)/ PlainA(方式 A,不写)
    public volatile Lio87Proto.Hold Hold;
    public readonly object Gate = new();  // 会话读写互斥
    // 接管所用的配置号(-1 = 没有)
    public int FeProfile = -1;

    public EvSoftMode(EvLayout l, EvStream st, string key, string name, Func<HidDevice?> find)
    { L = l; Stream = st; Key = key; Name = name; Find = find; }

    public void Log(string s)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            // Logging failures are swallowed so a log problem never breaks a device session.
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{L.Tag}] {s}\n");
        }
        catch { }
    }

    // 空读直到超时:发请求之前清掉积压的输入报文
    static void Drain(HidStream s)
    {
        // At least 64 bytes even when the device reports a smaller maximum input length.
        var buf = new byte[Math.Max(64, s.Device.GetMaxInputReportLength())];
        s.ReadTimeout = 1;
        // Capped at 256 reads, so a device that keeps sending can't hold the drain open. Any
        // exception, including a timeout, ends it.
        for (int i = 0; i < 256; i++) { try { if (s.Read(buf) <= 0) break; } catch { break; } }
    }

    /// <summary>
    /// The key is per model tag, so different keyboards never share a saved record.
    /// </summary>
    string RecKey => L.Tag + ".pendingRec";   // 按机型独立存原记录
    // 原记录整条(机型记录长度一致才算有):启动暂存灯效、停止再写回用
    byte[]? OrigRec
    {
        // Null unless StrictRec holds and the stored hex decodes to exactly RecLen bytes. A record
        // saved for another length counts as absent.
        get => !L.StrictRec ? null : Lio87Proto.Unhex(Settings.String(RecKey)) is { } b && b.Length == L.RecLen ? b : null;
        set => Settings.Set(RecKey, value is null ? null : Lio87Proto.Hex(value));
    }
    void ClearPending()
    {
        Settings.Set(Key, null);
        if (L.StrictRec) OrigRec = null;
    }

    // 发一条请求、等对应的回包(ms 内没等到返回 null);会动到原记录以外字节的写请求直接拦下
    byte[]? Q(HidStream s, byte[] req, string what, int ms = 600, bool quiet = false)
    {
        if (L.StrictRec)
        {
            // The guard runs before Drain and Write, so a blocked request never reaches the
            // device. It returns null like a timeout, so callers treat it as a failed request.
            var why = Lio87Proto.Crush80Block(req, OrigRec);
            if (why is not null) { Log($"拦下没发({why}):{what} {Lio87Proto.Hex(req, 8 + req[4])}"); return null; }
        }
        Drain(s);
        s.Write(req);
        var buf = new byte[Math.Max(64, s.Device.GetMaxInputReportLength())];
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < until)
        {
            // The remaining time is recomputed on each pass, so unrelated reports can't stretch
            // the total wait past ms. The floor of 1 stops a sub-millisecond remainder from
            // becoming 0.
            s.ReadTimeout = Math.Max(1, (int)(until - DateTime.UtcNow).TotalMilliseconds);
            int n;
            // Only a timeout ends the wait quietly. Any other exception goes up to the caller's
            // catch.
            try { n = s.Read(buf); } catch (TimeoutException) { break; }
            // Reports that don't answer this request are skipped, not returned.
            if (Lio87Proto.IsReply(buf, n, req))
            {
                var reply = buf.Take(n).ToArray();
                if (!quiet) Log($"{what} 发 {Lio87Proto.Hex(req, 8 + req[4])} · 回 {Lio87Proto.Hex(reply, 8 + req[4])}");
                return reply;
            }
        }
        Log($"{what} 发 {Lio87Proto.Hex(req, 8 + req[4])} · {ms}ms 没等到回包");
        return null;
    }

    // profile < 0 → 先读当前配置号,再读对应配置的记录
    (int, byte[])? ReadRec(HidStream s, int profile = -1)
    {
        // Models that can't report their profile always use profile 0.
        if (profile < 0 && !L.ReadsProfile) { profile = 0; }
        if (profile < 0)
        {
            var rp = Lio87Proto.ReadPkt(1, 0);
            var cur = Lio87Proto.ReadData(Q(s, rp, "读当前配置号"), rp);
            if (cur is null) return null;
            profile = cur[0];
            // An out-of-range profile yields null, so nothing is read from or written to it.
            if (profile > L.MaxProfile) { Log($"当前配置号 {profile} 不在 0~{L.MaxProfile},不动"); return null; }
        }
        var rec = new List<byte>();
        foreach (var c in Lio87Proto.ReadRecPkts(profile, L))
        {
            var part = Lio87Proto.ReadData(Q(s, c, $"读 {profile} 号配置功能信息(偏移 {c[5] | c[6] << 8},{c[4]} 字节)"), c);
            if (part is null) return null;
            rec.AddRange(part);
        }
        // 核对读:再读一遍,最前 RecLen 字节须和上面读到的记录一致
        if (L.VerifyLen > 0)
        {
            var vc = Lio87Proto.ReadPkt(L.VerifyLen, Lio87Proto.RecOff(profile, L));
            var v = Lio87Proto.ReadData(Q(s, vc, $"核对 {profile} 号配置功能信息({L.VerifyLen} 字节)"), vc);
            if (v is null) { Log($"核对读({L.VerifyLen} 字节)没读到,当读不到"); return null; }
            // The verify read may be longer than the record. Only its first RecLen bytes are
            // compared.
            if (!v.AsSpan(0, L.RecLen).SequenceEqual(rec.ToArray()))
                { Log("两次读到的记录不一样:" + Lio87Proto.Hex(rec.ToArray()) + " · " + Lio87Proto.Hex(v)); return null; }
        }
        return (profile, rec.ToArray());
    }

    // 写整条记录(rec = 完整记录):FE / 恢复 / 启动还原共用
    bool WriteRec(HidStream s, int p, byte[] rec)
    {
        if (L.Wraps)
        {
            var b = Q(s, Lio87Proto.BeginPkt(), "开始包(01)");
            if (b is null || !Lio87Proto.Ok(b)) { Log("开始包没成功,不写"); return false; }
        }
        bool ok = true;
        foreach (var c in Lio87Proto.WriteRecPkts(p, rec, L))
        {
            var r = Q(s, c, $"写 {p} 号配置功能信息(06,偏移 {c[5] | c[6] << 8},{c[4]} 字节,灯效 {rec[1]:X2})");
            if (r is null || !Lio87Proto.Ok(r)) { ok = false; break; }
        }
        // Models without Wraps send neither a begin packet nor an end packet.
        if (!L.Wraps) { if (!ok) Log("写功能信息没成功"); return ok; }   // 没有结束包
        Delay.Ms(10);
        // The end packet is sent even after a failed chunk, so every begin is closed. The chunk
        // failure is reported after it.
        var z = Q(s, Lio87Proto.EndPkt(), "结束包(02)");
        if (!ok) { Log("写功能信息没成功"); return false; }
        if (z is null || !Lio87Proto.Ok(z)) { Log("结束包没成功"); return false; }
        return true;
    }

    // 写回 + 读回核对:写完读回记录,整条等于想写的才算成功
    bool WriteVerify(HidStream s, int p, byte[] rec)
    {
        if (!WriteRec(s, p, rec)) return false;
        Delay.Ms(50);
        var r = ReadRec(s, p);
        // Success needs the whole record to match, not just the mode byte.
        bool same = r.HasValue && r.Value.Item2.AsSpan().SequenceEqual(rec);
        Log(same ? "读回核对一致" : "读回核对不一致:想要 " + Lio87Proto.Hex(rec) + " · 读到 " + Lio87Proto.Hex(r?.Item2));
        return same;
    }

    // 暂存档有 → 迁移旧格式(迁移 / 作废时改写设置并记日志)后取配置号和原灯效号
    bool PendingNow(out int p, out byte m)
    {
        var r = Lio87Proto.MigratePending(Settings.String(Key), out var np, out var note, L);
        if (r is Lio87Proto.Mig.Adopted or Lio87Proto.Mig.Abandoned)
        {
            Settings.Set(Key, np);
            Log(note);
        }
        return Lio87Proto.ParsePending(np, out p, out m, L);
    }

    // 读记录 → 决策 → 能做就切 0xFE + 读回核对:
    // 切成功 / 本来就是 Peldera 的 FE → (配置, 原灯效号);切不了 / 读不到 → null
    public (int, byte)? TakeOver(HidStream s)
    {
        // Gate serialises TakeOver, Probe, YieldToFirmware, Restore and EndNow's write-back, so
        // their requests can't interleave on one stream.
        lock (Gate)
        {
            // Reset on every attempt, so a failed takeover never leaves a stale profile or hold.
            FeProfile = -1;
            Hold = Lio87Proto.Hold.Fe;
            try
            {
                if (L.WhiteAt >= 0) return TakeOverWhite(s);
                if (ReadRec(s) is not { } cur) { Log("读不到功能信息,不切软件模式"); return null; }
                var (p, rec) = cur;
                var bad = Lio87Proto.Check(p, rec, L);
                if (bad is not null) { Log($"功能信息不像预期({bad}):{Lio87Proto.Hex(rec)},不切软件模式"); return null; }
                bool had = PendingNow(out var pp, out var orig);
                var plan = Lio87Proto.Decide(p, rec[1], had, pp);
                if (plan != Lio87Proto.Plan.Apply)
                {
                    FeProfile = p;
                    // Resume on a StrictRec model needs a saved full record whose mode byte
                    // matches. Without it nothing could be written back, so the profile is cleared
                    // and takeover declined.
                    if (plan == Lio87Proto.Plan.Resume && L.StrictRec && OrigRec?[1] != orig)
                    {
                        Log("键盘已经是 0xFE、存着原灯效档但原记录整条没存好:不改,停止时也不写回(要换灯效按 Fn + 灯效键)");
                        FeProfile = -1;
                        return null;
                    }
                    if (plan == Lio87Proto.Plan.Resume)
                    {
                        Held = true;
                        Log($"键盘已经是 0xFE(上次没写回),原灯效按存下的 {orig:X2}");
                        return (p, orig);
                    }
                    Log("键盘已经是 0xFE,但不知道原来的灯效:不改,停止时也不写回(要换灯效按 Fn + 灯效键)");
                    return null;
                }
                if (had)
                {
                    Log($"存过的原灯效 {orig:X2}(配置 {pp})作废:键盘现在是 {rec[1]:X2}(暂停期间按 Fn 换过),按新的来、重新切 0xFE");
                    ClearPending();
                }
                byte mode = rec[1];
                // The original is stored before anything is written. If the process dies
                // mid-write, stop or the next startup still has something to write back.
                if (L.StrictRec) OrigRec = rec;
                Settings.Set(Key, Lio87Proto.Pending(p, mode, L));
                Log($"切软件模式:配置 {p},原灯效 {mode:X2} → 新灯效 FE");
                if (WriteVerify(s, p, Lio87Proto.WithMode(rec, 0xFE)))
                {
                    Held = true;
                    FeProfile = p;
                    return (p, mode);
                }
                // After a failed switch, an unchanged record only needs the pending entry dropped.
                // A changed record gets the original written back.
                if (ReadRec(s, p) is { } back && back.Item2.AsSpan().SequenceEqual(rec))
                {
                    Log("键盘没变(还是原记录)");
                    ClearPending();
                    return null;
                }
                Log("没切成且记录变了,原样写回读到的原记录");
                // If this write-back fails, the pending entry stays, so stop or the next startup
                // tries again.
                if (WriteVerify(s, p, rec)) ClearPending();
                return null;
            }
            catch (Exception e)
            {
                Log("切软件模式出错:" + e.Message);
                return null;
            }
        }
    }

    // 板载颜色参与相乘的机型:单色非白才切 0xFE 同时板载颜色改白,切不成只改白,
    // 再不成照方式 A 推
    (int, byte)? TakeOverWhite(HidStream s)
    {
        string Rgb(byte[] r) => Lio87Proto.Hex(r.Skip(L.WhiteAt).Take(3).ToArray());

        Log("AK966 接管流程 11-22 晚:先读 03 / 05(同 kb-test);板载彩色 / 单色白不写、照方式 A 推;单色非白才切 0xFE 同时板载颜色改白,切不成只改白,再不成照方式 A 推(颜色会乘板载色)");
        if (L.ReadsInfo)
        {
            var info = Q(s, Lio87Proto.InfoPkt(), "读设备信息(03,34 字节)");
            if (info is not null && info.Length > 13) Log($"设备信息灯数 [5] = {info[13]}");
        }
        if (ReadRec(s) is not { } cur) return FallbackA($"读不到配置号 / 功能信息(或配置号不在 0~{L.MaxProfile})", 0);
        var (p, rec) = cur;
        Log($"读到:配置 {p},灯效 {rec[1]:X2},板载颜色 [{L.WhiteAt}..{L.WhiteAt + 2}] = {Rgb(rec)},整条 {Lio87Proto.Hex(rec)}");
        var bad = Lio87Proto.Check(p, rec, L);
        if (bad is not null) return FallbackA("功能信息不像预期(" + bad + ")", p);

        bool had = PendingNow(out var pp, out var orig);
        var saved = OrigRec;
        // Saved state is trusted only if the pending profile, the pending mode, saved[1] and
        // saved[0] all match the profile just read. Otherwise it is dropped in the else branch
        // below.
        if (had && saved is not null && pp == p && saved[1] == orig && saved[0] == p)
        {
            // If the original record alone already gives correct colours, undo the earlier FE or
            // white write once and then stream without writing.
            if (Lio87Proto.PlainOk(saved, L) && Lio87Proto.StateOf(rec, saved, L) is Lio87Proto.RecState.Fe or Lio87Proto.RecState.FeOld or Lio87Proto.RecState.White)
            {
                Log($"原记录 {Lio87Proto.Hex(saved)} 是彩色 / 单色白,方式 A 颜色本来就对:把上一版写的 {Lio87Proto.Hex(rec)} 写回原记录一次,之后照 kb-test 方式 A 推、不再写");
                if (WriteVerify(s, p, saved))
                {
                    ClearPending();
                    Hold = Lio87Proto.Hold.PlainA;
                    FeProfile = p;
                    return null;
                }
                Log("写回原记录没成功:照上一版的状态接着推,停止时再写回");
            }
            switch (Lio87Proto.StateOf(rec, saved, L))
            {
                case Lio87Proto.RecState.Fe:
                    Held = true;
                    Hold = Lio87Proto.Hold.Fe;
                    FeProfile = p;
                    Log("键盘已是 Peldera 写的 0xFE + 白色(上次没写回 / 闲置后接着推),不再写;停止时写回存下的原记录 " + Lio87Proto.Hex(saved));
                    return (p, orig);
                case Lio87Proto.RecState.FeOld:
                    Log("键盘是旧测试版写的 0xFE(板载颜色没改白):补写一次白色");
                    // Hold stays Fe even if the white rewrite fails.
                    Log(WriteVerify(s, p, Lio87Proto.FeTarget(saved, L)) ? "补写白色成功" : "补写白色没成功,照 0xFE 推(颜色可能还偏)");
                    Held = true;
                    Hold = Lio87Proto.Hold.Fe;
                    FeProfile = p;
                    return (p, orig);
                case Lio87Proto.RecState.White:
                    Held = true;
                    Hold = Lio87Proto.Hold.White;
                    FeProfile = p;
                    Log("键盘是 Peldera 上次改的白色(方式 A),不再写,照推;停止时写回存下的原记录");
                    return (p, orig);
                case Lio87Proto.RecState.Orig:
                    Log("键盘和存下的原记录一样(上次已写回),重新接管");
                    break;
                default:
                    Log($"存过的原记录 {Lio87Proto.Hex(saved)} 作废:键盘现在是 {Lio87Proto.Hex(rec)}(暂停期间按 Fn 换过 / 别的软件改过),按现在的来");
                    ClearPending();
                    break;
            }
        }
        else if (had || saved is not null)
        {
            Log($"存的原灯效档不全或配置号对不上(档 {(had ? $"{pp},{orig}" : "无")},原记录 {Lio87Proto.Hex(saved)}),作废");
            ClearPending();
        }

        // Nothing is saved for this FE record, so nothing is written now and nothing is written
        // back later.
        if (rec[1] == 0xFE)
        {
            Held = false;
            Hold = Lio87Proto.Hold.Fe;
            FeProfile = p;
            Log("键盘已经是 0xFE,但不知道原来的记录(多半是官方驱动声音律动 / 屏幕取色留下的):不写,照 0xFE 推,停止时也不写回(要换灯效按 Fn + 灯效键)");
            return null;
        }
        // Plain mode A already shows correct colours here, so device storage is never touched.
        if (Lio87Proto.PlainOk(rec, L))
        {
            ClearPending();
            Hold = Lio87Proto.Hold.PlainA;
            FeProfile = p;
            var kind = L.ColorFlagAt < 0 || rec[L.ColorFlagAt] == 0
                ? "单色白"
                : $"彩色(彩色开关 [{L.ColorFlagAt}] = {rec[L.ColorFlagAt]:X2})";
            Log("板载是" + kind + ":方式 A 颜色不乘板载色,不切 0xFE、不改颜色、不写存储,照 kb-test 方式 A 推");
            return null;
        }

        OrigRec = rec;
        Settings.Set(Key, Lio87Proto.Pending(p, rec[1], L));
        Log($"切软件模式:配置 {p},灯效 {rec[1]:X2} → FE,板载颜色 {Rgb(rec)} → FF FF FF(一次写入,停止时写回原记录)");
        if (WriteVerify(s, p, Lio87Proto.FeTarget(rec, L)))
        {
            Held = true;
            Hold = Lio87Proto.Hold.Fe;
            FeProfile = p;
            return (p, rec[1]);
        }
        bool same = ReadRec(s, p) is { } back && back.Item2.AsSpan().SequenceEqual(rec);
        if (!same)
        {
            Log("没切成且记录变了,原样写回读到的原记录");
            same = WriteVerify(s, p, rec);
        }
        // The pending entry is left in place for stop or the next startup to retry.
        if (!same) return FallbackA("切 0xFE 没成功、原记录也没写回去(存档留着,停止 / 下次启动再写回)", p);

        var white = Lio87Proto.WithWhite(rec, L);
        // If making the colour white leaves the record unchanged, the board colour is already
        // white and plain mode A is used.
        if (!white.AsSpan().SequenceEqual(rec))
        {
            Log("切 0xFE 没成功,退一步:灯效号不动,只把板载颜色改成白色(方式 A 乘白 = 原色)");
            if (WriteVerify(s, p, white))
            {
                Held = true;
                Hold = Lio87Proto.Hold.White;
                FeProfile = p;
                return (p, rec[1]);
            }
            if (ReadRec(s, p) is not { } again || !again.Item2.AsSpan().SequenceEqual(rec))
            {
                Log("改白色没成功且记录变了,原样写回读到的原记录");
                if (!WriteVerify(s, p, rec))
                    return FallbackA("改白色没成功、原记录也没写回去(存档留着,停止 / 下次启动再写回)", p);
            }
            // By this point the record equals the original again, so the pending entry is dropped
            // before falling back.
            ClearPending();
            return FallbackA("切 0xFE、改白色都没成功", p);
        }
        ClearPending();
        Hold = Lio87Proto.Hold.PlainA;
        FeProfile = p;
        Log("切 0xFE 没成功;板载颜色本来就是白色,照方式 A 推颜色也对");
        return null;
    }

    // 推流中确认灯效(05):读不到返回 null
    public byte[]? Probe(HidStream s, int p)
    {
        lock (Gate)
        {
            try
            {
                var pkt = Lio87Proto.ProbePkt(p, L);
                // Probes run quietly during streaming, with the stream's ack timeout, to keep the
                // log small.
                return Lio87Proto.ReadData(Q(s, pkt, $"确认灯效(05,偏移 {pkt[5] | pkt[6] << 8})", Stream.AckMs, true), pkt);
            }
            catch (Exception e)
            {
                Log("确认灯效出错:" + e.Message);
                return null;
            }
        }
    }

    public bool StillOurs(byte[] d)
    {
        // The volatile Hold is read once, so one decision sees a single value.
        var hold = Hold;
        int orig;
        // The original mode comes from the pending entry, else from byte 1 of the saved record,
        // else -1.
        if (PendingNow(out _, out var m)) orig = m;
        else orig = OrigRec is { } o ? o[1] : -1;
        return Lio87Proto.StillOurs(d, hold, orig, L);
    }

    public void YieldToFirmware(int now)
    {
        lock (Gate)
        {
            // The previous hold is captured before the reset, only to choose the log message.
            var was = Hold;
            Yielded = true;
            Held = false;
            FeProfile = -1;
            Hold = Lio87Proto.Hold.Fe;
            if (PendingNow(out var p, out var m))
                Log($"存的原灯效 {m:X2}(配置 {p})作废:用户已经自己换了灯效");
            // Clearing the pending entry stops both stop and next startup from overwriting the
            // user's own choice.
            ClearPending();
            if (was == Lio87Proto.Hold.White)
            {
                Log($"推流中读到灯效 {now:X2} / 板载颜色不是 Peldera 改的白色了(多半按了 Fn 换灯效 / 颜色):停推,让给键盘自己的灯效;点「停止」再「播放」或重启 Peldera 才重新接管");
                return;
            }
            Log($"推流中读到灯效变成 {now:X2}(不是 FE,多半按了 Fn 换灯效):照官方停推,让给键盘自己的灯效;点「停止」再「播放」或重启 Peldera 才重新接管");
        }
    }

    // 停止时写回:WhiteAt 机型写回原记录整条;其余机型是 FE 才写回原灯效号
    public bool Restore(HidStream s, int p, byte orig)
    {
        lock (Gate)
        {
            try
            {
                if (ReadRec(s, p) is not { } cur) { Log("写回前读不到功能信息,下次启动再写回"); return false; }
                var rec = cur.Item2;
                if (L.WhiteAt >= 0)
                {
                    var saved = OrigRec;
                    if (saved is null || saved[1] != orig)
                    {
                        Log("存下的原记录整条读不出 / 和原灯效号对不上,不写(要换灯效按 Fn + 灯效键)");
                        return false;
                    }
                    switch (Lio87Proto.StateOf(rec, saved, L))
                    {
                        case Lio87Proto.RecState.Orig:
                            Log("键盘已经是原记录,不用写回");
                            ClearPending();
                            Held = false;
                            return true;
                        // The record was changed by someone else. The pending entry is dropped and
                        // the restore counts as done without writing.
                        case Lio87Proto.RecState.Other:
                            Log("键盘记录不是 Peldera 写的了(现在 " + Lio87Proto.Hex(rec) + "),多半按 Fn 换过:不写回");
                            ClearPending();
                            Held = false;
                            return true;
                        default:
                            Log($"写回原记录:配置 {p},{Lio87Proto.Hex(rec)} → {Lio87Proto.Hex(saved)}");
                            if (!WriteVerify(s, p, saved)) { Log("写回没成功,下次启动再试"); return false; }
                            ClearPending();
                            Held = false;
                            return true;
                    }
                }
                var bad = Lio87Proto.Check(p, rec, L);
                if (bad is not null) { Log("写回前记录不像预期(" + bad + "),不写"); return false; }
                // Not FE any more: the user already changed it, so there is nothing to write back.
                if (rec[1] != 0xFE)
                {
                    Log($"键盘已经不是 0xFE(现在 {rec[1]:X2}),不写回");
                    ClearPending();
                    Held = false;
                    return true;
                }
                Log($"写回原灯效:配置 {p},FE → {orig:X2}");
                var target = Lio87Proto.WithMode(rec, orig);
                // StrictRec models get the whole saved record written, not just the current record
                // with its mode byte swapped.
                if (L.StrictRec)
                {
                    var saved = OrigRec;
                    if (saved is null || saved[1] != orig)
                    {
                        Log("存下的原记录整条读不出 / 和原灯效号对不上,不写(要换灯效按 Fn + 灯效键)");
                        return false;
                    }
                    target = saved;
                }
                if (!WriteVerify(s, p, target)) { Log("写回没成功,下次启动再试"); return false; }
                ClearPending();
                Held = false;
                return true;
            }
            catch (Exception e)
            {
                Log("写回出错:" + e.Message);
                return false;
            }
        }
    }

    public void EndNow(string why)
    {
        if (Yielded)
        {
            Yielded = false;
            Log(why + ":之前让给了键盘自己的灯效,下次播放重新接管");
        }
        // This returns before taking the lock or writing, so FE and the pending entry survive for
        // the next process.
        if (KeepForRestart)
        {
            if (PendingNow(out _, out var m))
                Log($"{why}:要重启 Peldera,保持 0xFE(原灯效 {m:X2} 还存着,新进程接着用)");
            return;
        }
        lock (Gate)
        {
            try
            {
                bool had = PendingNow(out var p, out var orig);
                if (!Lio87Proto.RestoreOnEnd(KeepForRestart, Held, had)) return;
                var dev = Find();
                // The pending entry is kept, so the next startup retries.
                if (dev is null)
                {
                    Log($"{why}:存着原灯效 {orig:X2} 没写回,键盘没插(有线),下次启动再写");
                    return;
                }
                using var s = dev.Open();
                // A short write timeout keeps stop or exit from hanging on an unresponsive
                // keyboard.
                s.WriteTimeout = 200;
                Log($"{why}:写回原灯效 {orig:X2}");
                Restore(s, p, orig);
            }
            catch (Exception e)
            {
                Log(why + ":写回出错:" + e.Message);
            }
        }
    }

    // 启动见暂存就等 5 秒写回
    public void RestorePendingAtStartup()
    {
        if (!PendingNow(out _, out _)) return;
        // The background thread won't keep the process alive. The 5 s delay happens before the
        // write-back attempt.
        new Thread(() =>
        {
            Thread.Sleep(5000);
            EndNow("启动");
        })
        { IsBackground = true, Name = L.Tag + "-restore" }.Start();
    }

    (int, byte)? FallbackA(string why, int p)
    {
        // Returns null like a refused takeover, but FeProfile still records the profile.
        Hold = Lio87Proto.Hold.PlainA;
        FeProfile = p;
        Log("回退方式 A(不切 0xFE、不改板载颜色,照推 0x12):" + why + "。固件会把推流颜色和板载灯效颜色按通道相乘,板载不是白色时只剩部分颜色(板载红 = 只有红);请用 Fn 组合键或官方驱动把板载灯效设成白色常亮,并切到 0 号配置后重开灯效");
        return null;
    }
}
