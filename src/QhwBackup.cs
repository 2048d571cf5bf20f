/*
 * A JSON snapshot of the whole keymap: a Base byte block plus Cells indexed by profile, layer and
 * cell. Factory and Load reject snapshots that lack any of the four required fields. SameData
 * compares Base and every cell byte for byte. Save picks the factory slot when Kind is "factory";
 * any other Kind goes to a before-change file keyed by Created.
 */
using System;
using System.Text.Json.Serialization;

namespace DeviceBattery {

// 这个键盘的键位表没有出厂默认值:第一次读到的版本就当成原厂备份。
// 两遍读出来必须一样才存盘。
internal sealed class QhwBackup {
	const string Id = "g98v3";

	[JsonPropertyName("kind")]    public string? Kind { get; set; }     // factory / before
	[JsonPropertyName("device")]  public string? Device { get; set; }
	[JsonPropertyName("created")] public DateTime Created { get; set; }
	[JsonPropertyName("base")]    public byte[]? Base { get; set; }
	// cells[p][层][格] = 绑定原始值
	[JsonPropertyName("cells")]   public byte[][][][]? Cells { get; set; }

	public bool Valid => Kind != null && Device != null && Base != null && Cells != null;

	public static string FactoryPath => OnboardBackups.FactoryPath(Id);

	public static QhwBackup? Factory() {
		// Any load error or invalid content yields null, which callers treat as no factory backup
		// yet.
		try { var f = OnboardBackups.Load<QhwBackup>(FactoryPath); return f?.Valid == true ? f : null; }
		catch { return null; }
	}

	public static QhwBackup Load(string path) =>
		OnboardBackups.Load<QhwBackup>(path) is { Valid: true } f ? f : throw new FormatException("不是 G98 V3 的备份");

	public bool SameData(QhwBackup o) => OnboardCmp.Bytes(Base, o.Base)
		&& OnboardCmp.Same(Cells, o.Cells, (a, b) => OnboardCmp.Same(a, b, (x, y) => OnboardCmp.Same(x, y, OnboardCmp.Bytes)));

	public string Save() => Kind == "factory" ? OnboardBackups.SaveFactory(Id, this) : OnboardBackups.SaveBefore(Id, this, Created);
}
}
