using System.Linq;

namespace DeviceBattery;

/// One shared geometry for every canvas mode.
/// The state matters – `palette` rides over it.
///
/// * A coordinate that's missing takes the catalogue pixel a model also draws on.
/// * A key that _comes out_ keeps the geometry already in `palette` (“Pass”):
///   otherwise the menu would rebuild NuPhy's fixed 68/13/6-key layout on every
///   read and the Hero's replacement pixels would be thrown away.
/// * Another keyboard lights only the slots this one has no pixel for (“Foreign”).
public static class CanvasGeometry {
    private static readonly object lk = new();
    /// <summary>
    /// Read without the lock so inactive callers can return their own data without contending for
    /// the lock.
    /// </summary>
    private static volatile bool active;
    private static int version = 1;
    private static Dev[] devs = [];
    private static readonly Dictionary<string, Dev> byBoard = new(StringComparer.Ordinal);
    private static (string Dev, int Kc, double T)[] mouseTaps;
    private static double changedAt;

    public static bool Active => active;
    /// <summary>
    /// Inactive reports -1, so a cached version never matches while nothing is set.
    /// </summary>
    public static int Version => active ? Volatile.Read(ref version) : -1;

    public static double SinceChange(double now) {
        lock (lk) return now - changedAt;
    }

    internal sealed class Dev {
        public string Id;
        public int Index;
        public bool Hidden;
        public bool Pass;
        public KeySlot[] Keys;
        public double[] Ex;
        public double[] Ey;
        public Press[] Foreign = [];
    }

    /// <summary>One per RAW_BUTTONS callback. It makes the right answer when the state moves inside
    /// a radial animation; tagged with a version so the others go back and ask.</summary>
    public sealed class Tap(string boardId) {
        public readonly string BoardId = boardId;
        internal Dev D;
        internal int Ver = -1;
        internal readonly List<Press> Buf = new(64);
    }

    public static void Set(CanvasBuild b, IReadOnlyDictionary<string, string[]> boardsOf, double now) {
        var nd = new List<Dev>();
        var nm = new Dictionary<string, Dev>(StringComparer.Ordinal);
        lock (lk) {
            foreach (var d in b.Devs) {
                // Mice get no canvas slot; only their taps are kept, through MouseTaps.
                if (d.Mouse) continue;
                var dev = new Dev {
                    Id = d.Id, Index = d.Index, Hidden = d.Hidden, Pass = d.Pass,
                    Keys = d.Keys, Ex = d.Ex, Ey = d.Ey,
                };
                nd.Add(dev);
                if (boardsOf != null && boardsOf.TryGetValue(d.Id, out var bs))
                    foreach (var bd in bs) nm[bd] = dev;
            }
            devs = nd.ToArray();
            byBoard.Clear();
            foreach (var kv in nm) byBoard[kv.Key] = kv.Value;
            mouseTaps = b.MouseTaps;
            // Bumping the version makes every Tap re-resolve its device on next use, dropping any
            // Dev from the old set.
            version++;
            changedAt = now;
            active = devs.Length > 0;
        }
    }

    public static void Clear() {
        lock (lk) {
            // Already empty, so skip the bump and spare every Tap a pointless re-resolve.
            if (!active && devs.Length == 0) return;
            active = false;
            devs = [];
            byBoard.Clear();
            mouseTaps = null;
            version++;
        }
    }

    /// <summary>
    /// Must run under lk, since it reads byBoard and version.
    /// </summary>
    private static void Resolve(Tap t) {
        t.D = byBoard.TryGetValue(t.BoardId, out var d) ? d : null;
        t.Ver = version;
    }

    /// The button layout FOR this canvas – the one its `palette` is carrying.
    public static KeySlot[] Keys(Tap t, KeySlot[] baseKeys) {
        if (!active) return baseKeys;
        lock (lk) {
            if (t.Ver != version) Resolve(t);
            return t.D == null || t.D.Hidden || t.D.Pass ? baseKeys : t.D.Keys;
        }
    }

    /// Layout and pressures from one same single lock – not one radial, in two parts.
    public static KeySlot[] Frame(Tap t, KeySlot[] baseKeys, ref List<Press> ps, double now) {
        if (!active) return baseKeys;
        lock (lk) {
            // Presses and layout come from one locked pass, so both reflect the same version.
            ps = PressesLocked(t, ps, now);
            return t.D == null || t.D.Hidden || t.D.Pass ? baseKeys : t.D.Keys;
        }
    }

    /// One single same lock for the radial wave.
    public static List<Press> Presses(Tap t, List<Press> own, double now) {
        if (!active) return own;
        lock (lk) return PressesLocked(t, own, now);
    }

    private static List<Press> PressesLocked(Tap t, List<Press> own, double now) {
        if (t.Ver != version) Resolve(t);
        var d = t.D;
        if (d == null || d.Hidden) return own;

        // Mine, bent onto the same geometry. Slot – this keyboard's own matrix.
        if (!d.Pass)
            for (var m = 0; m < own.Count; m++) {
                var p = own[m];
                // The unsigned cast rejects negative slots in the same compare as the upper bound;
                // NaN marks a slot with no shared pixel.
                if ((uint)p.Slot < d.Ex.Length && !double.IsNaN(d.Ex[p.Slot])) {
                    p.X = d.Ex[p.Slot]; p.Y = d.Ey[p.Slot];
                }
            }

        var any = false;
        foreach (var x in devs)
            if (!ReferenceEquals(x, d) && !x.Hidden && x.Foreign.Length > 0) {
                any = true;
                break;
            }
        // No other visible keyboard has foreign presses, so own is returned without copying.
        if (!any) return own;

        // Buf is reused per Tap, so the returned list is only valid until the next call with the
        // same Tap.
        var list = t.Buf;
        list.Clear();
        for (var m = 0; m < own.Count; m++) list.Add(own[m]);
        foreach (var x in devs) {
            if (ReferenceEquals(x, d) || x.Hidden) continue;
            var f = x.Foreign;
            for (var m = 0; m < f.Length; m++)
                if (now - f[m].T <= 4) list.Add(f[m]);
        }
        return list;
    }

    /// The other keyboard's own pressure slot at this canvas's own coordinate.
    public static void Post(string boardId, IReadOnlyList<Press> ps) {
        if (!active) return;
        lock (lk) {
            if (!byBoard.TryGetValue(boardId, out var d) || d.Hidden) return;
            var fn = new List<Press>(ps.Count);
            // `Slot` is an index into the voltages array – not a HID code. The id has to be the sender's:
            // the receiver won't decode a 4096-range value.
            foreach (var p in ps)
                if ((uint)p.Slot < d.Ex.Length && !double.IsNaN(d.Ex[p.Slot]))
                    fn.Add(new Press { Slot = CanvasCore.ForeignSlot(d.Index, p.Slot),
                        X = d.Ex[p.Slot], Y = d.Ey[p.Slot], T = p.T, Hue = p.Hue, Up = p.Up });
            // Replaces rather than appends, so an empty ps clears this keyboard's foreign presses.
            d.Foreign = fn.ToArray();
        }
    }

    public static (string Dev, int Kc, double T)[] MouseTaps {
        get { if (!active) return null; lock (lk) return mouseTaps; }
    }

    public static string DevOf(string boardId) {
        if (!active) return null;
        lock (lk) return byBoard.TryGetValue(boardId, out var d) ? d.Id : null;
    }
}
