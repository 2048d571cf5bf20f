using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery {
  // Vial QMK RGB logic: packet construction, keycode classification, and
  // geometry extraction, free of WinForms / HID types.
  internal static class VialRgbCore {
    // Serial marker reported by Vial firmware.
    public const string SerialMagic = "vial:f64c2b3c";

    /// <summary>
    /// 255 is also the 0..255 colour scale used by Hsv and EnterDirect.
    /// </summary>
    public const int MaxLeds = 255;
    // Minimum distinct-key count for geometry to be usable.
    public const int MinKeys = 10;

    // ---- packet construction -------------------------------------------------

    public static bool EligibleSerial(string s) =>
      (s ?? "").ToLowerInvariant().Contains(SerialMagic);

    // Exact allowlist of packets the service may ever put on the wire, by
    // command.
    public static bool Allowed(byte[] p) {
      // 32 bytes is the report size, so longer packets are never sent.
      if (p == null || p.Length < 1 || p.Length > 32) return false;
      return p[0] switch {
        1 => p.Length == 1, // protocol version
        4 => p.Length == 4 && p[1] == 0, // keycode
        8 => p.Length >= 2 && p[1] >= 64 && p[1] <= 68, // lighting get
        254 => p.Length == 2 && p[1] == 0,
        7 => p.Length >= 2 && (p[1] == 65 || p[1] == 66), // set mode / direct set
        _ => false,
      };
    }

    // Protocol version from a 3-byte reply, or -1.
    public static int ViaVersion(byte[] r) =>
      r is null || r.Length < 3 || r[0] != 1 ? -1 : (r[1] << 8) | r[2];

    // Keyboard info reply: 32-bit Vial protocol version + the eight-byte keyboard uid.
    public static (int Proto, byte[] Uid)? VialInfo(byte[] r) =>
      r is null || r.Length < 12 ? null :
        (r[0] | (r[1] << 8) | (r[2] << 16) | (r[3] << 24), r[4..12]);

    // (VialRGB protocol version, maximum brightness) from a data reply with value id = info (0x40).
    public static (int Proto, int MaxV)? RgbInfo(byte[] r) =>
      r is null || r.Length < 5 || r[0] != 8 || r[1] != 0x40 ? null :
        (r[2] | (r[3] << 8), r[4]);

    // Reported LED count from an LED-count reply, or -1.
    public static int LedCount(byte[] r) =>
      r is null || r.Length < 4 || r[0] != 8 || r[1] != 0x43 ? -1 :
        r[2] | (r[3] << 8);

    // Supported-effect page reply: ids up to the 0xFFFF terminator, whether
    // the terminator was reached, and the last id read.
    public static (int[] Ids, bool Terminated, int FirstId)? SupportedPage(byte[] r) {
      if (r is null || r.Length < 32 || r[0] != 8 || r[1] != 0x42) return null;
      var ids = new List<int>();
      var first = -1;
      for (var i = 2; i < 31; i += 2) {
        var id = r[i] | (r[i + 1] << 8);
        // The terminator ends the list. A page that starts with it returns no ids and -1.
        if (id == 65535) return ([.. ids], true, first);
        ids.Add(id);
        first = id;
      }
      return ([.. ids], false, first);
    }

    // Per-LED info reply: position, flags and matrix position.
    public static Led? LedInfo(byte[] r) =>
      r is null || r.Length < 7 || r[0] != 8 || r[1] != 0x44 ? null :
        new Led(r[2], r[3], r[4], r[5], r[6], 0);

    // Raw keycode from a keycode reply for matrix position (row,col), or null
    // on malformed replies.
    public static int? Keycode(byte[] r, int row, int col) =>
      r is null || r.Length < 6 || r[0] != 4 || r[1] != 0 || r[2] != row ||
        r[3] != col ? null : (r[4] << 8) | r[5];

    // HID keyboard usage, or 0. Keycodes in the basic, modified and tap
    // ranges are reduced to their low byte; any other keycode above 0xFF
    // has no usage.
    public static int Usage(int kc, bool v6) {
      var u = kc;
      // This is checked first because the code sits outside every reduced range and would
      // otherwise map to 0.
      if (kc == (v6 ? 0x7C16 : 0x5C16)) return 0x29; // GRAVE_ESCAPE
      if (kc >= 0x100 && kc <= 0x1FFF)
        u = kc & 0xFF;
      else if (v6 && kc >= 0x2000 && kc <= 0x3FFF)
        u = kc & 0xFF;
      else if (kc >= 0x4000 && kc <= 0x4FFF)
        u = kc & 0xFF;
      else if (!v6 && kc >= 0x6000 && kc <= 0x7FFF)
        u = kc & 0xFF;
      else if (kc > 0xFF)
        return 0;

      // Usages 0x04..0xA4 are keys and 0xE0..0xE7 are modifiers.
      if (u is < 0x04 or > 0xA4)
        if (u is < 0xE0 or > 0xE7) return 0; // neither a key nor a modifier
      return u;
    }

    // Layer keycode in the v6 or older encoding.
    public static bool IsLayer(int kc, bool v6) =>
      kc >= 0x4000 && kc <= 0x4FFF ? (kc & 0xFF) == 0 :
    v6 ? kc >= 0x5000 && kc <= 0x52FF && (kc < 0x52A0 || kc > 0x52BF) :
      kc >= 0x5000 && kc <= 0x54FF || kc >= 0x5800 && kc <= 0x59FF;

    // Nominal key width in key units, from the key's HID usage.
    public static double Width(int c) => c switch {
      44 => 6.25, // Space
      42 or 98 => 2.0, // Backspace, Numpad 0
      40 or 225 => 2.25, // Enter, LShift
      43 or 49 => 1.5, // Tab, Backslash
      57 => 1.75, // CapsLock
      229 => 2.75, // RShift
      224 or 226 or 227 or 228 or 230 or 231 => 1.25, // modifiers
      _ => 1.0
    };

    // RGB -> HSV on a 0..255 scale, value scaled to maxV.
    public static (byte H, byte S, byte V) Hsv(byte r, byte g, byte b, int maxV) {
      var mx = Math.Max(r, Math.Max(g, b));
      var mn = Math.Min(r, Math.Min(g, b));
      var d = mx - mn;
      // The value is rounded to the nearest step of maxV. For example, mx = 255 with maxV = 128
      // gives (32640 + 127) / 255 = 128.
      var v = (byte)((mx * maxV + 127) / MaxLeds);
      if (mx == 0 || d == 0) return (0, 0, v);
      // Saturation is d/mx on a 0..255 scale, rounded: pure red gives 255.
      var s = (byte)((d * MaxLeds + mx / 2) / mx);
      double h = mx == r ? (g - b) / (double)d : mx == g ? (b - r) / (double)d + 2 : (r - g) / (double)d + 4;
      // Only the red sector can go negative (when b > g). Wrapping it into 5..6 keeps h in [0, 6).
      if (mx == r && h < 0) h += 6;
      var sector = Math.Min(5, (int)h);
      // Hue uses 43 steps per sector and 42.5 within it, so pure green (h = 2) gives 86. A red hue
      // just below 6 can round to 258, so it is capped at 255.
      return ((byte)Math.Min(MaxLeds, 43 * sector + (int)Math.Round((h - sector) * 42.5, MidpointRounding.AwayFromZero)), s, v);
    }

    // Set-mode packet for direct mode (1), keeping the captured speed, hue
    // and saturation, with the value clamped to 1..255.
    public static byte[] EnterDirect(byte[] orig, int maxV) =>
      [7, 65, 1, 0, orig[2], orig[3], orig[4], (byte)Math.Min(MaxLeds, Math.Max(1, maxV))];

    // Packets restoring the captured mode; orig = mode (lo, hi), speed, hue,
    // saturation, value. A captured mode 0 is first set to mode 2 when that
    // is supported.
    public static byte[][] Restore(byte[] orig, ISet<int> modes) {
      var mode = orig[0] | (orig[1] << 8);
      var l = new List<byte[]>();
      if (mode == 0 && modes.Contains(2)) l.Add([7, 65, 2, 0, orig[2], orig[3], orig[4], orig[5]]);
      // Mode lo/hi, speed, hue, saturation and value follow the header, so orig needs at least 6
      // bytes.
      l.Add([.. new byte[] { 7, 65 }.Concat(orig.Take(6))]);
      return [.. l];
    }

    // Dirty span, up to 9 LEDs (27 bytes + 5 header) per packet.
    public static byte[][] DirectPackets(byte[] col, byte[] prev, int maxV) {
      var n = col.Length / 3;
      // Without a previous frame of the same size, every chunk is sent.
      var full = prev is null || prev.Length != col.Length;
      var l = new List<byte[]>();
      // Chunks of 9 LEDs keep each packet at 5 + 27 = 32 bytes, the limit Allowed enforces. Twenty
      // LEDs give chunks at 0, 9 and 18 of 9, 9 and 2.
      for (var i = 0; i < n; i += 9) {
        var c = Math.Min(9, n - i);
        if (!full && col.AsSpan(i * 3, c * 3).SequenceEqual(prev.AsSpan(i * 3, c * 3))) continue;
        var p = new byte[5 + c * 3];
        p[0] = 7; p[1] = 66;
        // The start index is little-endian, followed by the LED count.
        p[2] = (byte)(i & 0xFF); p[3] = (byte)(i >> 8); p[4] = (byte)c;
        for (var k = 0; k < c; k++) (p[5 + k * 3], p[6 + k * 3], p[7 + k * 3]) = Hsv(col[(i + k) * 3], col[(i + k) * 3 + 1], col[(i + k) * 3 + 2], maxV);
        l.Add(p);
      }
      return [.. l];
    }

    // Seconds between direct frames: 3.5 ms per packet, at least 40 ms.
    public static double FrameInterval(int leds) => Math.Max(0.04, ((leds + 8) / 9) * 0.0035);

    // ---- geometry ------------------------------------------------------------

    public record struct Led(int X, int Y, int Flags, int Row, int Col, int Keycode);

    public record struct Geo(
      int Code, bool Fn, int Row, int Col, double X, double Y, double W, double H);

    private static double? Median(IEnumerable<double> a) {
      var s = a.OrderBy(x => x).ToArray();
      // For an even count this picks the upper of the two middle values.
      return s.Length == 0 ? null : s[s.Length / 2];
    }

    // Key list in row order plus, for every LED, the index of the key it
    // belongs to. LEDs sharing a matrix position form one key; LEDs without
    // one (row or col 255) go to the key whose row band they sit in, or else
    // to the nearest key centre.

    public static (Geo[] geo, int[] ledKey) Layout(Led[] leds, bool v6) {
      var groups = new List<(int Row, int Col, List<int> Idx)>();
      for (var i = 0; i < leds.Length; i++) {
        var l = leds[i];
        // LEDs without a matrix position are assigned after the keys are laid out.
        if (l.Row == 255 || l.Col == 255) continue;
        var j = groups.FindIndex(x => x.Row == l.Row && x.Col == l.Col);
        if (j >= 0) groups[j].Idx.Add(i); else groups.Add((l.Row, l.Col, [i]));
      }

      // With too few matrix-mapped keys, no layout is produced and every LED maps to -1.
      if (groups.Count < MinKeys)
        return ([], Enumerable.Repeat(-1, leds.Length).ToArray());

      var centers = groups.Select(g => (X: g.Idx.Sum(i => (double)leds[i].X) / g.Idx.Count,
        Y: g.Idx.Sum(i => (double)leds[i].Y) / g.Idx.Count)).ToArray();
      var ys = centers.Select(c => c.Y).Distinct().OrderBy(y => y).ToArray();
      // Row pitch: median gap between distinct key-centre heights, at least 4.
      var pitch = Math.Max(4.0, Median(ys.Skip(1).Zip(ys, (a, b) => a - b).Where(d => d > 2)) ?? 16);

      var rows = new List<List<int>>();
      foreach (var g in Enumerable.Range(0, groups.Count).OrderBy(g => centers[g].Y).ThenBy(g => centers[g].X))
      {
        // Each centre is compared with the row's first (lowest) key, not the last one added, so a
        // slowly rising row cannot drift. With pitch 16, keys within 6.4 join the row.
        if (rows.Count > 0 && centers[g].Y - centers[rows[^1][0]].Y <= pitch * 0.4) rows[^1].Add(g);
        else rows.Add([g]);
      }
      rows = [.. rows.Select(r => r.OrderBy(g => centers[g].X).ToList())];

      // Key unit is the median horizontal gap between neighbours in a row, with the same jitter
      // filter and defaults.
      var unit = Math.Max(4.0, Median(rows.SelectMany(r => r.Zip([.. r.Skip(1)],
        (a, b) => centers[b].X - centers[a].X)).Where(d => d > 2)) ?? 16);

      var geo = new List<Geo>();
      var first = new int[groups.Count];
      // Each key's own [X0,X1] window and its row centre: a free LED only
      // belongs to a key whose row band it sits in.
      var win = new (double X0, double X1, double Y)[groups.Count];
      var rowY = rows.Select(r => r.Sum(g => centers[g].Y) / r.Count).ToArray();

      for (var ri = 0; ri < rows.Count; ri++)
      {
        var row = rows[ri];
        var ry = rowY[ri] / pitch;
        // Row height is at most 1 unit and shrinks to the gap to a neighbouring row. Rows 12 apart
        // with pitch 16 give 0.75.
        var rh = Math.Min(1, Math.Min(ri > 0 ? (rowY[ri] - rowY[ri - 1]) / pitch : 1,
          ri + 1 < rows.Count ? (rowY[ri + 1] - rowY[ri]) / pitch : 1));
        var codes = row.Select(g => leds[groups[g].Idx[0]].Keycode).ToArray();
        var uses = codes.Select(c => Usage(c, v6)).ToArray();
        var widths = uses.Select(Width).ToArray();
        var left = centers[row[0]].X / unit - widths[0] / 2;
        for (var k = 0; k < row.Count; k++)
        {
          var g = row[k];
          // A key whose computed left edge is within 0.4 units of the previous key's right edge is
          // snapped to abut it. With the previous key ending at 3.0, gx = 3.3 becomes 3.0, but 3.5
          // is kept. Overlaps are snapped too.
          double w = widths[k], gx = centers[g].X / unit - w / 2, gxa = k == 0 || gx - left > 0.4 ? gx : left;
          left = gxa + w;
          // geo is in row order, so a key's geo index differs from its group index. first maps one
          // to the other.
          first[g] = geo.Count;
          win[g] = (gxa * unit, (gxa + w) * unit, rowY[ri]);
          // Fn is set only for keys with no HID usage whose keycode is a layer key.
          geo.Add(new Geo(uses[k], uses[k] == 0 && IsLayer(codes[k], v6), groups[g].Row, groups[g].Col, gxa, ry - rh / 2, w, rh));
        }
      }

      var ledKey = Enumerable.Repeat(-1, leds.Length).ToArray();
      for (var g = 0; g < groups.Count; g++)
        foreach (var i in groups[g].Idx) ledKey[i] = first[g];
      for (var i = 0; i < leds.Length; i++)
      {
        if (ledKey[i] >= 0) continue;
        var x = (double)leds[i].X; var y = (double)leds[i].Y; var best = -1;
        var bd = double.MaxValue;

        for (var g = 0; g < groups.Count; g++)
          if (x >= win[g].X0 && x <= win[g].X1 && Math.Abs(win[g].Y - y) <= pitch * 0.5)
            { var dx = Math.Abs(centers[g].X - x); if (dx < bd) { bd = dx; best = g; } }

        // bd is still MaxValue here. Since there are at least MinKeys groups, best is always set.
        if (best < 0) // no band matched: nearest centre.
          for (var g = 0; g < groups.Count; g++)
          { var d = Math.Pow(centers[g].X - x, 2) + Math.Pow(centers[g].Y - y, 2);
            if (d < bd) { bd = d; best = g; } }

        ledKey[i] = first[best];
      }
      return ([.. geo], ledKey);
    }

    // Geo -> rectangles on a canvas at (cx,cy,cw,ch), scaled to fit the
    // occupied area and centred.
    public static (double X, double Y, double W, double H)[] Fit(Geo[] geo,
      double cx, double cy, double cw, double ch)
    {
      if (geo.Length == 0) return [];
      var x0 = geo.Min(g => g.X); var y0 = geo.Min(g => g.Y);
      var x1 = geo.Max(g => g.X + g.W); var y1 = geo.Max(g => g.Y + g.H);
      // Max(1, …) keeps the scale finite for zero-width or zero-height layouts. One scale keeps
      // keys in proportion.
      var s = Math.Min(cw / Math.Max(1, x1 - x0), ch / Math.Max(1, y1 - y0));
      var ox = cx + (cw - (x1 - x0) * s) / 2; var oy = cy + (ch - (y1 - y0) * s) / 2;
      // Gap between neighbouring keys, in key units.
      const double gap = 0.08;
      // Each key is inset by half the gap on every side.
      return [.. geo.Select(g => (ox + (g.X - x0 + gap / 2) * s, oy + (g.Y - y0 + gap / 2) * s,
        (g.W - gap) * s, (g.H - gap) * s))];
    }
  }
}
