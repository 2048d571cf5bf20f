/*
 * Turns each Counter-Strike 2 JSON payload into a GameState snapshot plus a list of one-shot light
 * events. Kills, headshots, bomb status and round phase from the previous payload are kept between
 * calls, so events fire only on a change. Payloads must therefore be fed in arrival order, with
 * `now` taken from the same clock each time, because the bomb plant time is stored in that clock.
 * Str and Int walk nested property paths and fall back to null or a default when any step is
 * missing or has the wrong kind.
 */
using System.Text.Json;

namespace DeviceBattery;

// Counter-Strike 2 GSI state.
internal sealed class Cs2Parser
{
    /// <summary>
    /// Values from the last payload that described our own player, compared against the new ones to
    /// detect kills.
    /// </summary>
    private int prevKills, prevHs;
    private string prevBomb = "", prevPhase = "";
    private double bombAt; // 本地时钟:炸弹安装的那一秒
    public bool Menu { get; private set; }

    public (GameState state, List<GameEvent> events) Feed(string json, double now)
    {
        var fx = new List<GameEvent>();
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // The provider id is the local client. The player block can describe whoever is being
        // spectated, so comparing the two ids tells us whether the data is our own.
        var@this = Str(root, "provider", "steamid");
        var seat = Str(root, "player", "steamid");
        Menu = Str(root, "player", "activity") == "menu" || !root.TryGetProperty("player", out _);
        // In the menu there is no state to show. Bomb tracking is cleared so a stale plant time
        // cannot carry into the next match.
        if (Menu) { prevBomb = ""; bombAt = 0; return (null, fx); }

        // If either id is missing, `me` is false, so the player counts as dead outside freezetime
        // and all personal values are zeroed.
        bool me = @this != null && @this == seat;
        string phase = Str(root, "round", "phase") ?? "";
        string bomb = Str(root, "round", "bomb") ?? "";
        // Health defaults to 100 when absent, so a missing field does not read as dead.
        int hp = Int(root, 100, "player", "state", "health");
        int kills = Int(root, 0, "player", "state", "round_kills");
        int hs = Int(root, 0, "player", "state", "round_killhs");

        var gs = new GameState {
            Game = "cs2",
            // freezetime 不算死亡
            Dead = (!me || hp <= 0) && phase != "freezetime",
            Hp = me ? hp : 0,                                     // 观战别人时不用被观战者的 health
            // 观战别人时闪光/燃烧/金钱是被观战者的 → 清零
            Flashed = me ? Int(root, 0, "player", "state", "flashed") / 255.0 : 0,
            Burning = me ? Int(root, 0, "player", "state", "burning") / 255.0 : 0,
            Money = me ? Math.Min(1, Int(root, 0, "player", "state", "money") / 16000.0) : 0,
            Freeze = phase == "freezetime",
        };

        // 弹药:只看当前激活的武器(有弹匣容量 = 枪;round_kills 是本回合击杀数,别混)
        if (me && root.TryGetProperty("player", out var pl) && pl.TryGetProperty("weapons", out var ws) && ws.ValueKind == JsonValueKind.Object)
            foreach (var w in ws.EnumerateObject())
            {
                // Only the weapon currently held is shown. If several were marked active, the last
                // one enumerated would win.
                if (Str(w.Value, "state") != "active") continue;
                var type = Str(w.Value, "type") ?? "";
                int cmax = Int(w.Value, -1, "ammo_clip_max");
                // A missing clip capacity defaults to -1, so any weapon without a magazine is
                // skipped here, along with the named non-gun types.
                if (type == "Knife" || type == "Grenade" || type == "C4" || cmax <= 0) continue;
                gs.Clip = Int(w.Value, 0, "ammo_clip"); gs.ClipMax = cmax;
            }

        // 击杀脉冲:round_kills 只在击杀后增加
        if (me)
        {
            // Strength grows with the round's kill count: the third kill gives 1 + 0.35 × 2 = 1.7.
            // The colour is gold only when the headshot count rose in the same payload.
            if (kills > prevKills)
                fx.Add(new GameEvent(now, GameFx.Ripple, hs > prevHs ? new RGB(1, 0.72, 0.08) : new RGB(1, 0.2, 0.15), 1 + 0.35 * (kills - 1)));
            prevKills = kills; prevHs = hs;
        }
        // Runs after this payload's kill check, so a count that carries into the new round cannot
        // fire a ripple on the following payload.
        if (gs.Freeze && prevPhase != "freezetime") { prevKills = 0; prevHs = 0; } // 新回合计数本就从 0 起,补一次防止跨轮残留

        // 炸弹:用本地时钟记下安装的那一秒
        if (bomb == "planted" && prevBomb != "planted") bombAt = now;
        // Any non-planted status, including defused and exploded, clears the plant time.
        if (bomb != "planted")                          bombAt = 0;
        // Each outcome fires once, on the transition into that status, not on every payload that
        // repeats it.
        if (bomb == "defused" && prevBomb != "defused") fx.Add(new GameEvent(now, GameFx.Flash, new RGB(0.1, 0.4, 1), 1));
        if (bomb == "exploded"  && prevBomb != "exploded") fx.Add(new GameEvent(now, GameFx.Shock, new RGB(1, 0.1, 0.05), 1));
        gs.BombAt = bombAt;
        prevBomb = bomb; prevPhase = phase;
        return (gs, fx);
    }

    // ---- path helpers: root.Get("a","b") ----
    private static bool Get(JsonElement e, out JsonElement v, params string[] path)
    {
        // An empty path returns true with the element itself.
        v = e;
        foreach (var k in path)
            if (v.ValueKind != JsonValueKind.Object || !v.TryGetProperty(k, out v)) return false;
        return true;
    }
    /// <summary>
    /// Numbers are returned as raw text, so an id sent as a JSON number still compares as a string.
    /// </summary>
    private static string? Str(JsonElement e, params string[] path)
        => !Get(e, out var v, path) ? null
         : v.ValueKind == JsonValueKind.String ? v.GetString()
         : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : null;
    /// <summary>
    /// Non-integer or out-of-range numbers fall back to `def` just like missing ones.
    /// </summary>
    private static int Int(JsonElement e, int def, params string[] path)
        => Get(e, out var v, path) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : def;
}
