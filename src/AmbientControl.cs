using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

internal static class AmbientControl
{
    public const string Key = "ambientNative";
    /// <summary>
    /// The setting is stored under the caller's prefix plus "ambientNative" and defaults to false.
    /// </summary>
    public static bool Native(string prefix) => Settings.Bool(prefix + Key, false);
    public static void SetNative(string prefix, bool value) => Settings.Set(prefix + Key, value);
    public static bool Shown(Board board)
        => board.Id == "hero68he" && Hero68AirAmbient.Available
           || board.Side != null || board.Strips.Length > 0
           || board.Id == "brabenor-made84v2"
           || board.Id == "asus-tx75"
           || board.Id == "asus-falchion75he"
           || Eweadn.Models.Any(m => m.Id == board.Id && m.Deco)
           || AsusKb.HasUnderglow(board.Id)
           || StripBright.Shown(board);

    /// <summary>
    /// Splits start..start+count into runs that skip excluded indices and are at most limit long.
    /// For example, 0, 10, {3}, 4 gives (0,3), (4,4), (8,2).
    /// </summary>
    public static IEnumerable<(int Start, int Count)> Ranges(int start, int count, HashSet<int> excluding, int limit)
    {
        // A negative start or a non-positive count or limit yields nothing.
        if (start < 0 || count <= 0 || limit <= 0) yield break;
        for (int cursor = start, end = start + count; cursor < end; )
        {
            if (excluding.Contains(cursor)) { cursor++; continue; }
            int first = cursor;
            while (cursor < end && cursor - first < limit && !excluding.Contains(cursor)) cursor++;
            yield return (first, cursor - first);
        }
    }
}
