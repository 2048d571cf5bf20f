using System.Diagnostics;
using System.Linq;
using HidSharp;
using HidSharp.Reports;

namespace DeviceBattery;

internal static class AjazzAk870Pro
{
       public const string Id = "ajazz-ak870pro";

       public static bool ProductMatches(string? name)
              => string.Equals(name?.Trim(), "AK870 PRO", StringComparison.OrdinalIgnoreCase);

       public static bool ReservedProduct(string? name)
       {
              var value = (name ?? "").Trim().ToUpperInvariant();
              // Case-insensitive after trimming. A bare model name, or one followed by a space,
              // matches, so every name ProductMatches accepts also matches here.
              return value == "AK870" || value.StartsWith("AK870 ")
                     || value == "AKM870 MAX" || value == "2.4G WIRELESS RECEIVER";
       }

       // The mixed-use endpoint is MI_00 and exposes 65-byte
       // input/output/feature reports. Do not choose the keyboard interface.
       public static HidDevice? Find() => KT68.FindSonix(d =>
              ProductMatches(d.GetProductName()) && d.DevicePath.Contains("&mi_00", StringComparison.OrdinalIgnoreCase)
              && d.GetMaxInputReportLength() == 65 && d.GetMaxOutputReportLength() == 65 && d.GetMaxFeatureReportLength() == 65
              && d.GetReportDescriptor() is ReportDescriptor report
              && report.InputReports.Any(r => r.ReportID == 0 && r.Length == 65)
              && report.OutputReports.Any(r => r.ReportID == 0 && r.Length == 65)
              && report.FeatureReports.Any(r => r.ReportID == 0 && r.Length == 65));

       public static readonly (KeySlot[] Keys, int Width, (int, int)[] Wheels) Map =
              UnitMap.Load("ajazz_ak870pro_map.json");

       public static readonly Board Board = new()
       {
              Id = Id,
              Title = "黑爵 AK870 PRO · 有线测试",
              DeviceTag = @"VID_05AC&PID_024F",
              P = "lights." + Id + ".",
              Keys = Map.Keys,
              Leds = 128,
              InputProduct = ProductMatches,
              FeedbackDevice = Find,
              Present = () => Find() != null,
              MakeLink = () => new AjazzAk870Link(),
       };
}

internal static class AjazzAk870Packets
{
       // Repack sparse 128-slot RGB into the 128 x [slot,R,G,B] frame. Every
       // frame writes all 87 keys, zero-padded to the full frame.
       public static byte[]? Colors(int[] slots, byte[] rgb)
       {
              // Each slot must be below 128, since it indexes rgb at 3 * slot. Example: slot 5 at
              // index 0 gives payload[0] = 5 and payload[1..3] = rgb[15..17]. Entries 87 to 127
              // stay zero.
              if (slots.Length != 87 || rgb.Length < 128 * 3) return null;
              var payload = new byte[128 * 4];
              for (int i = 0; i < slots.Length; i++)
              {
                     int slot = slots[i];
                     payload[4 * i] = (byte)slot;
                     Array.Copy(rgb, 3 * slot, payload, 4 * i + 1, 3);
              }
              return payload;
       }

       // Vendor sequence: command 04 20, the 512-byte frame in 64-byte chunks,
       // then command 04 02. Each command must be acknowledged with status 1.
       public static bool Transfer(byte[] data, Action<byte[]> put, Func<int> status,
              Action<int> delay, Func<double> milliseconds)
       {
              if (data == null || data.Length != 512) return false;
              static byte[] Op(byte op)
              {
                     var p = new byte[64]; p[0] = 0x04; p[1] = op;
                     // Only the start command carries 0x08 at byte 8.
                     if (op == 0x20) p[8] = 0x08; return p;
              }

              bool Command(byte op)
              {
                     // 5 ms before the command and 5 ms after it before reading the status;
                     // a status of 255 repeats the command once.
                     delay(5); put(Op(op)); delay(5);
                     int first = status();
                     // Any status other than 1 or 255 fails at once.
                     if (first != 255) return first == 1;
                     put(Op(op)); delay(5);
                     return status() == 1;
              }

              if (!Command(0x20)) return false;
              double started = milliseconds();
              // The time is checked after each of the 8 chunks, so a slow chunk is still written.
              // On a timeout the end command is never sent.
              for (int offset = 0; offset < data.Length; offset += 64)
              {
                     put(data.AsSpan(offset, 64).ToArray()); delay(2);
                     // Give up if writing the frame takes longer than 100 ms.
                     if (milliseconds() - started > 100) return false;
              }
              return Command(0x02);
       }
}

internal sealed class AjazzAk870Link : IFrameLink
{
       HidStream? stream;
       byte[]? previous;
       double lastSent;
       double retryAfter;
       private readonly int[] slots = AjazzAk870Pro.Map.Keys.Select(k => k.Slot).ToArray();

       public bool Connected => stream != null;
       static double Now() => Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency);

       public bool Send(byte[] rgb)
       {
              // Waits 500 ms after a failed open or transfer before trying again.
              if (Now() < retryAfter) return false;
              var payload = AjazzAk870Packets.Colors(slots, rgb);
              if (payload == null) return false;
              try
              {
                     stream ??= AjazzAk870Pro.Find()?.Open();
                     if (stream == null) { retryAfter = Now() + 500; return false; }
                     // Skip an identical frame sent less than 250 ms ago.
                     if (previous != null && previous.AsSpan().SequenceEqual(payload) && Now() - lastSent < 250) return true;
                     if (AjazzAk870Packets.Transfer(payload, body =>
                     {
                            // Byte 0 is report ID 0, and the 64-byte chunk follows it.
                            var wire = new byte[65]; Array.Copy(body, 0, wire, 1, 64); stream.SetFeature(wire);
                     }, () =>
                     {
                            // The status is byte 4 of a report with ID 0; any other ID gives -1,
                            // which fails the command.
                            var wire = new byte[65]; stream.GetFeature(wire); return wire[0] == 0 ? wire[4] : -1;
                     }, ms => Delay.Ms(ms), Now))
                     { previous = payload; lastSent = Now(); return true; }
              }
              catch (Exception) { }
              // Any failure closes the stream, so the next send reopens the device.
              Release(); retryAfter = Now() + 500;
              return false;
       }

       public void Release()
       {
              try { stream?.Dispose(); } catch { }
              // Clearing previous means the first frame after a reconnect is never skipped.
              stream = null; previous = null;
       }
}
