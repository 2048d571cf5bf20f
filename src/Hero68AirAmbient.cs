using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using static DeviceBattery.HpGt06Protocol;
namespace DeviceBattery;

static class Hero68AirAmbient
{
    public const string BoardId = "hero68he", Prefix = "lights." + BoardId + ".";
    public const string OwnerKey = Prefix + "airLightboxNative";
    public const ulong Uuid = 19791209299978UL;
    static readonly HashSet<object> active = [];
    public static bool PrivateNative => Settings.Bool(OwnerKey, true);
    public static bool Native => AmbientControl.Native(Prefix) || PrivateNative;
    public static void SetNative(bool value) => Settings.Set(OwnerKey, value);
    public static bool Available { get { lock (active) return active.Count > 0; } }
    public static void SetActive(object owner, bool ready)
    {
        lock (active) if (ready) active.Add(owner); else active.Remove(owner);
    }
    public static bool NameOk(string name)
    {
        var n = new string((name ?? "").ToUpperInvariant().Where(c => !char.IsWhiteSpace(c)).ToArray());
        return n is "HERO68AIR" or "AULAHERO68AIR";
    }
    public static int Count(string name, ulong uid, byte[]? reply, byte rid)
    {
        if (!NameOk(name) || uid != Uuid || rid != 9 || reply is null) return 0;
        // A 63-byte reply lacks the report ID, so the ID is prepended to keep the 64-byte offsets
        // below.
        var payload = reply.Length == 63 ? new[] { rid }.Concat(reply).ToArray() : reply;
        // Any mismatch yields 0. All 64 bytes must sum to 255 modulo 256, byte 24 must have bits 0
        // and 2 set, and byte 27 must be 1 to 64.
        if (payload.Length != 64 || payload[0] != rid || payload[1] != 130 || payload[2] != 9 ||
            payload[3] != 0 || payload[4] != 1 || payload[5] != 0 ||
            payload[6] is not 0 and (< 21 or > 56) || (payload.Sum(x => x) & 255) != 255 ||
            payload[24] < 5 || (payload[24] & 5) != 5 || payload[27] is < 1 or > 64) return 0;
        return payload[27];
    }
    public static List<byte[]> Packets(IReadOnlyList<byte[]> colors, byte rid = 9)
    {
        var output = new List<byte[]>();
        if (rid != 9 || colors.Count is < 1 or > 64 ||
            colors.Any(c => c.Length != 3)) return output;
        // Up to 18 colours go 9 per packet and more go 11 per packet. So 18 colours make 2
        // packets, and 64 make 6 (five of 11, one of 9).
        int size = colors.Count <= 18 ? 9 : 11, count = (colors.Count + size - 1) / size, offset = 0, index = 0;
        while (offset < colors.Count)
        {
            var packet = new byte[64];
            packet[0] = rid; packet[1] = 14; packet[2] = 1; packet[4] = (byte)count; packet[5] = (byte)index;
            int slot = 0;
            for (int i = offset; i < Math.Min(offset + size, colors.Count); i++, slot += 5)
            {
                Array.Copy(colors[i], 0, packet, 7 + slot, 3);
                packet[10 + slot] = 1; packet[11 + slot] = (byte)i;
            }
            // Byte 6 is 5 per colour. Byte 63 makes all 64 bytes sum to 255 modulo 256, the rule
            // Count checks.
            packet[6] = (byte)slot; packet[63] = (byte)(255 - (packet.Take(63).Sum(x => x) & 255));
            output.Add(packet); offset += size; index++;
        }
        return output;
    }
    public static byte[][] Colors(byte[] rgb, int[][] columns, int count)
    {
        if (columns.Length == 0 || count is < 1 or > 64 || !columns.Any(c => c.Length > 0)) return Array.Empty<byte[]>();
        return Enumerable.Range(0, count).Select(id =>
        {
            // Each id maps proportionally to a column, so id 3 of 8 over 16 columns gives 6. The
            // nearest non-empty column is used, the lower one on a tie.
            int source = Math.Min(columns.Length - 1, id * columns.Length / count);
            int col = Enumerable.Range(0, columns.Length).Where(c => columns[c].Length > 0)
                .OrderBy(c => Math.Abs(c - source)).First();
            // Indices whose RGB triple would run past the buffer are ignored. With none left the
            // colour is black; otherwise each channel is the integer mean.
            int[] ids = columns[col].Where(i => i >= 0 && (i + 1) * 3 <= rgb.Length).ToArray();
            return ids.Length == 0 ? new byte[3] :
                Enumerable.Range(0, 3).Select(k => (byte)(ids.Sum(i => rgb[i * 3 + k]) / ids.Length)).ToArray();
        }).ToArray();
    }
}

static class Hero68AirRxProtocol
{
    public const ulong Uuid = Hero68AirAmbient.Uuid;
    public static bool Identity(byte[]? bytes) => bytes is { Length: 6 } &&
        bytes.Aggregate(0UL, (u, b) => (u << 8) | b) == Uuid;
    public static List<byte[]> Query(byte param, ref int sync)
    {
        if (param == 1) return X98RxProtocol.Query(param, ref sync);
        if (param is 9 or 14)
        {
            var full = HpGt06Protocol.EncodeValidatedPacket(130, param, Array.Empty<byte>())[0];
            var frames = new List<byte[]>();
            for (int i = 0; i < 5; i++)
            {
                // Sync advances once per fragment and wraps at 8. The caller's counter keeps the
                // value for the next query, so 6 continues as 7, 0, 1, 2, 3.
                sync = (sync + 1) & 7;
                var chunk = full.Skip(i * 14).Take(14).ToArray();
                var p = new byte[20];
                p[0] = 9; p[1] = 102;
                // Bits 2, 1 and 0 of sync go into the top bit of bytes 2, 3 and 4. The low bits
                // hold the total of 5, the 1-based fragment index and the chunk length.
                p[2] = (byte)(5 | ((sync & 4) << 5));
                p[3] = (byte)((i + 1) | ((sync & 2) << 6));
                p[4] = (byte)(chunk.Length | ((sync & 1) << 7));
                Array.Copy(chunk, 0, p, 5, chunk.Length);
                // The check byte is the low byte of the sum of bytes 1 to 4 plus the chunk, and it
                // sits straight after the chunk.
                p[5 + chunk.Length] = (byte)(p.Skip(1).Take(4 + chunk.Length).Sum(x => x) & 255);
                frames.Add(p);
            }
            return frames;
        }
        throw new ArgumentException("HERO Air read-only UUID/capability query");
    }
    public static bool Ready(byte[]? packet)
    {
        var reply = packet is null ? null : HpGt06Protocol.ReadReply(packet, packet.Length, 130, 9);
        return reply is { Length: >= 18 } && (reply[17] & 1) != 0;
    }
    public static bool DedicatedReady(byte[]? packet)
    {
        var reply = packet is null ? null : HpGt06Protocol.ReadReply(packet, packet.Length, 130, 14);
        return reply is { Length: 1 } && reply[0] == 1;
    }
    public static readonly int[] KeyIds = UnitMap.Load("hero68he_map.json").Item1.Select(k => k.Slot).ToArray();
    public static List<byte[]> Colors(byte[] rgb, Memory memory)
    {
        if (rgb is not { Length: >= 312 })
            throw new ArgumentException("HERO Air frame needs complete main-key slots");
        var data = HpGt06Protocol.FrameData(rgb.Length < 315 ? rgb.Concat(new byte[315 - rgb.Length]).ToArray() : rgb, memory, KeyIds);
        // Refusing more than 255 data bytes keeps the frame count at 20 or less.
        if (!HpGt06Protocol.ValidGroups(data, KeyIds) || data.Length > 255)
            throw new InvalidDataException("HERO Air whole-key coverage");
        int total = (data.Length + 13 - 1) / 13;
        var frames = new List<byte[]>();
        for (int i = 0; i < total; i++)
        {
            var part = data.Skip(i * 13).Take(13).ToArray();
            var p = new byte[20];
            p[0] = 9; p[1] = 8; p[2] = (byte)total; p[3] = (byte)i;
            // Each frame carries up to 13 data bytes, and byte 4 is 16 plus that length. 200 bytes
            // give 16 frames, the last holding 5.
            p[4] = (byte)(16 | part.Length);
            Array.Copy(part, 0, p, 5, part.Length);
            // The last byte makes all 20 bytes sum to 255 modulo 256.
            p[20 - 1] = (byte)(255 - (p.Take(20 - 1).Sum(x => x) & 255));
            frames.Add(p);
        }
        return frames;
    }
}

static class Hero68AirRx
{
    public const string Tag = "welnora-hero68air-24g";
    public const string Hint = "HERO68 Air 2.4G 实验适配：按键唤醒并关闭原厂驱动。只控制主键，灯箱/灯带保留原厂。设备须返回主键律动及专用无线实时通道能力。";
    internal static readonly object Gate = new();
    static readonly Dictionary<string, (bool Ok, double At)> cache = new();
    static readonly HashSet<string> probing = new();
    static string? active;
    static double Now => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
    public static readonly Board Board = new()
    {
        Id = "welnora-hero68air-24g", Title = "狼蛛 HERO68 Air · 2.4G 实验", P = "lights.hero68air-24g.",
        DeviceTag = "VID_372E&PID_106C", Keys = Hero68.Map.Item1, Leds = 104,
        MakeLink = () => new Hero68AirRxLink(), Present = Present,
    };
    static IEnumerable<HidSharp.HidDevice> Candidates() => HidSharp.DeviceList.Local.GetHidDevices(0x372E, 0x106C)
        .Where(d => { try { return CandidateName(d.GetProductName()) && X98Rx.DescriptorOK(d, 20); } catch { return false; } });
    public static bool CandidateName(string? name)
    {
        var n = (name ?? "").Replace(" ", "").ToUpperInvariant();
        return n is "8KWIRELESSRECEIVER" or "HERO68AIR";
    }
    public static bool WiredName(string? name) =>
        (name ?? "").Replace(" ", "").Equals("HERO68AIR", StringComparison.OrdinalIgnoreCase);
    public static bool WiredPresent() => HidSharp.DeviceList.Local.GetHidDevices(0x372E, 0x103E)
        .Any(d => { try { return WiredName(d.GetProductName()) && X98Rx.DescriptorOK(d, 64); } catch { return false; } });
    public static bool Present()
    {
        if (WiredPresent()) return false;
        var candidates = Candidates().ToArray();
        bool online = false;
        lock (Gate)
        {
            var paths = candidates.Select(d => d.DevicePath).ToHashSet();
            foreach (var k in cache.Keys.Where(k => !paths.Contains(k)).ToArray()) cache.Remove(k);
            foreach (var d in candidates)
            {
                var path = d.DevicePath;
                if (path == active) { online = true; continue; }
                if (cache.TryGetValue(path, out var old))
                {
                    online |= old.Ok;
                    // A successful probe is reused for 120 seconds and a failed one is retried
                    // after 15. The streaming path is never reprobed.
                    if (Now - old.At < (old.Ok ? 120 : 15)) continue;
                }
                if (!probing.Add(path)) continue;
                Task.Run(() =>
                {
                    bool ok = false;
                    lock (Gate)
                    {
                        try
                        {
                            // The probe opens the device only while nothing streams, so it never
                            // shares the link's transport. Holding Gate also makes it wait for any
                            // Send in progress.
                            if (active is null)
                            {
                                using var io = new HpGt06Transport(d, Tag);
                                var s = new Hero68AirRxSession(io, () => Now);
                                ok = Hero68AirRxProtocol.Identity(s.Identity());
                            }
                        }
                        catch { }
                        if (active == path) ok = true;
                        cache[path] = (ok, Now);
                        probing.Remove(path);
                    }
                });
            }
        }
        // Only cached results count here; a probe started now shows up on a later call.
        return online;
    }
    internal static HidSharp.HidDevice? Find()
    {
        lock (Gate) return Candidates().FirstOrDefault(d => cache.TryGetValue(d.DevicePath, out var v) && v.Ok);
    }
    internal static void Active(string path) { lock (Gate) active = path; }
    internal static void Reject(string path) { lock (Gate) { cache[path] = (false, Now); if (active == path) active = null; } }
}

sealed class Hero68AirRxSession(IHpGt06Transport io, Func<double> now)
{
    int sync;
    public byte[] Exchange(List<byte[]> frames)
    {
        var assembly = new X98RxProtocol.ReplyAssembly();
        byte[]? reply = null;
        var buf = new byte[20];
        void Handle(int n)
        {
            var f = X98RxProtocol.Parse(buf, n);
            if (f is null || f.IsAck) return;
            var ack = X98RxProtocol.Ack(buf, n);
            if (ack is not null) io.Write(ack);
            reply = assembly.Add(f) ?? reply;
        }
        foreach (var p in frames)
        {
            bool acked = false;
            int key = X98RxProtocol.Key(p);
            // Each fragment is sent at most twice, each time waiting 150 ms for an ACK with this
            // fragment's key. Other frames arriving meanwhile are acknowledged and assembled.
            for (int attempt = 0; attempt < 2 && !acked; attempt++)
            {
                io.Write(p);
                double until = now() + 0.15;
                while (!acked && now() < until)
                {
                    int n; try { n = io.Read(buf, Math.Max(1, (int)Math.Ceiling((until - now()) * 1000))); }
                    catch (TimeoutException) { break; }
                    var f = X98RxProtocol.Parse(buf, n); if (f is null) continue;
                    if (f.IsAck) acked = HpGt06RxProtocol.Key(f.Total, f.Current, f.Sync) == key;
                    else Handle(n);
                }
            }
            if (!acked) throw new TimeoutException("HERO Air fragment ACK timeout");
        }
        // After every fragment is acknowledged, reading goes on for up to one second for the
        // reply.
        double replyUntil = now() + 1;
        while (reply is null && now() < replyUntil)
        {
            int n; try { n = io.Read(buf, Math.Max(1, (int)Math.Ceiling((replyUntil - now()) * 1000))); }
            catch (TimeoutException) { break; }
            Handle(n);
        }
        return reply ?? throw new TimeoutException("HERO Air business reply timeout");
    }
    public byte[]? Identity()
    {
        var p = Hero68AirRxProtocol.Query(1, ref sync);
        var r = Exchange(p);
        return HpGt06Protocol.Reply(r, r.Length, 1);
    }
    public bool Ready()
    {
        if (!Hero68AirRxProtocol.Ready(Exchange(Hero68AirRxProtocol.Query(9, ref sync))))
            throw new InvalidDataException("接收器已识别，但固件未返回主键律动能力，未接管灯光");
        if (!Hero68AirRxProtocol.DedicatedReady(Exchange(Hero68AirRxProtocol.Query(14, ref sync))))
            throw new InvalidDataException("接收器已识别，但固件未返回专用无线RGB能力，未接管灯光");
        return true;
    }
}

sealed class Hero68AirRxLink : IFrameLink, IFrameGapLink
{
    IHpGt06Transport? io;
    string? path, issue = Hero68AirRx.Hint;
    double lastSent = -1, retryAt, batAt = -1;
    Memory memory = new();
    bool prepared;
    volatile bool authorized;
    byte[]? previous;
    readonly HiResWait timer = new();
    double fullSpeedAt = double.NegativeInfinity;
    static double Now => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
    public bool TypingYieldUsesActivity => true;
    public bool Connected => io is not null && authorized;
    public bool SelfPaced => true;
    public int FrameMs => TypingYieldWindow.Active(Hero68AirRx.Board.Id) ? 84 : 34;
    public double MaxFrameGap => 1;
    public string OfflineNote => issue!;
    void PaceFrame()
    {
        if (TypingYieldWindow.Active(Hero68AirRx.Board.Id)) { timer.Ms(84); return; }
        // Outside typing yield, frames are spaced at least 1000/30 ms apart. While typing yields,
        // each frame waits a flat 84 ms.
        double wait = 1000.0 / 30 - (Now - fullSpeedAt) * 1000;
        if (wait > 0) timer.Ms(wait);
        fullSpeedAt = Now;
    }
    public bool BeforeRender(System.Threading.WaitHandle wake)
    {
        PaceFrame();
        prepared = true;
        return true;
    }
    void Log(string s) { KMLog.Write(s, $"[{Hero68AirRx.Tag}]"); }
    void Close()
    {
        authorized = false;
        try { io?.Dispose(); } catch { }
        io = null; Hero68AirRx.Active(null!); path = null; previous = null; memory = new();
        batAt = -1;
        BatteryTap.Shared.LinkClosed(Hero68AirRx.Board.Id);
    }
    void BatteryTick()
    {
        if (!BatteryGate.ReadsWhileStreaming || io is null) return;
        double t = Now;
        // The first read runs 5 seconds after streaming starts, then one every 60 seconds. Only
        // timeouts are handled here; other exceptions reach Send's handler and close the link.
        if (batAt < 0) { batAt = t - 60 + 5; return; }
        if (t - batAt < 60) return;
        batAt = t;
        int bytechSync = 0;
        var battery = BytechBatteryProto.Tunnel(ref bytechSync);
        if (!BytechBatteryProto.IsTunnelQuery(battery)) return;
        try
        {
            if (BytechBatteryProto.Any(new Hero68AirRxSession(io, () => Now).Exchange(battery)) is { } reading)
                BatteryTap.Shared.Note(Hero68AirRx.Board.Id, BatteryFamily.Bytech87, reading);
            else BatterySources.Say(Hero68AirRx.Board.Id, "推流中顺带读 0x87 回包对不上");
        }
        catch (TimeoutException) { BatterySources.Say(Hero68AirRx.Board.Id, "推流中顺带读 0x87 没回包"); }
    }
    public bool Send(byte[] rgb)
    {
        lock (Hero68AirRx.Gate)
        {
            if (rgb is not { Length: >= 312 }) return false;
            if (Hero68AirRx.WiredPresent()) { Close(); return false; }
            if (io is null && Now < retryAt) return false;
            try
            {
                if (!prepared) PaceFrame();
                prepared = false;
                if (io is null)
                {
                    // The retry delay is set before the handshake so a failed attempt is not
                    // repeated on the next frame.
                    retryAt = Now + 5;
                    var d = Hero68AirRx.Find();
                    if (d is null) return false;
                    if (!BatteryTap.Shared.LinkOpening(Hero68AirRx.Board.Id)) return false;
                    path = d.DevicePath; io = new HpGt06Transport(d, Hero68AirRx.Tag);
                    var session = new Hero68AirRxSession(io, () => Now);
                    if (!Hero68AirRxProtocol.Identity(session.Identity()))
                    { Hero68AirRx.Reject(path); throw new InvalidDataException("UUID不是 HERO68 Air，不发颜色"); }
                    if (!session.Ready())
                        throw new InvalidDataException("未读到主键律动或专用无线实时通道，不修改原厂配置");
                    authorized = true; issue = Hero68AirRx.Hint;
                    Hero68AirRx.Active(path);
                    Log("UUID和主键律动能力已核验，开始临时逐键颜色，灯箱/灯带保留原厂");
                }
                // An unchanged frame is skipped until 250 ms have passed since the last send.
                if (previous is not null && rgb.AsSpan().SequenceEqual(previous) && Now - lastSent < .25) return true;
                foreach (var p in Hero68AirRxProtocol.Colors(rgb, memory)) io.Write(p);
                previous = (byte[])rgb.Clone();
                lastSent = Now; BatteryTick();
                return true;
            }
            catch (Exception e)
            {
                Close(); issue = e.Message; retryAt = Now + 5; Log("发送中止，5秒后只读重新握手：" + e.Message);
                return false;
            }
        }
    }
    public void Release()
    {
        lock (Hero68AirRx.Gate) { Close(); prepared = false; retryAt = 0; lastSent = -1; }
    }
}
