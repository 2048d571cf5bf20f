using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery
{
    /// <summary>
    /// Saved null means nothing was written. Saved true means colours were written and not yet
    /// restored. Uncertain stays set from the first page of a write until the last page has gone
    /// out.
    /// </summary>
    internal sealed class Neon75ExtremeSession
    {
        public delegate byte[] Exchange(byte[] q, bool reply);
        readonly Exchange io;
        readonly object gate = new object();
        readonly (int Slot, int Code)[] keys;
        Dictionary<int, int> mapping = new Dictionary<int, int>();
        bool operating;
        public bool Active { get; private set; }
        public bool? Saved { get; private set; }
        public bool Uncertain { get; private set; }
        public Neon75ExtremeSession((int, int)[] keys, Exchange io) { this.keys = keys.ToArray(); this.io = io; }
        static void Require(bool ok) { if (!ok) throw new InvalidOperationException("Neon75 Extreme identity/layout/state mismatch"); }
        T Operation<T>(Func<T> f)
        {
            lock (gate)
            {
                // A nested call throws instead of interleaving packets.
                Require(!operating); operating = true;
                try { return f(); } finally { operating = false; }
            }
        }
        /// <summary>
        /// Pads with zeros to 64 bytes. More than 64 bytes throws.
        /// </summary>
        public static byte[] Packet(params byte[] bytes) { Require(bytes.Length <= 64); var p = new byte[64]; bytes.CopyTo(p, 0); return p; }
        /// <summary>
        /// Reads are limited to fixed queries and layout pages 0–5 with zero tails. Writes are
        /// limited to command 5,5 pages 0–8, and each slot's fourth byte (7, 11, … 63) must be 0 or
        /// 255. Page 8 carries 6 slots ending at offset 28, so the rest must be zero.
        /// </summary>
        public static bool Allowed(byte[] q, bool reply)
        {
            if (q == null || q.Length != 64) return false;
            if (reply)
                return q.SequenceEqual(Packet(1, 1)) || q.SequenceEqual(Packet(1, 2)) || q.SequenceEqual(Packet(5, 1, 0, 0))
                    || (q[0] == 3 && q[1] == 1 && q[2] == 0 && q[3] < 6 && q.Skip(4).All(x => x == 0));
            if (q[0] != 5 || q[1] != 5 || q[2] != 0 || q[3] >= 9) return false;
            for (int i = 0; i < 15; i++) if (q[7 + i * 4] != 0 && q[7 + i * 4] != 0xFF) return false;
            return q[3] != 8 || q.Skip(28).All(x => x == 0);
        }
        byte[] Read(byte[] q)
        {
            // A reply must echo the first two bytes of its query.
            Require(Allowed(q, true)); var r = io(q, true); Require(r != null && r.Length == 64 && r[0] == q[0] && r[1] == q[1]); return r;
        }
        byte[] Identity()
        {
            var identity = Read(Packet(1, 1)); var version = Read(Packet(1, 2));
            // Any byte differing from these fixed patterns throws. Offsets 8–11 accept two
            // alternatives.
            Require(identity.Skip(2).Take(4).SequenceEqual(new byte[] { 1, 1, 0, 0 }) && version.Skip(2).Take(6).SequenceEqual(new byte[] { 1, 0, 0, 1, 0, 5 })
                && (version.Skip(8).Take(4).SequenceEqual(new byte[] { 0, 0, 5, 0 }) || version.Skip(8).Take(4).SequenceEqual(new byte[] { 1, 0, 6, 0 }))
                && version.Skip(12).Take(5).SequenceEqual(new byte[] { 1, 0, 0, 0, 0 }));
            return version;
        }
        public byte[] Capabilities() => Operation(Identity);
        int[] Layout()
        {
            var slots = new List<int>();
            for (int page = 0; page < 6; page++)
            {
                var r = Read(Packet(3, 1, 0, (byte)page)); Require(r[2] == 0 && r[3] == page);
                // 6 pages × 21 little-endian 16-bit codes gives the 126 slots.
                for (int i = 0; i < 21; i++) slots.Add(r[4 + i * 2] | (r[5 + i * 2] << 8));
            }
            return slots.ToArray();
        }
        byte[] Light()
        {
            var r = Read(Packet(5, 1, 0, 0)); Require(r[2] == 0 && r[3] == 0 && r[4] <= 3 && r[5] <= 48 && r[6] <= 100);
            // The first 10 bytes are kept so the two reads in Begin can be compared.
            if (r[4] == 0) throw new InvalidOperationException("背光关闭，请先用 Fn 打开背光"); return r[..10];
        }
        public void Begin() => Operation(() =>
        {
            // Begin runs once per session. Slots must be in 0–125, codes must be positive, and
            // both must be unique.
            Require(!Active && Saved == null && !Uncertain && keys.Length > 0 && keys.All(k => k.Slot >= 0 && k.Slot < 126 && k.Code > 0)
                && keys.Select(m => m.Slot).Distinct().Count() == keys.Length && keys.Select(n => n.Code).Distinct().Count() == keys.Length);
            // Everything is read twice and must match, so a state that changes between reads is
            // rejected.
            var before = Identity(); var beforeSlots = Layout(); var beforeLight = Light(); var after = Identity(); var afterSlots = Layout(); var afterLight = Light();
            Require(before[..29].SequenceEqual(after[..29]) && beforeSlots.SequenceEqual(afterSlots) && beforeLight.SequenceEqual(afterLight));
            var map = new Dictionary<int, int>();
            foreach (var k in keys)
            {
                // Each key code must appear exactly once in the device layout.
                var slots = Enumerable.Range(0, 126).Where(i => beforeSlots[i] == k.Code).ToArray(); Require(slots.Length == 1); map[k.Slot] = slots[0];
            }
            Require(map.Values.Distinct().Count() == keys.Length); mapping = map; Active = true; return true;
        });
        void Emit(byte[] rgb)
        {
            var p = new byte[504];   // 126 slots, 4 bytes each; unmapped slots stay zero
            if (rgb != null)
            {
                Require(rgb.Length == 378);
                // Device order is B, G, R, then 255. For example, key slot 5 reads rgb[15..17].
                foreach (var (slot, ram) in mapping) { p[ram * 4] = rgb[slot * 3 + 2]; p[ram * 4 + 1] = rgb[slot * 3 + 1]; p[ram * 4 + 2] = rgb[slot * 3]; p[ram * 4 + 3] = 255; }
            }
            // Both flags are set before the first page. A throw mid-write leaves Uncertain set,
            // and then Send and Restore both refuse.
            Saved = true; Uncertain = true;
            for (int page = 0; page < 9; page++)
            {
                // 504 bytes split into 8 pages of 60 and a last page of 24.
                int start = page * 60, length = Math.Min(60, 504 - start);
                var q = Packet(new byte[] { 5, 5, 0, (byte)page }.Concat(p[start..(start + length)]).ToArray()); Require(Allowed(q, false)); io(q, false);
            }
            Uncertain = false;
        }
        public void Send(byte[] rgb) => Operation(() => { Require(Active && !Uncertain && rgb != null && rgb.Length == 378); Emit(rgb); return true; });
        public void Restore() => Operation(() =>
        {
            // Cleared first, so Send refuses even if the restore below throws.
            Active = false;
            if (Saved == null) return true;
            Require(!Uncertain);
            // Writes an all-zero frame. Saved is cleared only once every page has gone out.
            Emit(null);
            Saved = null;
            return true;
        });
    }
}
