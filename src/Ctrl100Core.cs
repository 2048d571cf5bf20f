using System.Text;
namespace DeviceBattery;
// Pure protocol shaping for CTRL100; hardware access stays outside the model.
internal static class Ctrl100Core
{
    public const int Count = 99;
    public const int Bytes = 64;
    public record Point(int Code, double X, double Y);
    public record Lamp(int Code, int X, int Y);
    public static byte[] Packet(params byte[] bytes)
    {
        if (bytes.Length > Bytes) throw new ArgumentException("CTRL100 packet too long");
        var p = new byte[Bytes];
        bytes.CopyTo(p, 0);
        return p;
    }
    public static bool Reply(byte[] p, int command)
    {
        // A reply counts only if it is a full 64-byte packet that echoes the command in its first
        // byte and ends with 100.
        return p != null && p.Length == Bytes && p[0] == command && p[^1] == 100;
    }
    public static string Name(string s)
    {
        return new string(s.Where(c => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')).Select(char.ToLowerInvariant).ToArray());
    }
    public static bool Product(string s) => Name(s ?? "") is "ctrl100" or "focuslabctrl100" or "siukiectrl100";
    // Match key slots to firmware lamps, first by code, then by position.
    public static int[] Bind(Point[] keys, Lamp[] lamps)
    {
        if (keys.Length != Count || lamps.Length != Count || lamps.Any(p => p.X is < 0 or > 224 || p.Y is < 0 or > 64)) throw new InvalidDataException("CTRL100 灯位数据不符");
        double lx = lamps.Min(p => p.X), ly = lamps.Min(p => p.Y), lw = lamps.Max(p => p.X) - lx, lh = lamps.Max(p => p.Y) - ly;
        double kx = keys.Min(p => p.X), ky = keys.Min(p => p.Y), kw = keys.Max(p => p.X) - kx, kh = keys.Max(p => p.Y) - ky;
        if (lw < 100 || lh < 30 || kw <= 0 || kh <= 0) throw new InvalidDataException("CTRL100 灯位坐标缺失");
        var map = Enumerable.Repeat(-1, Count).ToArray(); var used = new HashSet<int>();
        // Squared error in normalised units: X is divided by a twentieth of the key width and Y by
        // a fifth of the height. With a 200-wide layout, 0.5625 (0.75²) allows 7.5 units of
        // horizontal drift.
        double Error(int i, Point k) => Math.Pow((k.X - (kx + (lamps[i].X - lx) / lw * kw)) / (kw / 20), 2) + Math.Pow((k.Y - (ky + (lamps[i].Y - ly) / lh * kh)) / (kh / 5), 2);
        for (int i = 0; i < Count; i++)
        {
            int code = lamps[i].Code;
            // Code matches are accepted only when exactly one key has that code.
            var exact = keys.Select((p, n) => (p, n)).Where(x => code is >= 4 and <= 231 && code != 175 && x.p.Code == code).ToArray();
            // The used set stops two lamps from claiming one slot.
            if (exact.Length == 1 && Error(i, exact[0].p) <= .5625 && used.Add(exact[0].n)) map[i] = exact[0].n;
        }
        for (int i = 0; i < Count; i++) if (map[i] < 0)
        {
            var x = kx + (lamps[i].X - lx) / lw * kw; var y = ky + (lamps[i].Y - ly) / lh * kh;
            // First() always finds a slot, because unmatched lamps never outnumber free slots when
            // both sides have 99 entries.
            var best = keys.Select((p, n) => (Slot: n, Error: Math.Pow((p.X - x) / (kw / 20), 2) + Math.Pow((p.Y - y) / (kh / 5), 2))).Where(p => !used.Contains(p.Slot)).OrderBy(p => p.Error).First();
            if (best.Error > 2.25) throw new InvalidDataException("CTRL100 自定义键灯位无法匹配");
            map[i] = best.Slot; used.Add(best.Slot);
        }
        return map;
    }
    // Full stream colors are always accepted, but only changed 20-lamp chunks are sent.
    public static List<byte[]> Frames(byte[] frame, byte[] previous)
    {
        if (frame.Length != Count * 3) throw new ArgumentException("CTRL100 frame size");
        var result = new List<byte[]>();
        // Chunks start at 0, 20, 40, 60 and 80, and the last one holds 19 lamps. A full chunk is 3
        // header bytes plus 60 colour bytes, which fits in 64.
        for (int i = 0; i < Count; i += 20)
        {
            var c = Math.Min(20, Count - i); var q = i * 3;
            if (previous == null || !frame.AsSpan(q, c * 3).SequenceEqual(previous.AsSpan(q, c * 3)))
            {
                // Stream packet: command 9, start, count, RGB.
                var p = Packet(9, (byte)i, (byte)c); frame.AsSpan(q, c * 3).CopyTo(p.AsSpan(3)); result.Add(p);
            }
        }
        return result;
    }
    public interface IWire : IDisposable { string Identity { get; } byte[] Ask(byte[] packet); void Write(byte[] packet); }
    public sealed class Session
    {
        readonly Func<IWire> open; readonly Point[] keys; readonly Func<double> clock, fpsProvider; double fps;
        string ownerId; IWire wire; int[] map; byte[] saved, previous; int direct, failures; double due, retry, health;
        public bool Connected => owned; public string Issue { get; private set; }
        /// <summary>
        /// The interval doubles with each failure up to 16×, capped at one second. At 30 fps with
        /// two failures it is 4/30 ≈ 0.133 s.
        /// </summary>
        public double Interval => Math.Min(1, Math.Pow(2, Math.Min(failures, 4)) / (fpsProvider?.Invoke() ?? fps));
        public double RetryAt => retry;
        bool owned; // true only after temporary mode was accepted, not merely opened.
        bool manualOverride;
        public Session(Func<IWire> open, Point[] keys, Func<double> clock, double fps, Func<double> fpsProvider = null) { this.open = open; this.keys = keys; this.clock = clock; this.fps = fps; this.fpsProvider = fpsProvider; }
        byte[] Ask(params byte[] q) { var p = wire.Ask(Packet(q)); if (!Reply(p, q[0])) throw new IOException("CTRL100 回包格式或版本不符"); return p; }
        static byte[] Mode(byte[] p, int mode) => Packet(7, p[3], p[4], p[5], (byte)mode, p[2], 0);
        void Set(byte[] packet) { var p = wire.Ask(packet); if (!Reply(p, 7) || p[62] != 50) throw new IOException("CTRL100 拒绝临时灯效模式"); }
        void Connect()
        {
            wire = open() ?? throw new IOException("未找到 CTRL100 FF59/60 有线接口");
            if (Ask(1)[1] != 12) throw new IOException("仅支持已核对的 OpenRGB 协议 12");
            // The name runs from byte 3 to the first zero byte. A value of e below 4 rejects a
            // missing terminator or an empty name.
            var dev = Ask(3); int e = Array.IndexOf<byte>(dev, 0, 3, 59);
            if (dev[1] != Count || dev[2] != 112 || e < 4 || !Product(Encoding.ASCII.GetString(dev, 3, e - 3))) throw new IOException("CTRL100 型号、矩阵或灯数不符");
            var table = Ask(6); int direct = 0; while (direct < 61 && table[direct + 1] != 0) { if (table[direct + 1] > Bytes) throw new IOException("CTRL100 模式表不符"); direct++; }
            if (direct == 0 || direct == 61) throw new IOException("CTRL100 模式表不完整");
            // The live mode is numbered one past the last listed mode.
            this.direct = direct + 1;
            // A device already in live mode is adopted only if this session owned it and still
            // holds the saved mode. Otherwise another program is assumed to control it.
            var current = Ask(4); if (current[1] != this.direct || ownerId != wire.Identity || saved == null) { if (current[1] < this.direct) saved = current; else throw new IOException("CTRL100 已被其他灯光软件接管，请先关闭它"); }
            var lamps = new List<Lamp>(); // Query 8 lamps per request; each takes 7 bytes of the 64-byte reply.
            for (int i = 0; i < Count; i += 8)
            {
                int c = Math.Min(8, Count - i); var p = Ask(5, (byte)i, (byte)c);
                // Each lamp takes 7 bytes starting at offset 1, so 8 lamps use bytes 1–56.
                for (int k = 0; k < c; k++) { int q = 1 + k * 7; if (p[q + 2] == 25) throw new IOException("CTRL100 灯号读取失败"); lamps.Add(new(p[q + 6], p[q], p[q + 1])); }
            }
            map = Bind(keys, lamps.ToArray()); ownerId = wire.Identity; var take = Mode(saved, this.direct); take[3] = 255; Set(take); owned = true;
            if (Ask(4)[1] != this.direct) throw new IOException("CTRL100 未进入实时灯效模式"); previous = null; health = clock() + 2; Issue = null;
        }
        public bool Send(byte[] rgb)
        {
            if (manualOverride || rgb == null || rgb.Length < Count * 3) return false;
            if (wire == null && clock() < retry) return false;
            // On failure, the reconnect delay is 2^failures seconds, capped at 30 s: 2 s after the
            // first failure and 30 s from the fifth on.
            try
            {
                if (wire == null) Connect(); if (clock() < due) return true;
                // Once an external mode change is seen, Send stays disabled until Release.
                if (clock() >= health) { if (Ask(4)[1] != direct) { owned = false; ownerId = null; manualOverride = true; throw new IOException("CTRL100 模式已被改变，暂停接管"); } health = clock() + 2; }
                var grid = new byte[Count * 3];
                for (int i = 0; i < Count; i++) rgb.AsSpan(map[i] * 3, 3).CopyTo(grid.AsSpan(i * 3));
                var now = clock(); foreach (var p in Frames(grid, previous)) wire.Write(p);
                // When the provider's rate is above the base rate, the next send is timed from
                // before the write, so write time does not slow the stream. The failures still
                // lengthen this interval, then the sent frame clears them.
                previous = grid; due = ((fpsProvider?.Invoke() ?? fps) > fps ? now : clock()) + Interval; failures = 0; return true;
            }
            catch (Exception ex) { Issue = ex.Message; failures = Math.Min(failures + 1, 8); retry = clock() + Math.Min(30, Math.Pow(2, failures)); owned = false; try { wire?.Dispose(); } catch { } wire = null; previous = null; return false; }
        }
        public void Release()
        {
            manualOverride = false;
            // If the mode has changed, the other program's effect is left alone. ownerId is kept
            // when the restore is unconfirmed, so a reconnect can still adopt the saved mode.
            if (wire == null) return; try { if (owned && saved != null) { if (Ask(4)[1] != direct) { ownerId = null; return; } Set(Mode(saved, saved[1])); if (Ask(4)[1] != saved[1]) Issue = "CTRL100 原灯效恢复未确认"; else ownerId = null; } } catch { Issue = "CTRL100 已断开，原灯效恢复未确认"; } finally { owned = false; try { wire.Dispose(); } catch { } wire = null; previous = null; due = 0; }
        }
    }
}
