/*
 * Turns a stream of raw key events into one captured key. Feed is called once per event and keeps
 * the held-modifier list and a pending lone modifier between calls. It returns Done or Cancel once
 * the key is settled, and null while it is still undecided.
 */
namespace DeviceBattery;

// 按键捕获状态机。
// 单键模式：摁下一个非修饰键就出结果；单独摁一个修饰再放开，结果就是这个修饰。
// 组合模式：按着修饰时摁下一个非修饰键出结果，带上按着的修饰。
//
// 这是个纯状态机，喂按键进去、吐结果出来：不碰窗口、不碰计时器。
internal sealed class KMCapture
{
    public enum Mode { Single, Combo, OneKey = Single }

    // 单键模式下单独按着的那个修饰，放开时就是结果
    int? pendingMod;
    readonly List<int> held = new();   // 物理键报告里，按着的修饰

    public KMCapture(Mode m) { M = m; }

    public readonly Mode M;

    public abstract record Result;
    // Mods 只有组合模式才有（有序；单键是空的）
    public sealed record Done(int Usage, List<string> Mods) : Result
    {
        public override string ToString() => $"Done({Usage}, {string.Join("+", Mods)})";
    }
    public sealed record Cancel : Result;

    // 喂一个物理键。有结果就返回结果，没定论就 null。rep = 长按出来的重复键。
    public Result? Feed(int u, bool down, bool rep = false)
    {
        if (!KMKeys.Known(u) || rep) return null;
        if (KMKeys.IsModifier(u))
        {
            if (down)
            {
                if (!held.Contains(u)) held.Add(u);
                // Only a modifier pressed while no other modifier is held can become the result.
                // Pressing a second one clears the pending value.
                pendingMod = M == Mode.Single && held.Count == 1 ? u : null;
                return null;
            }
            held.Remove(u);
            if (M == Mode.Single && pendingMod == u) return new Done(u, new());
            pendingMod = null;
            return null;
        }
        if (!down) return null;
        // 按了真键就放弃「放开修饰算结果」
        pendingMod = null;
        if (u == 41 && held.Count == 0) return new Cancel();          // 单纯一个 Esc 才取消；带着修饰的 Esc 是要录的组合
        if (M == Mode.Single) return new Done(u, new());
        // 组合：Caps Lock 和没带修饰的键不算
        if (u == 57 || held.Count == 0) return null;
        // Mods come out in KMMods.All order, not press order, so the same modifiers pressed in any
        // order give the same list.
        return new Done(u, KMMods.All.Where(m => held.Any(h => KMMods.Of(h) == m)).ToList());
    }
}
