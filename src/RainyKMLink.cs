/*
 * Opens this board's wired HID interface, found by VID and PID, and records its product name.
 * Every keymap command throws a refusal built by NoProtocol, so callers take their refusal path
 * instead of getting data. Dispose swallows errors and clears the stream, so it can be called more
 * than once.
 */
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// 雨75 V2 的设置接口(插线,VID 36B0 / PID 3075)。打开、关闭和设备名是实的;
/// 读写键位的命令格式这里没有,每个命令都拒绝,驱动照它自己的拒绝路径走。
/// </summary>
internal sealed class RainyKMLink : IDisposable
{
    public const int Vid = 14000, Pid = 12405;
    public Action<string>? Log;
    public string Name { get; private set; } = "";
    public string LastWrite { get; private set; } = "";
    HidStream? s;

    public void Open()
    {
        // No matching device throws NoDevice, and an open failure is rethrown as OpenFailed
        // without the original exception.
        var d = OnboardHid.Find(Vid, Pid) ?? throw OnboardException.NoDevice("雨75 V2(写进键盘只支持插线)");
        try { s = d.Open(); }
        catch { throw OnboardException.OpenFailed(); }
        Name = OnboardHid.Name(d);
        Log?.Invoke($"[改键] 打开雨75 V2(\"{Name}\")");
    }

    public void Dispose() { try { s?.Dispose(); } catch { } s = null; }

    static OnboardException NoProtocol(string what) => OnboardException.Refused($"雨75 V2 的{what}命令 Peldera 还没有");

    /// <summary>
    /// These throw on every call, whether or not Open has succeeded.
    /// </summary>
    public int CurrentConfig() => throw NoProtocol("读板载配置号");
    public byte[]? Version() => throw NoProtocol("读固件版本");
    public List<byte[]> ProbeLayers() => throw NoProtocol("读键位");
    public byte[] ReadLayer(int layer) => throw NoProtocol("读键位");
    public int ReadKey(int layer, int pos, out byte[]? header) => throw NoProtocol("读键位");
    public void WriteKey(int layer, int pos, int code) => throw NoProtocol("写键位");
    public bool WriteSession(Func<bool> body) => throw NoProtocol("写键位");
}
