using System.Diagnostics;

namespace DeviceBattery;

sealed class SonixRecovery(
    Func<ISonixFeatureTransport?> open,
    byte[] head,
    Action<string> log,
    Func<double>? now = null,
    Action<int>? delay = null,
    int packetGapMs = 1,
    string profile = "baseline")
{
    readonly Func<ISonixFeatureTransport?> open = open;
    readonly Action<string> log = log;
    readonly Action<int> delay = delay ?? Thread.Sleep;
    readonly Func<double> now = now ?? (() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);
    /// <summary>
    /// Copied so later changes to the caller's array cannot alter the header sent with each frame.
    /// </summary>
    readonly byte[] head = [.. head];
    readonly object state = new();
    ISonixFeatureTransport? transport;
    byte[]? previous;
    double lastSent;
    bool desynchronized;
    long sequence;
    int completedWrites;

    string phase = "打开接口";

    double statsSince = (now ?? (() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency))();
    double statsLongestMs;
    int statsSuccess, statsErrors, statsNotReady, statsZeroCommitted, statsRejected;
    int inTransaction, rawLogged;
    double frameStartedAt;  // now() when the current frame began
    readonly int packetGapMs = packetGapMs;
    readonly string profile = profile;
    double? sessionStarted;
    int confirmedFrames;
    public bool Connected => Volatile.Read(ref transport) is not null;

    void Close()
    {
        var old = transport;
        Volatile.Write(ref transport, null);
        previous = null;
        try
        {
            old?.Dispose();
        }
        catch
        {
        }
    }

    // Do not reopen or resend automatically after an ambiguous completion result.
    void Failed(Exception error)
    {
        previous = null;
        desynchronized = true;
        log($"F98诊断v3: profile={profile} seq={sequence} phase={phase} completedWrites={completedWrites} elapsedMs={(now() - frameStartedAt) * 1000:0.0}; {error.Message}; 状态不确定，已锁存停止。请键盘本体断电后重新启动Lumo，不自动重发包头");
        Close();
    }

    void Count(bool success, bool notReady, double? frameStarted, bool zeroCommitted = false, bool softRejected = false)
    {
        if (softRejected)
            statsRejected++;
        else if (success)
            statsSuccess++;
        else
            statsErrors++;
        if (notReady)
            statsNotReady++;
        if (zeroCommitted)
            statsZeroCommitted++;
        var t = now();
        if (frameStarted is double s)
            statsLongestMs = Math.Max(statsLongestMs, Math.Max(0, t - s) * 1000);
        // The 60-second summary is only emitted from the next Count call after the window passes,
        // so gaps can make a window longer.
        if (t - statsSince < 60)
            return;
        log($"F98诊断v3: 60 秒统计 成功 {statsSuccess} 帧、异常 {statsErrors} 次、未就绪 {statsNotReady} 次、开始状态0但提交成功 {statsZeroCommitted} 帧、提交拒绝 {statsRejected} 帧、最长整帧 {statsLongestMs:0.0}ms");
        statsSince = t;
        statsSuccess = statsErrors = statsNotReady = statsZeroCommitted = statsRejected = 0;
        statsLongestMs = 0;
    }

    byte[] Ack(byte command)
    {
        var reply = transport!.Get();
        // A valid reply is exactly 65 bytes: report ID 0, then 04, then an echo of the command
        // that was sent.
        if (reply is null || reply.Length != 65 || reply[0] != 0 || reply[1] != 4 || reply[2] != command)
            throw new IOException($"应答不匹配 04 {command:X2}: " + (reply is null ? "null" : Convert.ToHexString(reply.AsSpan(0, Math.Min(16, reply.Length)))));
        // A commit reply with a nonzero status is always logged in raw form, whatever the
        // rawLogged count.
        if (rawLogged < 8 || command == 2 && reply[4] != 0)
            log($"F98诊断v3: profile={profile} seq={sequence} phase={phase} rx={Convert.ToHexString(reply.AsSpan(0, 17))}");
        return reply;
    }

    void Put(byte[] data)
    {
        var report = new byte[65];
        // Byte 0 stays 0 as the report ID. Payloads shorter than 64 bytes are zero-padded, and
        // longer ones throw.
        Array.Copy(data, 0, report, 1, data.Length);
        transport!.Set(report);
        completedWrites++;
    }

    public bool Send(byte[] data)
    {
        // 512 bytes fill exactly the eight 64-byte color packets of one frame.
        if (data is null || data.Length != 512)
            throw new ArgumentException("Sonix frame must contain 512 bytes", nameof(data));
        lock (state)
        {
            if (desynchronized)
                return false;
            sessionStarted ??= now();
            // The session window is capped at 30 seconds or 600 confirmed frames. Once hit, the
            // instance latches and never sends again.
            if (now() - sessionStarted.Value >= 30 || confirmedFrames >= 600)
            {
                desynchronized = true;
                log($"F98诊断v3: profile={profile} 测试窗口结束（最多30秒/600完整帧），停发；下一模式需物理断电后重开");
                Close();
                return false;
            }
            sequence++;
            completedWrites = 0;
            frameStartedAt = now();
            var zeroInitiate = false;
            var committed = false;
            double? started = null;
            try
            {
                if (transport is null)
                {
                    phase = "打开接口";
                    Volatile.Write(ref transport, open() ?? throw new IOException("找不到灯光接口"));
                    rawLogged = 0;                  // 新句柄从零数，保证上板就能看到对照回包
                    log("F98诊断v3: 灯光接口已连上（限时 Feature IO、整帧串行）");
                }

                // An identical frame within 0.3 s of the last one is reported as sent without
                // touching the device or the statistics.
                if (previous is not null && data.AsSpan().SequenceEqual(previous) && now() - lastSent < 0.3)
                    return true;

                // One full transaction never interleaves with another user of the same transport.
                lock (transport.FrameGate)
                {
                    // Release reads this flag without taking the state lock, because Send holds
                    // that lock for the whole transaction.
                    Volatile.Write(ref inTransaction, 1);
                    try
                    {
                        started = now();
                        phase = "发送 04 20";
                        if (sequence == 1)
                            log($"F98诊断v3: profile={profile} header={Convert.ToHexString(head)} gap={packetGapMs}ms; 候选未确认适用，异常后不自动续帧");
                        Put(head);
                        phase = "等待 04 20 就绪";
                        var reply = Ack(0x20);
                        if (rawLogged < 5) log("F98诊断v3: 04 20 回包 " + Convert.ToHexString(reply, 1, 16));
                        var readyStarted = now();
                        // While the ready status is 0, polling repeats at most 10 times and for at
                        // most 100 ms. A status still 0 after that is accepted and counted as
                        // "zero but committed" if the commit succeeds.
                        for (var i = 0; reply[4] == 0 && i < 10 && now() - readyStarted < 0.1; i++)
                        {
                            delay(1);
                            reply = Ack(0x20);
                        }
                        var  zero = reply[4] == 0;
                        zeroInitiate = zero;
                        // Any status other than 0 or 1 aborts before color data goes out. The flag
                        // routes this failure into the not-ready count.
                        if (reply[4] != 0 && reply[4] != 1)
                        {
                            committed = true;
                            throw new IOException($"开始应答状态异常（状态 {reply[4]:X2}），没有发送颜色数据");
                        }
                        for (var i = 0; i < 8; i++)
                        {
                            phase = $"颜色包 {i + 1}/8";
                            Put(data.AsSpan(i * 64, 64).ToArray());
                            delay(packetGapMs);
                        }
                        phase = "尾部空包";
                        // An empty 64-byte packet must follow the colors before the 04 02 commit.
                        Put(new byte[64]);
                        phase = "发送 04 02";
                        Put([0x04, 0x02]);
                        phase = "等待 04 02 确认";
                        var commit = Ack(2);
                        if (rawLogged < 5)
                        {
                            rawLogged++;
                            log($"F98诊断v3: 04 02 回包 " + Convert.ToHexString(commit, 1, 16));
                        }
                        // A nonzero commit status throws, which latches the instance through
                        // Failed.
                        if (commit[4] != 0)
                            throw new IOException($"提交未确认（状态 {commit[4]:X2}）");
                        log($"F98诊断v3: profile={profile} seq={sequence} phase=完整提交 completedWrites={completedWrites} elapsedMs={(now() - frameStartedAt) * 1000:0.0} rawAck={Convert.ToHexString(commit.AsSpan(0, 17))}");
                    }
                    finally
                    {
                        Volatile.Write(ref inTransaction, 0);
                    }
                }

                confirmedFrames++;
                // Cloned so caller edits cannot make a later frame look identical.
                previous = (byte[])data.Clone();
                lastSent = now();
                Count(true, false, started, zeroInitiate);
                return true;
            }
            catch (Exception ex)
            {
                // Every failure latches permanently, and Send returns false from then on.
                Count(false, committed, started);
                Failed(ex);
                return false;
            }
        }
    }

    public void Release()
    {
        var live = Volatile.Read(ref transport);
        // Read before Cancel, since a cancelled transaction would clear the flag.
        var active = Volatile.Read(ref inTransaction) != 0;
        try
        {
            // Cancel runs before taking the lock, so a Send blocked in device IO can return and
            // release it.
            live?.Cancel();
        }
        catch
        {
        }
        lock (state)
        {
            if (active)
            {
                // The interrupted request must not be resolved by waiting or by retrying on
                // the same transport; latch until the device is physically restarted.
                desynchronized = true;
                log("F98诊断v3: Release中断在途事务，锁存停止，不按等待时间判断设备已复位");
            }
            Close();
        }
    }
}

// 从 space_segments.json 读出的型号能力：Space 分段
sealed class SpaceSegments
{
    public readonly int Primary;  // 整条 Space 钥匙的槽位
    public readonly int[] Slots;  // Space 各段的槽位
    public readonly (int Target, int Source)[] Pairs;  // 输出 Target 取输入 Source 的颜色
    readonly int[] wires;  // 与 Slots 一一对应的输出灯位

    internal int[] WireSlots => wires;

    SpaceSegments(string board, System.Text.Json.JsonElement config)
    {
        this.board = board;
        Primary = config.GetProperty("primary").GetInt32();
        Slots = System.Text.Json.JsonSerializer.Deserialize<int[]>(config.GetProperty("slots"))!;
        // Without "wire", lamps are the slots themselves, sharing the same array.
        wires = config.TryGetProperty("wire", out var wire) ? System.Text.Json.JsonSerializer.Deserialize<int[]>(wire)! : Slots;
        Pairs = config.TryGetProperty("pairs", out var pairs)
            ? pairs.EnumerateArray().Select(pair => (pair[0].GetInt32(), pair[1].GetInt32())).ToArray()
            : Array.Empty<(int, int)>();
        // Slots must be at least two, unique and within 0..127, and include Primary. Wires must
        // match Slots one to one, be non-negative and unique. Pair targets must be unique,
        // non-negative and not wires, and each source must be a slot.
        if (Slots.Length < 2 || !Slots.Contains(Primary)
            || Slots.Any(s => s < 0 || s >= 128) || Slots.Distinct().Count() != Slots.Length
            || wires.Length != Slots.Length || wires.Any(w => w < 0) || wires.Distinct().Count() != wires.Length
            || Pairs.Any(p => p.Target < 0 || !Slots.Contains(p.Source) || wires.Contains(p.Target))
            || Pairs.Select(p => p.Target).Distinct().Count() != Pairs.Length)
            throw new InvalidDataException(board);
    }

    private static Dictionary<string, SpaceSegments> ReadProfiles()
    {
        var result = new Dictionary<string, SpaceSegments>(StringComparer.Ordinal);
        using var stream = typeof(SpaceSegments).Assembly.GetManifestResourceStream("space_segments.json");
        if (stream is null) return result;
        using var document = System.Text.Json.JsonDocument.Parse(stream);
        foreach (var property in document.RootElement.EnumerateObject())
            result.Add(property.Name, new SpaceSegments(property.Name, property.Value));
        return result;
    }

    private static readonly Lazy<Dictionary<string, SpaceSegments>> profiles = new(ReadProfiles);
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, SpaceSegments> reported = new();
    private readonly string board;

    /// <summary>
    /// Reported layouts skip the JSON validation rules.
    /// </summary>
    SpaceSegments(string id, int primary, int[] slots)
    {
        board = id;
        Primary = primary;
        Slots = slots;
        wires = slots;
        Pairs = Array.Empty<(int, int)>();
    }

    internal static void CopyLamp(byte[] source, int slot, byte[] target, int lamp)
    {
        if (slot < source.Length / 3 && lamp < target.Length / 3) Array.Copy(source, slot * 3, target, lamp * 3, 3);
    }

    public static void RegisterLampArray(string id, int primary, int[] slots)
    {
        // One slot or fewer means there is nothing to split, so any earlier registration is
        // dropped.
        if (slots.Length > 1)
            reported[id] = new SpaceSegments(id, primary, slots);
        else
            reported.TryRemove(id, out _);
    }

    public static SpaceSegments? For(string? board)
    {
        if (board is null) return null;
        // Embedded JSON profiles win over runtime-registered ones.
        if (!profiles.Value.TryGetValue(board, out var profile)
            && !reported.TryGetValue(board, out profile)) return null;
        return profile;
    }

    /// <summary>这个短组的灯光组名。</summary>
    public string Zone(int slot) => $"SPACE_{board}_{slot}";

    public bool CanSplit(KeySlot[]? keys) =>
        keys is not null
        && keys.Any(k => k.Slot == Primary && k.Code == 44)
        && !keys.Any(k => Slots.Contains(k.Slot) && k.Slot != Primary && k.Code != 44 && k.Name != "Space");

    /// <summary>把一根 Space 钥匙换成各段子钥匙（型号不支持时原样返回）。</summary>
    public KeySlot[] Render(KeySlot[] keys)
    {
        if (!CanSplit(keys)) return keys;
        var inside = keys.Where(k => Slots.Contains(k.Slot)).ToArray();
        var anchor = inside.First(k => k.Slot == Primary);
        // Segments split the union of the bar's rects equally in Slots order. For example, a
        // 300-wide bar with 3 slots gives segments 100 wide.
        var bar = inside.Select(k => k.Rect).Aggregate(RectangleF.Union);
        var width = bar.Width / Slots.Length;
        return keys.Except(inside).Concat(Slots.Select((slot, i) => new KeySlot(slot, "Space", slot == Primary ? 44 : 0,
            new RectangleF(bar.X + i * width, bar.Y, width, bar.Height), anchor.Slot)
        { ZoneSegmentId = Zone(slot) })).ToArray();
    }

    /// <summary>把 Space 各段合并回主钥匙。</summary>
    public void Normalize(Dictionary<int, int> map)
    {
        // Leave the map alone when the Space key is mapped outside the segments or a
        // segment holds another key; otherwise fold all segments into the primary.
        if (map.Any(p => p.Value == 44 && !Slots.Contains(p.Key) && !wires.Contains(p.Key) && !Pairs.Any(x => x.Target == p.Key))
            || Slots.Any(s => map.TryGetValue(s, out var n) && n > 0 && n != 44))
            return;
        var merged = false;
        foreach (var slot in Slots.Concat(wires).Concat(Pairs.Select(p => p.Target)).Distinct())
        {
            // Entries of -1 are cleared too, but only a 44 causes Primary to be set.
            if (map.TryGetValue(slot, out var code) && (code == 44 || code == -1))
            {
                merged |= code == 44;
                map.Remove(slot);
            }
        }
        if (merged)
            map[Primary] = 44;
    }

    public bool LegacyMirror(int lamp, int owner)
    {
        return owner == Primary
            && (Slots.Contains(lamp) || wires.Contains(lamp) || Pairs.Any(p => p.Target == lamp));
    }

    /// <summary>型号确认：核对回包中的 Space 段数与按键表中的 Space 行；noTable 时只看回包。</summary>
    public bool MatchesXsyd(byte[]? response, IReadOnlyList<int[]>? rows, bool noTable)
    {
        if (response is null || response.Length < 4 || response[0] != 0x02 || response[1] != 0x0b || response[2] != 0)
            return false;
        // The key table has 21 columns per row. For example, Primary 110 is row 5, column 5.
        var row = rows is not null && rows.Count > Primary / 21 ? rows[Primary / 21] : null;
        if (board == "galaxy600")
            return response[3] == 0 && row is { Length: >= 9 } && row[4] == 0 && row[5] == 44 && row[6] == 44 && row[7] == 44 && row[8] == 0;
        // The reply reports segments per side. For example, a value of 2 means 2*2+1 = 5 slots.
        if (response[3] * 2 + 1 != Slots.Length)
            return false;
        if (noTable)
            return true;
        if (row is null || row.Length < 21 || row[Primary % 21] != 44)
            return false;
        return Slots.Concat(Pairs.Select(p => p.Target)).All(s => s / 21 == Primary / 21 && (row[s % 21] == 0 || row[s % 21] == 44));
    }

    /// <summary>把主钥匙的颜色复制到其余分段灯位。</summary>
    public void CopyPrimary(byte[] output, Dictionary<int, int> remap)
    {
        // The primary may be remapped to another lamp.
        var anchor = remap.GetValueOrDefault(Primary, Primary);
        void CopyTo(int target)
        {
            // Lamps already used as remap destinations keep their own colors.
            if (target == anchor || target >= output.Length / 3 || remap.ContainsValue(target)) return;
            Array.Copy(output, anchor * 3, output, target * 3, 3);
        }

        if (anchor < 0 || anchor >= output.Length / 3) return;
        foreach (var lamp in wires) CopyTo(lamp);
        foreach (var (target, _) in Pairs) CopyTo(target);
    }

    /// <summary>把空格条上每一格的颜色写到对应的输出灯位</summary>
    public void Fill(byte[] output, byte[] main, byte[]? alternate = null)
    {
        for (var i = 0; i < Slots.Length; i++)
            CopyLamp(main, Slots[i], output, wires[i]);
        foreach (var (target, source) in Pairs)
            CopyLamp(alternate ?? main, source, output, target);
    }
}
