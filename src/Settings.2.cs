/*
 * Keeps user settings in one JSON object, settings.json under roaming app data, loaded on first
 * access and rewritten in full after every change. Every public accessor takes the same lock, so
 * threads are serialised around the shared cached object. If both the new and the old file fail to
 * parse, an empty object is used. File errors are swallowed throughout, so a failed save leaves
 * changes only in memory.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DeviceBattery;

// 放 %AppData%\Peldera,旧版 %AppData%\DeviceBattery 里的设置自动迁移过来。
internal static class Settings
{
    private static JsonObject data;

    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Peldera"
    );
    private static readonly string OldDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "DeviceBattery"
    );
    private static readonly string FilePath = Path.Combine(Dir, "settings.json");
    private static readonly object Lock = new();

    private static void Migrate()
    {
        try
        {
            string old = Path.Combine(OldDir, "settings.json");
            // Migration runs only when the new file is missing and the old one exists. The copy
            // goes through .tmp and a move, so a partial copy never sits under the final name.
            if (File.Exists(FilePath) || !File.Exists(old))
                return;
            Directory.CreateDirectory(Dir);
            File.Copy(old, FilePath + ".tmp", true);
            File.Move(FilePath + ".tmp", FilePath, true);
            // The old folder is deleted only once the copied file parses as a JSON object.
            if (JsonNode.Parse(File.ReadAllText(FilePath)) is JsonObject)
            {
                try
                {
                    Directory.Delete(OldDir, true);
                }
                catch { }
            }
        }
        catch { }
    }

    private static JsonObject Data
    {
        get
        {
            if (data is not null)
                return data;
            Migrate();
            try
            {
                data = JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject;
            }
            catch { }
            // Falls back to the old folder, which covers a failed migration or an unreadable new
            // file.
            if (data is null)
            {
                try
                {
                    data =
                        JsonNode.Parse(
                            File.ReadAllText(Path.Combine(OldDir, "settings.json"))
                        ) as JsonObject;
                }
                catch { }
            }
            // Cached for the process lifetime; the file is never reread.
            return data ??= new JsonObject();
        }
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // Writing to .tmp and then replacing keeps settings.json whole if the write fails
            // partway.
            string tmp = FilePath + ".tmp";
            File.WriteAllText(
                tmp,
                Data.ToJsonString(new JsonSerializerOptions { WriteIndented = true })
            );
            File.Move(tmp, FilePath, true);
        }
        catch { }
    }

    public static double Double(string k, double def)
    {
        lock (Lock)
        {
            // A missing key, a non-value node or a value of another type all return def.
            return Data[k] is JsonValue v && v.TryGetValue(out double d) ? d : def;
        }
    }

    public static bool Bool(string k, bool def)
    {
        lock (Lock)
        {
            return Data[k] is JsonValue v && v.TryGetValue(out bool d) ? d : def;
        }
    }

    public static int Int(string k, int def)
    {
        lock (Lock)
        {
            return Data[k] is JsonValue v && v.TryGetValue(out int d) ? d : def;
        }
    }

    public static string String(string k)
    {
        lock (Lock)
        {
            return Data[k] is JsonValue v && v.TryGetValue(out string d) ? d : null;
        }
    }

    public static void Set(string k, double v)
    {
        lock (Lock)
        {
            Data[k] = v;
            Save();
        }
    }

    public static void Set(string k, bool v)
    {
        lock (Lock)
        {
            Data[k] = v;
            Save();
        }
    }

    public static void Set(string k, int v)
    {
        lock (Lock)
        {
            Data[k] = v;
            Save();
        }
    }

    public static void Set(string k, string v)
    {
        lock (Lock)
        {
            // A null string removes the key instead of storing JSON null.
            if (v is null)
                Data.Remove(k);
            else
                Data[k] = v;
            Save();
        }
    }

    public static bool Has(string k)
    {
        lock (Lock)
        {
            return Data.ContainsKey(k);
        }
    }

    public static void RemoveWhere(Func<string, bool> f)
    {
        lock (Lock)
        {
            // Keys are copied to a list first, because the object cannot be modified while it is
            // being enumerated; one Save covers all removals.
            foreach (string key in Data.Select(x => x.Key).Where(f).ToList())
                Data.Remove(key);
            Save();
        }
    }
}
