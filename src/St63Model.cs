namespace DeviceBattery;

/// <summary>ST63 这类键盘的一个型号:PID、名字、键位图,以及按扫描矩阵排的码表。</summary>
internal sealed class St63Model
{
    public int Pid;
    public string Id, Title, MapName, Hint, Web;
    public byte[] Codes;             // 按扫描矩阵排的码(下标 = slot)
    public HashSet<byte> CodeSet;    // 码表里有的码,外加 0
    public int Slots => Codes.Length;
    /// <summary>
    /// 15 codes per packet, rounded up: 61 codes need 5 packets.
    /// </summary>
    public int PacketCount => (Codes.Length + 14) / 15;

    public St63Model(int pid, string id, string title, byte[] codes, string mapName, string hint, string web)
    { Pid = pid; Id = id; Title = title; Codes = codes; MapName = mapName; Hint = hint; Web = web;
        // 0 is always a member.
        CodeSet = new HashSet<byte>(codes) { 0 }; }
}
