/*
 * Computes per-frame RGB colours for 112 addressable slots placed on a 23-column by 6-row grid,
 * where Grid maps a column and row to a slot and Pos maps back. The static *At methods are
 * stateless: they derive frame n directly from n and write into a caller-supplied buffer. Each Sim
 * subclass keeps its own state, and each Step call advances one frame into Out, while Key feeds
 * presses and releases in by slot. ASim effects move per-column row bitmasks and stamp the cells
 * they cover with a life and hue that then decay through Life. BSim effects restart a per-slot
 * counter that climbs through Fade. Colours are always read from Wheel at hue index times three
 * and dimmed with Sc.
 */
using System;
using System.Linq;

namespace DeviceBattery;

internal static class K99Fx
{
    /// <summary>
    /// The array-indexing initializers take the third element, so PBounce is 4, PTri 7 and PRipple
    /// 5.
    /// </summary>
    public static readonly int PDisco = 9, PBottom = 19, PBounce = new[] { 2, 3, 4, 6, 8 }[2], PTri = new[] { 5, 6, 7, 9, 11 }[2], PSpiral = 8, PRain = 13, PDots = 10, PStar = 23, PFirework = 15, PDiag = 13, PRipple = new[] { 2, 4, 5, 7, 9 }[2], PKeyFirework = 16, PBeam = 14;
    public const double Tick = 0.00375;
    public const int S = 2;
    /// <summary>
    /// Read as three bytes per hue index (red, green, blue). Callers keep hues below 224, either by
    /// reducing modulo 224 or by shifting values from 224 to 255 by 32.
    /// </summary>
    public static readonly byte[] Wheel = { 255, 1, 0, 255, 5, 0, 255, 9, 0, 255, 13, 0, 255, 17, 0, 255, 21, 0, 255, 25, 0, 255, 29, 0, 255, 33, 0, 255, 37, 0, 255, 41, 0, 255, 45, 0, 255, 49, 0, 255, 53, 0, 255, 57, 0, 255, 61, 0, 255, 65, 0, 255, 69, 0, 255, 73, 0, 255, 77, 0, 255, 81, 0, 255, 85, 0, 255, 89, 0, 255, 93, 0, 255, 97, 0, 255, 101, 0, 255, 105, 0, 255, 109, 0, 255, 113, 0, 255, 117, 0, 255, 121, 0, 255, 125, 0, 255, 129, 0, 255, 133, 0, 255, 137, 0, 255, 141, 0, 255, 145, 0, 255, 149, 0, 255, 153, 0, 255, 157, 0, 255, 161, 0, 255, 165, 0, 255, 169, 0, 255, 173, 0, 255, 177, 0, 255, 181, 0, 255, 185, 0, 255, 189, 0, 255, 193, 0, 255, 197, 0, 255, 201, 0, 255, 205, 0, 255, 209, 0, 255, 213, 0, 255, 217, 0, 255, 221, 0, 255, 225, 0, 255, 229, 0, 255, 233, 0, 255, 237, 0, 255, 241, 0, 255, 245, 0, 255, 249, 0, 255, 254, 0, 248, 255, 0, 234, 255, 0, 220, 255, 0, 206, 255, 0, 194, 255, 0, 182, 255, 0, 170, 255, 0, 158, 255, 0, 146, 255, 0, 134, 255, 0, 124, 255, 0, 114, 255, 0, 104, 255, 0, 94, 255, 0, 85, 255, 0, 77, 255, 0, 69, 255, 0, 61, 255, 0, 53, 255, 0, 47, 255, 0, 41, 255, 0, 35, 255, 0, 29, 255, 0, 24, 255, 0, 20, 255, 0, 16, 255, 0, 12, 255, 0, 8, 255, 0, 6, 255, 0, 4, 255, 0, 2, 255, 0, 0, 255, 0, 0, 255, 1, 0, 255, 3, 0, 255, 5, 0, 255, 7, 0, 255, 10, 0, 255, 14, 0, 255, 18, 0, 255, 22, 0, 255, 26, 0, 255, 32, 0, 255, 38, 0, 255, 44, 0, 255, 50, 0, 255, 57, 0, 255, 65, 0, 255, 73, 0, 255, 81, 0, 255, 89, 0, 255, 99, 0, 255, 109, 0, 255, 119, 0, 255, 129, 0, 255, 140, 0, 255, 152, 0, 255, 164, 0, 255, 176, 0, 255, 188, 0, 255, 200, 0, 255, 213, 0, 255, 227, 0, 255, 241, 0, 255, 255, 0, 248, 255, 0, 234, 255, 0, 220, 255, 0, 206, 255, 0, 194, 255, 0, 182, 255, 0, 170, 255, 0, 158, 255, 0, 146, 255, 0, 134, 255, 0, 124, 255, 0, 114, 255, 0, 104, 255, 0, 94, 255, 0, 85, 255, 0, 77, 255, 0, 69, 255, 0, 61, 255, 0, 53, 255, 0, 47, 255, 0, 41, 255, 0, 35, 255, 0, 29, 255, 0, 24, 255, 0, 20, 255, 0, 16, 255, 0, 12, 255, 0, 8, 255, 0, 6, 255, 0, 4, 255, 0, 2, 255, 0, 0, 255, 1, 0, 255, 3, 0, 255, 5, 0, 255, 7, 0, 255, 10, 0, 255, 14, 0, 255, 18, 0, 255, 22, 0, 255, 26, 0, 255, 32, 0, 255, 38, 0, 255, 44, 0, 255, 50, 0, 255, 57, 0, 255, 65, 0, 255, 73, 0, 255, 81, 0, 255, 89, 0, 255, 99, 0, 255, 109, 0, 255, 119, 0, 255, 129, 0, 255, 140, 0, 255, 152, 0, 255, 164, 0, 255, 176, 0, 255, 188, 0, 255, 200, 0, 255, 213, 0, 255, 227, 0, 255, 241, 0, 255, 255, 0, 255, 255, 0, 248, 255, 0, 234, 255, 0, 220, 255, 0, 206, 255, 0, 194, 255, 0, 182, 255, 0, 170, 255, 0, 158, 255, 0, 146, 255, 0, 134, 255, 0, 124, 255, 0, 114, 255, 0, 104, 255, 0, 94, 255, 0, 85, 255, 0, 77, 255, 0, 69, 255, 0, 61, 255, 0, 53, 255, 0, 47, 255, 0, 41, 255, 0, 35, 255, 0, 29, 255, 0, 24, 255, 0, 20, 255, 0, 16, 255, 0, 12, 255, 0, 8, 255, 0, 6, 255, 0, 4, 255, 0, 2, 255, 0, 0 };
    /// <summary>
    /// Holds 138 entries, 23 columns times 6 rows, indexed as column*6+row. An entry is a slot
    /// number from 0 to 111, or 255 where no slot exists.
    /// </summary>
    public static readonly byte[] Grid = { 0, 1, 2, 3, 4, 5, 255, 255, 255, 255, 12, 13, 255, 9, 10, 11, 20, 21, 8, 17, 18, 19, 28, 255, 16, 25, 26, 27, 36, 45, 24, 33, 34, 35, 44, 61, 32, 41, 42, 43, 52, 53, 255, 49, 50, 51, 60, 69, 40, 57, 58, 59, 68, 37, 48, 65, 66, 67, 76, 255, 56, 73, 74, 75, 84, 77, 64, 81, 82, 83, 92, 85, 72, 89, 90, 91, 255, 93, 80, 97, 98, 255, 255, 101, 88, 255, 255, 255, 108, 109, 96, 255, 106, 107, 86, 87, 6, 105, 255, 255, 255, 95, 14, 15, 54, 55, 94, 103, 22, 23, 62, 63, 102, 255, 30, 31, 70, 71, 110, 111, 38, 78, 255, 79, 255, 29, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255 };
    /// <summary>
    /// Indexed by an ASim life value from 0 to 64 to give the brightness passed to Sc.
    /// </summary>
    public static readonly byte[] Life = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 12, 14, 16, 18, 20, 22, 24, 27, 30, 33, 36, 39, 42, 45, 49, 53, 57, 61, 65, 69, 73, 77, 81, 85, 89, 94, 99, 104, 109, 114, 119, 124, 129, 134, 140, 146, 152, 158, 164, 170, 176, 182, 188, 194, 200, 206, 213, 220, 227, 234, 241, 248, 255, 255 };
    public static readonly byte[] Bot = { 22, 24, 27, 30, 33, 36, 39, 42, 45, 49, 53, 57, 61, 65, 69, 73, 77, 81, 85, 89, 94, 99, 104, 109, 114, 119, 124, 129, 134, 140, 146, 152, 158, 164, 170, 176, 182, 188, 194, 200, 206, 213, 220, 227, 234, 241, 248, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 253, 251, 249, 247, 245, 243, 241, 239, 237, 235, 233, 231, 229, 227, 225, 223, 221, 219, 216, 213, 210, 208, 206, 200, 194, 188, 182, 176, 170, 164, 158, 152, 146, 140, 134, 129, 124, 119, 114, 109, 104, 99, 94, 89, 85, 81, 77, 73, 69, 65, 61, 57, 53, 49, 45, 42, 39, 36, 33, 30, 27, 24, 22 };
    public static readonly byte[] Fade = { 0, 2, 4, 6, 8, 10, 14, 18, 22, 27, 33, 39, 45, 53, 61, 69, 77, 85, 94, 104, 114, 124, 134, 146, 158, 170, 182, 194, 206, 220, 234, 248, 255, 248, 241, 234, 227, 220, 213, 206, 200, 194, 188, 182, 176, 170, 164, 158, 152, 146, 140, 134, 129, 124, 119, 114, 109, 104, 99, 94, 89, 85, 81, 77, 73, 69, 65, 61, 57, 53, 49, 45, 42, 39, 36, 33, 30, 27, 24, 22, 20, 18, 16, 14, 12, 10, 9, 8, 7, 6, 5, 4, 3, 2, 1, 0, 58, 55, 59, 56, 27, 124, 80, 112, 39, 110, 6, 33, 117, 97, 54, 66, 75, 74, 88, 118, 115, 105, 70, 90, 29, 10, 51, 71, 73, 65, 21, 76, 49, 92, 40, 64, 93, 104, 111, 43, 100, 106, 84, 78, 72, 60, 11, 23, 87, 13, 3, 30, 19, 20, 114, 12, 39, 110, 6, 33, 91, 0, 96, 122, 61, 69, 34, 16, 36, 52, 62, 85, 7, 92, 40, 64, 44, 14, 116, 2, 83, 50, 22, 63, 8, 125, 94, 37, 98, 113, 31, 1, 19, 20, 114, 12, 32, 68, 57, 17, 149, 99, 123, 5, 26, 48, 121, 53, 61, 69, 34, 16, 77, 47, 46, 41, 44, 14, 116, 2, 28, 82, 45, 86, 79, 107, 120, 108, 27, 124, 80, 112, 93, 104, 111, 43, 7, 99, 123, 5, 95, 24, 38, 9, 119, 67, 89, 4, 15, 81, 25, 109, 18, 102, 103, 101, 49, 99, 123, 5 };
    /// <summary>
    /// Walked in order by Dots and by BuildStar. An entry of 255 is skipped.
    /// </summary>
    public static readonly byte[] Seq = { 58, 55, 59, 56, 27, 124, 80, 112, 39, 110, 6, 33, 117, 97, 54, 66, 75, 74, 88, 118, 115, 105, 70, 90, 29, 10, 51, 71, 73, 65, 21, 76, 49, 92, 40, 64, 93, 104, 111, 43, 100, 106, 84, 78, 72, 60, 11, 23, 87, 13, 3, 30, 19, 20, 114, 12, 39, 110, 6, 33, 91, 0, 96, 122, 61, 69, 34, 16, 36, 52, 62, 85, 7, 92, 40, 64, 44, 14, 116, 2, 83, 50, 22, 63, 8, 125, 94, 37, 98, 113, 31, 1, 19, 20, 114, 12, 32, 68, 57, 17, 149, 99, 123, 5, 26, 48, 121, 53, 61, 69, 34, 16, 77, 47, 46, 41, 44, 14, 116, 2, 28, 82, 45, 86, 79, 107, 120, 108, 27, 124, 80, 112, 93, 104, 111, 43, 7, 99, 123, 5, 95, 24, 38, 9, 119, 67, 89, 4, 15, 81, 25, 109, 18, 102, 103, 101, 49, 99, 123, 5 };
    public static readonly byte[] Tri = { 22, 23, 24, 25, 27, 28, 30, 31, 33, 34, 36, 37, 39, 40, 42, 43, 45, 47, 49, 51, 53, 55, 57, 59, 61, 63, 65, 76, 69, 71, 73, 75, 77, 81, 85, 89, 94, 99, 104, 109, 114, 119, 124, 129, 134, 140, 146, 152, 158, 164, 170, 176, 182, 188, 194, 200, 206, 213, 220, 227, 234, 241, 248, 255, 255, 248, 241, 234, 227, 220, 213, 206, 200, 194, 188, 182, 176, 170, 164, 158, 152, 146, 140, 134, 129, 124, 119, 114, 109, 104, 99, 94, 89, 85, 81, 77, 73, 69, 65, 61, 57, 53, 49, 45, 42, 39, 36, 33, 30, 27, 24, 22 };
    /// <summary>
    /// Column indices from 0 to 22, which Rain steps through backwards modulo 33.
    /// </summary>
    public static readonly byte[] Col33 = { 2, 12, 13, 4, 7, 6, 8, 17, 5, 10, 1, 16, 9, 18, 4, 5, 3, 19, 15, 6, 2, 20, 8, 12, 13, 11, 21, 14, 22, 10, 3, 9, 0 };
    /// <summary>
    /// The low 7 bits of each entry name a slot. A set high bit means the next entry belongs to the
    /// same burst.
    /// </summary>
    public static readonly byte[] Burst = { 50, 255, 255, 177, 185, 186, 179, 171, 42, 255, 255, 169, 168, 176, 193, 194, 187, 188, 180, 172, 163, 34, 106, 255, 255, 226, 233, 134, 235, 46, 255, 216, 224, 167, 150, 236, 219, 218, 97, 55, 255, 255, 182, 190, 191, 94, 255, 255, 143, 151, 198, 199, 230, 231, 255, 84, 255, 165, 204, 203, 211, 220, 77, 255, 221, 196, 195, 202, 210, 218, 219, 85, 36, 173, 189, 156, 155, 163, 44, 255, 12, 148, 147, 154, 162, 170, 171, 180, 21, 72, 255, 255, 192, 209, 217, 80, 255, 216, 184, 201, 202, 210, 218, 225, 96, 50, 255, 255, 177, 185, 186, 179, 171, 42, 255, 255, 169, 168, 176, 193, 194, 187, 188, 180, 172, 163, 34, 47, 255, 255, 135, 158, 15, 255, 255, 232, 142, 166, 182, 23, 17, 255, 255, 137, 138, 146, 153, 8, 255, 255, 128, 129, 130, 139, 147, 154, 161, 16 };
    /// <summary>
    /// The low 7 bits name a slot, and 127 is skipped. A set high bit moves the hue on by 18 for
    /// the entries that follow.
    /// </summary>
    public static readonly byte[] Spiral = { 40, 48, 56, 64, 65, 73, 202, 8, 16, 24, 32, 41, 49, 57, 194, 0, 1, 9, 17, 25, 33, 2, 10, 18, 26, 34, 42, 50, 186, 5, 4, 12, 20, 28, 11, 19, 27, 3, 35, 43, 51, 187, 13, 21, 36, 44, 52, 60, 195, 53, 68, 61, 37, 204, 77, 85, 93, 101, 84, 92, 203, 109, 87, 95, 103, 111, 100, 108, 211, 86, 94, 102, 110, 55, 63, 71, 107, 29, 219, 14, 30, 15, 23, 31, 78, 54, 62, 70, 79, 6, 22, 38, 106, 98, 218, 96, 104, 7, 47, 97, 105, 39, 210, 72, 80, 88, 89, 209 };
    public static readonly byte[] Disco = { 58, 55, 59, 56, 8, 125, 94, 37, 27, 124, 80, 112, 98, 113, 31, 1, 117, 97, 54, 66, 19, 20, 114, 12, 75, 74, 88, 118, 32, 68, 57, 17, 115, 105, 70, 90, 26, 48, 121, 53, 29, 10, 51, 71, 61, 69, 34, 16, 73, 65, 21, 76, 77, 47, 46, 41, 93, 104, 111, 43, 44, 14, 116, 2, 100, 106, 84, 78, 28, 82, 45, 86, 72, 60, 11, 23, 79, 107, 120, 108, 87, 13, 3, 30, 49, 99, 123, 5, 39, 110, 6, 33, 95, 24, 38, 9, 91, 0, 96, 122, 119, 67, 89, 4, 36, 52, 62, 85, 15, 81, 25, 109 };
    /// <summary>
    /// Inverse of Grid: for each slot it gives the grid index column*6+row, or -1 if the slot is
    /// not on the grid. It has 256 entries, so any byte slot can be looked up.
    /// </summary>
    public static readonly int[] Pos = BuildPos();
    private static readonly int[] DiscoPh0 = BuildDisco(), StarPh0 = BuildStar();

    /// <summary>
    /// If a slot appeared twice in Grid, the later grid index would win.
    /// </summary>
    static int[] BuildPos() { int[] p = Enumerable.Repeat(-1, 256).ToArray(); for (int i = 0; i < 138; i++) if (Grid[i] != 255) p[Grid[i]] = i; return p; }
    /// <summary>
    /// Running sum of the Disco bytes, kept to 8 bits. Sums from 224 to 255 get 32 added so they
    /// wrap into 0 to 31, which keeps each phase a valid hue. Example: v=200 plus 58 gives
    /// 258&amp;255=2; a sum of 230 becomes 262&amp;255=6.
    /// </summary>
    static int[] BuildDisco() { int[] p = new int[112]; int v = 0; for (int n = 0; n < 112; n++) { v = (v + Disco[n]) & 255; if (v > 223) v = (v + 32) & 255; p[n] = v; } return p; }
    /// <summary>
    /// Each non-255 entry moves the phase on by 5 modulo 112: v=110 gives w=115, which wraps to 3.
    /// Entries above 111 still move the counter on but store nothing. Slots absent from Seq keep
    /// phase 0.
    /// </summary>
    static int[] BuildStar() { int[] p = new int[112]; int v = 0; foreach (byte s in Seq) if (s != 255) { int w = v + 5; if (w > 111) w = v - 107; if (s <= 111) p[s] = w; v = w & 255; } return p; }
    /// <summary>
    /// Remainder that is never negative, so negative frame counts work. Example: Mod(-5,120)=115.
    /// </summary>
    static long Mod(long a, long m) { long r = a % m; return r < 0 ? r + m : r; }
    /// <summary>
    /// The buffer must hold at least 336 bytes, three per slot. A negative slot casts to a large
    /// uint, so it is dropped along with slots of 112 and above.
    /// </summary>
    static void Put(byte[] o, int slot, int r, int g, int b) { if ((uint)slot >= 112) return; o[slot * 3] = (byte)r; o[slot * 3 + 1] = (byte)g; o[slot * 3 + 2] = (byte)b; }
    static void PutW(byte[] o, int slot, int h) { Put(o, slot, Wheel[h * 3], Wheel[h * 3 + 1], Wheel[h * 3 + 2]); }
    /// <summary>
    /// Scales channel c by (v+1)/256. v=255 leaves c unchanged, and v=0 turns any byte to 0.
    /// Example: c=200, v=127 gives 25600&gt;&gt;8=100.
    /// </summary>
    static int Sc(int c, int v) { return ((c * (v + 1)) & 65535) >> 8; }

    public static void DiscoAt(long n, byte[] o)
    {
        // Each slot's hue is its fixed phase plus 3 per frame, modulo 224. Example: phase 10 at
        // n=5 gives 25.
        for (int s = 0; s < 112; s++) PutW(o, s, (int)Mod(DiscoPh0[s] + 3L * n, 224));
    }

    public static void BottomAt(long n, byte[] o)
    {
        // The phase runs backwards through the 120 entries of Bot as n grows.
        int ph = (int)Mod(-n, 120);
        for (int c = 0; c < 23; c++)
        {
            // Each column gets a fixed hue of 7*c. Column 10 gets 70.
            int h = 7 * c % 224;
            int r = Wheel[h * 3], g = Wheel[h * 3 + 1], b = Wheel[h * 3 + 2];
            // r, g and b are rescaled cumulatively on every pass, so row 5 is dimmed once and row
            // 0 six times. With Bot[ph]=127 a 255 channel goes 127, 63, 31, and so on up the
            // column.
            for (int row = 5; row >= 0; row--)
            {
                r = Sc(r, Bot[ph]); g = Sc(g, Bot[ph]); b = Sc(b, Bot[ph]);
                int slot = Grid[c * 6 + row];
                if (slot != 255) Put(o, slot, r, g, b);
            }
        }
    }

    public static void SpiralAt(long n, byte[] o)
    {
        // The base hue moves back 3 per frame. Within a frame it only moves forward, at entries
        // that have the high bit set, and it wraps below 224.
        int h = (int)Mod(-3L * n, 224);
        foreach (byte e in Spiral)
        {
            int slot = e & 127;
            if (slot == 127) continue;
            PutW(o, slot, h);
            if ((e & 128) != 0) { h += 18; if (h >= 224) h -= 224; }
        }
    }

    public static void StarAt(long n, byte[] o)
    {
        for (int c = 0; c < 23; c++)
        {
            int h = 7 * c % 224;
            for (int r = 0; r < 6; r++)
            {
                int slot = Grid[c * 6 + r]; if (slot == 255) continue;
                // Brightness comes from Tri at the slot's phase plus 3 per frame modulo 112, so at
                // n=1 the phase equals StarPh0.
                int a = Tri[(int)Mod(StarPh0[slot] + 3L * (n - 1), 112)];
                Put(o, slot, Sc(Wheel[h * 3], a), Sc(Wheel[h * 3 + 1], a), Sc(Wheel[h * 3 + 2], a));
            }
        }
    }

    /// <summary>
    /// Base for stateful effects: Step writes one frame of 112 RGB triples into Out, and Key does
    /// nothing unless a subclass overrides it.
    /// </summary>
    public abstract class Sim
    {
        public readonly byte[] Out = new byte[336];
        public abstract void Step();
        public virtual void Key(int slot, bool down) { }
        protected void Set(int slot, int r, int g, int b) { Put(Out, slot, r, g, b); }
    }

    /// <summary>
    /// life is an index into Life. Render decays it, except for the value 64, which it holds. A to
    /// D are four planes holding one int per column, where bit r marks row r. sA to sD are spare
    /// arrays that Spread swaps with the planes.
    /// </summary>
    public abstract class ASim : Sim
    {
        protected readonly int[] life = new int[112], hue = new int[112];
        protected int bas;
        protected int lastHue;
        protected int[] A = new int[23], B = new int[23], C = new int[23], D = new int[23];
        private int[] sA = new int[23], sB = new int[23], sC = new int[23], sD = new int[23];
        /// <summary>
        /// A slot with life 0 is drawn black. Any other slot is drawn at Life[life] and then loses
        /// dec. When life is below dec it loses 1 instead, so with dec=2 a life of 1 reaches 0
        /// rather than going negative.
        /// </summary>
        protected void Render(int dec)
        {
            for (int n = 0; n < 112; n++)
            {
                int h = life[n];
                if (h == 0) { Set(n, 0, 0, 0); continue; }
                int v = hue[n], a = Life[h];
                Set(n, Sc(Wheel[v * 3], a), Sc(Wheel[v * 3 + 1], a), Sc(Wheel[v * 3 + 2], a));
                if (h != 64) life[n] = h >= dec ? h - dec : h - 1;
            }
        }
        /// <summary>
        /// A life of 0 stays 0 and draws black. Any other life climbs by 10 while it is 53 or less,
        /// then by 1 up to 64: 1, 11, 21, 31, 41, 51, 61, 62, 63, 64.
        /// </summary>
        protected void RenderGrow()
        {
            for (int n = 0; n < 112; n++)
            {
                int h = life[n], v = hue[n], a = Life[h];
                Set(n, Sc(Wheel[v * 3], a), Sc(Wheel[v * 3 + 1], a), Sc(Wheel[v * 3 + 2], a));
                if (h != 0) { if (h <= 53) life[n] = h + 10; else if (h <= 63) life[n] = h + 1; }
            }
        }
        /// <summary>
        /// Each call advances the shared bas by 16. Every grid cell whose row bit is set in any
        /// plane gets life L0 and a new hue. Mode 1 adds step to the cell's current hue, mode 2
        /// uses bas, and mode 0 advances bas by 33 for each cell.
        /// </summary>
        protected void Stamp(int L0, int mode, int step)
        {
            bas = (bas + 16) & 255;
            bool any = false; int lh = 0;
            for (int c = 0; c < 23; c++)
            {
                int m = A[c] | B[c] | C[c] | D[c];
                for (int r = 0; r < 6; r++)
                {
                    if (((m >> r) & 1) == 0) continue;
                    int n = Grid[c * 6 + r];
                    if (n == 255) continue;
                    life[n] = L0;
                    if (mode == 1) hue[n] = (hue[n] + step) & 255;
                    else if (mode == 2) hue[n] = bas;
                    else if (mode == 0) { bas = (bas + 33) & 255; hue[n] = bas; }
                    // Moves hues from 224 to 255 into 0 to 31. Example: 223+24=247, and 247+32
                    // gives 279&255=23.
                    if (hue[n] > 223) hue[n] = (hue[n] + 32) & 255;
                    lh = hue[n]; any = true;
                }
            }
            // lastHue changes only when at least one cell was stamped, and then holds the hue of
            // the last cell visited.
            if (any) lastHue = lh;
        }
        /// <summary>
        /// Each new column value combines its own plane shifted one row with the neighbouring
        /// column's unshifted value. A and D take from column c+1, B and C from column c-1, while A
        /// and B shift toward row 0 and C and D toward higher rows. Missing neighbours at the edges
        /// contribute 0.
        /// </summary>
        protected void Spread()
        {
            var nA = sA; var nB = sB; var nC = sC; var nD = sD;
            for (int c = 0; c < 23; c++)
            {
                nA[c] = ((A[c] >> 1) | (c < 22 ? A[c + 1] : 0)) & 255;
                nD[c] = (((D[c] << 1) & 255) | (c < 22 ? D[c + 1] : 0)) & 255;
                nB[c] = ((B[c] >> 1) | (c > 0 ? B[c - 1] : 0)) & 255;
                nC[c] = (((C[c] << 1) & 255) | (c > 0 ? C[c - 1] : 0)) & 255;
            }
            // The old planes become scratch for the next call, so A to D refer to different arrays
            // after each Spread.
            sA = A; sB = B; sC = C; sD = D; A = nA; B = nB; C = nC; D = nD;
        }
        protected void ClearPlanes() { Array.Clear(A); Array.Clear(B); Array.Clear(C); Array.Clear(D); }
        /// <summary>
        /// Slot 45 is looked up as slot 38. For slots not on the grid, n is -1, which makes c 0 and
        /// r -1, so callers must check the result before using c and r.
        /// </summary>
        protected static bool Cell(int slot, out int c, out int r) { if (slot == 45) slot = 38; int n = (uint)slot < 256 ? Pos[slot] : -1; c = n / 6; r = n % 6; return n >= 0; }
    }

    public sealed class Bounce : ASim
    {
        private int k;
        /// <summary>
        /// Starts with a full column at column 0 in plane B.
        /// </summary>
        public Bounce() { B[0] = 255; }
        public override void Step()
        {
            Render(1);
            // k runs from 1 to 4 and returns early, so stamping and moving happen on every fifth
            // call.
            if (++k <= 4) return;
            k = 0;
            Stamp(63, 2, 16);
            // Plane A moves one column toward 0 and plane B one column toward 22.
            for (int c = 0; c < 22; c++) A[c] = A[c + 1];
            A[22] = 0;
            for (int c = 22; c > 0; c--) B[c] = B[c - 1];
            B[0] = 0;
            // A full column that reaches either end changes plane, so it reverses direction. Only
            // columns equal to 255 reverse.
            if (A[0] == 255) B[0] = 255;
            if (B[22] == 255) A[22] = 255;
        }
    }

    public sealed class TriBounce : ASim
    {
        private int n;
        public override void Step()
        {
            Render(1);
            n = (n + 1) & 255;
            // Frames with an odd n only render and decay. Stamping and spreading happen on even n.
            if ((n & 1) != 0) return;
            int m = A[8] | B[8] | C[8] | D[8];
            // Column 8 is reseeded when empty, and again when only bit 7 remains. Stamp reads rows
            // 0 to 5 only, so bit 7 lights nothing itself.
            if (m == 0) { C[8] = 1; D[8] = 1; }
            else if (m == 128) { A[8] |= 128; B[8] |= 128; }
            Stamp(63, 1, 24);
            Spread();
        }
    }

    public sealed class RippleConst : ASim
    {
        /// <summary>
        /// Every slot starts at life 1, so RenderGrow brightens them all to 64. A life of 0 would
        /// stay dark.
        /// </summary>
        public RippleConst() { Array.Fill(life, 1); }
        public override void Step()
        {
            RenderGrow();
            // Stamping with life 1 sends covered cells back to dim so they regrow behind the
            // moving pattern.
            Stamp(1, 2, 16);
            Spread();
            // Cells at full life step their hue one unit per frame toward the most recently
            // stamped hue.
            for (int n = 0; n < 112; n++)
            {
                if (life[n] != 64) continue;
                if (hue[n] < lastHue) hue[n]++;
                else if (hue[n] > lastHue) hue[n]--;
            }
        }
        public override void Key(int slot, bool down)
        {
            // Releases are ignored. A press sets the cell's row bit in all four planes, so the
            // ripple spreads from it in every Spread direction.
            if (!down || !Cell(slot, out int c, out int r)) return;
            int bit = 1 << r;
            A[c] |= bit; B[c] |= bit; C[c] |= bit; D[c] |= bit;
        }
    }

    public sealed class KeyFirework : ASim
    {
        /// <summary>
        /// Planes are cleared after each stamp, so a key's bits stamp exactly once and then fade by
        /// 2 per frame.
        /// </summary>
        public override void Step() { Stamp(63, 1, 16); Render(2); ClearPlanes(); }
        public override void Key(int slot, bool down)
        {
            if (!Cell(slot, out int c, out int r)) return;
            int bit = 1 << r;
            if (down)
            {
                // bL is row r-1 and bR is row r+1. For row 0, bL is 0.
                int bL = bit >> 1, bR = (bit << 1) & 255;
                // A press lights the cells around the key but not the key itself: rows r and r+1
                // in the column before, rows r and r-1 in the column after, and rows r-1 and r+1
                // in the key's own column. The release lights the key cell.
                if (c > 0) A[c - 1] |= bit | bR;
                if (c < 22) A[c + 1] |= bit | bL;
                A[c] |= bL | bR;
            }
            else A[c] |= bit;
        }
    }

    /// <summary>
    /// The arrays have 256 entries so that any byte index from the tables fits. Here life counts up
    /// from 0 when a slot is restarted and stops at 95, and it indexes Fade.
    /// </summary>
    public abstract class BSim : Sim
    {
        protected readonly int[] life = new int[256], hue = new int[256], P = new int[23], Dm = new int[23], colHue = new int[23];
        protected int idx, stepCount, hueG, k;
        protected void SetFade(int slot) { int v = hue[slot], a = Fade[life[slot]]; Set(slot, Sc(Wheel[v * 3], a), Sc(Wheel[v * 3 + 1], a), Sc(Wheel[v * 3 + 2], a)); }
        protected void FadeRender()
        {
            // Draws every slot, then advances life by 2 up to 95. Example: 93 goes to 95, and 94
            // goes to 95.
            for (int n = 0; n < 112; n++) { SetFade(n); int h = life[n]; if (h <= 93) life[n] = h + 2; else if (h == 94) life[n] = 95; }
        }
        /// <summary>
        /// Advances by 3 while life is 92 or less, then by 1, so it also stops at 95. Example: 90,
        /// 93, 94, 95.
        /// </summary>
        protected void Life3(int slot) { int h = life[slot]; if (h <= 92) life[slot] = h + 3; else if (h <= 94) life[slot] = h + 1; }
    }

    public sealed class Dots : BSim
    {
        /// <summary>
        /// Every slot starts at the end of its fade.
        /// </summary>
        public Dots() { Array.Fill(life, 95, 0, 112); }
        public override void Step()
        {
            FadeRender();
            // stepCount 1 and 2 return early, so a new dot starts on every third call.
            if (++stepCount <= 2) return;
            stepCount = 0;
            // Walks Seq modulo 160 and restarts the chosen slot at the current hue. The hue then
            // moves on by 16 modulo 224.
            idx = (idx + 1) % 160; int n = Seq[idx];
            if (n == 255) return;
            life[n] = 0; hue[n] = hueG;
            if (n == 149) life[21] = hueG;
            hueG = (hueG + 16) % 224;
        }
    }

    public sealed class Firework : BSim
    {
        public Firework() { Array.Fill(life, 95, 0, 112); }
        public override void Step()
        {
            FadeRender();
            if (++stepCount <= 2) return;
            stepCount = 0;
            // Restarts slots until it reads an entry without the high bit. An entry whose low bits
            // exceed 111 ends the group at once without lighting anything.
            int b;
            do
            {
                idx = (idx + 1) % 158;
                b = Burst[idx];
                int n = b & 127;
                if (n > 111) break;
                hue[n] = hueG; life[n] = 0;
            } while ((b & 128) != 0);
            hueG = (hueG + 8) % 224;
        }
    }

    public sealed class Diag : BSim
    {
        private bool first = true;
        public override void Step()
        {
            // The first call seeds row 0 at column 0 and puts every slot at the end of its fade.
            if (first) { first = false; P[0] |= 1; Array.Fill(life, 95, 0, 112); }
            else
            {
                // New row bits enter at column 0 when row 0's front reaches columns 22, 4, 8, 12,
                // 16 and 20, so the rows start in a staggered diagonal. Reaching column 20 also
                // advances the hue by 32.
                if ((P[22] & 1) != 0) P[0] |= 1;
                if ((P[4] & 1) != 0) P[0] |= 2;
                if ((P[8] & 1) != 0) P[0] |= 4;
                if ((P[12] & 1) != 0) P[0] |= 8;
                if ((P[16] & 1) != 0) P[0] |= 16;
                if ((P[20] & 1) != 0) { hueG = (hueG + 32) % 224; P[0] |= 32; }
            }
            for (int c = 0; c < 23; c++)
                for (int r = 0; r < 6; r++)
                {
                    int n = Grid[c * 6 + r]; if (n == 255) continue;
                    // A set bit restarts the cell with a hue offset of 8 per column from hueG.
                    if (((P[c] >> r) & 1) != 0) { life[n] = 0; hue[n] = (hueG + 8 * c) % 224; }
                    SetFade(n); Life3(n);
                }
            k = (k + 1) & 255;
            // Every third call moves the masks one column toward 22. Column 22's mask is dropped,
            // and bits never change rows.
            if (k % 3 == 0) { for (int c = 22; c > 0; c--) P[c] = P[c - 1]; P[0] = 0; }
        }
    }

    public sealed class Rain : BSim
    {
        public Rain()
        {
            Array.Fill(life, 95, 0, 112);
            // With k starting at 8, the first drop is added on the second call and later drops
            // every third call.
            k = 8;
            for (int c = 0; c < 23; c++) colHue[c] = 8 * c;
        }
        public override void Step()
        {
            for (int c = 0; c < 23; c++)
                for (int r = 0; r < 6; r++)
                {
                    int n = Grid[c * 6 + r]; if (n == 255) continue;
                    if (((Dm[c] >> r) & 1) != 0) { life[n] = 0; hue[n] = colHue[c]; }
                    SetFade(n); Life3(n);
                }
            int j = k; k = (k + 1) & 255;
            if (j % 3 != 0) return;
            // Moves each column's bits up one row. Bits 6 and 7 are kept but not drawn.
            for (int c = 0; c < 23; c++) Dm[c] = (Dm[c] << 1) & 255;
            // Adding 32 modulo 33 walks Col33 backwards. Starting from idx 0, the first column
            // read is Col33[32].
            idx = (idx + 32) % 33; int cc = Col33[idx];
            int old = Dm[cc]; Dm[cc] |= 1;
            // After the shift bit 0 is clear, so old is at most 1 only when the column was empty.
            // A column that starts a new drop from empty gets a hue 32 further on.
            if (old <= 1) colHue[cc] = (colHue[cc] + 32) % 224;
        }
    }

    public sealed class Beam : Sim
    {
        /// <summary>
        /// beam holds up to 6 row bits per column, with bit 0 drawn at grid row 5. act is nonzero
        /// while that column's key is held.
        /// </summary>
        private readonly int[] beam = new int[23], act = new int[23];
        private int idleCount;
        public override void Step()
        {
            int h = 0;
            for (int c = 0; c < 23; c++)
            {
                int n = beam[c];
                // The neighbours' beams add a glow shifted two rows toward bit 0. beam[c-1] has
                // already been updated this frame, while beam[c+1] has not.
                if (c > 0 && beam[c - 1] != 0) n |= beam[c - 1] >> 2;
                if (c <= 20 && beam[c + 1] != 0) n |= beam[c + 1] >> 2;
                for (int r = 0; r < 6; r++)
                {
                    int m = Grid[c * 6 + (5 - r)];
                    if (m == 255) continue;
                    if (((n >> r) & 1) != 0) Set(m, Wheel[h * 3], Wheel[h * 3 + 1], Wheel[h * 3 + 2]);
                    else Set(m, 0, 0, 0);
                }
                // The hue advances 8 per column, starting from 0 in every frame.
                h += 8; if (h >= 224) h -= 224;
                // idleCount is shared by all columns and counts inactive columns within a frame, not
                // frames, so idle beams shrink on roughly every third column visited.
                if (act[c] != 0) beam[c] = ((beam[c] << 1) & 63) | 1;
                else if (++idleCount > 2) { idleCount = 0; beam[c] = (beam[c] >> 1) & 63; }
            }
        }
        public override void Key(int slot, bool down)
        {
            // Slot 45 is looked up as slot 38, as in Cell. A slot off the grid is ignored.
            if (slot == 45) slot = 38;
            int n = (uint)slot < 256 ? Pos[slot] : -1;
            if (n < 0) return;
            int c = n / 6;
            // A press lights bit 0 at once and keeps the column growing by one row per Step. A
            // release leaves the beam to shrink through the idle path.
            if (down) { act[c] = 255; beam[c] |= 1; }
            else act[c] = 0;
        }
    }
}
