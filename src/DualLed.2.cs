/*
 * Works on flat RGB buffers holding 3 bytes per LED. Fill copies colours into extra slots from one
 * of two sources, and Merge replaces LEDs that match a reference colour.
 */
using System;

namespace DeviceBattery
{
    internal static class DualLed
    {
        /// <summary>
        /// extra 里是「目标槽号 → 源灯珠号」对，每颗 3 字节 RGB。
        /// isAlt 为真的槽从 alt 取色；其余从 rgb 取色，keepLit 时目标槽已经有颜色就不动它。
        /// </summary>
        public static void Fill(byte[] leds, byte[] rgb,
            (int slot, int src)[] extra, byte[] alt, Func<int, bool> isAlt, bool keepLit)
        {
            foreach (var (slot, src) in extra)
            {
                // Slots that don't fit in leds are skipped. An alt slot whose source lies outside
                // alt falls back to rgb, still subject to keepLit.
                if ((slot + 1) * 3 > leds.Length) continue;
                if (alt != null && isAlt(slot) && (src + 1) * 3 <= alt.Length)
                    Array.Copy(alt, src * 3, leds, slot * 3, 3);
                else if ((src + 1) * 3 <= rgb.Length
                    && (!keepLit || (leds[slot * 3] == 0 && leds[slot * 3 + 1] == 0 && leds[slot * 3 + 2] == 0)))
                    Array.Copy(rgb, src * 3, leds, slot * 3, 3);
            }
        }

        /// <summary>
        /// 以 f 为底：f 与 m 颜色相同的灯珠换成 a 的颜色，其余保留 f。
        /// </summary>
        public static byte[] Merge(byte[] f, byte[] m, byte[] a)
        {
            var o = (byte[])f.Clone();
            // Only whole triples are visited. A trailing partial LED, and any LED beyond the end
            // of m or a, keeps f's bytes.
            for (int i = 0; i + 2 < o.Length; i += 3)
            {
                if (i + 2 < m.Length && i + 2 < a.Length
                    && f[i] == m[i] && f[i + 1] == m[i + 1] && f[i + 2] == m[i + 2])
                { o[i] = a[i]; o[i + 1] = a[i + 1]; o[i + 2] = a[i + 2]; }
            }
            return o;
        }
    }
}
