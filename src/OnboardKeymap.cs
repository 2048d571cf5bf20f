namespace DeviceBattery;

// ---- 键位 ----
internal readonly record struct MKKey(byte Type, byte Code1, byte Code2)
{
    /// <summary>
    /// Raw is compared by content in Equals.
    /// </summary>
    public byte[]? Raw { get; init; } // 这个固件表里没有的键,原样抄一份

    // 对象比较
    public bool Equals(MKKey o) => Type == o.Type && Code1 == o.Code1 && Code2 == o.Code2
        && (Raw is null ? o.Raw is null : o.Raw is not null && Raw.AsSpan().SequenceEqual(o.Raw));
    /// <summary>
    /// Only Raw's length is hashed. Equal contents imply equal length, so this stays consistent
    /// with Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Type, Code1, Code2, Raw?.Length ?? -1);
    public byte[] Bytes => new byte[] { Type, Code1, Code2 };
    /// <summary>
    /// Only types 0x10 and 0x30 can be edited. Anything else is treated as a macro or special
    /// function.
    /// </summary>
    public bool Editable => Type is 0x10 or 0x30;

    /// <summary>
    /// Only the low byte of usage is kept. Modifiers go in Code1.
    /// </summary>
    public static MKKey Key(int usage, byte mods = 0) => new(0x10, mods, (byte)(usage & 0xFF));
    /// <summary>
    /// Usage 0x1234 is stored as Code1 0x34 and Code2 0x12.
    /// </summary>
    public static MKKey Media(int usage) => new(0x30, (byte)(usage & 0xFF), (byte)((usage >> 8) & 0xFF));
    /// <summary>
    /// Disabled is a keyboard-type key with code 0, distinct from Empty. default(MKKey) equals
    /// Empty.
    /// </summary>
    public static readonly MKKey Empty = new(0, 0, 0), Disabled = new(0x10, 0, 0);
    public override string ToString() => $"{Type},{Code1},{Code2}" + (Raw is null ? "" : " raw " + string.Join(" ", Raw.Select(x => x.ToString("X2"))));
}

// ---- 安全闸 ----
// 原厂备份是还原的依据:没有就不写,这条是最后一道。
internal sealed class OnboardResult { public int Written, Verified, RolledBack; public List<string> Failures = new(); public string? Backup; }

internal sealed class OnboardException : Exception
{
    public OnboardException(string msg) : base(msg) { }
    public static OnboardException NoDevice(string what) => new("没找到 " + what);
    public static OnboardException OpenFailed() => new("打不开键盘的设置接口");
    public static OnboardException SendFailed(string why) => new("发送失败 " + why);
    public static OnboardException Timeout(string what) => new("键盘没应答(" + what + ")");
    /// <summary>
    /// Refused messages carry a fixed prefix, so refusals can be told apart from device errors.
    /// </summary>
    public static OnboardException Refused(string why) => new("已拒绝:" + why);
}

// ---- 每种方式一个类,形状不一样时不用凑一个万能方法 ----
internal interface IOnboardKeymapDriver
{
    string Id { get; }
    string Title { get; }
    bool Matches(int vid, int pid, string product);
    string Note { get; }
    bool HasDefaults { get; }      // 有自带默认表就不强制先建备份
    bool EmptyWritable => false;   // 默认值是空位时,要不要放开写
    bool SupportsCombo => true;    // 按键里有没有修饰键槽
    IReadOnlyDictionary<int, int> FnLayers => OnboardKeymap.GuessFnLayers(LayerNames); // 组合键槽 → 它贴在哪一层
    string[] LayerNames { get; }
    string[] PauseBoardIds { get; }
    string FactoryPath { get; }

    // 原厂备份是还原的依据,没有就不写
    (int count, bool @new) EnsureFactory(Action<string> log);
    (string info, MKKey[][] layers, MKKey[][]? empty_defaults) ReadAll(int profile, Action<string> log);
    /// <summary>
    /// expected is the layer table from the last read. It is used to refuse writes when the
    /// keyboard changed since then.
    /// </summary>
    OnboardResult Save(int profile, Dictionary<int, Dictionary<int, MKKey>> changes, MKKey[][] expected, Action<string> log);
    OnboardResult RestoreFactory(Action<string> log);
    OnboardResult Restore(string path, Action<string> log);
    (string kind, int profiles)? Inspect(string path);

    /// <summary>
    /// Profile switching and firmware Fn features default to unsupported. A driver has to override
    /// them to opt in.
    /// </summary>
    bool CanSwitchProfile => false;
    int? CurrentProfile(Action<string> log) => null;
    void SwitchProfile(int p, Action<string> log) => throw OnboardException.Refused("这块键盘不支持在 Peldera 里切换板载配置");
    bool FirmwareFnEditable => false;
    (string id, string name, bool hard)? FirmwareFn(MKKey k) => null; // hard=改完要拔插电脑才走新路径
    MKKey? FactoryValue(int profile, int layer, int slot) => null;    // 读不到整表时,原厂那格的值
    MKKey[] FactoryFirmwareFns() => Array.Empty<MKKey>(); // 全新机固件出厂就有的 Fn 组合
    OnboardResult RestoreFirmwareFns(Action<string> log) => throw OnboardException.Refused("这块键盘不支持还原原厂功能键");
}
