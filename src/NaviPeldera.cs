using System;
using System.Collections.Generic;
using System.Linq;
using HidSharp;
using HidSharp.Reports;
namespace DeviceBattery
{
    internal static class NaviPeldera
    {
        /// <summary>
        /// Key layout is loaded once when the type initialises; Board.Keys and every session's slot
        /// list come from it.
        /// </summary>
        public static readonly (KeySlot[] keys, int leds, (int r, int c)[] geo) Map = UnitMap.Load("navi_peldera_map.json");
        private static readonly object discovery = new();
        /// <summary>
        /// Identification results keyed by device path, case-insensitive. A success stays cached
        /// until the path disappears; a failure expires after 15 seconds so the keyboard gets
        /// probed again.
        /// </summary>
        private static readonly Dictionary<string, (bool port, DateTime until)> identities = new(StringComparer.OrdinalIgnoreCase);
        public static Board Board = new()
        {
            Id = "matrix-navi-rgb-nvrg",
            Title = "Matrix Navi70 / Navi RGB · 实验版",
            P = "lights.matrix-navi-rgb-nvrg.",
            DeviceTag = "VID_4D58&PID_0602",
            Keys = Map.keys,
            Leds = 80,
            MakeLink = () => new NaviPelderaLink(),
            Present = Present,
            InputProduct = Named,
            FeedbackDevice = Find
        };
        public static bool Named(string? name) => name == "Navi RGB";
        /// <summary>
        /// Only the vendor collection qualifies: 33-byte reports are report ID 0 plus the 32-byte
        /// payload that Io assumes.
        /// </summary>
        private static bool IsPort(HidDevice d)
        {
            if (!Named(d.GetProductName()) || d.GetMaxInputReportLength() != 33 || d.GetMaxOutputReportLength() != 33) return false;
            var descriptor = d.GetReportDescriptor();
            bool vendor = descriptor.DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xff600061u));
            return vendor && descriptor.InputReports.Any(r => r.ReportID == 0) && descriptor.OutputReports.Any(r => r.ReportID == 0);
        }
        public static HidDevice? Find()
        {
            // Once the fault gate trips, discovery reports nothing, so Present turns false and no
            // link can reopen the keyboard.
            if (NaviPelderaFaultGate.Shared.Blocked) return null;
            lock (discovery)
            {
                var devices = DeviceList.Local.GetHidDevices(0x4d58, null).Where(d => d.ProductID == 0x0602 || d.ProductID == 0xf9fd).ToArray();
                // Forget paths that are no longer enumerated, so a replugged keyboard is
                // identified afresh.
                foreach (var stale in identities.Keys.Where(p => !devices.Any(d => string.Equals(d.DevicePath, p, StringComparison.OrdinalIgnoreCase))).ToArray()) identities.Remove(stale);
                foreach (var d in devices)
                {
                    // A device that throws while being probed is skipped rather than ending the
                    // search.
                    try
                    {
                        if (!IsPort(d)) continue;
                        var key = d.DevicePath;
                        if (!identities.TryGetValue(key, out var cached) || cached.until <= DateTime.UtcNow)
                        {
                            // Identify opens the device, so it runs under the discovery lock and
                            // at most once per path until a failed result expires.
                            bool ok = NaviPelderaLink.Identify(d);
                            identities[key] = (ok, ok ? DateTime.MaxValue : DateTime.UtcNow.AddSeconds(15));
                        }
                        if (identities[key].port) return d;
                    }
                    catch { }
                }
            }
            return null;
        }
        public static bool Present() => Find() != null;
    }
    internal sealed class NaviPelderaLink : IFrameLink
    {
        private readonly object gate = new();
        private HidStream? stream;
        private NaviPelderaSession? session;
        private bool blocked, operating, releasePending, ownsLease;
        private DateTime lastTry = DateTime.MinValue;
        public bool Connected { get; private set; }
        public int FrameMs => 33;
        public string OfflineNote => blocked || NaviPelderaFaultGate.Shared.Blocked ? "灯光恢复未确认，请将键盘断电重连并重启 Peldera；已停止自动接管" : "仅支持 Matrix Navi RGB 的 NVRG v1 实验固件；有线连接并退出 Vial；尚未实机验证";
        private static void Log(string s) => TicktypeEvo75.Log($"[navi-peldera] {s}");
        /// <summary>
        /// Prepends report ID 0 to the 32-byte request; the reply is the payload without its report
        /// ID.
        /// </summary>
        private byte[] Io(byte[] q, bool reply)
        {
            if (stream is null || q.Length != 32) throw new InvalidOperationException("NVRG transport");
            var req = new byte[33]; Array.Copy(q, 0, req, 1, 32); stream.Write(req);
            if (!reply) return null!;
            var report = new byte[33];
            if (stream.Read(report) != 33 || report[0] != 0) throw new InvalidOperationException("Unexpected NVRG report size/ID");
            return report[1..];
        }
        /// <summary>
        /// A session that still holds a snapshot never confirmed its restore, so closing it trips
        /// the shared gate and blocks this link. The lease is handed back on every path.
        /// </summary>
        private void Close() { if (session?.Saved is not null) { blocked = true; NaviPelderaFaultGate.Shared.Trip(); } Connected = false; session = null; try { stream?.Dispose(); } catch { } stream = null; if (ownsLease) { ownsLease = false; NaviPelderaFaultGate.Shared.Relinquish(); } }
        /// <summary>
        /// Probe on a throwaway link: no lease is taken and no snapshot is made, so Close cannot
        /// trip the gate here.
        /// </summary>
        public static bool Identify(HidDevice device)
        {
            var link = new NaviPelderaLink();
            try { link.Attach(device).Capabilities(); return true; }
            catch { return false; }
            finally { link.Close(); }
        }
        private NaviPelderaSession Attach(HidDevice device)
        {
            // A 1 ms timeout drains up to 64 queued input reports so stale ones are not read as
            // replies; real exchanges then get 300 ms.
            stream = device.Open(); stream.WriteTimeout = 300; stream.ReadTimeout = 1;
            var drain = new byte[33]; for (int i = 0; i < 64; i++) { try { if (stream.Read(drain) <= 0) break; } catch (TimeoutException) { break; } }
            stream.ReadTimeout = 300;
            return new NaviPelderaSession(NaviPeldera.Map.keys.Select(k => k.Slot).ToArray(), Io);
        }
        private void Open()
        {
            // The lease is held before the device is touched, and ownsLease makes Close return it
            // even if the steps below throw.
            if (!NaviPelderaFaultGate.Shared.Acquire()) throw new InvalidOperationException("NVRG session already owned or faulted");
            ownsLease = true;
            var device = NaviPeldera.Find() ?? throw new InvalidOperationException("Matrix Navi RGB NVRG v1 wired interface not found");
            session = Attach(device);
            // Begin checks the device and snapshots the original lighting; Connected is set only
            // after it succeeds.
            session.Begin();
            Connected = true;
            Log("NVRG v1 握手及两次完整快照通过；本版本未实机验证");
        }
        public bool Send(byte[] input)
        {
            // A frame is 80 LEDs × 3 bytes = 240; longer input is cut to that, while shorter or
            // null input is refused.
            if (input is { Length: > 240 }) input = input[..240];
            lock (gate)
            {
                // operating stops reentry on the same thread, which the reentrant lock would let
                // through.
                if (operating || blocked || NaviPelderaFaultGate.Shared.Blocked || input is null || input.Length != 240) return false;
                operating = true;
                try
                {
                    if (session is null)
                    {
                        // Reconnects are throttled to one attempt per 3 seconds; frames in between
                        // are dropped.
                        if ((DateTime.UtcNow - lastTry).TotalSeconds < 3) return false;
                        lastTry = DateTime.UtcNow;
                        Open();
                    }
                    session!.Send(input);
                    return true;
                }
                catch (Exception e)
                {
                    Log("停止推流：" + e.Message + "；未确认恢复时请重新上电");
                    // Best-effort restore; if it did not confirm, Saved stays set and the link
                    // locks itself out.
                    try { session?.Restore(); } catch { }
                    blocked = session?.Saved is not null;
                    if (blocked) NaviPelderaFaultGate.Shared.Trip();
                    Close();
                    return false;
                }
                finally
                {
                    operating = false;
                    // A Release that arrived during the send runs now, still under the lock.
                    if (releasePending) { releasePending = false; Release(); }
                }
            }
        }
        public void Release()
        {
            lock (gate)
            {
                // Deferred while another operation is running on this thread; Send's finally
                // performs it.
                if (operating) { releasePending = true; return; }
                operating = true;
                try
                {
                    // A failed restore leaves the lighting unknown, so the gate trips before
                    // Close.
                    try { session?.Restore(); }
                    catch (Exception e) { blocked = true; NaviPelderaFaultGate.Shared.Trip(); Log("原灯光恢复未确认：" + e.Message + "；请将键盘断电重连并重启 Peldera，未发送 SAVE 或升级命令"); }
                    Close();
                }
                finally { operating = false; releasePending = false; }
            }
        }
    }

    /// <summary>
    /// Saved stays non-null until a restore has been read back and matched. Uncertain marks a write
    /// whose reply was never validated.
    /// </summary>
    internal sealed class NaviPelderaSession
    {
        public delegate byte[] Exchange(byte[] q, bool reply);
        public sealed record Snapshot(byte Mode, byte[] Hsv);
        private readonly Exchange io;
        private readonly int[] slots;
        private readonly object gate = new();
        private bool operating;
        private byte[] mapping = Array.Empty<byte>();
        public Snapshot? Saved { get; private set; }
        public bool Active { get; private set; }
        public bool Uncertain { get; private set; }

        public NaviPelderaSession(int[] slots, Exchange io) { this.slots = (int[])slots.Clone(); this.io = io; }
        /// <summary>
        /// Operations run one at a time and may not nest; a nested call throws instead of
        /// interleaving packets.
        /// </summary>
        private T Operation<T>(Func<T> f)
        {
            lock (gate)
            {
                if (operating) throw new InvalidOperationException("NVRG reentry");
                operating = true;
                try { return f(); }
                finally { operating = false; }
            }
        }
        private static void Require(bool ok) { if (!ok) throw new InvalidOperationException("NVRG state/reply validation failed"); }
        /// <summary>
        /// Request layout: fd f0, op, start, count, three zero bytes, then up to 24 data bytes at
        /// offset 8.
        /// </summary>
        public static byte[] Packet(byte op, int start = 0, int count = 0, byte[]? data = null)
        {
            data ??= Array.Empty<byte>();
            Require(start is >= 0 and <= 255 && count is >= 0 and <= 255 && data.Length <= 24);
            var p = new byte[32]; p[0] = 0xfd; p[1] = 0xf0; p[2] = op; p[3] = (byte)start; p[4] = (byte)count; data.CopyTo(p, 8); return p;
        }
        private byte[] Call(byte[] q)
        {
            // A reply must echo the header and the op, with 0xaa in byte 2.
            var r = io(q, true); Require(r is { Length: 32 } && r[0] == 0xfd && r[1] == 0xf0 && r[2] == 0xaa && r[3] == q[2]); return r;
        }
        private byte[] Caps()
        {
            var r = Call(Packet(0));
            // Signature bytes must match exactly and the tail must be zero; byte 13 is kept as the
            // current mode.
            Require(r[4..13].SequenceEqual(new byte[] { (byte)'N', (byte)'V', (byte)'R', (byte)'G', 1, 0x51, 6, 5, 16 }) && (r[13] >> 2) <= 45 && r[14..].All(x => x == 0));
            return r;
        }
        public byte[] Capabilities() => Operation(Caps);
        /// <summary>
        /// Each reply must echo start and count and be zero past its payload. Read(1, 81, 6, 4)
        /// takes 14 requests, the last for 3 entries, giving 324 bytes.
        /// </summary>
        private byte[] Read(byte op, int total, int chunk, int stride)
        {
            var list = new List<byte>();
            for (int b = 0; b < total; b += chunk)
            {
                int n = Math.Min(chunk, total - b);
                var r = Call(Packet(op, b, n));
                Require(r[4] == b && r[5] == n && r[6] == 0 && r[7] == 0 && r[(8 + n * stride)..].All(x => x == 0));
                list.AddRange(r[8..(8 + n * stride)]);
            }
            return list.ToArray();
        }
        private Snapshot Take()
        {
            // The mode is read before and after the table and must not change, so the snapshot
            // cannot span a mode switch.
            var c = Caps(); var hsv = Read(1, 81, 6, 4); Require(Caps()[13] == c[13]); return new Snapshot(c[13], hsv);
        }
        private static bool Same(Snapshot a, Snapshot b) => a.Mode == b.Mode && a.Hsv.SequenceEqual(b.Hsv);
        private void Write(byte[] hsv)
        {
            // 81 entries × 4 bytes, sent 6 entries (24 bytes, the data limit) per packet.
            Require(hsv.Length == 324);
            for (int start = 0; start < 81; start += 6)
            {
                // Uncertain is raised before each chunk and cleared only after its reply
                // validates; a throw leaves it set.
                int n = Math.Min(6, 81 - start); Uncertain = true;
                var r = Call(Packet(2, start, n, hsv[(start * 4)..((start + n) * 4)]));
                Require(r[4] == start && r[5] == n && r[6..].All(x => x == 0)); Uncertain = false;
            }
        }
        private void Mode(byte value) { Uncertain = true; var r = Call(Packet(3, value)); Require(r[4] == value && r[5..].All(x => x == 0)); Uncertain = false; }
        public void Begin() => Operation(() =>
        {
            // Slots must be distinct key indices below 80, and Begin runs only once per session.
            Require(Saved is null && !Uncertain && slots.Length > 0 && slots.Distinct().Count() == slots.Length && slots.All(x => x is >= 0 and < 80));
            Caps();
            var a = Read(4, 80, 24, 1); var b = Read(4, 80, 24, 1);
            // The mapping must read the same twice, and each slot must map to its own entry below
            // 81.
            Require(a.SequenceEqual(b) && a.All(x => x < 81 || x == 0xff) && slots.All(x => a[x] < 81) && slots.Select(x => a[x]).Distinct().Count() == slots.Length);
            mapping = a;
            // Two consecutive snapshots must be identical before one is kept as the original.
            var first = Take(); Require(Same(first, Take()));
            Saved = first;
            // All-zero RGB blanks every mapped key (H=S=V=0) before mode 181. On failure the
            // original is written back only if no write is unconfirmed.
            try { Write(Colors(new byte[240])); Mode(181); Active = true; }
            catch { if (!Uncertain) { try { RestoreState(); } catch { } } throw; }
            return true;
        });
        /// <summary>
        /// Converts RGB to byte-scaled HSV over a copy of the saved table, so unmapped entries keep
        /// their original values. (255,0,255): h = -1/6 + 1 = 5/6 → 213, S = 255, V = 255.
        /// </summary>
        private byte[] Colors(byte[] rgb)
        {
            var output = (byte[])Saved!.Hsv.Clone();
            foreach (var slot in slots)
            {
                double r = rgb[slot * 3] / 255.0, g = rgb[slot * 3 + 1] / 255.0, b = rgb[slot * 3 + 2] / 255.0;
                double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), d = max - min, h = 0;
                if (d > 0)
                {
                    h = max == r ? ((g - b) / d) : max == g ? ((b - r) / d + 2) : ((r - g) / d + 4);
                    h /= 6; if (h < 0) h++;
                }
                // Begin checked mapping[slot] < 81, so p + 3 stays inside the 324 bytes.
                int p = mapping[slot] * 4;
                output[p] = (byte)Math.Min(255, Math.Floor(h * 255 + .5));
                output[p + 1] = (byte)Math.Min(255, Math.Floor((max == 0 ? 0 : d / max) * 255 + .5));
                output[p + 2] = (byte)Math.Min(255, Math.Floor(max * 255 + .5));
                output[p + 3] = 1;
            }
            return output;
        }
        public void Send(byte[] rgb) => Operation(() => { Require(Active && !Uncertain && rgb?.Length == 240); Write(Colors(rgb!)); return true; });
        public void Restore() => Operation(() => { RestoreState(); return true; });
        private void RestoreState()
        {
            // Cleared first so no frame follows a restore attempt, even one that fails.
            Active = false;
            if (Saved is null) return;
            Require(!Uncertain);
            var s = Saved; Write(s.Hsv); Mode(s.Mode);
            // The result is read back; a mismatch marks it uncertain and keeps Saved, so Close
            // trips the gate.
            if (!Same(Take(), s)) { Uncertain = true; Require(false); }
            Saved = null;
        }
    }

    /// <summary>
    /// Process-wide: one lease holder at a time, and nothing here clears faulted once tripped.
    /// </summary>
    internal sealed class NaviPelderaFaultGate
    {
        public static readonly NaviPelderaFaultGate Shared = new();
        private readonly object gate = new();
        private bool faulted, owned;
        private NaviPelderaFaultGate() { }
        public bool Blocked { get { lock (gate) return faulted; } }
        public void Trip() { lock (gate) faulted = true; }
        public bool Acquire() { lock (gate) { if (faulted || owned) return false; owned = true; return true; } }
        public void Relinquish() { lock (gate) owned = false; }
    }
}
