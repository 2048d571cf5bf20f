/*
 * Converts the League allgamedata JSON into a GameState plus light events. The local player is
 * identified by names taken from activePlayer, which are then matched against allPlayers entries
 * and event fields. The highest event id seen is kept so each event fires once, and the peak
 * respawn timer is kept to report the total. Reset must be called when the connection is lost.
 */
using System.Text.Json;

namespace DeviceBattery;

// League Live Client Data API state:
// /liveclientdata/allgamedata.
internal sealed class LolParser
{
    /// <summary>
    /// -1 means no event list has been seen yet.
    /// </summary>
    private int maxId = -1;
    private double respawnTotal; // 复活倒计时峰值(逻辑时间),用于换算"已过去比例"

    public string? Me { get; private set; }

    public void Reset() { maxId = -1; respawnTotal = 0; }

    public (GameState? state, List<GameEvent> events) Feed(string json, double now)
    {
        var fx = new List<GameEvent>();
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (!root.TryGetProperty("activePlayer", out var ap) || ap.ValueKind != JsonValueKind.Object)
            return (null, fx); // 还在对局外

        // Riot ID 与召唤师名并存:取 allPlayers 里描述同一人的那条
        var names = new HashSet<string>(new[] { S(ap, "riotIdGameName"), S(ap, "riotId"), S(ap, "summonerName") }.Where(x => !string.IsNullOrEmpty(x)));
        // A name matches directly or by its part before '#': "Name#TAG" matches a stored "Name".
        bool IsMe(string? n) => !string.IsNullOrEmpty(n) && (names.Contains(n) || names.Contains(n.Split('#')[0]));
        // Set to one of the collected names, or null when none were present.
        Me = names.FirstOrDefault();

        var gs = new GameState { Game = "lol" };

        // 生命值/蓝量(%)
        if (ap.TryGetProperty("championStats", out var cs))
        {
            double hp = D(cs, "currentHealth"), hpMax = D(cs, "maxHealth");
            double mp = D(cs, "resourceValue"), mpMax = D(cs, "resourceMax");
            // Health is a percentage: 450 / 600 gives 75. Mana is a fraction, and -1 when the
            // champion has no resource maximum.
            gs.Hp = hpMax > 0 ? Math.Clamp(hp / hpMax * 100, 0, 100) : 100;
            gs.Mana = mpMax > 0 ? Math.Clamp(mp / mpMax, 0, 1) : -1;
        }
        // 死亡 + 复活倒计时
        if (root.TryGetProperty("allPlayers", out var players) && players.ValueKind == JsonValueKind.Array)
            foreach (var p in players.EnumerateArray())
                if (IsMe(S(p, "riotIdGameName")) || IsMe(S(p, "summonerName")) || IsMe(S(p, "riotId")))
                {
                    gs.Dead = p.TryGetProperty("isDead", out var d) && d.ValueKind == JsonValueKind.True;
                    // Missing timers read as 0.
                    gs.RespawnLeft = D(p, "respawnTimer");
                    break;
                }
        // Keeps the largest timer seen while dead: 30, 29, 28 give a total of 30. Being alive
        // clears it for the next death.
        if (gs.Dead) { respawnTotal = Math.Max(respawnTotal, gs.RespawnLeft); gs.RespawnTotal = respawnTotal; }
        else respawnTotal = 0;

        // 击杀/多杀/团灭/龙/男爵闪烁。首帧只记最大 id,不回放历史事件
        if (root.TryGetProperty("events", out var evs) && evs.TryGetProperty("Events", out var list) && list.ValueKind == JsonValueKind.Array)
        {
            bool first = maxId < 0;
            int m = maxId;
            foreach (var e in list.EnumerateArray())
            {
                // An event without an id reads as 0 and is skipped once maxId is 0 or more.
                int id = (int)D(e, "EventID");
                if (id <= maxId) continue;
                m = Math.Max(m, id);
                // The first list only records ids, so events from before connecting produce no
                // effects.
                if (first) continue;
                switch (S(e, "EventName"))
                {
                    case "ChampionKill": // 我击杀:红闪
                        if (IsMe(S(e, "KillerName")))
                            fx.Add(new GameEvent(now, GameFx.Ripple, new RGB(1, 0.2, 0.15), 1)); break;
                    case "Multikill": if (IsMe(S(e, "KillerName"))) {
                            int ks = (int)D(e, "KillStreak"); // 2=双杀 … 5=五杀
                            // KillStreak 3 gives strength 1 + 0.4 × 2 = 1.8. At 5, the colour
                            // switches to gold with strength 2.6.
                            fx.Add(new GameEvent(now, GameFx.Ripple, ks >= 5 ? new RGB(1, 0.72, 0.08) : new RGB(1, 0.3, 0.2), 1 + 0.4 * (ks - 1)));
                        } break;
                    case "Ace": if (IsMe(S(e, "Acer"))) fx.Add(new GameEvent(now, GameFx.Ripple, new RGB(1, 0.72, 0.08), 2.2)); break;
                    case "DragonKill": // 龙:按种类着色,两条龙死同一帧就闪两下
                        fx.Add(new GameEvent(now, GameFx.Flash, DragonColor(S(e, "DragonType")), 1)); break;
                    case "BaronKill": fx.Add(new GameEvent(now, GameFx.Flash, new RGB(0.6, 0.15, 1), 1)); break;
                }
            }
            // Raised to at least 0 so that an empty first list still ends first-frame mode.
            maxId = Math.Max(m, 0);
        }
        return (gs, fx);
    }

    /// <summary>
    /// Unknown or missing dragon types fall back to orange.
    /// </summary>
    public static RGB DragonColor(string? t) => t switch
    {
        "Fire" => new RGB(1, 0.12, 0.05),     "Water" => new RGB(0, 0.85, 1),
        "Earth" => new RGB(0.55, 0.3, 0.1),  "Air" => new RGB(1, 1, 1),
        "Hextech" => new RGB(0.45, 0.35, 1), "Chemtech" => new RGB(0.3, 1, 0.2),
        "Elder" => new RGB(1, 0.72, 0.08),   _ => new RGB(1, 0.5, 0.1),
    };

    private static string? S(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Missing or non-numeric values read as 0.
    /// </summary>
    private static double D(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
}
