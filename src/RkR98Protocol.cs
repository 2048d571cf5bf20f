/*
 * Builds and checks RK R98 feature reports, and spaces frame writes about 33 ms apart.
 */
namespace DeviceBattery;

internal static class RkR98Protocol
{
    public static readonly byte[] Psd = { 0x03, 0, 0, 0, 0, 0x53 };
    public static bool Model(byte[] r)
    {
        // Skips a leading report ID 6 if present, then checks the 7-byte echo and the model ID.
        int b = r.Length > 0 && r[0] == 6 ? 1 : 0;
        return r.Length >= b + 13 && r.AsSpan(b, 7).SequenceEqual(new byte[]{130,1,0,1,0,6,0}) && r.AsSpan(b+7,6).SequenceEqual(Psd);
    }
    public static byte[] Pack(byte[] rgb, int length)
    {
        if (length is not (520 or 521)) throw new ArgumentException("R98 feature length");
        var b = new byte[length]; new byte[]{6,8,0,0,1,0,122,1}.CopyTo(b, 0);
        // Writes up to 126 LEDs and swaps the first two channels of each triple. LEDs beyond the
        // input stay zero.
        for (int k=0,o=8;k<126 && k*3+2<rgb.Length;k++,o+=3){ b[o]=rgb[k*3+1]; b[o+1]=rgb[k*3]; b[o+2]=rgb[k*3+2]; }
        return b;
    }
}

internal sealed class RkR98Pacer
{
    private readonly Func<double> now; private readonly Action<double> wait; private double? last;
    public RkR98Pacer(Func<double> now = null, Action<double> wait = null)
    { this.now = now ?? (() => System.Diagnostics.Stopwatch.GetTimestamp()*1000.0/System.Diagnostics.Stopwatch.Frequency); this.wait = wait ?? (ms=>Thread.Sleep(TimeSpan.FromMilliseconds(ms))); }
    /// <summary>
    /// The first call never waits. After that, the wait makes up the rest of 33.33 ms since the
    /// previous call.
    /// </summary>
    public void Pace(){ if(last is {} p){ double rest=33.333333333333336-(now()-p); if(rest>0)wait(rest); } last=now(); }
    public void MarkStart()=>last=now();
}
