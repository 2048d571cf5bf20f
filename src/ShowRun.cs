using System;

namespace DeviceBattery;

/// <summary>
/// 一场正在播放的灯光秀：持有当前和下一轮的编排，随时间推进，循环时滚动到下一轮。
/// </summary>
sealed class ShowRun
{
    public ShowCore.Plan Cur;
    public ShowCore.Plan Next;
    public double T;
    public double LastNow;
    public double SoloT;
    public readonly int Seed;
    readonly Random rng;

    public ShowDef Def { get; private set; }
    public int SoloGen = -1;

    public ShowRun(ShowDef d, int seed)
    {
        Def = d;
        Seed = seed;
        // Seeded, so the same seed replays the same plan sequence.
        rng = new Random(seed);
        Cur = ShowCore.MakePlan(d, rng, -1, -1, 0);
        Next = NextOf(Cur);
    }

    /// <summary>
    /// Each plan starts from the previous plan's last transition and order so the loop seam stays
    /// continuous. After an empty plan it starts fresh.
    /// </summary>
    ShowCore.Plan NextOf(ShowCore.Plan p) =>
        p.Order.Length != 0
            ? ShowCore.MakePlan(Def, rng, p.Tr[^1], p.Order[^1], p.TrLen[^1])
            : ShowCore.MakePlan(Def, rng, -1, -1, 0);

    public void Advance(double dt)
    {
        T += Math.Max(0, dt);
        // A loop, so one long dt can skip several rounds; Total > 0 stops a zero-length plan from
        // spinning. Without Loop, T grows past Total.
        while (Def.Loop && Cur.Total > 0 && T >= Cur.Total)
        {
            T -= Cur.Total;
            Cur = Next;
            Next = NextOf(Cur);
        }
    }

    public ShowCore.At State => ShowCore.State(Def, Cur, Next, T);

    /// <summary>换上新的定义；编排签名没变时只替换定义，保持播放进度。</summary>
    public void Rebind(ShowDef d)
    {
        bool samePlan = d.PlanSig == Def.PlanSig;
        Def = d;
        if (samePlan) return;
        // New plans continue the same rng rather than reseeding. Elapsed time is kept, wrapped
        // into the new length when looping.
        Cur = ShowCore.MakePlan(d, rng, -1, -1, 0);
        Next = NextOf(Cur);
        if (T >= Cur.Total) T = d.Loop && Cur.Total > 0 ? T % Cur.Total : T;
    }
}
