/*
 * Maps a fixed list of action ids to hotkeys and back. An action's index in Order picks an F key
 * and a modifier tier. Combo, Key and ComboName go from an id to its keys, and Action goes from a
 * received key back to its id. Ids whose index lies past Tiers.Length × FKeys.Length get no combo.
 */
using System.Text.Json.Serialization;

namespace DeviceBattery;

// 组合键：每个动作对应一个固定组合，第 i 个 = 档位「下标 / 12」+ F 键「下标 % 12」。
// 改成别的组合只发 id，不用带键号；新动作往后加，别动已有的。
internal static class KMHardPeldera
{
    /// <summary>
    /// Folds the upper four modifier bits onto the lower four, so 0x50 becomes 0x05 and either half
    /// matches the same tier.
    /// </summary>
    public static byte Norm(byte m) => (byte)(((m | (m >> 4)) & 0x0F));
    public static (int usage, byte mods)? Combo(string id)
    {
        var i = Array.IndexOf(Order, id);
        // The index splits as tier = i / 12 and F key = i % 12. For example, index 14 gives
        // FKeys[2], which is usage 60, with Tiers[1].
        return i < 0 || i >= Tiers.Length * FKeys.Length ? null : (FKeys[i % FKeys.Length], Tiers[i / FKeys.Length]);
    }
    public static string? Action(int usage, byte mods)
    {
        var c = Array.IndexOf(FKeys, usage);
        var t = Array.IndexOf(Tiers, Norm(mods));
        if (c < 0 || t < 0) return null;
        // For example, usage 60 with mods 0x0D gives c=2, t=1 and i=1*12+2=14, which is speedDown.
        var i = t * FKeys.Length + c;
        return i < Order.Length ? Order[i] : null;
    }
    /// <summary>
    /// Only type 0x10 keys with a nonzero Code2 are looked up, with Code2 as the usage and Code1 as
    /// the modifier byte.
    /// </summary>
    public static string? Action(MKKey k) => k.Type == 0x10 && k.Code2 != 0 ? Action(k.Code2, k.Code1) : null;
    public static MKKey? Key(string id) => Combo(id) is var (usage, mods) ? MKKey.Key(usage, mods) : null;
    public static string ModsName(byte m) =>
        ((m & 0x01) != 0 ? "Ctrl+" : "") + ((m & 0x04) != 0 ? "Alt+" : "") +
        ((m & 0x02) != 0 ? "Shift+" : "") + ((m & 0x08) != 0 ? "Win+" : "");
    public static string ComboName(string id) =>
        Combo(id) is var (usage, mods) ? ModsName(Norm(mods)) + "F" + (usage - 57) : "?";
    public static readonly byte[] Tiers = { 0x0F, 0x0D, 0x07 }; // Ctrl+Shift+Alt+Win / Ctrl+Alt+Win / Ctrl+Shift+Alt
    public static readonly int[] FKeys = Enumerable.Range(58, 12).ToArray(); // F1~F12
    // 动作顺序 = 组合的下标。后加的排后面。
    public static readonly string[] Order =
    {
        "nextFavorite", "prevFavorite", "nextEffect", "prevEffect", "randomEffect",
        "togglePause", "toggleFreeze", "toggleFavorite",
        "brightUp", "brightDown", "toggleLightsOff", "satUp", "satDown", "speedUp", "speedDown",
        "nextPalette", "prevPalette", "toggleKeyLeds", "toggleRearLeds", "toggleSideLeds",
        "toggleFlipH", "toggleFlipV", "toggleReverse", "nextTransform", "clearTransform",
        "toggleOverlay", "nextOverlay", "prevOverlay", "toggleOverlayOnly",
        "toggleMusic", "toggleGame", "openLights",
    };
}
