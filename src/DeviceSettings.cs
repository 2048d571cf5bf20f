using HidSharp;

namespace DeviceBattery;

internal static class DSCodec
{
    public static readonly int[] SleepValues = [0, 1, 2, 3, 4, 6, 10, 20, 30, 40, 60, 120];

    public static byte[]? Nuphy(byte cmd, byte[] d, byte key)
    {
        if (cmd switch { 238 => d.Length == 36 && d.Take(4).All(b => b == 0), 161 => d.SequenceEqual(new byte[] { 8, 0, 0, 0 }), 225 => d.Length == 4 && d[0] == 4 && d[1] == 0 && d[2] == 0 && d[3] <= 1,
            226 => d.Length == 5 && d[0] == 1 && d[2] == 0 && d[3] <= 1 && (d[1] == 0 && d[4] is >= 1 and <= 3 || d[1] == 1 && d[4] <= 1), _ => false })
        {
            var raw = new byte[64];
            raw[0] = 0x55; raw[1] = cmd;
            // The handshake (238) goes out unmasked because the key is not known yet. Every other
            // payload is XORed with the key.
            for (var i = 0; i < d.Length; i++) raw[4 + i] = cmd == 238 ? d[i] : (byte)(d[i] ^ key);
            // Byte 3 is the low byte of the sum of bytes 4..63, so it must be computed after the
            // payload is placed.
            raw[3] = (byte)(raw.Skip(4).Sum(b => b) & 0xFF);
            return raw;
        }
        return null;
    }

    public static byte[]? NuphyReply(byte[]? r, byte cmd, byte key, int count)
        => r is not null && r.Length == 64 && r[0] == 0xAA && r[1] == cmd && count is >= 0 and <= 56
        ? r.Skip(8).Take(count).Select(b => (byte)(b ^ key)).ToArray() : null;

    public static byte[]? Bytech(byte cmd, byte sub, int? value, byte rid, bool sleep)
    {
        var known = sub is 17 or 21 || sleep && sub == 19;
        var sleepOk = sub == 19 ? SleepValues.Contains(value ?? -1) : value is >= 0 and <= 1;
        if (rid == 0 || !(cmd == 132 && known && value is null || cmd == 4 && known && sleepOk || cmd == 130 && sub == 1 && value is null || cmd == 144 && sub == 0 && value is null)) return null;
        var raw = new byte[64];
        raw[0] = rid; raw[1] = cmd; raw[2] = sub; raw[4] = 1;
        if (cmd == 130) raw[6] = 6;
        if (cmd == 144) raw[6] = 1;
        if (value is not null) { raw[6] = 1; raw[7] = (byte)value; }
        // This makes the sum of all 64 bytes equal 255 mod 256, the rule BytechReply checks. If
        // the first 63 bytes sum to 300, then 300 % 256 = 44 and this byte is 211.
        raw[63] = (byte)((0xFF - raw.Take(63).Sum(b => b) % 256) % 256);
        return raw;
    }

    public static byte[]? BytechReply(byte[]? r, byte cmd, byte sub, byte rid, int? count)
    {
        if (r is null) return null;
        // A 63-byte reply lacks the report ID. Putting rid back keeps offsets and the checksum the
        // same as for a 64-byte report.
        var raw = r.Length == 63 ? new byte[] { rid }.Concat(r).ToArray() : r;
        return raw.Length == 64 && raw[0] == rid && raw[1] == cmd && raw[2] == sub && raw[3] == 0 && raw[4] == 1 && raw[5] == 0
            && raw.Sum(b => b) % 256 == 255 && raw[6] <= 56 && (count is null || raw[6] == count) ? raw.Skip(7).Take(raw[6]).ToArray() : null;
    }
}

internal sealed class DSDevice : IDSBackend, IDisposable
{
    private readonly DSModel model; private readonly WelnoraOBPort port; private readonly byte rid; private readonly string identity; private byte key; private int? profile;
    public DSCapability[] Capabilities => model.Capabilities;

    public static HidDevice? Find(DSModel model)
    {
        var candidates = DeviceList.Local.GetHidDevices(model.Vid, model.Pid).Where(d =>
        {
            try { return !d.DevicePath.ToUpperInvariant().Contains("BTH") && d.GetMaxOutputReportLength() == (model.Nuphy ? 65 : 64) && model.Matches(OnboardHid.Name(d)) && d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(model.Nuphy ? 0x00010000u : 0xFF600061u)); }
            catch { return false; }
        }).ToArray();
        // Zero or several matching interfaces both give null.
        return candidates.Length == 1 ? candidates[0] : null;
    }

    public DSDevice(DSModel model, HidDevice device)
    {
        this.model = model;
        rid = model.Nuphy ? (byte)0 : (WelnoraOBHid.OutputReportID(device) ?? throw new DSError("无法确认设置接口。"));
        identity = model.Id + ":" + device.DevicePath + ":" + WelnoraOBHid.Serial(device);
        port = new WelnoraOBPort(device);
        try
        {
            if (model.Nuphy)
            {
                // The first four nonce bytes stay zero, as the codec requires for 238.
                var nonce = new byte[36]; System.Security.Cryptography.RandomNumberGenerator.Fill(nonce.AsSpan(4));
                var ack = AskNuRaw(238, nonce);
                // The four key bytes must agree before ack[4] becomes the XOR key. Until then key
                // is 0, so this reply is read unmasked.
                if (ack[4] != ack[5] || ack[5] != ack[6] || ack[6] != ack[7]) throw new DSError("无法确认设置接口。");
                key = ack[4]; var version = AskNu(161, new byte[] { 8, 0, 0, 0 }, 8);
                // Byte 3 must be 170. Bytes 2, 1 and 0 give major, minor and build, and bytes 4–5
                // a little-endian revision. The result must be at least 1.0.16.6.
                if (version[3] != 170 || new Version(version[2], version[1], version[0], version[4] | version[5] << 8) < new Version(1, 0, 16, 6)) throw new DSError("键盘固件版本尚未确认支持这些设置。");
            }
            else if (model.Sleep && !AskBy(130, 1, count: 6).SequenceEqual(new byte[] { 17, 0, 0, 0, 0, 16 })) throw new DSError("无法确认设置接口。");
        }
        catch { port.Dispose(); throw; }
    }

    public void Dispose() => port.Dispose();
    private byte[] AskNuRaw(byte cmd, byte[] data)
    {
        var raw = DSCodec.Nuphy(cmd, data, key) ?? throw new DSError("无法确认设置接口。");
        var answer = port.Ask([0, .. raw], .8, r => DSCodec.NuphyReply(r.Length == 65 && r[0] == 0 ? r.Skip(1).ToArray() : r, cmd, key, 0) is not null);
        if (answer is null) throw new DSError("设置读写超时或回包无效。");
        return answer.Length == 65 ? answer.Skip(1).ToArray() : answer;
    }
    private byte[] AskNu(byte cmd, byte[] data, int count) => DSCodec.NuphyReply(AskNuRaw(cmd, data), cmd, key, count) ?? throw new DSError("设置读写超时或回包无效。");
    private byte[] AskBy(byte cmd, byte sub, int? value = null, int? count = null)
    {
        var raw = DSCodec.Bytech(cmd, sub, value, rid, model.Sleep) ?? throw new DSError("无法确认设置接口。");
        return DSCodec.BytechReply(port.Ask(raw, .8, r => DSCodec.BytechReply(r, cmd, sub, rid, count) is not null), cmd, sub, rid, count) ?? throw new DSError("设置读写超时或回包无效。");
    }
    private int CurrentProfile() { var v = AskBy(144, 0, count: 1)[0]; return v < 3 ? v : throw new DSError("键盘返回了未确认的档值，暂不开放。"); }

    public DSSnapshot Read()
    {
        var v = new Dictionary<string, int>();
        if (model.Nuphy)
        {
            foreach (var scope in new[] { ((byte)0, "mac"), ((byte)1, "win") })
            {
                var raw = AskNu(225, [4, 0, 0, scope.Item1], 4);
                for (var i = 2; i < 4; i++) v[$"{scope.Item2}.raw{i}"] = raw[i];
                v[scope.Item2 + ".debounce"] = raw[0]; v[scope.Item2 + ".winLock"] = raw[1];
            }
            return new(identity, v);
        }
        var current = CurrentProfile();
        if (profile is not null && profile.Value != current) throw new DSError("设置作用域已变化。");
        profile = current;
        v["osMode"] = AskBy(132, 17, count: 1)[0]; v["winLock"] = AskBy(132, 21, count: 1)[0];
        if (model.Sleep) v["sleep"] = AskBy(132, 19, count: 1)[0];
        // The profile is read before and after, so the snapshot belongs to one profile, which its
        // identity carries.
        return CurrentProfile() == current ? new(identity + ":p" + current, v) : throw new DSError("设置作用域已变化。");
    }

    public void Write(string id, int value)
    {
        if (!Capabilities.Any(c => c.Id == id && c.Accepts(value))) throw new DSError("键盘返回了未确认的档值，暂不开放。");
        // Byte 1 selects debounce (0, value 1–3) or Windows lock (1, value 0–1). Byte 3 is 0 for
        // mac and 1 for win.
        if (model.Nuphy) { AskNu(226, [1, (byte)(id.EndsWith("debounce") ? 0 : 1), 0, (byte)(id.StartsWith("mac.") ? 0 : 1), (byte)value], 0); return; }
        // A write needs a prior Read, and the profile that Read saw must still be active.
        if (profile is null || CurrentProfile() != profile) throw new DSError("设置作用域已变化。");
        AskBy(4, id == "osMode" ? (byte)17 : id == "winLock" ? (byte)21 : (byte)19, value);
    }
}
