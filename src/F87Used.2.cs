/*
 * Handles the 126 light slots of the keyboard. Union merges three slot lists into one sorted,
 * duplicate-free array and counts what each list added, and Note formats that count. Pack lays
 * per-light colors into a buffer after a caller-supplied header. Union and Pack both drop slots
 * outside 0 to 125.
 */
namespace DeviceBattery;

    internal static class F87Used {
        public const int Max = 126;

        /// <summary>把键、校准、其它灯号三组合并：排序去重，只留 0..125，
        /// 并返回每组实际新增了几个灯号。</summary>
        public static (int[] slots, int keys, int cal, int extra) Union(
            IEnumerable<int> keySlots, IEnumerable<int> calSlots, IEnumerable<int> extraSlots) {
            bool Ok(int s) => s >= 0 && s < Max;
            var set = new SortedSet<int>(keySlots.Where(Ok));
            // Counts are taken in order, so a slot already in an earlier list is credited there.
            // Example: keys {1,2}, cal {2,3}, extra {3,200} give slots [1,2,3] with keys 2, cal 1,
            // extra 0.
            int keys = set.Count;
            foreach (var s in calSlots.Where(Ok)) set.Add(s);
            int cal = set.Count - keys;
            foreach (var s in extraSlots.Where(Ok)) set.Add(s);
            int extra = set.Count - keys - cal;
            return (set.ToArray(), keys, cal, extra);
        }

        public static string Note((int[] slots, int keys, int cal, int extra) u) =>
            $"写的灯号 {u.slots.Length} 个(键 {u.keys} + 校准 {u.cal} + 副灯 {u.extra})";

        /// <summary>在 <paramref name="head"/> 之后放 126 灯的色数据，把 <paramref name="rgb"/> 里的颜色按灯号写进去。
        /// <paramref name="lights"/> 为 null 时写全部 126 灯；<paramref name="order"/> 给出每灯 RGB 三字节的顺序。</summary>
        public static byte[] Pack(byte[] head, IReadOnlyList<int>? lights, byte[] rgb,
            int[]? order = null) {
            int h = head.Length;
            var p = new byte[h + Max * 3];
            head.CopyTo(p, 0);
            // order says where each of R, G, B lands within a light's 3 bytes; {1,0,2} puts the
            // first source byte at offset 1. Any other length falls back to the source order.
            int[] o = order is { Length: 3 } ? order : new[] { 0, 1, 2 };
            void One(int li) {
                // Slots out of range, or without a full color triple in rgb, are skipped, so their
                // bytes stay zero as do slots not listed.
                if (li < 0 || li >= Max || rgb.Length < (li + 1) * 3) return;
                p[h + o[0] + li * 3] = rgb[li * 3];
                p[h + o[1] + li * 3] = rgb[li * 3 + 1];
                p[h + o[2] + li * 3] = rgb[li * 3 + 2];
            }
            if (lights == null) { for (int li = 0; li < Max; li++) One(li); }
            else { foreach (int li in lights) One(li); }
            return p;
        }
    }
