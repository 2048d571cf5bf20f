/*
 * Pairs a key's slot number with its matrix row and column; QVCell is the JSON form stored with
 * backups.
 */
using System.Text.Json.Serialization;

namespace DeviceBattery;

// 一颗键:槽号、键码和它在矩阵里的坐标
internal readonly record struct QVSlot(int Slot, int Code, int Row, int Col);
// 一颗键的槽号和它在矩阵里的位置(随备份存盘)
internal sealed class QVCell
{
    [JsonPropertyName("slot")] public int Slot { get; set; }
    [JsonPropertyName("row")] public int Row { get; set; }
    [JsonPropertyName("col")] public int Col { get; set; }
    public QVCell() { }
    public QVCell(int slot, int row, int col) { Slot = slot; Row = row; Col = col; }
    /// <summary>
    /// Null-safe equality over slot, row and column.
    /// </summary>
    public bool Same(QVCell o) => o != null && o.Slot == Slot && o.Row == Row && o.Col == Col;
}
