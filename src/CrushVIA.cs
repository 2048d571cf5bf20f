namespace DeviceBattery;

using HidSharp;

internal static class Crush80Pkrg
{
    public static readonly (KeySlot[] keys, int cols, (int dst, int src)[] shadow) Map = UnitMap.Load("crush80_pkrg_map.json");
    private static readonly object discovery = new();
    /// <summary>
    /// Results are kept per device path. A passing identification is kept forever, and a failing
    /// one is retried after 15 s.
    /// </summary>
    private static readonly Dictionary<string, (bool ok, DateTime until)> identities = new(StringComparer.OrdinalIgnoreCase);

    public static bool Named(string? name) => Crush80PelderaProtocol.ModelName(name);

    private static bool IsPort(HidDevice d) =>
        Named(d.GetProductName()) && d.GetMaxInputReportLength() == 33 && d.GetMaxOutputReportLength() == 33
        && d.GetReportDescriptor() is { } r && r.DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF60_0061u))
        && r.InputReports.Any(x => x.ReportID == 0) && r.OutputReports.Any(x => x.ReportID == 0);

    public static HidDevice? Find()
    {
        // Identification opens the port and exchanges reports, so only one probe runs at a time.
        lock (discovery)
        {
            var ports = HidSharp.DeviceList.Local.GetHidDevices(0x320F, 0x5055).ToArray();
            // Entries for paths that are no longer enumerated are dropped, so a replugged board is
            // identified afresh.
            foreach (var recorded in identities.Keys.Where(p => !ports.Any(d => string.Equals(d.DevicePath, p, StringComparison.OrdinalIgnoreCase))).ToArray())
                identities.Remove(recorded);
            foreach (var d in ports)
            {
                try
                {
                    // Descriptor or identification errors skip the port. The first identified port
                    // wins.
                    if (!IsPort(d)) continue;
                    string key = d.DevicePath;
                    if (!identities.TryGetValue(key, out var cached) || cached.until <= DateTime.UtcNow)
                    {
                        bool ok = Crush80PkrgLink.Identify(d);
                        identities[key] = cached = (ok, ok ? DateTime.MaxValue : DateTime.UtcNow.AddSeconds(15));
                    }
                    if (cached.ok) return d;
                }
                catch { }
            }
            return null;
        }
    }
    public static bool Present() => Find() != null;
}

internal sealed class Crush80PkrgLink : IFrameLink
{
    private readonly object gate = new();
    private DateTime lastTry = DateTime.MinValue;
    private HidStream? stream;
    private Crush80PkrgSession? session;
    private bool blocked, operating, releasePending;

    public bool Connected { get; private set; }
    public int FrameMs => 33;
    public string OfflineNote => blocked
        ? "灯光恢复未确认，请将键盘断电重连并重启 Peldera；已停止自动接管"
        : "仅支持 WOBKEY Crush 80 Reboot Pro RGB v1.06 派生 PKRG v2 固件；插线并退出 VIA / SignalRGB；原厂固件不会接管";

    private static void Log(string s) => TicktypeEvo75.Log("[crush80-pkrg] " + s);

    private byte[] Io(byte[] q, bool reply)
    {
        // Every query is exactly 32 bytes, with report ID 0 put in front of it.
        if (stream == null || q.Length != 32) throw new InvalidOperationException("PKRG transport");
        var w = new byte[33];
        Array.Copy(q, 0, w, 1, 32);
        stream.Write(w);
        // Writes that expect no reply return null.
        if (!reply) return null!;
        var r = new byte[33];
        // A short read or another report ID aborts the whole exchange.
        if (stream.Read(r) != r.Length || r[0] != 0) throw new InvalidOperationException("Unexpected PKRG report size/ID");
        return r[1..];
    }

    private void Close()
    {
        Connected = false; session = null;
        try { stream?.Dispose(); } catch { }
        stream = null;
    }

    public static bool Identify(HidDevice device)
    {
        // A throwaway link that is always closed, so probing never leaves the port open.
        var link = new Crush80PkrgLink();
        try { link.Attach(device).Capabilities(); return true; }
        catch { return false; }
        finally { link.Close(); }
    }

    private Crush80PkrgSession Attach(HidDevice device)
    {
        stream = device.Open();
        stream.WriteTimeout = 300; stream.ReadTimeout = 1;
        // Up to 64 stale reports are drained with a 1 ms timeout, so old replies are not taken as
        // answers to the next query.
        var drain = new byte[33];
        for (int i = 0; i < 64; i++)
        {
            try { if (stream.Read(drain) <= 0) break; }
            catch (TimeoutException) { break; }
        }
        stream.ReadTimeout = 300;
        return new Crush80PkrgSession(Io);
    }

    private void Open()
    {
        var device = Crush80Pkrg.Find() ?? throw new InvalidOperationException("WOBKEY Crush 80 Reboot Pro RGB PKRG v2 wired interface not found");
        session = Attach(device);
        session.Begin();
        Connected = true;
        Log("PKRG v2 握手及两次完整快照通过；本版本未实机验证");
    }

    public bool Send(byte[] input)
    {
        // Longer input is cut to 276 bytes, and shorter input is refused below.
        if (input != null && input.Length > 276)
            input = input[..276];
        lock (gate)
        {
            // The operating flag rejects re-entry on the same thread, which the reentrant lock
            // alone would allow.
            if (operating || blocked || input == null || input.Length != 276) return false;
            operating = true;
            try
            {
                if (session == null)
                {
                    // Failed opens are retried at most every 3 s.
                    if ((DateTime.UtcNow - lastTry).TotalSeconds < 3) return false;
                    lastTry = DateTime.UtcNow;
                    Open();
                }
                // The input is cloned so the caller's buffer keeps its values. LED 51 is copied
                // into 52 and LED 82 into 83 and 84, so bytes 153 to 155 land on 156 to 158.
                var rgb = (byte[])input.Clone();
                foreach (var (dst, src) in new[] { (52, 51), (83, 82), (84, 82) })
                    Array.Copy(rgb, src * 3, rgb, dst * 3, 3);
                session!.Send(rgb);
                return true;
            }
            catch (Exception ex)
            {
                Log("停止推流：" + ex.Message + "；未确认恢复时请重新上电");
                try { session?.Restore(); } catch { }
                // The link is blocked only when session.Saved is set, and once blocked, Send
                // refuses every frame.
                blocked = session?.Saved != null;
                Close();
                return false;
            }
            finally
            {
                operating = false;
                // A Release requested mid-send runs here, still inside the lock.
                if (releasePending) { releasePending = false; Release(); }
            }
        }
    }

    public void Release()
    {
        lock (gate)
        {
            // Deferred while a send is in progress; Send's finally block carries it out.
            if (operating) { releasePending = true; return; }
            operating = true;
            // A failed restore blocks the link for good. Close runs either way.
            try { session?.Restore(); }
            catch (Exception ex) { blocked = true; Log("原灯光恢复未确认：" + ex.Message + "；请将键盘断电重连并重启 Peldera，未发送 SAVE 或升级命令"); }
            Close();
            operating = false; releasePending = false;
        }
    }
}
