/*
 * Holds one ST63 model's identity, page text and key code table, with slot and packet counts
 * derived from the table.
 */
namespace DeviceBattery;

using System.Collections.Generic;

// ST63 型号:键位码表和相关信息,代码直接当数据发。
internal sealed class St63Model
{
    public int Pid;
    public string Id, Title;                 // Id = 型号标识
    public string MapName;                   // 键位文件名
    public string Hint;                      // 页面上的提示
    public string? Web;                      // 相关网页,没有就为空
    public byte[] Codes;
    public HashSet<byte> CodeSet;
    public int Slots => Codes.Length;
    /// <summary>
    /// Ceiling division at 15 codes per packet: 31 codes → 3 packets.
    /// </summary>
    public int PacketCount => (Codes.Length + 15 - 1) / 15;
    public St63Model(int pid, string id, string title, byte[] codes, string mapName, string hint, string? web)
    {
        Pid = pid; Id = id; Title = title; Codes = codes; MapName = mapName; Hint = hint; Web = web;
        // The set holds every table code plus 0, so a zero code always counts as a member.
        CodeSet = [.. codes, 0];
    }
}
