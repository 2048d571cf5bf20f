using System.Collections.Generic;
using System.Linq;
using HidSharp;

namespace DeviceBattery {
	static class AkkoAir01 {
		public const string Tag = "akko-air01";
		public static readonly (KeySlot[] keys, int eff, (int, int)[] rightSide) Map;
		public static readonly RyGen2Target Target;
		public static readonly Board Board;
		public static HidDevice Find() {
			// A candidate must have 65-byte feature reports, the vendor usage 0xFFFF0002 and a
			// probe result of 3013; any exception rejects it.
			var hit = DeviceList.Local.GetHidDevices(0x3151, 0x5002)
				.FirstOrDefault(d => {
					try {
						if (d.GetMaxFeatureReportLength() != 65) return false;
						if (!d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFFFF0002u))) return false;
						return Air108.Probe(d) == 3013;
					} catch { return false; }
				});
			return hit;
		}
		/// <summary>
		/// Any exception counts as not present.
		/// </summary>
		public static bool Present() { try { return Find() != null; } catch { return false; } }
		static AkkoAir01() {
			Map = UnitMap.Load("akko_air01_map.json");
			var t = new RyGen2Target(Tag, new HashSet<int> { 3013 }, Find, "USB");
			t.StopOnly = true; t.RequireStream = true; Target = t;
			// The mapping is loaded once, in the static constructor; Leds is fixed at 126.
			Board = new Board { Id = Tag, Title = "Akko Air01 · 测试", P = "lights.akko-air01.",
				DeviceTag = "VID_3151&PID_5002", Keys = Map.keys, Leds = 126,
				MakeLink = () => new Air108Link(Target), Present = Present };
		}
	}
}
