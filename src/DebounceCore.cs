/*
 * Debounces key releases: each real key-up is held as pending, and is emitted only once it has
 * stayed released for Ms. A key-down arriving before then cancels it, so the bounce collapses into
 * one continuous press. The caller passes every event to OnKey with a timestamp and an output
 * list, polls NextDue, calls TakeDue when that time arrives, and calls Reset to flush everything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HidSharp;
using HidSharp.Reports;
using Microsoft.Win32;

namespace DeviceBattery;

public sealed class DebounceCore
{
    /// <summary>
    /// The now values must use the same unit as these bounds, since TakeDue compares now minus T
    /// directly against Ms.
    /// </summary>
    public const int MinMs = 10, MaxMs = 80, DefMs = 30;
    /// <summary>
    /// Counts key-downs that cancelled a pending release.
    /// </summary>
    public long Merged;
    public int Ms { get => ms; set => ms = Math.Clamp(value, MinMs, MaxMs); }

    int ms = DefMs;
    readonly record struct Pend(int Scan, bool Ext, double T);
    readonly Dictionary<int, Pend> pending = new();
    readonly HashSet<int> held = new();
    readonly List<(int Vk, Pend P)> tmp = new();

    /// <summary>当前挂起的按键数</summary>
    public int PendingCount => pending.Count;

    /// <summary>该键是否正按住</summary>
    public bool IsHeld(int vk) => held.Contains(vk);

    /// <summary>
    /// 处理一个键盘事件。返回 Eat(吞掉,调用方决定是否补发)/ Pass(原样放行)。
    /// injected 或带 Peldera 签名的合成按键一律 Pass 且不改状态。
    /// </summary>
    public DbVerdict OnKey(int vk, int scan, bool ext, bool up, bool injected, bool marked, double now, List<DbOut> emit)
    {
        if (injected || marked) return DbVerdict.Pass;
        int mark = emit.Count;
        // Flushing first keeps already-due releases ahead of this event in the output.
        TakeDue(now, emit);                                 // 先清旧账，避免顺序错乱
        DbVerdict v;
        if (up)
        {
            held.Remove(vk);
            // A repeated up keeps its first timestamp, so the window is not extended.
            if (!pending.ContainsKey(vk)) pending[vk] = new Pend(scan, ext, now);
            v = DbVerdict.Eat;
        }
        else if (pending.Remove(vk))
        {
            Merged++;
            held.Add(vk);
            v = DbVerdict.Eat;
        }
        else if (held.Contains(vk))
        {
            v = DbVerdict.Pass;
        }
        else
        {
            held.Add(vk);
            // A modifier release still pending would otherwise land after this new key-down.
            if (pending.Keys.Any(IsModifier)) TakeAll(emit);
            v = DbVerdict.Pass;
        }
        // Once releases were emitted, passing this event straight through would overtake them, so
        // it is queued behind them and eaten instead.
        if (emit.Count > mark && v == DbVerdict.Pass) { emit.Add(new DbOut(vk, scan, ext, up)); v = DbVerdict.Eat; }
        return v;
    }

    /// <summary>Shift / Ctrl / Alt(含左右)和左右 Win 算修饰键。</summary>
    public static bool IsModifier(int vk) => vk is 160 or 161 or 162 or 163 or 164 or 165 or 16 or 17 or 18 or 91 or 92;

    /// <summary>把已到期的挂起键全部导出。</summary>
    public void TakeDue(double now, List<DbOut> outs)
    {
        if (pending.Count == 0) return;
        tmp.Clear();
        foreach (var (vk, p) in pending) if (now - p.T >= ms) tmp.Add((vk, p));
        Emit(outs);
    }

    /// <summary>把全部挂起键立即导出。</summary>
    public void TakeAll(List<DbOut> outs)
    {
        if (pending.Count == 0) return;
        tmp.Clear();
        foreach (var (vk, p) in pending) tmp.Add((vk, p));
        Emit(outs);
    }

    /// <summary>导出全部挂起键并清空按住状态。</summary>
    public void Reset(List<DbOut> outs) { TakeAll(outs); held.Clear(); }

    void Emit(List<DbOut> outs)
    {
        if (tmp.Count == 0) return;
        // Oldest release first, keeping the original key order.
        tmp.Sort((a, b) => a.P.T.CompareTo(b.P.T));
        foreach (var (vk, p) in tmp) { pending.Remove(vk); outs.Add(new DbOut(vk, p.Scan, p.Ext, true)); }
        tmp.Clear();
    }

    /// <summary>最早一个挂起键的到期时刻(没有挂起时 +∞)。</summary>
    public double NextDue
    {
        // For example, one pending key at T=100 with Ms=30 gives 130.
        get { double d = double.PositiveInfinity; foreach (var p in pending.Values) d = Math.Min(d, p.T + ms); return d; }
    }
}
