using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using HidSharp;

namespace DeviceBattery;

// ===== Transport: jednoduchý HID port (input report stream s timeoutom + feature) ==
sealed class WelnoraOBPort : IDisposable
{
	readonly HidStream s;
	readonly byte[] rbuf;

	public WelnoraOBPort(HidDevice d)
	{
		try { s = d.Open(); } catch { throw OnboardException.OpenFailed(); }
		// The 20 ms read timeout keeps each read short so Ask checks its deadline often. A read
		// timeout only retries.
		s.ReadTimeout = 20; s.WriteTimeout = 500;
		// The buffer is at least 65 bytes even when the device reports a shorter input length.
		rbuf = new byte[Math.Max(65, d.GetMaxInputReportLength())];
	}
	public void Dispose() { try { s?.Dispose(); } catch { } }

	// pošli pkt a zbieraj input reporty, kým match neuspeje; null = čas vypršal.
	// Ostatné reporty sa zahodia
	public byte[] Ask(byte[] pkt, double timeout, Func<byte[], bool> match)
	{
		try { s.Write(pkt); } catch (Exception e) { throw OnboardException.SendFailed(e.Message); }
		// The timeout is in seconds and covers all reads after the single write.
		var dl = DateTime.UtcNow.AddSeconds(timeout);
		while (DateTime.UtcNow < dl)
		{
			int n;
			try { n = s.Read(rbuf); }
			catch (TimeoutException) { continue; }
			catch (Exception e) { throw OnboardException.SendFailed(e.Message); }
			if (n <= 0) continue;
			// Copy the report out, because the next read overwrites the shared buffer.
			var r = rbuf.AsSpan(0, n).ToArray();
			if (match(r)) return r;
		}
		return null;
	}
	public void SetFeature(byte[] b) { try { s.SetFeature(b); } catch (Exception e) { throw OnboardException.SendFailed(e.Message); } }
	// feature-čítanie; ak zariadenie čítanie odmietne, vráti null
	public byte[] GetFeature(byte rid, int len)
	{
		// The first byte carries the report ID, and len includes it.
		var f = new byte[len]; f[0] = rid;
		try { s.GetFeature(f); return f; }
		catch { return null; }
	}
}

// ===== Profil = rozloženie: jedna profilová mapa = všetky kláves-sloty výrobcu =====
sealed class WelnoraOBMap
{
	public int[] Slots;
	public Dictionary<int, int> Codes;

	// načíta mapu slotov z vloženého zdroja; pri chybe alebo prázdnej mape null
	public static WelnoraOBMap Load(string name)
	{
		try
		{
			using var st = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name + ".json");
			if (st == null) return null;
			using var tr = new StreamReader(st);
			return Parse(tr.ReadToEnd());
		}
		catch { return null; }
	}
	public static WelnoraOBMap Parse(string json)
	{
		try
		{
			var codes = new Dictionary<int, int>();
			foreach (var k in System.Text.Json.Nodes.JsonNode.Parse(json)["keys"].AsArray())
				if (k?["slot"] != null)
				{
					var slot = k["slot"].GetValue<int>();
					// A missing code becomes 0, which MatchRatio skips. Reading it as a double
					// accepts fractional values and truncates them.
					codes[slot] = k["code"] != null ? (int)k["code"].GetValue<double>() : 0;
				}
			// Slots are sorted ascending. With duplicate slots, the last entry wins.
			return codes.Count > 0 ? new WelnoraOBMap { Slots = codes.Keys.OrderBy(x => x).ToArray(), Codes = codes } : null;
		}
		catch { return null; }
	}

	// pomer zhody kódov s profilom: (zhody, overené sloty)
	public (int ok, int tot) MatchRatio(Func<int, int?> usage)
	{
		int ok = 0, tot = 0;
		foreach (var s in Slots)
		{
			// Slots with an expected code of 0 or less, or with no usage, are not counted. For
			// example, 10 slots with 2 zero codes and 1 null usage give tot 7.
			if (!Codes.TryGetValue(s, out var exp) || exp <= 0) continue;
			if (usage(s) is not { } u) continue;
			tot++;
			if (u == exp) ok++;
		}
		return (ok, tot);
	}
}
