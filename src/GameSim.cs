/*
 * Produces a scripted demo for games without a live connection. Events gives fixed effect times
 * offset from start time `t0`. State gives the lit state at elapsed second `t` for "cs2", "truck",
 * or anything else as League. Every value is a piecewise function of `t`, with Lin providing
 * ramps, so any `t` can be sampled independently and in any order.
 */
namespace DeviceBattery;

// No-device preview: play a scripted timeline for the current game once, then hold the last frame.
internal static class GameSim
{
    /// <summary>
    /// Clamped linear ramp. Lin(14, 13, 15, 58, 24) = 58 + (−34) × 1/2 = 41. When t0 equals t1, one
    /// of the first two branches always matches, so there is no division by zero.
    /// </summary>
    private static double Lin(double t, double t0, double t1, double a, double b)
        => t <= t0 ? a : t >= t1 ? b : a + (b - a) * (t - t0) / (t1 - t0);

    // 演示用的各游戏事件
    public static GameEvent[] Events(string game, double t0) => game switch
    {
        "truck" => new[] { new GameEvent(t0 + 15, GameFx.Flash, new RGB(1, 0.06, 0.04), 0.9) },
        "cs2" => new[] { new GameEvent(t0 + 11, GameFx.Ripple, new RGB(1, 0.2, 0.15)), new GameEvent(t0 + 12.4, GameFx.Ripple, new RGB(1, 0.72, 0.08), 1.35), new GameEvent(t0 + 20.5, GameFx.Shock, new RGB(1, 0.1, 0.05)) },
        _ => new[] { new GameEvent(t0 + 5, GameFx.Ripple, new RGB(1, 0.2, 0.15)),  // 单杀
                     new GameEvent(t0 + 6.5, GameFx.Ripple, new RGB(1, 0.3, 0.2), 1.4), // 双杀
                     new GameEvent(t0 + 8, GameFx.Flash, LolParser.DragonColor("Fire")),
                     new GameEvent(t0 + 12.5, GameFx.Ripple, new RGB(1, 0.72, 0.08), 2.6), // 五杀
                     new GameEvent(t0 + 14, GameFx.Flash, new RGB(0.6, 0.15, 1)) },        // 男爵
    };

    public static GameState State(string game, double t, double t0)
    {
        if (game == "cs2") // 冻结-交火-闪光-燃烧-炸弹倒数-死亡-复活
        {
            var gs = new GameState { Game = "cs2", Clip = 30, ClipMax = 30 };
            gs.Freeze = t < 2.5 || t >= 23;   // 回合间买枪时间
            gs.Money = t < 2.5 ? 0.55 : 0.30; // 起手 8800 → 买枪后 4800
            // For example, at t = 14 the ramp gives 41, falling to 24 by t = 15 and holding until
            // death at 20.5.
            gs.Hp = t < 3.5 ? 100 : t < 5 ? 76 : t < 13 ? 58 : t < 20.5 ? Lin(t, 13, 15, 58, 24) : t < 23 ? 0 : 100;
            gs.Flashed = t >= 5.5 && t < 7.5 ? 1 - (t - 5.5) / 2 : 0;
            // At t = 9.25 the clip shows round(15) = 15. It stays at 0 until 12, then returns to
            // the full 30.
            if (t >= 8 && t < 12) gs.Clip = (int)Math.Round(Lin(t, 8, 10.5, 30, 0));
            gs.Burning = t >= 13 && t < 15.5 ? Lin(t, 13, 15.5, 1, 0.3) : 0;
            // Assuming the caller's logical time is t0 + t, elapsed time since planting is 28 +
            // 2.4 × (t − 15.5): 28 s at t = 15.5 and 40 s at t = 20.5, so the countdown runs 2.4
            // times faster than real time.
            if (t >= 15.5 && t < 20.5) gs.BombAt = t0 + t - (28 + (t - 15.5) * 2.4); // 安装时刻(逻辑秒),倒数加速演示
            gs.Dead = t >= 20.6 && t < 23; // 死亡 2.4 秒,之后复活
            return gs;
        }
        if (game == "truck") return Truck(t);

        var g = new GameState { Game = "lol" };
        // Health ramps 100 → 62 over 2–5 s, then 62 → 22 over 9.5–12 s, and is 0 while dead.
        g.Hp = t < 2 ? 100 : t < 9.5 ? Lin(t, 2, 5, 100, 62) : t < 15.5 ? Lin(t, 9.5, 12, 62, 22) : t < 23.5 ? 0 : 100;
        g.Mana = t < 2 ? 1 : t < 15.5 ? Lin(t, 2, 12, 1, 0.15) : 1;
        g.Dead = t >= 15.5 && t < 23.5;
        // Left counts down from 8 at t = 15.5 to 0 at 23.5, matching the total.
        if (g.Dead) { g.RespawnTotal = 8; g.RespawnLeft = 23.5 - t; }
        return g;
    }

    // 卡车:发动机、油量、转速、灯光、刹车
    private static GameState Truck(double t)
    {
        var g = new GameState { Game = "truck" };
        g.Engine = t >= 1 && t < 24;        // 熄火 → 起动 → 熄火
        g.Fuel = t < 16 ? 0.40 : 0.10;      // 前段油量正常 → 后段低油
        // 转速曲线:怠速 0.30 → 拉高到 0.97 → 换挡回落 → 起伏 → 回到怠速
        g.Rpm = !g.Engine ? 0 : t < 2 ? 0.30 : t < 5.5 ? Lin(t, 2, 5.5, 0.30, 0.97) : t < 6 ? 0.55 : t < 9 ? Lin(t, 6, 9, 0.55, 0.8) :
                t < 12 ? Lin(t, 9, 12, 0.8, 0.35) : t < 15 ? Lin(t, 12, 15, 0.35, 0.75) : t < 20 ? 0.6 : Lin(t, 20, 22, 0.6, 0.3);
        // Beam levels are 0 off, 1 and 2, with 2 held from 11 to 15 s.
        g.Beam = t >= 2 && t < 11 ? 1 : t >= 11 && t < 15 ? 2 : t >= 15 && t < 23 ? 1 : 0; // 近光 → 远光 4 秒 → 近光 → 关
        // Gives a square wave with period 0.8 s, on for the first half of each period.
        bool blink = t % 0.8 < 0.4;
        g.BlinkL = t >= 6.5 && t < 9 && blink;   // 左转向
        g.BlinkR = t >= 12 && t < 14.5 && blink; // 右转向
        g.Brake = t >= 9.5 && t < 11.5 ? Lin(t, 9.5, 10.5, 0.2, 0.5) : // 轻踩
                  t >= 20 && t < 22 ? Lin(t, 20, 20.6, 0.3, 1) : 0;   // 停车踩死
        g.ParkBrake = t >= 22.5 || t < 1.5;      // 起步前和停车后拉手刹
        return g;
    }
}
