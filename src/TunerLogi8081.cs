using System.Text.Json;

namespace DeviceBattery;

internal static class TunerLogi8081
{
    sealed record Profile(string id, string title, int pid, Lamp[] keys);

    sealed record Lamp(string name, int code, byte zone, double x, double y);

    static Board[] Load()
    {
        using var s = KeyMap.Resource("tuner_logi_8081.json");
        // A missing resource leaves Boards empty instead of throwing.
        if (s is null) return [];
        return [.. JsonSerializer.Deserialize<Profile[]>(s)!.Select(p =>
        {
            // Every key gets width and height 1.
            var layout = p.keys.Select(k => new G813.Key(k.name, k.code, k.zone, k.x, k.y, 1, 1)).ToArray();
            // DeviceTag writes pid as four uppercase hex digits, so 0xC33F gives
            // VID_046D&PID_C33F.
            return new Board
            {
                Id = p.id, Title = p.title, P = "lights." + p.id + ".",
                DeviceTag = $"VID_046D&PID_{p.pid:X4}", Keys = G813.BuildKeys(layout), Leds = layout.Length,
                MakeLink = () => new G813Link(p.pid, layout, false, false), Present = () => HidFind.Present(0x046D, p.pid),
            };
        })];
    }

    public static readonly Board[] Boards = Load();
}
