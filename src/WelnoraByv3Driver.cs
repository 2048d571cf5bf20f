/*
 * Adapts one model record to the onboard driver base: it decides whether a plugged-in HID device
 * is that model and builds a session on the model's key map.
 */
using System.Buffers.Binary;
namespace DeviceBattery;

internal sealed class WelnoraByv3Driver : WelnoraOBDriver
{
    private readonly WelnoraByv3Model m;
    public WelnoraByv3Driver(WelnoraByv3Model m) : base("byv3-" + m.Id, m.Title + "(实验)", "byv3", "只支持插线;只改当前板载配置(不切配置);层数按键盘实际读出", m.Boards, false,
        new[] { 0, 1, 2, 4, 5, 6 }.Select(WelnoraK916.LayerDef).ToList()) => this.m = m;
    public override bool Matches(int vid, int pid, string? product)
    {
        if (vid != m.Vid || pid != m.Pid) return false;
        if (m.Name is null) return true;
        var n = WelnoraOBHid.Norm(product);
        // An empty product string falls back to the names WelnoraOBHid.Names reports for this
        // VID/PID on the 0xFF600061 interface, and one match is enough.
        return n.Length > 0 ? m.Name(n) : WelnoraOBHid.Names(vid, pid, 0xFF600061u).Any(m.Name);
    }
    protected override WelnoraOBMap? KeyMap() => WelnoraOBMap.Load(m.Map);
    protected override IWelnoraOBSession MakeSession(Action<string> log) => new WelnoraByv3Session(m, KeyMap() ?? throw OnboardException.Refused("没找到 " + m.Map + ".json"), log);
}
