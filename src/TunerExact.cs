using System.Text.Json;
using HidSharp;

namespace DeviceBattery;

static class TunerExact
{
    static TunerExact.Profile[] Load()
    {
        var profiles = new List<Profile>();
        foreach (string name in new[] { "tuner_exact_profiles.json", "tuner_exact_c_profiles.json" })
        {
            using var stream = KeyMap.Resource(name);
            if (stream != null) profiles.AddRange(JsonSerializer.Deserialize<Profile[]>(stream,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!);
        }
        return profiles.ToArray();
    }
    /// <summary>
    /// Must stay above Boards: static initializers run in textual order, so Boards would otherwise
    /// read a null Profiles.
    /// </summary>
    static readonly Profile[] Profiles = Load();

    /// <summary>
    /// Each profile yields one board per product id.
    /// </summary>
    public static readonly Board[] Boards = Profiles.SelectMany(p => p.Pids.Select(p.Make)).ToArray();

    public static bool ReservedSonix(string name) => Profiles.Any(p => p.Vid == 0x05AC && p.Matches(name));

    sealed record Profile(int Index, string Id, string Title, string[] Products, int Vid,
        int[] Pids, int Mi, int Page, int Usage, int Report, string Map,
        int Leds, int[] Slots, bool PadChunk = true, string? Firmware = null)
    {
        public bool Matches(string? name) => Products.Contains(name?.Trim(), StringComparer.OrdinalIgnoreCase);

        public HidDevice? Find(int pid)
        {
            try
            {
                foreach (var d in DeviceList.Local.GetHidDevices(Vid, pid)
                         .Where(d => d.DevicePath.Contains($"mi_{Mi:X2}", StringComparison.OrdinalIgnoreCase)))
                {
                    try
                    {
                        if (Firmware == null && !Matches(d.GetProductName())) continue;
                        var report = d.GetReportDescriptor();
                        // Usage page sits in the high 16 bits, e.g. Page 0xFF60, Usage 0x61 gives
                        // 0xFF600061.
                        if (!report.DeviceItems.Any(item => item.Usages.GetAllValues().Contains((uint)(Page << 16 | Usage)))) continue;
                        // Report 0 means a 65-byte feature report; any other id means a 64-byte
                        // output report.
                        var reports = Report == 0 ? report.FeatureReports : report.OutputReports;
                        if (reports.Any(r => r.ReportID == Report && r.Length == (Report == 0 ? 65 : 64)) &&
                            (Firmware == null || Nuvoton.ModelId(d) == Firmware))
                            return d;
                    }
                    catch (IOException) { }
                }
            }
            catch { }
            return null;
        }

        public Board Make(int pid)
        {
            var keys = CMK87.Load(Map + ".json").Keys;
            var id = $"{Id}-{pid:x4}";
            var ev = new EvStream { Leds = Leds, PadChunk = PadChunk, Ack = false, GapMs = 40,
                Remap = RazerKb.LoadLeds(Map + ".json") };
            return new Board
            {
                Id = id,
                Title = Title + " · 实验适配",
                P = "lights." + Id + ".",
                DeviceTag = $"VID_{Vid:X4}&PID_{pid:X4}",
                InputProduct = Firmware == null ? Matches : null,
                FeedbackDevice = () => Find(pid),
                Keys = keys,
                Leds = Leds,
                Present = () => Find(pid) != null,
                MakeLink = () => Firmware != null ? new Cmk87Link(Vid, pid, Array.Empty<(int, int)>(), null, Firmware, null, Leds)
                    : Report != 0 ? new Vgn98Link(ev, id, () => Find(pid))
                    : new F98WiredLink(() => Find(pid), keys, id, packets: 8, frameLights: Slots)
            };
        }
    }
}
