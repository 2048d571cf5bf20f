namespace DeviceBattery;
using HidSharp.Reports;

/// <summary>ATK RS8 Air: vendor usage-page interface, 91 row-major LEDs, a Space bar lit by five LEDs on one logical key.</summary>
internal static class AtkRs8Air
{
    public const string Id = "atk-rs8air", Title = "ATK RS8 Air · 测试";
    public static readonly (KeySlot[] Slots, int Cols, (int Led, int Input)[] Extra) Map = UnitMap.Load("atk_rs8air_map.json");
    public static readonly int[] Pids = [0x12A0, 0x12A1, 0x1351];
    public static readonly int[] SpaceLeds = [79, 80, 81, 82, 83];
    static readonly int[] RowLengths = [16, 17, 17, 13, 13, 15];

    /// <summary>
    /// A candidate must expose the 0xFF600061 vendor usage, a report-ID-0 input report of at least
    /// 13 bytes, and a report-ID-0 output report of at least 65 bytes that is also the device's
    /// maximum output length.
    /// </summary>
    static bool MatchesInterface(ReportDescriptor d, int maxOutputLength)
    {
        return d.DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF600061)) &&
            d.InputReports.Any(r => r.ReportID == 0 && r.Length >= 13) &&
            d.OutputReports.Any(r => r.ReportID == 0 && r.Length >= 65 && r.Length == maxOutputLength);
    }

    /// <summary>
    /// PIDs are tried in array order and the first matching interface wins; null means none
    /// matched.
    /// </summary>
    public static HidSharp.HidDevice? Find() { foreach (var pid in Pids) { var d = HidFind.Find(0x373B, pid, null, null, null, h => MatchesInterface(h.GetReportDescriptor(), h.GetMaxOutputReportLength())); if (d != null) return d; } return null; }

    public static IEnumerable<byte[]> Frames(byte[] rgb, int payloadSize)
    {
        // 91 LEDs × 3 bytes = 273; anything shorter yields no frames, and bytes past 273 are
        // ignored. The longest row (17 LEDs) needs 5 + 51 = 56 bytes, so reports under 64 bytes
        // yield nothing.
        if (rgb == null || rgb.Length < 273 || payloadSize < 64) yield break;
        // 5 header bytes + 273 RGB bytes = 278, so the whole board fits in one flat frame.
        if (payloadSize >= 278) { yield return Frame(rgb); yield break; }
        int slot = 0;
        for (int row = 0; row < RowLengths.Length; row++)
        {
            // The row lengths sum to 91, so the six row frames cover exactly the 273 RGB bytes, in
            // order.
            int n = RowLengths[row]; var f = new byte[5 + n * 3];
            // Byte 2 carries the row index, byte 4 its LED count, and byte 3 stays zero.
            f[0] = 0x20; f[1] = 1; f[2] = (byte)row; f[4] = (byte)n;
            Array.Copy(rgb, slot * 3, f, 5, n * 3); yield return f; slot += n;
        }
    }

    public static bool Present() => Find() != null;

    /// <summary>
    /// Key code 44 is drawn as five points at SpaceLeds, turning 87 logical keys into 91 render
    /// points.
    /// </summary>
    public static KeySlot[] RenderKeys(KeySlot[] keys) => RenderKeyGeometry.Split(keys, 44, SpaceLeds);
    /// <summary>
    /// Extras aimed at a Space LED are dropped because the split already covers those LEDs.
    /// </summary>
    public static (int Led, int Input)[] FilterExtras((int Led, int Input)[] extras) =>
        extras.Where(e => Array.IndexOf(SpaceLeds, e.Led) < 0).ToArray();

    public static byte[] Frame(byte[] rgb)
    {
        // Returns null rather than a short frame, and the self-test relies on that.
        if (rgb == null || rgb.Length < 273) return null;
        return new byte[] { 0x20, 1, 0, 0, 91 }.Concat(rgb.Take(273)).ToArray();
    }

    public static string SelfTest()
    {
        byte[] descriptor = [0x06, 0x60, 0xFF, 0x09, 0x61, 0xA1, 0x01, 0x75, 0x08,
                             0x96, 0x80, 0x01, 0x09, 0x01, 0x81, 0x02,
                             0x09, 0x02, 0x91, 0x02, 0xC0];
        if (!Pids.Contains(0x1351) || !MatchesInterface(new ReportDescriptor(descriptor), 385))
            throw new Exception("RS8 Air GENGAR Edition / NT3AACUN discovery");
        // Changing only the usage byte must make the match fail.
        descriptor[4] = 0x62;
        if (MatchesInterface(new ReportDescriptor(descriptor), 385))
            throw new Exception("RS8 Air unrelated collection");
        byte[] rgb = Enumerable.Range(0, 273).Select(i => (byte)(i % 251)).ToArray();
        var f = Frame(rgb);
        if (f.Length != 278 || !f.Take(5).SequenceEqual(new byte[] { 0x20, 1, 0, 0, 91 }) || !f.Skip(5).SequenceEqual(rgb))
            throw new Exception("RS8 flat91 payload");
        foreach (int size in new[] { 64, 128, 277, 278, 384 })
        {
            var frames = Frames(rgb, size).ToArray();
            if (frames.Any(b => b.Length > size) || !frames.SelectMany(b => b.Skip(5)).SequenceEqual(rgb))
                throw new Exception("RS8 Air truncated RGB");
            if (size < 278)
            {
                if (frames.Length != 6 || frames.Where((b, row) =>
                        b[0] != 0x20 || b[1] != 1 || b[2] != row || b[3] != 0 || b[4] != RowLengths[row]).Any())
                    throw new Exception("RS8 Air compact row addressing");
            }
            else if (frames.Length != 1 || !frames[0].SequenceEqual(f))
                throw new Exception("RS8 Air large frame changed");
        }
        if (Frames(rgb, 32).Any() || Frames(new byte[272], 64).Any() || Pids.Contains(0x1254))
            throw new Exception("RS8 Air identity / compact constraints");
        if (Frame(new byte[272]) != null || Map.Slots.Length != 87 ||
            Map.Slots.Single(k => k.Code == 44).Slot != 81 || Map.Slots.Single(k => k.Code == 82).Slot != 75)
            throw new Exception("RS8 map/input guard");
        var render = RenderKeys(Map.Slots);
        var spaceLeds = render.Where(k => SpaceLeds.Contains(k.Slot)).OrderBy(k => k.Slot).ToArray();
        var owner = Map.Slots.Single(k => k.Code == 44);
        if (render.Length != 91 || render.Count(k => k.Code == 44) != 1 || spaceLeds.Length != 5 ||
            spaceLeds.Any(k => k.InputSlot != 81) || spaceLeds.Select(k => k.Cx).Distinct().Count() != 5 ||
            Map.Extra.Length != 0)
            throw new Exception("RS8 split geometry/one logical key");
        // Moving the Space owner to LED 79 mimics a calibrated map. Every split point must then
        // report input slot 79 while the press centre keeps its Cx.
        var physical = Map.Slots.Select(k => k.Code == 44 ? k with { Slot = 79 } : k).ToArray();
        var physicalRender = RenderKeys(physical);
        if (physicalRender.Count(k => SpaceLeds.Contains(k.Slot) && k.InputSlot == 79) != 5 ||
            Math.Abs(physical.Single(k => k.Code == 44).Cx - owner.Cx) > 1e-5)
            throw new Exception("RS8 calibrated owner/press centre");
        if (FilterExtras(new[] { (79, 81), (80, 81), (81, 79), (82, 81), (83, 81), (90, 75) }).Length != 1)
            throw new Exception("RS8 old calibration copies");
        var press = new[] { new Press { Slot = 79, X = owner.Cx, Y = owner.Cy, T = 1, Hue = 0.2 } };
        var expected = new HashSet<int> { 79 };
        var response = ReactiveEffect.All.First(e => e.Name == "余辉(彩虹)").Render(1.1, press, expected, 1, physicalRender);
        if (press.Length != 1 || expected.Count != 1 || SpaceLeds.Any(i => response.AsSpan(i * 3, 3).SequenceEqual(new byte[3])))
            throw new Exception("RS8 one Space event reaches five owned LEDs");
        if (physicalRender.Count(k => k.Code == 44) != 1 ||
            physicalRender.First(k => k.Slot == press[0].Slot).Name != "Space")
            throw new Exception("RS8 interactive Space identity/count");
        var wave = ReactiveEffect.All.First(e => e.Name.StartsWith("波浪"));
        var colors = wave.RenderT(2, 1, render, new Transform(false, false, false));
        if (SpaceLeds.Select(i => Convert.ToHexString(colors, i * 3, 3)).Distinct().Count() != SpaceLeds.Length)
            throw new Exception("RS8 spatial wave collapsed");
        // LED 79 starts at byte 79 × 3 = 237. After the 5-byte header it lands at 242–244 in the
        // frame.
        colors[237] = colors[238] = colors[239] = 0; // LED 79 explicitly turned off.
        var black = Frame(colors);
        if (black[242] != 0 || black[243] != 0 || black[244] != 0) throw new Exception("RS8 explicit black overwritten");
        var plan = new ZoneCore.Plan(new CustomDef
        { Zones = new() { new() { Effect = "纯色", Tint = "#123456", Keys = new() { CustomDef.KeyId.Of(44) } } } },
            CustomFxStore.ZKeys(render), null);
        // Zone 0 is the only zone, so all five Space LEDs must belong to it.
        if (plan.SlotZone.Count(z => z.Item2 == 0) != 5) throw new Exception("RS8 HID44 zone membership");
        var solid = new byte[384];
        plan.Compose(Array.Empty<byte[]>(), solid, 0, 1);
        if (SpaceLeds.Any(i => !solid.AsSpan(i * 3, 3).SequenceEqual(new byte[] { 0x12, 0x34, 0x56 })))
            throw new Exception("RS8 solid zone split");
        var split = ZoneGeo.Split(render, plan.SlotZone, ["stretch"])[0];
        if (split != null && split.Any(k => SpaceLeds.Contains(k.Slot) && k.InputSlot != 81))
            throw new Exception("RS8 zone geometry lost owner");
        if (Board.F87V2Board.RenderKeys != Board.F87V2Board.CalKeys)
            throw new Exception("non-RS8 render reference changed");
        if (!RK98.Pids.Contains(0x00D8)) throw new Exception("RK98 00D8 missing");
        return "RS8 Air:87 logical keys/91 render points, spatial wave, black/solid, calibrated owner/centre, HID44 zone, no extra-copy and non-RS8 reference passed";
    }

    public static readonly AtkModel Model = new("atk-rs8air", 17, 91, Find, Map.Extra,
        0x20, null, false, 200, null, 0);
}

/// <summary>RS6 Air: vendor usage-page interface, 75 row-major LEDs.</summary>
internal static class AtkRs6Air
{
    public const string Id = "atk-rs6air", Title = "ATK RS6 Air · 测试";
    public const int Cols = 15, Leds = 75, MinVersion = 100;
    public static readonly (KeySlot[] Slots, int Cols, (int Led, int Input)[] Extra) Map = UnitMap.Load("atk_rs6air_map.json");
    public static readonly int[] Pids = [0x1209, 0x11D0, 0x125B, 0x125C];

    public static HidSharp.HidDevice Find() { foreach (var p in Pids) { var d = HidFind.Find(0x373B, p, 0xFF600061); if (d != null) return d; } return null; }
    /// <summary>
    /// Exceptions during enumeration are reported as "not present". The RS8 Present lets them
    /// propagate.
    /// </summary>
    public static bool Present() { try { return Find() != null; } catch { return false; } }

    public static readonly AtkModel Model = new("atk-rs6air", Cols, Leds, Find, Map.Extra,
        0x1D, null, false, 100, null, 0);
}
