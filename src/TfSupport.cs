using System.Text.Json;
using System.Text.Json.Nodes;
namespace DeviceBattery;
// “变换”一栏的标灰判定。
static class TfSupport {
    /// <summary>
    /// The serialized object carries the keys h, v, r and none.
    /// </summary>
    public static object Pack(Note n) => new { h = n.H, v = n.V, r = n.R, none = n.None };
    //把一个灯效在三个不同时刻各渲染一帧，再套上左右翻转、上下翻转、倒放各渲染一次，看字节有没有变化。
    public static Note Probe(ReactiveEffect e, KeySlot[] keys) {
        // A missing render or a length mismatch counts as different, so that transform stays
        // enabled.
        bool Same(byte[] o, byte[] q) {
            if (o == null || q == null || o.Length != q.Length) return false;
            //每个字节差 3 以内算作舍入抖动，不算变化；严格相等会因为一位舍入把整条说明吞掉。
            for (int i = 0; i < o.Length; i++) if (Math.Abs(o[i] - q[i]) > 3) return false;
            return true;
        }
        try {
            var f = e.RenderT;
            //RenderT 是唯一会处理变换的渲染路径；没有它时三项变换都不起作用，给同一句说明。
            if (f == null) {
                string p = e.Ambient
                    ? L10n.L("这个灯效不按方向和时间画，不受变换影响", System.Array.Empty<object>())
                    : L10n.L(
                    "按键反应灯效跟着按下的键走，不受变换影响", System.Array.Empty<object>());
                return new Note(p, p, p);
            }
            //音乐律动跟着音乐走，倒放标灰，翻转照样往下探。
            //屏幕取色读的是屏幕当前的内容，没有倒放可言，直接返回。
            string R0 = e.Music ? L10n.L("音乐律动跟着音乐走，倒放没有效果", System.Array.Empty<object>()) : null;
            if (e.Screen)
                return new Note(null, null, L10n.L("屏幕取色跟着画面走，倒放没有效果",
                    System.Array.Empty<object>()));
            // When the music note already covers reverse, R starts false and no reversed frames
            // are rendered.
            bool H = true, V = true, R = R0 == null;
            //只要有一帧真的画出过东西，对称判定才有意义。
            bool lit = false;
            //静态的灯效正放反放看起来一样，这种情况说“静态没有效果”比说“一样”准确得多。
            //记下第一帧，后面的帧按 Same 的容差和它比。
            byte[] first = null;
            bool staticFrame = true;
            // At each time, one plain frame and one per transform are rendered; once a flag turns
            // false, its renders stop.
            foreach (double t in new[] { 1000.37, 1003.81, 1011.13 }) {
                byte[] A = f(t, 1, keys, default);
                // Any byte above 8 counts as lit.
                if (System.Linq.Enumerable.Any(A, x => x > 8)) lit = true;
                if (H) H = Same(A, f(t, 1, keys, new Transform(true, false, false)));
                if (V) V = Same(A, f(t, 1, keys, new Transform(false, true, false)));
                if (R) R = Same(A, f(t, 1, keys, new Transform(false, false, true)));
                if (first == null) first = A;
                else if (!Same(first, A)) staticFrame = false;
            }
            // Dark frames would match under every flip, so only the music note is kept.
            if (!lit) return new Note(null, null, R0);
            return new Note(
                H ? L10n.L("这个灯效左右对称，翻转看不出变化", System.Array.Empty<object>()) : null,
                V ? L10n.L("这个灯效上下对称，翻转看不出变化", System.Array.Empty<object>()) : null,
                R0 ?? (R && staticFrame
                    ? L10n.L("这个灯效是静态的，倒放没有效果", System.Array.Empty<object>())
                    : (R ? L10n.L("这个灯效正放倒放看起来一样，倒放没有效果", System.Array.Empty<object>()) : null)));
        } catch { return new Note(null, null, null); }
    }
    public sealed record Note(string H, string V, string R) {
        /// <summary>
        /// True only when all three transforms have a reason, so every one is greyed out.
        /// </summary>
        public bool None => H != null && V != null && R != null;
    }
}
