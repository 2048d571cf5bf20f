using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DeviceBattery;

/// 备份的内容: 整组件快照 + 身份 + 读取过程的原始记录.
internal sealed class HEBackup {
    /// 备份格式版本
    public int Version { get; set; } = 1;
    public HEIdentity Identity { get; set; }
    public string Created { get; set; }
    /// 第一次打开时读到的快照(键 + 高级键)
    public HESnapshot Snapshot { get; set; }
    /// 读取过程中的原始记录
    public List<string> RawReads { get; set; } = new();
    /// 这块键盘的能力
    public HECapabilities Caps { get; set; }
}

/// 备份文件管理. 路径: %APPDATA%\Peldera\he-backups\he-factory-<BackupKey>.json
/// "还原出厂"只能回到这份文件, 文件只在第一次创建, 之后只读.
internal sealed class HEBackupStore {
    public readonly string Dir;
    public HEBackupStore(string dir) => Dir = dir;

    public static string DefaultDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Peldera", "he-backups");

    public string PathOf(HEIdentity id) => Path.Combine(Dir, "he-factory-" + id.BackupKey + ".json");

    /// <summary>
    /// A missing file, an unreadable file, a missing identity or snapshot, or a BackupKey that
    /// differs all return null.
    /// </summary>
    public HEBackup Load(HEIdentity id) {
        try {
            var path = PathOf(id);
            if (!File.Exists(path)) return null;
            var b = JsonSerializer.Deserialize<HEBackup>(File.ReadAllText(path), Json);
            return b?.Identity != null && b.Snapshot != null && b.Identity.BackupKey == id.BackupKey ? b : null;
        } catch { return null; }
    }

    /// 第一次创建, 之后只读. 返回 (备份, 是否新建)
    public (HEBackup backup, bool created) Ensure(HEIdentity id, HECapabilities caps,
                                                  HESnapshot snapshot, List<string> raw, DateTime? now = null) {
        var existing = Load(id);
        if (existing != null) return (existing, false);
        var path = PathOf(id);
        // 文件在但读不出来(JSON 坏了): 不能覆盖, 否则"原厂备份"会被当前值顶掉永远回不去原厂
        if (File.Exists(path)) throw new HEError("原厂备份文件存在但读不出来,不覆盖它:" + path);
        Directory.CreateDirectory(Dir);
        var b = new HEBackup {
            Identity = id, Caps = caps,
            Created = (now ?? DateTime.UtcNow).ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            Snapshot = snapshot.Clone(), RawReads = raw.ToList()
        };
        // Serialize before creating the file, so a serialization error leaves no file behind to
        // block the next Ensure.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(b, Json);
        // CreateNew: 文件已被别的进程抢先建好就不覆盖
        using var f = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        f.Write(bytes);
        return (b, true);
    }

    /// <summary>
    /// Load and Ensure share these options. Enums are stored as camelCase strings and null
    /// properties are left out.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };
}
