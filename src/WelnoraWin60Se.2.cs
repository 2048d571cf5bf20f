/*
 * Finds one HID keyboard by vendor ID, product ID, usage and LED count, and keeps any candidate
 * whose product name is blank, unreadable or contains the product string. Any exception during the
 * search yields null. The Board's link wraps extra LED mappings loaded once from JSON.
 */
using System;
using HidSharp;

namespace DeviceBattery {
  internal static class WelnoraWin60Se {
    public const string Id = "welnora-win60se";
    public const string Product = "WIN 60 SE";
    public const uint Usage = 0xFF000001u;
    public static HidDevice? Find() {
      try {
        return HidFind.Find(0x38A6, 0x291A, Usage, 65, null, d => {
          string p;
          try { p = (d.GetProductName() ?? "").Trim(); } catch { p = ""; }
          return p.Length == 0 || p.ToUpperInvariant().Contains(Product);
        });
      } catch { return null; }
    }
    public static bool Present() => Find() != null;
    public static readonly (KeySlot[] Keys, int Leds, (int, int)[] Extra) Map =
      UnitMap.Load("welnora_win60se_map.json");
    public static readonly Board Board = new Board {
      Id = Id, Title = "WIN 60 SE · 测试", P = "lights.welnora-win60se.",
      DeviceTag = "VID_38A6&PID_291A", Keys = Map.Keys, Leds = 65,
      MakeLink = () => (IFrameLink)new ExtraLink(new WelnoraWin60SeLink(), Map.Extra),
      Present = Present,
    };
  }
}
