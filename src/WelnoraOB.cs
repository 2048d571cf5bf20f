/*
 * Describes a device backup serialized with System.Text.Json: metadata fields, raw info bytes,
 * current and default layer records, and named extra blobs. SameData compares only the stored data
 * and skips scheme, kind, driver, model, device, vid, pid, serial and created. Two backups with
 * identical contents therefore compare equal even if they were taken at different times or from
 * different units. Layer returns the first record whose code matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using HidSharp;

namespace DeviceBattery;

sealed class WelnoraOBLayerRec { [JsonPropertyName("code")] public int Code { get; set; } [JsonPropertyName("name")] public string Name { get; set; } [JsonPropertyName("data")] public byte[] Data { get; set; }
	public bool Same(WelnoraOBLayerRec o) => o != null && Code == o.Code && Name == o.Name && WelnoraOB.Eq(Data, o.Data); }
sealed class WelnoraOBBlob { [JsonPropertyName("name")] public string Name { get; set; } [JsonPropertyName("data")] public byte[] Data { get; set; } }
sealed class WelnoraOBBackup
{
	[JsonPropertyName("scheme")] public string Scheme { get; set; }
	[JsonPropertyName("kind")] public string Kind { get; set; }
	[JsonPropertyName("driver")] public string Driver { get; set; }
	[JsonPropertyName("model")] public string Model { get; set; }
	[JsonPropertyName("device")] public string Device { get; set; }
	[JsonPropertyName("vid")] public int Vid { get; set; }
	[JsonPropertyName("pid")] public int Pid { get; set; }
	[JsonPropertyName("serial")] public string Serial { get; set; }
	[JsonPropertyName("created")] public DateTime Created { get; set; }
	[JsonPropertyName("width")] public int Width { get; set; }
	[JsonPropertyName("slotCount")] public int SlotCount { get; set; }
	[JsonPropertyName("info")] public byte[] Info { get; set; }
	[JsonPropertyName("layers")] public List<WelnoraOBLayerRec> Layers { get; set; }
	[JsonPropertyName("defaults")] public List<WelnoraOBLayerRec> Defaults { get; set; }
	[JsonPropertyName("extras")] public List<WelnoraOBBlob> Extras { get; set; }
	/// <summary>
	/// Two lists match only when both are null, or both are non-null with equal counts and each
	/// pair at the same index passes Same, so order matters: [A, B] against [B, A] is unequal.
	/// </summary>
	static bool L(List<WelnoraOBLayerRec> a, List<WelnoraOBLayerRec> b) => a is not null ? (b is not null && a.Count == b.Count && a.Zip(b).All(x => x.First.Same(x.Second))) : b is null;
	/// <summary>
	/// A null Info compares like an empty array and null Extras like an empty list, so a backup
	/// missing them equals one holding empty ones; extras match by position, name and bytes.
	/// </summary>
	public bool SameData(WelnoraOBBackup o) => o != null && WelnoraOB.Eq(Info ?? Array.Empty<byte>(), o.Info ?? Array.Empty<byte>()) && L(Layers, o.Layers) && L(Defaults, o.Defaults)
		&& (Extras?.Count ?? 0) == (o.Extras?.Count ?? 0) && (Extras ?? new()).Zip(o.Extras ?? new()).All(x => x.First.Name == x.Second.Name && WelnoraOB.Eq(x.First.Data, x.Second.Data))
		&& Width == o.Width && SlotCount == o.SlotCount;
	// data vrstvy podľa kódu; null, ak záloha vrstvu nemá
	public byte[] Layer(int code) => Layers?.FirstOrDefault(l => l.Code == code)?.Data;
}
