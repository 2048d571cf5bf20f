using System;
using System.Linq;
using System.Windows.Forms;

namespace DeviceBattery;

internal sealed class Made84SideLights
{
    public const string FollowKey = "lights.brabenor-made84v2.ultraSideFollow";
    private readonly int[] nearest;
    private long testUntil;
    private bool needsClear;
    private readonly byte[] colors = new byte[90];
    public bool Follow { get; set; }

    private Made84SideLights(int[] nearest, bool follow) { this.nearest = nearest; Follow = follow; }
    /// <summary>
    /// Returns null unless the rear-panel check passes, lamps 86 to 337 share one purpose, Y and
    /// flags across exactly four Z levels, and every lamp from 338 on has nonzero R, G and B. Each
    /// of those lamps maps to its nearest key, with ties going to the lower key index.
    /// </summary>
    public static Made84SideLights? Create(HiveLampLayout.Plan plan, int[] keys, bool follow)
    {
        var left = plan.Lamps.Skip(86).Take(252).ToArray();
        var right = plan.Lamps.Skip(338).ToArray();
        if (!HiveLampLayout.IsMade84U2RearPanel(plan, keys)
            || !left.All(l => l.Purpose == 2 && l.Y == 12667 && l.Flags == 1 && l.R > 0 && l.G > 0 && l.B > 0)
            || left.Select(l => l.Z).Distinct().Count() != 4
            || !right.All(l => l.Flags == 1 && l.R > 0 && l.G > 0 && l.B > 0)) return null;
        return new Made84SideLights(right.Select(l => keys
            .OrderBy(k => { long dx = (long)plan.Lamps[k].X - l.X, dy = (long)plan.Lamps[k].Y - l.Y; return dx*dx + dy*dy; })
            .ThenBy(k => k).First()).ToArray(), follow);
    }
    public void StartTest(long now) => testUntil = now + 3000;
    public int Send(byte[] keys, long now, Action<int, int, byte[], int> write)
    {
        bool test = now < testUntil;
        if (!test && !Follow && !needsClear) return 0;
        Array.Clear(colors);
        // The first 15 lamps get byte 1 of their triple set to 255, and the last 15 get byte 2.
        if (test) for (int i = 0; i < 30; i++) colors[i*3 + (i < 15 ? 1 : 2)] = 255;
        else if (Follow) for (int i = 0; i < 30; i++) Array.Copy(keys, nearest[i]*3, colors, i*3, 3);
        // Set before writing so that if a write throws, the next Send still clears.
        needsClear = true;
        write(338, 15, colors, 0);
        // The second half of the strip starts 15 lamps on, which is 45 bytes into colors.
        write(353, 15, colors, 45);
        needsClear = test || Follow;
        return 2;
    }
    public void Stop(Action<int, int, byte[], int> write)
    {
        if (!needsClear) return;
        // Null keys are never read here because test and Follow are both off.
        testUntil = 0; Follow = false; Send(null!, 0, write);
    }
}
