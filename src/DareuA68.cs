namespace DeviceBattery;

// 达尔优 A68 有线 RGB,5 × 15 灯矩阵。
internal static class DareuA68
{
    public static readonly (KeySlot[] Keys, int Width, (int A, int B)[] Links) Map = UnitMap.Load("dareu_a68_map.json");
    public const string Id = "dareu-a68";
    /// <summary>
    /// 5 × 15 gives the 75 LEDs that the board declares.
    /// </summary>
    public static readonly DareuModel Model = new()
    {
        Tag = Id, Name = "A68", Pid = 0x0175, Rows = 5, Cols = 15, Probe = true
    };
    public static readonly Board Board = new()
    {
        Id = Id, Title = "达尔优 A68 · 有线测试", P = "lights.dareu-a68.", DeviceTag = "VID_260D&PID_0175",
        Keys = Map.Keys, Leds = 75, Present = () => Dareu.Find(0x0175) is not null, MakeLink = () => new DareuLink(Model)
    };

    public const string Hint = "A68 有线实验适配；先退出达尔优网页驱动及 DareuAutoService。固件须报告实时帧与 5×15 灯矩阵，才会发主键颜色；读到原灯效时，停止后原样恢复。磁轴参数不更改，实物效果待测。";
}
