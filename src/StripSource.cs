using System;
using System.Collections.Generic;

namespace DeviceBattery;

/// <summary>Shared per-device strip source for the capture→preview sync.</summary>
internal static class StripSource
{
    /// <summary>Latest captured strip for one device (the screen-sampled frame, tagged with its capture time).</summary>
    private sealed class Frame
    {
        public byte[] Bytes = Array.Empty<byte>();
        public byte[] Expected = Array.Empty<byte>();
        public double At;    // capture time: 0 = never captured
        public bool Ready;
        public double Gain = 1.0; // gain of the capture region
    }

    /// <summary>
    /// One lock guards the map and every Frame field, so capture, write confirmation and preview
    /// can run on different threads.
    /// </summary>
    private static readonly object lk = new();
    private static readonly Dictionary<string, Frame> frames = new();

    /// <summary>Capture-path side: store the latest strip with saturation applied, WITHOUT applying the white balance.</summary>
    public static void Capture(string p, byte[] bytes, double sat, double gain = 1.0)
    {
        lock (lk)
        {
            if (!frames.TryGetValue(p, out var f)) { f = new Frame(); frames[p] = f; }
            f.Ready = false; f.Gain = gain; // new capture: re-arm the confirm; the write side stamps it Ready once it reports a frame
            // The buffer is reused when the length matches; the caller's array is copied, never
            // kept.
            if (f.Bytes.Length != bytes.Length) f.Bytes = new byte[bytes.Length];
            Array.Copy(bytes, f.Bytes, bytes.Length);
            // OpenRGB's saturation as a cheap per-channel Rec.601-luma push.
            if (Math.Abs(sat - 1) > 0.001)
                for (int i = 0; i + 2 < f.Bytes.Length; i += 3)
                {
                    // Example at sat 2: pixel (255,0,0) has luma 76.2, so R becomes 433.8, clamped
                    // to 255, and G becomes -76.2, clamped to 0. Trailing bytes short of a full
                    // triple stay unsaturated.
                    double l = 0.299 * f.Bytes[i] + 0.587 * f.Bytes[i + 1] + 0.114 * f.Bytes[i + 2];
                    for (int q = 0; q < 3; q++)
                        f.Bytes[i + q] = (byte)Math.Clamp(Math.Round(l + (f.Bytes[i + q] - l) * sat), 0, 255);
                }
            f.At = Now.Seconds;
        }
    }

    /// <summary>Write-confirmation side: records the frame just pushed to device <paramref name="p"/> (white-balanced, as the device shows it) as the expected write and marks the capture ready. The raw capture is kept.</summary>
    public static void Match(string p, byte[] scaled)
    {
        lock (lk)
        {
            // A write confirmed before any capture for this device is dropped.
            if (!frames.TryGetValue(p, out var f)) return;
            if (f.Expected.Length != scaled.Length) f.Expected = new byte[scaled.Length];
            Array.Copy(scaled, f.Expected, scaled.Length); // already the WB'd frame the device shows; Use only ever compares against that
            f.Ready = true;
        }
    }

    /// <summary>Preview-render side: give <paramref name="body"/> the captured strip and its gain, but ONLY while the confirmed write equals <paramref name="expected"/> and the capture is younger than 0.25 s. True = body(source, gain) ran.</summary>
    public static bool Use(string p, byte[] expected, Action<byte[], double> body)
    {
        lock (lk)
        {
            if (!frames.TryGetValue(p, out var f) || !f.Ready ||
                !f.Expected.AsSpan().SequenceEqual(expected) ||
                Now.Seconds - f.At >= 0.25) return false;
            // The body runs under the lock and gets the live buffer, which the next Capture
            // overwrites in place, so it must not keep the reference.
            body(f.Bytes, f.Gain); // captured colors at the gain stored with the capture
            return true;
        }
    }
}
