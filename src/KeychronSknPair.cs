namespace DeviceBattery;

/// <summary>接收器配对回包(B2)里的 VID/PID 白名单:只认唯一一条受支持的配对,否则返回 0。</summary>
internal static class KeychronSknPair {
    public static int PairedPid(byte[] reply) {
        if (reply is not { Length: >= 17 } || reply[0] != 0xB2) return 0;
        int pid = 0;
        // There are three 5-byte slots at offsets 2, 7 and 12: little-endian VID, little-endian
        // PID, then a flag where 0 means empty.
        for (int i = 2; i < 17; i += 5) {
            if (reply[i + 4] == 0) continue;
            int vid = reply[i] | reply[i + 1] << 8, p = reply[i + 2] | reply[i + 3] << 8;
            // A second active slot, a foreign VID or an unlisted PID all reject the reply.
            if (pid != 0 || vid != 0x362D || !Supported.ContainsKey(p)) return 0;
            pid = p;
        }
        // A reply with every slot empty also gives 0.
        return pid;
    }

    public static readonly System.Collections.Generic.Dictionary<int, string> Supported = new()
    {
        [0x1328] = "貔貅96 Ultra",
        [0x1329] = "青龙·惊碳",
        [0x1322] = "青龙 4.0 8K",
        [0x132B] = "青龙 4.0 Ultra",
        [0x1313] = "青龙 4.0",
    };
}
