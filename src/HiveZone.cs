/*
 * A record made only of fields for one light zone; it has no logic of its own.
 */
namespace DeviceBattery;

/// <summary>一个灯区：编号、名字、所含的灯，以及它们的位置和分段。</summary>
internal sealed class HiveZone
{
    public string Id;
    public string Name;
    public int[] Leds;
    public double[] LoopPos;
    public double[] LocalPos;
    public int[][] Segs;
}
