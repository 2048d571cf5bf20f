using System.Security.Cryptography;
using System.Windows.Forms;

namespace DeviceBattery;

/// <summary>
/// Plain data holder; no field is initialised here, so each starts null.
/// </summary>
internal sealed class HiveZone
{
    public string Id, Name;
    public int[] Leds;
    public double[] LoopPos;
    public double[] LocalPos;
    public int[][] Segs;
}
