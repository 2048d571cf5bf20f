namespace DeviceBattery;

/// <summary>
/// Draws one frame of the game link: the game state's bars and washes and the recent events, each only
/// while its FxList switch is on. canvas holds colour already multiplied by alpha (0..1, three per light),
/// alpha how much of the game shows over the lights beneath; GameLink.Apply blends them in.
/// </summary>
internal static class GameLayer
{
    static readonly RGB White = new(1, 1, 1), Red = new(1, 0.05, 0.03), Amber = new(1, 0.55, 0.02), Green = new(0.1, 1, 0.2),
        Blue = new(0.1, 0.35, 1), Orange = new(1, 0.35, 0.02), Money = new(0.2, 1, 0.35);

    public static void Render(GameState st, GameEvent[] evs, double now, KeySlot[] keys, double[] canvas, double[] alpha, Func<string, bool> on)
    {
        var lit = keys.Where(k => k.Slot >= 0 && k.Slot < alpha.Length && k.Slot * 3 + 2 < canvas.Length).ToArray();
        if (st == null || lit.Length == 0) return;
        // Rows from the key centres: a step of more than half a key height starts a new row (0 = top).
        double h = lit.Average(k => k.Rect.Height), x0 = lit.Min(k => k.Cx), w = Math.Max(1e-6, lit.Max(k => k.Cx) - x0);
        var ys = lit.Select(k => k.Cy).Distinct().OrderBy(y => y).ToList();
        var rowOf = new Dictionary<double, int>(); int row = 0;
        for (int i = 0; i < ys.Count; i++) { if (i > 0 && ys[i] - ys[i - 1] > h / 2) row++; rowOf[ys[i]] = row; }
        int rows = row + 1;
        double U(KeySlot k) => (k.Cx - x0) / w;
        KeySlot[] Row(int r) => lit.Where(k => rowOf[k.Cy] == Math.Min(r, rows - 1)).OrderBy(k => k.Cx).ToArray();

        void Paint(KeySlot k, RGB c, double a)
        {
            a = Math.Clamp(a, 0, 1); if (a <= 0) return;
            int i = k.Slot;
            canvas[i * 3] = canvas[i * 3] * (1 - a) + c.R * a;
            canvas[i * 3 + 1] = canvas[i * 3 + 1] * (1 - a) + c.G * a;
            canvas[i * 3 + 2] = canvas[i * 3 + 2] * (1 - a) + c.B * a;
            alpha[i] = alpha[i] * (1 - a) + a;
        }
        void All(RGB c, double a) { foreach (var k in lit) Paint(k, c, a); }
        // Lights the first share of a row from the left; the rest of the row goes dark.
        void Bar(int r, double share, RGB c)
        {
            var ks = Row(r); int n = (int)Math.Ceiling(Math.Clamp(share, 0, 1) * ks.Length);
            for (int i = 0; i < ks.Length; i++) Paint(ks[i], i < n ? c : RGB.Black, 1);
        }
        RGB Mix(RGB a, RGB b, double u) => new(a.R + (b.R - a.R) * u, a.G + (b.G - a.G) * u, a.B + (b.B - a.B) * u);
        double Pulse(double hz) => 0.5 + 0.5 * Math.Cos(now * hz * 2 * Math.PI);

        switch (st.Game)
        {
            case "cs2":
                if (on("cs.death") && st.Dead) All(new RGB(0.12, 0, 0), 0.9);
                if (on("cs.fire") && st.Burning > 0) foreach (var k in lit) Paint(k, Orange, st.Burning * (0.55 + 0.45 * Math.Sin(now * 13 + k.Slot * 1.7)));
                if (!st.Dead && on("cs.hp")) Bar(0, st.Hp / 100, Mix(Red, Green, st.Hp / 100));
                if (st.Freeze && on("cs.money")) Bar(1, st.Money, Money);
                else if (!st.Dead && on("cs.ammo") && st.ClipMax > 0 && st.Clip >= 0)
                    Bar(1, st.Clip == 0 ? Pulse(3) > 0.5 ? 1 : 0 : (double)st.Clip / st.ClipMax, st.Clip == 0 ? Red : Amber);
                if (on("cs.bomb") && st.BombAt > 0)
                {
                    // The 40 s fuse: the beat quickens from 1 Hz to 6 Hz as it runs out.
                    double left = Math.Clamp(1 - (now - st.BombAt) / 40, 0, 1);
                    foreach (var k in Row(rows - 1)) Paint(k, Red, Pulse(1 + 5 * (1 - left)));
                }
                if (on("cs.flash") && st.Flashed > 0) All(White, st.Flashed);
                break;
            case "lol":
                if (st.Dead)
                {
                    if (on("lol.death"))
                    {
                        All(new RGB(0.06, 0.06, 0.08), 0.85);
                        if (st.RespawnTotal > 0) Bar(0, st.RespawnLeft / st.RespawnTotal, White);
                    }
                }
                else
                {
                    if (on("lol.hp")) Bar(0, st.Hp / 100, Mix(Red, Green, st.Hp / 100));
                    if (on("lol.mana") && st.Mana >= 0) Bar(1, st.Mana, Blue);
                }
                break;
            case "truck":
                if (on("truck.beam") && st.Beam > 0) for (int r = 2; r < rows - 1; r++) foreach (var k in Row(r)) Paint(k, White, st.Beam >= 2 ? 0.8 : 0.3);
                if (on("truck.rpm") && st.Engine) Bar(0, st.Rpm, st.Rpm > 0.85 ? Red : st.Rpm > 0.65 ? Amber : Green);
                if (on("truck.fuel") && (st.FuelWarn || st.Fuel >= 0 && st.Fuel < 0.15)) foreach (var k in Row(1)) Paint(k, Amber, Pulse(1));
                if (on("truck.blink"))
                    foreach (var k in lit)
                        if (st.BlinkL && U(k) < 1 / 3.0 || st.BlinkR && U(k) > 2 / 3.0) Paint(k, Amber, 1);
                if (on("truck.brake") && (st.Brake > 0 || st.ParkBrake)) foreach (var k in Row(rows - 1)) Paint(k, Red, Math.Max(st.Brake, st.ParkBrake ? 0.5 : 0));
                break;
        }

        foreach (var e in evs)
        {
            double age = now - e.T;
            if (age < 0 || age > 3 || !on(EventFx(st.Game, e.Kind))) continue;
            if (e.Kind == GameFx.Flash) { All(e.Color, e.Size * Math.Exp(-age * 3)); continue; }
            // Ripple and Shock: a ring that leaves the board's centre at 1.2 board widths a second; a
            // bigger event makes a wider, longer ring, and Shock also flashes the whole board.
            double life = 0.8 * Math.Max(0.5, e.Size), fade = 1 - age / life;
            if (fade <= 0) continue;
            if (e.Kind == GameFx.Shock) All(e.Color, Math.Exp(-age * 2));
            double radius = age * 1.2, width = 0.08 * Math.Max(0.5, e.Size), cy = lit.Average(k => k.Cy);
            foreach (var k in lit)
            {
                double d = Math.Sqrt(Math.Pow(U(k) - 0.5, 2) + Math.Pow((k.Cy - cy) / w, 2));
                Paint(k, e.Color, fade * Math.Exp(-Math.Pow((d - radius) / width, 2)));
            }
        }
    }

    /// <summary>The FxList switch an event of this game and kind answers to.</summary>
    static string EventFx(string? game, GameFx kind) => game switch
    {
        "cs2" => kind == GameFx.Ripple ? "cs.kill" : "cs.bomb",
        "lol" => kind == GameFx.Ripple ? "lol.kill" : "lol.dragon",
        _ => "truck.damage",
    };
}
