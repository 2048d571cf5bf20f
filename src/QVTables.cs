/*
 * Loads the embedded qv_tables.json once, when T is created, into an id → table map that the
 * indexer reads. A missing resource, a parse failure or a null result leaves the map empty instead
 * of throwing.
 */
using System.Text.Json;

namespace DeviceBattery;

/// <summary>
/// VIA 板的矩阵表:型号 id → 「槽:行:列:键码」空格分隔(见 QVModel.Slots)。
/// 读内嵌的 qv_tables.json(id → 表);没有这份表或没有这个 id 就是空表,这块板读写都不开放。
/// </summary>
internal static class QVTables
{
    public static readonly Tables T = new();

    internal sealed class Tables
    {
        readonly Dictionary<string, string> t = Load();
        public string this[string id] => t.TryGetValue(id, out var s) ? s : "";

        static Dictionary<string, string> Load()
        {
            try
            {
                // A null stream (no such resource) gives an empty map; a malformed file is caught
                // below.
                using var s = KeyMap.Resource("qv_tables.json");
                return s == null ? new() : JsonSerializer.Deserialize<Dictionary<string, string>>(s) ?? new();
            }
            catch { return new(); }
        }
    }
}
