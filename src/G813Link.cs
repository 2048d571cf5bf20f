using System.Text;
using HidSharp;
using HidSharp.Reports;

namespace DeviceBattery;

// Logitech G813/G915-family per-key RGB over HID++ 2.0 (feature 0x8081), wired or through a
// Lightspeed receiver (G515). HID++ replies come back on a vendor collection: a background reader
// thread owns all reads, and writes go through the same HidSharp stream.
internal sealed class G813Link : IFrameLink
{
    public static readonly HashSet<int> RxIndexOne = new()
    {
        0xc541,
        0xc545,
    };

    private static readonly object sessionsLock = new();
    private static readonly List<WeakReference<G813Link>> g515Sessions = new();
    private static readonly object receiverLock = new();
    private static DateTime receiverChecked = DateTime.MinValue;
    private static DateTime receiverMissUntil = DateTime.MinValue;
    private static bool receiverSeen;
    private static G813Link receiverProbe;
    private static string receiverMissKey;
    private static double receiverMissBackoff;
    private HidStream stream;
    private DateTime lastTry = DateTime.MinValue;
    private string receiverPath;
    private readonly bool g515;
    private readonly bool receiver;
    private byte pm, pk, ob, sw, identityFeature;
    private bool host, modeChanged, swChanged;
    private volatile bool slotLost;
    private byte batIdx, target = 0xff;
    private DateTime batAt = DateTime.MinValue;
    private DateTime lastG515Frame = DateTime.MinValue;
    private string g515Name = "";
    public static volatile string G515Name; // device name read from feature 0x0005 on the receiver slot
    public bool Connected => stream != null;

    // Incremented by the reader thread; sent - acked - errs is the number of reports still in flight.
    private int sent, acked, errs;

    private byte[] reply;
    private readonly AutoResetEvent ackEv = new(false);
    private readonly ManualResetEventSlim replyEv = new(false);
    private Thread reader;
    private readonly int pid;
    private readonly G813.Key[] layout;
    private readonly HashSet<byte> probe; // zones of JIS-only keys
    private HashSet<byte> allowed = new(); // zones the keyboard reports in its zone bitmap
    private byte[] prev = [];
    private double lastFull;
    private byte[] pending;
    private bool wantRelease;
    private Thread sender;
    private readonly object q = new();
    private readonly AutoResetEvent wake = new(false);
    private readonly AutoResetEvent released = new(false);

    public G813Link(int pid = G813.Pid, G813.Key[] layout = null, bool g515 = false, bool receiver = false)
    {
        this.g515 = g515;
        this.receiver = receiver;
        if (g515) lock (sessionsLock) g515Sessions.Add(new WeakReference<G813Link>(this));
        this.pid = pid; this.layout = layout ?? G813.Layout;
        probe = this.layout.Where(k => G813Jis.Only.Contains(k.Code)).Select(k => k.Zone).ToHashSet();
    }

    // Reads the zone bitmap (three 14-byte pages) and logs which JIS zones the keyboard reports.
    private void ReadZones()
    {
        var b = new List<byte>();
        for (var p = 0; p < 3; p++)
        {
            var r = Req(pk, 0, [0, 0, (byte)p]);
            // One bad page discards the whole bitmap. An empty bitmap leaves allowed empty, so no
            // JIS key is sent, and a G515 is dropped by EnsureOpen.
            if (r == null || r[2] != pk || r.Length < 20) { b.Clear(); break; }
            b.AddRange(r.Skip(6).Take(14));
        }
        // Bit i%8 of byte i/8 marks zone i, so a first byte of 0x05 reports zones 0 and 2. Three
        // 14-byte pages give 336 bits, capped at 256 because zones are bytes.
        var map = Enumerable.Range(0, Math.Min(256, b.Count * 8))
            .Where(i => (b[i / 8] >> i % 8 & 1) == 1).Select(i => (byte)i).ToHashSet();
        allowed = b.Count == 0 ? new HashSet<byte>()
            : (g515 ? layout.Select(k => k.Zone) : probe).Where(map.Contains).ToHashSet();
        var j = Feature(0x4540);
        var jr = j == 0 ? null : Req(j, 0);
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            var p = Path.Combine(dir, "lights.log");
            File.AppendAllText(p, $"[{DateTime.Now:MM-dd HH:mm:ss}] [g813] {pid:X4} JIS 键 zone {string.Join(" ", probe.OrderBy(z => z).Select(z => z.ToString("X2")))}" +
                $" → 键盘报了 {string.Join(" ", allowed.OrderBy(z => z).Select(z => z.ToString("X2")))}" +
                $"(zone 位图{(b.Count == 0 ? "没读到,JIS 键不发" : $"共 {map.Count} 个")});" +
                $"0x4540 配列码 {(jr != null && jr[2] == j ? jr[4].ToString("X2") : "无")}\n");
        }
        catch { }
    }

    private HidDevice FindDevice()
    {
        if (receiver) return ReceiverInterfaces().FirstOrDefault();
        return FindPid(pid);
    }

    private static HidDevice FindPid(int pid) => HidFind.Find(0x46d, pid, null, 20, null, null);

    // Hands every G515 session back, then switches the wired keyboard's onboard-mode feature
    // (0x8100) back to mode 1.
    public static void RestoreOnboard()
    {
        G813Link[] sessions;
        // Snapshot under the lock, then release outside it, because each Release can block for up
        // to 3 s.
        lock (sessionsLock) sessions = g515Sessions.Select(w => w.TryGetTarget(out var l) ? l : null).Where(l => l != null).ToArray();
        foreach (var l in sessions) l.Release();
        try
        {
            using var s = FindPid(G813.Pid)?.Open();
            if (s == null) return;
            s.ReadTimeout = 300; s.WriteTimeout = 300;
            // Asks the root feature for the index of 0x8100 and sets mode 1 with function 1, on
            // its own short-timeout stream.
            s.Write(Packet(0, 0, [0x81, 0x00]));
            var buf = new byte[20]; var deadline = DateTime.UtcNow.AddMilliseconds(400);
            byte n = 0;
            while (DateTime.UtcNow < deadline)
            {
                // A read error ends the wait, leaving n at 0, and no mode write follows.
                try { if (s.Read(buf) >= 5 && buf[0] == 0x11 && buf[2] == 0) { n = buf[4]; break; } } catch { break; }
            }
            if (n != 0) s.Write(Packet(n, 1, [0x01]));
        }
        catch { }
    }

    /// <summary>
    /// Long HID++ report of 20 bytes. Byte 3 holds the function in the high nibble and software id
    /// 0x0a in the low nibble, so function 6 becomes 0x6a. Payload beyond 16 bytes is cut off.
    /// </summary>
    private static byte[] Packet(byte idx, int fn, byte[] p, byte target = 0xff)
    {
        var b = new byte[20];
        b[0] = 0x11; b[1] = target; b[2] = idx; b[3] = (byte)(fn << 4 | 0x0a);
        Array.Copy(p, 0, b, 4, Math.Min(p.Length, 16)); return b;
    }

    private bool EnsureOpen(int receiverIndex = 0)
    {
        if (stream != null) return true;
        if (receiverIndex == 0 && (DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
        lastTry = DateTime.UtcNow;
        var interfaces = receiver ? ReceiverInterfaces().ToArray() : Array.Empty<HidDevice>();
        try
        {
            var dev = receiver ? interfaces.ElementAtOrDefault(receiverIndex) : FindDevice();
            stream = dev?.Open();
            receiverPath = receiver ? dev?.DevicePath : null;
        }
        catch { stream = null; }
        // If this receiver interface fails to open, try the next one. Recursive calls pass a
        // nonzero index, so they skip the one-second retry throttle.
        if (stream == null) return receiver && receiverIndex + 1 < interfaces.Length && EnsureOpen(receiverIndex + 1);
        stream.WriteTimeout = 200;
        stream.ReadTimeout = Timeout.Infinite;
        // For pids in RxIndexOne the device index is 1, otherwise 0xff. G515 targets are chosen by
        // IdentifyG515Slot instead.
        if (!g515) target = RxIndexOne.Contains(pid) ? (byte)1 : (byte)0xff;
        // The reader must run before any Req, because Req waits on replyEv, which only this thread
        // sets.
        var s = stream; reader = new Thread(() => ReadLoop(s)) { IsBackground = true, Name = "g813.read" }; reader.Start();
        slotLost = false;
        if (receiver && !IdentifyG515Slot()) { Drop(); return receiverIndex + 1 < interfaces.Length && EnsureOpen(receiverIndex + 1); }
        pk = Feature(0x8081);
        ob = Feature(0x8100);
        if (g515)
        {
            pm = Feature(0x8101); sw = Feature(0x8071); batIdx = Feature(0x1004); batAt = DateTime.MinValue;
        }
        // The 0xc33f keyboard also needs the onboard-mode feature so it can be handed back.
        if (pk == 0 || (ob == 0 && pid == G813.Pid)) { Drop(); return false; }
        if (g515 || probe.Count > 0) ReadZones();
        // A G515 needs at least one reported zone and some way to take over the lighting.
        if (g515 && (allowed.Count == 0 || (pm == 0 && ob == 0 && sw == 0))) { Drop(); return false; }
        host = false; prev = [];
        return true;
    }
    private void Drop()
    { try { stream?.Dispose(); } catch { } stream = null; receiverPath = null; host = false; target = 0xff; }

    private void ReadLoop(HidStream s)
    {
        var buf = new byte[64];
        while (true)
        {
            int n;
            try { n = s.Read(buf); }
            catch (TimeoutException) { continue; }
            catch { break; }
            if (n < 4 || (buf[0] != 0x11 && buf[0] != 0x10)) continue;
            // Once Drop or a reopen replaces the stream, this thread exits instead of feeding
            // stale replies into the new session.
            if (!ReferenceEquals(stream, s)) return; // this open session is closed
            var r = buf[..n].ToArray();
            if (g515 && r[1] != target) continue;
            // While hosting through the receiver, an unsolicited 0x41 short report on our slot
            // marks the slot as lost. Fire and SameG515Slot then refuse to talk to it.
            if (receiver && host && r[0] == 0x10 && r[2] == 0x41 && (r[3] & 0xf) != 0x0a)
                { slotLost = true; continue; }
            // Other G515 reports without software id 0x0a are dropped. The exception is 0xff/0x8f
            // error reports, which carry the function byte in position 4.
            if (g515 && (r[3] & 0xf) != 0x0a && ((r[2] != 0xff && r[2] != 0x8f) || r.Length < 5 || (r[4] & 0xf) != 0x0a))
                continue;
            reply = r; replyEv.Set();
            if (r[2] == 0xff) System.Threading.Interlocked.Increment(ref errs);
            else if (r[2] == pk) System.Threading.Interlocked.Increment(ref acked);
            ackEv.Set();
        }
    }

    private byte[] Req(byte idx, int fn, params byte[] p)
    {
        try
        {
            // Clear before writing so a reply left over from an earlier request is not taken as
            // this one's.
            replyEv.Reset(); reply = null;
            stream.Write(Packet(idx, fn, p, target));
            var deadline = DateTime.UtcNow.AddMilliseconds(300);
            while (DateTime.UtcNow < deadline)
                if (replyEv.Wait(50))
                {
                    var r = reply; replyEv.Reset();
                    if (g515)
                    {
                        if (Matches(r, target, idx, fn)) return r;
                        if (IsError(r, target, idx, fn)) return null;
                        continue;
                    }
                    // The wired path matches only the feature index or an 0xff error, not the
                    // function.
                    if (r != null && r.Length >= 5 && (r[2] == idx || r[2] == 0xff)) return r;
                }
        }
        catch { Drop(); }
        return null;
    }
    /// <summary>
    /// Root feature lookup, with the id sent big-endian (0x8081 goes as 0x80,0x81). A result of 0
    /// means absent, a timeout or an error reply.
    /// </summary>
    private byte Feature(ushort id) { var r = Req(0, 0, (byte)(id >> 8), (byte)(id & 0xff)); return r == null || r[2] != 0 ? (byte)0 : r[4]; }

    // The G515 path waits for each reply. The wired path keeps up to 16 unacknowledged reports in
    // flight, waiting at most 30 ms for acknowledgements before treating the missing ones as lost.
    private bool Fire(int fn, byte[] p)
    {
        if (g515)
        {
            if (receiver && slotLost) return false;
            if (Req(pk, fn, p) != null) return true;
            prev = []; return false; // lost frame: the next pass resends the full frame
        }
        var deadline = DateTime.UtcNow.AddMilliseconds(30);
        // At most 16 reports are in flight on the wired path.
        while (sent - Volatile.Read(ref acked) - Volatile.Read(ref errs) >= 16 && DateTime.UtcNow < deadline)
            ackEv.WaitOne(5);
        // After 30 ms the missing acknowledgements are written off so the window reopens. For
        // example, sent 20, acked 3 and errs 1 leaves 16 in flight, so acked becomes 19 and none
        // are in flight.
        if (sent - acked - errs >= 16) acked = sent - errs;
        try { stream.Write(Packet(pk, fn, p, target)); sent++; return true; } catch { Drop(); return false; }
    }
    public bool Send(byte[] rgb)
    {
        // Frames are handed to a dedicated sender thread; only the newest pending frame is kept.
        if (sender == null) { sender = new Thread(SenderLoop) { IsBackground = true, Name = "g813.send", Priority = ThreadPriority.AboveNormal }; sender.Start(); }
        // An unsent older frame is replaced, not queued.
        lock (q) pending = rgb;
        wake.Set();
        return true;
    }
    // Hands the keyboard back to its onboard lighting on the sender thread and waits for it.
    public void Release()
    {
        if (sender == null) return;
        // Release discards any pending frame. Release returns after the timeout whether or not the
        // sender finished.
        lock (q) { wantRelease = true; pending = null; }
        wake.Set();
        released.WaitOne(g515 ? 3000 : 500);
    }

    private void SenderLoop()
    {
        while (true)
        {
            // The one-second timeout only wakes the loop; with nothing pending it does no work.
            wake.WaitOne(1000);
            GameEco.Apply(ThreadPriority.AboveNormal);
            byte[] rgb; bool release;
            lock (q) { rgb = pending; release = wantRelease; pending = null; wantRelease = false; }
            try
            {
                if (release) { DoRelease(); released.Set(); continue; }
                if (rgb != null) Push(rgb);
            }
            catch (Exception e) { if (release) released.Set(); CrashGuard.Report("G813 发送线程出错(接着跑)", e, false); Thread.Sleep(200); }
        }
    }

    private void DoRelease()
    {
        // A G515 session is always closed on release; a wired one stays open.
        if (g515) { ReleaseG515(); Drop(); return; }
        if (!host || stream == null) return;
        if (ob != 0) Req(ob, 1, [0x01]);
        host = false; prev = [];
    }

    internal static bool Matches(byte[] r, byte target, byte idx, int fn) =>
        r != null && r.Length >= 5 && (r[0] == 0x10 || r[0] == 0x11) && r[1] == target && r[2] == idx && r[3] == (fn << 4 | 0x0a);

    internal static bool IsError(byte[] r, byte target, byte idx, int fn) =>
        r != null && r.Length >= 6 && r[1] == target && (r[2] == 0xff || r[2] == 0x8f) && r[3] == idx && r[4] == (fn << 4 | 0x0a);

    /// <summary>
    /// Only vendor-page 0xff00 interfaces with 20-byte report 0x11 both in and out are used.
    /// </summary>
    private static IEnumerable<HidDevice> ReceiverInterfaces() => DeviceList.Local.GetHidDevices(0x46d)
        .Where(d => d.ProductID is >= 0xc500 and < 0xc600)
        .Where(d =>
        {
            try
            {
                var rd = d.GetReportDescriptor();
                return rd.DeviceItems.Any(i => i.Usages.GetAllValues().Any(u => u >> 16 == 0xff00))
                    && rd.OutputReports.Any(r => r.ReportID == 0x11 && r.Length == 20)
                    && rd.InputReports.Any(r => r.ReportID == 0x11 && r.Length == 20);
            }
            catch { return false; }
        });

    public static string G515ReceiverInputProduct(string sourcePath)
    {
        var container = SpeedNova8KContainer.Read(RawInputProduct.Normalize(sourcePath));
        if (container == Guid.Empty) return null;
        string[] owned;
        lock (sessionsLock) owned = g515Sessions
            .Select(w => w.TryGetTarget(out var l) ? l : null)
            .Where(l => l != null && l.receiver && l.host && l.stream != null && l.receiverPath != null)
            .Select(l => l.receiverPath).ToArray();
        // A name is returned only when a hosting receiver session shares the source's container.
        return owned.Any(p => KeyInputSource.SameContainer(container, SpeedNova8KContainer.Read(p)))
            ? "G515 LIGHTSPEED TKL" : null;
    }

    private static string ReceiverPathKey()
    {
        // The sorted path list changes whenever a receiver is added or removed.
        try { return string.Join("|", DeviceList.Local.GetHidDevices(0x46d)
            .Where(d => d.ProductID is >= 0xc500 and < 0xc600).Select(d => d.DevicePath).OrderBy(x => x, StringComparer.OrdinalIgnoreCase)); }
        catch { return null; }
    }

    // Cached for 10 s. A receiver set that fails identification is backed off for 60 s,
    // doubling up to 300 s while the same set of receivers stays plugged in.
    public static bool G515ReceiverPresent()
    {
        // A live session that owns the receiver already answers the question without reopening it.
        lock (receiverLock)
        {
            // Lock order is receiverLock, then sessionsLock.
            lock (sessionsLock) if (g515Sessions.Any(w => w.TryGetTarget(out var l) && l.receiver && l.host && l.stream != null && !l.slotLost)) return true;
            if ((DateTime.UtcNow - receiverChecked).TotalSeconds < 10) return receiverSeen;
            receiverChecked = DateTime.UtcNow;
            var key = ReceiverPathKey();
            // An empty key means no receiver is plugged in, so the backoff is cleared.
            if (key == "") { receiverSeen = false; receiverMissKey = null; receiverMissBackoff = 0; return false; }
            if (key != null && key == receiverMissKey && DateTime.UtcNow < receiverMissUntil)
                { receiverSeen = false; return false; }
            var p = receiverProbe ??= new G813Link(0xc547, G915.G515Layout, g515: true, receiver: true);
            receiverSeen = p.EnsureOpen(0);
            // The probe only answers presence; it never keeps the receiver open.
            p.Drop();
            // A failed enumeration (null key) never starts a backoff.
            if (receiverSeen || key == null) { receiverMissKey = null; receiverMissBackoff = 0; }
            else
            {
                // Repeated misses on the same receiver set back off for 60, 120, 240, then 300 s.
                // A different set starts again at 60.
                receiverMissBackoff = key == receiverMissKey
                    ? Math.Min(300, Math.Max(60, receiverMissBackoff * 2)) : 60;
                receiverMissKey = key;
                receiverMissUntil = DateTime.UtcNow.AddSeconds(receiverMissBackoff);
            }
            return receiverSeen;
        }
    }

    /// <summary>
    /// Flag bits 0 and 1 of byte 10 each put two optional bytes ahead of the WPID, and bit 2 must
    /// be set. With flags 0x04 the WPID is bytes 11-12; with 0x07 it is bytes 15-16, which is why
    /// 17 bytes are required.
    /// </summary>
    internal static bool HasG515Wpid(byte[] r) => r != null && r.Length >= 17 && (r[10] & 0x4) != 0 &&
        r[11 + ((r[10] & 1) != 0 ? 2 : 0) + ((r[10] & 2) != 0 ? 2 : 0)] == 0x40 &&
        r[12 + ((r[10] & 1) != 0 ? 2 : 0) + ((r[10] & 2) != 0 ? 2 : 0)] == 0xB4;

    // Walks receiver slots 1-6; a slot counts only if its WPID matches and its name contains G515.
    private bool IdentifyG515Slot()
    {
        for (byte s = 1; s <= 6; s++)
        {
            // Set before the lookups so every request goes to slot s.
            target = s;
            var w = Feature(0x0003); if (w == 0 || !HasG515Wpid(Req(w, 0))) continue;
            var i = Feature(0x0005); var ir = i == 0 ? null : Req(i, 0);
            // Name length must be between 1 and 0x40 bytes.
            if (ir is null || ir.Length < 5 || ir[4] == 0 || ir[4] > 0x40) continue;
            var bytes = new List<byte>();
            while (bytes.Count < ir[4])
            {
                // Function 1 takes an offset and returns up to 16 bytes from byte 4. A 20-byte
                // name needs offsets 0 and 16.
                var q = Req(i, 1, (byte)bytes.Count);
                if (q is null || q.Length < 20) break;
                bytes.AddRange(q.Skip(4).Take(Math.Min(16, ir[4] - bytes.Count)));
            }
            var name = Encoding.UTF8.GetString([.. bytes]); var up = name.ToUpperInvariant();
            // A partially read name is rejected, and so are names containing RAPID.
            if (bytes.Count == ir[4] && up.Contains("G515") && !up.Contains("RAPID"))
            {
                identityFeature = w; g515Name = name.TrimEnd('\0', ' '); G515Name = g515Name;
                return true;
            }
        }
        // With no matching slot, return to the broadcast index.
        target = 0xff; return false;
    }
    /// <summary>
    /// A wired G515 (not through the receiver) always passes.
    /// </summary>
    private bool SameG515Slot() => !receiver || (!slotLost && identityFeature != 0 && HasG515Wpid(Req(identityFeature, 0)));

    private void ReleaseG515()
    {
        if (stream == null || !SameG515Slot()) return;
        // Each flag clears only on an acknowledged restore. Whatever is still set afterwards is
        // reported.
        if (swChanged && Req(sw, 5, 1, 0, 0) != null) swChanged = false;
        if (modeChanged && (pm != 0 ? Req(pm, 6, 3) : Req(ob, 1, 1)) != null) modeChanged = false;
        host = false; prev = [];
        if (swChanged || modeChanged) CrashGuard.Report("G515 恢复未收到完整 ACK", new IOException("G515 release ACK missing"), false);
    }

    private bool PushG515(byte[] rgb)
    {
        bool Failed()
        {
            prev = [];
            ReleaseG515();
            Drop();
            return false;
        }
        // A frame shorter than the layout is ignored and the session is left as it is.
        if (rgb.Length < layout.Length * 3) return false;
        // Through the receiver, at most one frame every 200 ms.
        if (receiver)
        {
            // For example, a frame sent 50 ms ago means sleeping 150 ms.
            var wait = 200 - (DateTime.UtcNow - lastG515Frame).TotalMilliseconds;
            if (wait > 0) Thread.Sleep((int)wait);
        }
        // Stamped even when the frame later fails, so retries through the receiver stay at least
        // 200 ms apart.
        lastG515Frame = DateTime.UtcNow;
        if (!SameG515Slot()) { Drop(); return false; }
        if (!host)
        {
            // Flags are set before each request, so a partly completed takeover is still undone by
            // ReleaseG515.
            modeChanged = swChanged = false;
            if (pm != 0) { modeChanged = true; if (Req(pm, 6, 5) == null) return Failed(); }
            else if (ob != 0) { modeChanged = true; if (Req(ob, 1, 2) == null) return Failed(); }
            if (sw != 0) { swChanged = true; if (Req(sw, 5, 1, 3, 4) == null) return Failed(); }
            host = true; prev = [];
        }
        // The G515 path resends on any exact difference, with no threshold, and fully after a size
        // change or once more than a second has passed.
        bool full = prev.Length != rgb.Length || Now.Seconds - lastFull > 1;
        var same = new Dictionary<int, List<byte>>();
        var solo = new List<byte[]>();
        for (int i = 0; i < layout.Length; i++)
        {
            // Zones the keyboard did not report are never sent.
            if (!allowed.Contains(layout[i].Zone)) continue;
            int o = i * 3;
            if (!full && rgb.AsSpan(o, 3).SequenceEqual(prev.AsSpan(o, 3))) continue;
            if (probe.Contains(layout[i].Zone)) solo.Add([layout[i].Zone, rgb[o], rgb[o + 1], rgb[o + 2]]);
            else
            {
                // Colour key packs red in the highest byte.
                var c = rgb[o] << 16 | rgb[o + 1] << 8 | rgb[o + 2];
                if (!same.TryGetValue(c, out var zs)) same[c] = zs = [];
                zs.Add(layout[i].Zone);
            }
        }
        foreach (var s in solo) if (!Fire(1, s)) return Failed();
        var colours = new List<byte>();
        foreach (var (c, zs) in same.OrderBy(g => g.Key))
        {
            var a = (byte)(c >> 16); var b = (byte)(c >> 8); var d = (byte)c;
            var id = zs.OrderBy(z => z).ToArray();
            // Consecutive zones go as one function-5 range, and a lone zone goes through function
            // 6. Zones 3,4,5,9 send [3,5,colour] and then [colour,9].
            if (pid == 0xc358)
            {
                for (int i = 0; i < id.Length;)
                {
                    int e = i; while (e + 1 < id.Length && id[e + 1] == id[e] + 1) e++;
                    if (!(e > i ? Fire(5, [id[i], id[e], a, b, d]) : Fire(6, [a, b, d, id[i]]))) return Failed();
                    i = e + 1;
                }
            }
            else if (id.Length >= 4)
            {
                // Three colour bytes plus up to 13 zones fill the 16-byte payload, so 30 zones
                // take packets of 13, 13 and 4.
                for (int i = 0; i < id.Length; i += 13)
                    if (!Fire(6, [a, b, d, .. id.Skip(i).Take(13)])) return Failed();
            }
            else foreach (var z in id) colours.AddRange([z, a, b, d]);
        }
        for (int i = 0; i < colours.Count; i += 16)
            if (!Fire(1, colours.Skip(i).Take(16).ToArray())) return Failed();
        // Commit only when something was sent.
        if ((same.Count > 0 || solo.Count > 0) && !Fire(7, [])) return Failed();
        // prev is replaced only after every packet of the frame was acknowledged.
        prev = (byte[])rgb.Clone(); if (full) lastFull = Now.Seconds;
        G515Battery();
        return true;
    }

    private void G515Battery()
    {
        if (!BatteryGate.ReadsWhileStreaming || batIdx == 0 || (DateTime.UtcNow - batAt).TotalSeconds < 60) return;
        batAt = DateTime.UtcNow;
        var q = Req(batIdx, 1);
        // Percentages above 100 are ignored, and status 1 or 2 counts as charging.
        if (q is null || q.Length < 7 || q[2] != batIdx || q[4] > 100) return;
        var pct = q[4];
        var charging = q[6] is 1 or 2;
        BatteryTap.Shared.Note("logi-g515", BatteryFamily.G515Link, new BatteryValue(pct, charging), g515Name.Length > 0 ? g515Name : G515Name ?? "G515");
    }

    public static bool OwnsReceiver(string devicePath)
    {
        // Receiver paths are compared case-insensitively.
        lock (sessionsLock) return g515Sessions.Any(w =>
            w.TryGetTarget(out var l) && l.receiver && l.stream != null &&
            string.Equals(l.receiverPath, devicePath, StringComparison.OrdinalIgnoreCase));
    }

    private void Push(byte[] rgb)
    {
        if (!EnsureOpen()) return;
        if (g515) { PushG515(rgb); return; }
        if (!host)
        {
            if (ob != 0 && Req(ob, 1, [0x02]) == null) { Drop(); return; }
            // Counters restart on each takeover.
            host = true; prev = []; sent = acked = errs = 0;
        }
        double t = Now.Seconds;
        // Full refresh at most once a second; otherwise only keys that moved by 6 or more in a channel.
        bool full = prev.Length != rgb.Length || t - lastFull > 1;
        if (full) lastFull = t;
        // A fresh zeroed prev is harmless because this pass is full and sends every key.
        if (prev.Length != rgb.Length) prev = new byte[rgb.Length];
        // Group by colour so one packet can set many keys.
        var same = new Dictionary<int, List<byte>>();
        var solo = new List<byte[]>(); // JIS-only keys: own packet each
        for (int i = 0; i < layout.Length && (i + 1) * 3 <= rgb.Length; i++)
        {
            int o = i * 3;
            // The largest per-channel change decides. From (10,10,10), a frame of (14,10,16) gives
            // 6 and is sent, while (15,10,10) gives 5 and is skipped. A skipped key keeps its old
            // prev, so slow drift is sent once it reaches 6.
            int d = Math.Max(Math.Abs(rgb[o] - prev[o]), Math.Max(Math.Abs(rgb[o + 1] - prev[o + 1]), Math.Abs(rgb[o + 2] - prev[o + 2])));
            if (!full && d < 6) continue;
            // prev is updated before the packets go out. If a Fire fails, these keys wait for the
            // next full pass, about a second later.
            prev[o] = rgb[o]; prev[o + 1] = rgb[o + 1]; prev[o + 2] = rgb[o + 2];
            // JIS zones outside allowed are skipped here, but their prev is still updated.
            if (probe.Contains(layout[i].Zone))
            { if (allowed.Contains(layout[i].Zone)) solo.Add([layout[i].Zone, rgb[o], rgb[o + 1], rgb[o + 2]]); }
            else
            {
                var c = rgb[o] << 16 | rgb[o + 1] << 8 | rgb[o + 2];
                if (!same.TryGetValue(c, out var zs)) same[c] = zs = [];
                zs.Add(layout[i].Zone);
            }
        }
        foreach (var s in solo) if (!Fire(1, s)) return;
        // A frame with only JIS changes still needs the commit.
        if (same.Count == 0) { if (solo.Count > 0) Fire(7, []); return; }
        var singles = new List<byte>();
        foreach (var (c, zs) in same)
        {
            byte a = (byte)(c >> 16), b = (byte)(c >> 8), d = (byte)c;
            if (zs.Count >= 4)
            {
                for (int i = 0; i < zs.Count; i += 13)
                    if (!Fire(6, [a, b, d, ..zs.Skip(i).Take(13)])) return;
            }
            else foreach (var z in zs) singles.AddRange([z, a, b, d]);
        }
        for (int i = 0; i < singles.Count; i += 16)
            if (!Fire(1, singles.Skip(i).Take(16).ToArray())) return;
        Fire(7, []); // commit the frame
    }
}
