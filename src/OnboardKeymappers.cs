/*
 * Defines the shared pieces of onboard key remapping: the MKKey value for one binding, the result
 * and exception types that write operations report through, and the driver interface with its
 * default members. It also holds the registry that picks a driver by vendor and product id.
 * Drivers wrap device work in OnboardKeymap.Held, which calls the replaceable PauseLights hook and
 * always runs the resume callback it returns. OnboardHid holds HidSharp lookup helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using HidSharp;

namespace DeviceBattery;

/// <summary>
/// 按键的物理值:Type(0x10 键盘 / 0x30 消费者)加两个字节;别的编码的原始字节放在 Raw。
/// </summary>
internal readonly record struct MKKey(byte Type, byte Code1, byte Code2)
{
    public byte[]? Raw { get; init; }
    /// <summary>
    /// Empty has Type 0, so it is not Editable. Disabled is a keyboard-type value with both codes
    /// zero.
    /// </summary>
    public static readonly MKKey Empty = default;
    public static readonly MKKey Disabled = new(0x10, 0, 0);
    /// <summary>Type 的取值:0x10 键盘、0x30 消费者;读到了但认不出(Unknown)、固件不支持(Unsupported)、表尾(Eop)都不能编码。</summary>
    public const byte Keyboard = 0x10, Consumer = 0x30, Unknown = 0xFD, Unsupported = 0xFE, Eop = 0xFF;
    public byte[] Bytes => new[] { Type, Code1, Code2 };
    public bool Editable => Type == 0x10 || Type == 0x30;
    /// <summary>
    /// Modifiers go in Code1 and the usage's low byte in Code2, so Key(0x04, 0x02) gives (0x10,
    /// 0x02, 0x04). Media stores the usage little-endian, so Media(0x00E9) gives (0x30, 0xE9,
    /// 0x00).
    /// </summary>
    public static MKKey Key(int usage, byte mods = 0) => new(0x10, mods, (byte)(usage & 0xFF));
    public static MKKey Media(int usage) => new(0x30, (byte)(usage & 0xFF), (byte)((usage >> 8) & 0xFF));

    /// <summary>
    /// Raw is compared by content rather than by array reference. Two null Raws are equal; one null
    /// and one set are not.
    /// </summary>
    public bool Equals(MKKey o)
    {
        if (Type != o.Type || Code1 != o.Code1 || Code2 != o.Code2) return false;
        if (Raw != null) return o.Raw != null && Raw.AsSpan().SequenceEqual(o.Raw);
        return o.Raw == null;
    }

    /// <summary>
    /// Hashing Raw's length instead of its contents stays consistent with Equals, because equal
    /// contents imply equal lengths. A null Raw hashes as -1.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Type, Code1, Code2, Raw?.Length ?? -1);

    /// <summary>
    /// Fields print in decimal, for example "16,2,4", and any Raw bytes are appended as hex.
    /// </summary>
    public override string ToString() => $"{Type},{Code1},{Code2}" + (Raw is { } r ? " raw " + string.Join(" ", r.Select(x => x.ToString("X2"))) : "");
}

/// <summary>一次写键盘的结果。</summary>
internal sealed class OnboardResult
{
    /// <summary>
    /// Commit in the shown driver adds changed-key counts here. Failures collects non-fatal notes,
    /// so one call can partly succeed.
    /// </summary>
    public int Written;
    public int Verified;
    public int RolledBack;
    public string? Backup;
    public List<string> Failures = new();
}

/// <summary>
/// 写键盘时捞出来的错误:发送失败、回报不对、对端说不写……
/// </summary>
internal sealed class OnboardException : Exception
{
    public OnboardException(string msg) : base(msg) { }
    public static OnboardException NoDevice(string what) => new("没找到 " + what);
    public static OnboardException OpenFailed() => new("打不开键盘的设置接口");
    public static OnboardException SendFailed(string why) => new("发送失败 " + why);
    public static OnboardException Timeout(string what) => new("键盘没应答(" + what + ")");
    /// <summary>
    /// Drivers throw this to stop an operation before any write is sent.
    /// </summary>
    public static OnboardException Refused(string why) => new("已拒绝:" + why);
}

/// <summary>一种键盘的板载键位驱动,按 VID/PID(有的还看 product)挂到 <see cref="OnboardKeymap.Drivers"/>。</summary>
internal interface IOnboardKeymapDriver
{
    string Id { get; }
    string Title { get; }
    /// <summary>认不认这块键盘。</summary>
    bool Matches(int vid, int pid, string product);
    string Note { get; }
    bool HasDefaults { get; }
    string[] LayerNames { get; }
    /// <summary>
    /// These ids go to OnboardKeymap.Held, which hands them to PauseLights.
    /// </summary>
    string[] PauseBoardIds { get; }
    string FactoryPath { get; }

    /// <summary>没有原厂备份就不写键盘。备份是空的时候把当前键盘的样子攒一份。</summary>
    (int Layers, bool Created) EnsureFactory(Action<string> log);

    /// <summary>读键盘里的键位:<paramref name="profile"/> 指定读哪个板载配置,没有多配置的键盘不用管它。</summary>
    (string Title, MKKey[][] Keys, MKKey[][]? Defaults) ReadAll(int profile, Action<string> log);
    /// <summary>把改过的键写进键盘,写完读回来对比,对不上或写到一半出错就把改动前的键位写回去。
    /// 改动前的备份先落在磁盘上。<paramref name="expected"/> 是读取时的键位,要求写时的键位还是这个样子。</summary>
    OnboardResult Save(int profile, Dictionary<int, Dictionary<int, MKKey>> changes, MKKey[][]? expected, Action<string> log);
    /// <summary>把原厂备份写回键盘。</summary>
    OnboardResult RestoreFactory(Action<string> log);
    OnboardResult Restore(string path, Action<string> log);
    /// <summary>看一份备份文件:是哪块键盘的。不是返回 null。</summary>
    (string Kind, int Layers)? Inspect(string path);

    /// <summary>这块键盘能不能改空键位。</summary>
    public bool EmptyWritable => false;
    /// <summary>支不支持组合键。</summary>
    public bool SupportsCombo => true;

    /// <summary>每个功能层叠在哪个基础层上;默认按层名猜。</summary>
    public IReadOnlyDictionary<int, int> FnLayers => OnboardKeymap.GuessFnLayers(LayerNames);

    /// <summary>能不能在 Peldera 里换板载配置。</summary>
    public bool CanSwitchProfile => false;
    /// <summary>现在在用的板载配置下标(0 起)。读不到 / 没有这种东西返回 null。</summary>
    public int? CurrentProfile(Action<string> log) => null;
    /// <summary>换到板载配置 <paramref name="p"/>(0 起)。</summary>
    public void SwitchProfile(int p, Action<string> log) => throw OnboardException.Refused("这块键盘不支持在 Peldera 里切换板载配置");

    /// <summary>FN 键那排能不能改。</summary>
    public bool FirmwareFnEditable => false;
    /// <summary>写死的功能:这颗物理键被键盘自己拿去干的事。null 表示这颗键的功能能改。</summary>
    public (string Param, string Label, bool Firmware)? FirmwareFn(MKKey k) => null;

    /// <summary>指定键位的出厂键值;不知道或没有就是 null。</summary>
    public MKKey? FactoryValue(int profile, int layer, int slot) => null;
    /// <summary>这块键盘板载里固定的纯功能键。没有就是空。</summary>
    public MKKey[] FactoryFirmwareFns() => Array.Empty<MKKey>();
    /// <summary>把功能键改回出厂值。</summary>
    public OnboardResult RestoreFirmwareFns(Action<string> log) => throw OnboardException.Refused("这块键盘不支持还原原厂功能键");
}

/// <summary>认键盘、按 VID/PID(有的还看 product)挂驱动的那一份清单。</summary>
internal static class OnboardKeymap
{
    /// <summary>所有板载键位驱动。</summary>
    public static readonly IOnboardKeymapDriver[] Drivers = new IOnboardKeymapDriver[] { MchoseKeymapDriver.K99V3, QhwKeymapDriver.G98V3 }
        .Concat(OnboardQmk.Drivers)
        .Concat(OnboardMchoseMore.Drivers)
        .Concat(OnboardWelnora.Drivers)
        .Concat(OnboardXsydEvision.Drivers)
        .Concat(OnboardMisc.Drivers)
        .Concat(OnboardBigBrands.Drivers)
        .ToArray();

    /// <summary>
    /// A null vid or pid yields no driver. Otherwise the first driver whose Matches returns true
    /// wins, so array order decides ties. A Matches call that throws counts as no match, and a null
    /// product is passed as "".
    /// </summary>
    public static IOnboardKeymapDriver? For(int? vid, int? pid, string? product)
    {
        if (vid is not int v || pid is not int p) return null;
        return Drivers.FirstOrDefault(d => { try { return d.Matches(v, p, product ?? ""); } catch { return false; } });
    }

    /// <summary>按名字猜功能层压在哪一层上:带「Fn」(大小写不分)或「功能层」的层叠到它左边的基础层(先找同一种 OS 的);带「只读」的不算。</summary>
    public static IReadOnlyDictionary<int, int> GuessFnLayers(string[] names)
    {
        // The match is a substring test, so "fn" anywhere in a name, in any case, marks it as a
        // function layer.
        static bool Fn(string? n) => n != null && (n.Contains("Fn", StringComparison.OrdinalIgnoreCase) || n.Contains("功能层"));
        static bool Mac(string? n) => n != null && n.Contains("Mac", StringComparison.OrdinalIgnoreCase);
        var map = new Dictionary<int, int>();
        if (names == null) return map;
        for (int i = 0; i < names.Length; i++)
        {
            if (!Fn(names[i]) || (names[i]?.Contains("只读") ?? false)) continue;
            int b = -1;
            // The first pass looks for the nearest non-Fn layer to the left with the same Mac
            // flag; the second accepts any non-Fn layer. For ["Win","Mac","Win Fn","Mac Fn"] this
            // maps 2→0 and 3→1.
            for (int j = i - 1; j >= 0 && b < 0; j--) if (!Fn(names[j]) && Mac(names[j]) == Mac(names[i])) b = j;
            for (int j = i - 1; j >= 0 && b < 0; j--) if (!Fn(names[j])) b = j;
            // A function layer with no base layer to its left, such as one at index 0, is left out
            // of the map.
            if (b >= 0) map[i] = b;
        }
        return map;
    }

    /// <summary>写键盘前暂停灯光线程,返回恢复用的回调;默认什么都不做。</summary>
    public static Func<string[], Action> PauseLights = _ => () => { };

    /// <summary>暂停灯光后执行 <paramref name="body"/>,结束后恢复。</summary>
    public static T Held<T>(string[] boards, Func<T> body)
    { var resume = PauseLights(boards); try { return body(); } finally { resume(); } }
}

/// <summary>几种协议会用到的小工具:打开匹配的 HID 设备、读设备名。</summary>
internal static class OnboardHid
{
    /// <summary>枚举键盘的 HID 设备;<paramref name="usage"/> 不为空就再比对报告描述符里有没有这个用途,<paramref name="outLen"/> 不为空就要求输出报告长度一致。</summary>
    public static HidDevice? Find(int vid, int pid, uint? usage = null, int? outLen = null, Func<HidDevice, bool>? where = null)
    {
        // Returns the first matching device and skips any that throw while being checked. The
        // usage filter accepts a device when any item in its report descriptor lists that usage
        // value. Returns null if nothing passes.
        foreach (var d in DeviceList.Local.GetHidDevices(vendorID: vid, productID: pid))
        {
            try
            {
                if (outLen is int l && d.GetMaxOutputReportLength() != l) continue;
                if (usage is uint u && !d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(u))) continue;
                if (where != null && !where(d)) continue;
                return d;
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Returns an empty string when the name is null or reading it throws.
    /// </summary>
    public static string Name(HidDevice d) { try { return d.GetProductName() ?? ""; } catch { return ""; } }
}
