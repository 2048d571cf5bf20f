using System.Collections.Generic;
namespace DeviceBattery;

// An older form of the two render delegates; ReactiveEffect.Delegates.cs holds the ones the callers use.
public sealed partial class ReactiveEffect
{
    delegate byte[] RenderFn(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L);
    delegate (byte[] a, byte[] m) DualFn(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L);

    // Nothing calls these two; RenderTransformed and RenderTransformedAt, which they call, stand nowhere.
    static byte[] RenderFlat(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) =>
        RenderTransformed(now, sp, L, default(Transform));

    static byte[] RenderShifted(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L, Transform tr, double dy) =>
        RenderTransformedAt(now, sp, L, tr, dy);
}
