namespace DeviceBattery;

// Hex(bytes, n): the first n bytes as upper-case hex pairs split by spaces, for the log lines of
// these classes ("BE D1 05 01 ED").
sealed partial class RainyV2Link { static string Hex(ReadOnlySpan<byte> b, int n) => HexText.Of(b, n); }
sealed partial class RainyV2RxLink { static string Hex(ReadOnlySpan<byte> b, int n) => HexText.Of(b, n); }
sealed partial class WelnoraWin60SeLink { static string Hex(ReadOnlySpan<byte> b, int n) => HexText.Of(b, n); }

static class HexText
{
    public static string Of(ReadOnlySpan<byte> b, int n) => BitConverter.ToString(b.Slice(0, Math.Min(n, b.Length)).ToArray()).Replace('-', ' ');
}
