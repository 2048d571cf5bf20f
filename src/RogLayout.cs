using System.Text.Json.Nodes;
using HidSharp;

namespace DeviceBattery;

/// <summary>ROG 笔记本键面布局:键槽到硬件 LED 的映射,外加额外灯与灯带。</summary>
sealed class RogLayout
{
    public readonly string Id;
    public readonly string Title;
    public readonly string File;
    public readonly string Note;
    public readonly int UpLed;
    public readonly (KeySlot[], int, (int, int)[]) Map;
    public readonly int[] LedOf;
    public readonly (int, int)[] HwExtra;
    public readonly (int, int)[] Bar;
    readonly float x0;
    readonly float x1;
    public readonly Board Board;

    public RogLayout(string id, string title, string file, string note, int upLed)
    {
        Id = id;
        Title = title;
        File = file;
        Note = note;
        UpLed = upLed;
        Map = UnitMap.Load(file);
        // An empty map keeps x0=0 and x1=1, because Min/Max throw on an empty sequence.
        x0 = Map.Item1.Length != 0 ? Map.Item1.Min(k => k.Rect.Left) : 0f;
        x1 = Map.Item1.Length != 0 ? Map.Item1.Max(k => k.Rect.Right) : 1f;
        // These defaults stand if the resource is missing or fails to parse; ToHw then returns all
        // black.
        LedOf = Array.Empty<int>();
        HwExtra = Array.Empty<(int, int)>();
        Bar = Array.Empty<(int, int)>();
        try
        {
            using var s = KeyMap.Resource(file);
            if (s != null)
            {
                // Pairs are (led, slot). Entries are dropped if the LED falls outside [lo, hi) or
                // the slot outside 0..127.
                var o = JsonNode.Parse(s);
                (int, int)[] Pairs(string name, int lo, int hi) =>
                    o![name]?.AsArray().Select(e => (e![0]!.GetValue<int>(), e[1]!.GetValue<int>()))
                        .Where(e => e.Item1 >= lo && e.Item1 < hi && e.Item2 >= 0 && e.Item2 < 128).ToArray()
                    ?? Array.Empty<(int, int)>();
                // Each of the 128 slots maps to a key LED below 167, or -1 for none.
                var ledOf = Enumerable.Repeat(-1, 128).ToArray();
                foreach (var k in o!["keys"]!.AsArray())
                {
                    int slot = k!["slot"]!.GetValue<int>();
                    int led = k["led"]?.GetValue<int>() ?? -1;
                    if (slot >= 0 && slot < 128 && led >= 0 && led < 167) ledOf[slot] = led;
                }
                LedOf = ledOf;
                HwExtra = Pairs("hwExtra", 0, 167);
                // Bar LEDs are 167..177, after the 167 key LEDs.
                Bar = Pairs("bar", 167, 178);
            }
        }
        catch { }
        // Present holds only while this layout is the detected machine.
        var me = this;
        Board = new Board
        {
            Id = id, Title = title, P = "lights." + id + ".",
            DeviceTag = "VID_0B05&PID_1", Pids = RogLaptop.Pids, Keys = Map.Item1, Leds = Map.Item2,
            MakeLink = () => new RogLaptopLink(me), FeedbackDevice = RogLaptop.Find,
            Present = () => RogLaptop.Machine == me && RogLaptop.Present(),
        };
    }

    /// <summary>键槽 RGB 转硬件 LED 缓冲;带灯带时 167/176/177 取全键、左三分之一、右三分之一的平均色。</summary>
    public byte[] ToHw(byte[] rgb, bool bar)
    {
        // 178 LEDs × 3 bytes.
        var hw = new byte[534];
        void Cp(int slot, int led)
        {
            // Slots past the end of rgb are skipped and leave their LED black.
            if ((slot + 1) * 3 <= rgb.Length) Array.Copy(rgb, slot * 3, hw, led * 3, 3);
        }
        for (int slot = 0; slot < LedOf.Length; slot++)
            if (LedOf[slot] >= 0) Cp(slot, LedOf[slot]);
        // These run after LedOf, so they override a key mapping on the same LED.
        foreach (var (led, slot) in HwExtra) Cp(slot, led);
        if (bar)
        {
            foreach (var (led, slot) in Bar) Cp(slot, led);
            // The averages run after the Bar copies and overwrite 167, 176 and 177.
            Avg(hw, rgb, 167, _ => true);
            Avg(hw, rgb, 176, x => x < 1f / 3f);
            Avg(hw, rgb, 177, x => x > 2f / 3f);
        }
        return hw;
    }

    void Avg(byte[] hw, byte[] rgb, int led, Func<float, bool> pick)
    {
        long r = 0, g = 0, b = 0;
        int n = 0;
        foreach (var k in Map.Item1)
        {
            int i = k.Slot * 3;
            if (k.Slot < 0 || i + 2 >= rgb.Length) continue;
            // The key centre is normalised to 0..1 across the key area; Max(1, …) prevents
            // division by zero.
            if (!pick((k.Rect.X + k.Rect.Width / 2f - x0) / Math.Max(1f, x1 - x0))) continue;
            r += rgb[i];
            g += rgb[i + 1];
            b += rgb[i + 2];
            n++;
        }
        // When no key matches, the LED keeps its earlier value.
        if (n == 0) return;
        // Integer division truncates, so 255 and 0 average to 127.
        hw[led * 3] = (byte)(r / n);
        hw[led * 3 + 1] = (byte)(g / n);
        hw[led * 3 + 2] = (byte)(b / n);
    }
}
