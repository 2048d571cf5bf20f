/*
 * Wraps one opened HID device for wired key remapping. FindDevice picks a device by VID/PID whose
 * feature reports are large enough and include the model's report ID, and Open caches the stream
 * and the actual report length. Every outgoing packet passes MchoseBy.Allowed inside Send. Psd and
 * ReadLayer send a request, wait and read back with Get, retrying with longer delays, while
 * WriteLayer sends one full layer and then pauses. Open must run before any exchange, and Dispose
 * closes the stream.
 */
using System;
using System.Linq;
using System.Threading;
using HidSharp;

namespace DeviceBattery;

/// <summary>有线写键链路,用 Feature report 收发。</summary>
internal sealed class MchoseByLink : IDisposable
{
    readonly MchoseByModel m;
    HidStream? s;
    /// <summary>
    /// Used until Open replaces it with the device's maximum feature report length.
    /// </summary>
    int flen = 520;

    public string Serial { get; private set; } = "";
    public string Product { get; private set; } = "";
    /// <summary>
    /// Defaults to a no-op, so callers need not set it.
    /// </summary>
    public Action<string> Log = _ => { };

    public MchoseByLink(MchoseByModel model) => m = model;

    /// <summary>按 VID/PID 找设备:Feature 长度要够 520(Exact520 时必须正好 520),且有对应 RID 的 Feature report。</summary>
    public static HidDevice? FindDevice(MchoseByModel m) =>
        OnboardHid.Find(m.Vid, m.Pid, null, null, d =>
        {
            var len = d.GetMaxFeatureReportLength();
            // Exact520 models need exactly 520; the others accept any larger length.
            if (m.Exact520 ? len != 520 : len < 520) return false;
            // A device whose descriptor cannot be read is skipped rather than failing the search.
            try { return d.GetReportDescriptor().FeatureReports.Any(r => r.ReportID == m.Rid); }
            catch { return false; }
        });

    public void Open()
    {
        var d = FindDevice(m) ?? throw OnboardException.NoDevice(m.Title + "(有线)");
        try { s = d.Open(); } catch { throw OnboardException.OpenFailed(); }
        s.ReadTimeout = 500;
        s.WriteTimeout = 1000;
        flen = d.GetMaxFeatureReportLength();
        Product = OnboardHid.Name(d);
        // A failed serial read leaves Serial empty.
        try { Serial = d.GetSerialNumber() ?? ""; } catch { }
        Log($"[改键] 打开 {m.Title}({Product},Feature report {m.Rid})");
    }

    public void Dispose()
    {
        try { s?.Dispose(); } catch { }
        // Clearing s makes later sends throw NoDevice, and a second Dispose does nothing.
        s = null;
    }

    /// <summary>SetFeature 发一包。白名单校验在这里拦,不在白名单的包不发。</summary>
    void Send(byte[] p)
    {
        if (s == null) throw OnboardException.NoDevice(m.Title);
        // Refusal happens before any I/O; the message shows byte 1, the command.
        if (!MchoseBy.Allowed(p, m.Rid)) throw OnboardException.Refused($"包 {(p != null && p.Length > 1 ? p[1] : 0):X2} 不在白名单");
        // Short packets are zero-padded to the device's report length, so 520 bytes fill the front
        // of a longer report.
        var r = new byte[Math.Max(flen, p.Length)];
        System.Array.Copy(p, r, p.Length);
        try { s.SetFeature(r); }
        catch (Exception e) { throw OnboardException.SendFailed(e.Message); }
    }

    byte[] Get()
    {
        var r = new byte[Math.Max(flen, 520)];
        // Byte 0 carries the report ID for GetFeature; the reply may keep or drop it, and
        // LayerData and PsdOf handle both.
        r[0] = m.Rid;
        try { s.GetFeature(r); }
        catch (Exception e) { throw OnboardException.SendFailed(e.Message); }
        return r;
    }

    /// <summary>读型号:发 82,等 30-120 ms 再读回来,最多试三次。</summary>
    public byte[] Psd()
    {
        // Each try resends the query and waits 30, 60, then 120 ms, so three misses cost about 210
        // ms plus I/O before the timeout.
        foreach (var wait in new[] { 30, 60, 120 })
        {
            Send(MchoseBy.ModelQuery(m.Rid));
            Thread.Sleep(wait);
            var x = MchoseBy.PsdOf(Get(), m.Rid);
            if (x != null) return x;
        }
        throw OnboardException.Timeout("读型号(82)");
    }

    /// <summary>读一层键层。83 命令回包内层号回显确认,不是它就拿不到这层。</summary>
    public byte[] ReadLayer(int layer)
    {
        var p = MchoseBy.ReadPacket(m.Rid, layer) ?? throw OnboardException.Refused("层号越界");
        foreach (var wait in new[] { 30, 60, 120 })
        {
            Send(p);
            Thread.Sleep(wait);
            // A reply echoing another layer parses as null and triggers the next try.
            var x = MchoseBy.LayerData(Get(), m.Rid, layer);
            if (x != null) return x;
        }
        throw OnboardException.Timeout($"读层 {layer + 1}(83 回包对不上)");
    }

    /// <summary>写一层键层,一层一整包。</summary>
    public void WriteLayer(int layer, byte[] data)
    {
        var p = MchoseBy.WritePacket(m.Rid, layer, data) ?? throw OnboardException.Refused("写层组包失败");
        Log($"[改键] {m.Title} 写整层 {layer + 1}");
        Send(p);
        // Leaves 150 ms after each write before another packet can be sent.
        Thread.Sleep(150);
    }
}
