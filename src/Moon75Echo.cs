namespace DeviceBattery;

// 2E 回包校验:回包数据和本次请求一致就认,并记下这个偏移上确认过的数据;
// 不一致却和这个偏移上次确认过的数据一样,是迟到的旧回包,不认。
internal sealed class Moon75Echo
{
    readonly Dictionary<int, byte[]> previous = new();
    static bool HasData(ReadOnlySpan<byte> bytes) { foreach (var b in bytes) if (b != 0) return true; return false; }

    public bool Accept(byte[] request, Span<byte> ack)
    {
        if (request[1] != 0x2E || ack[7] != 0x55) return true; // 只管成功的 2E 回包
        int len = request[4], off = request[2] | (request[3] << 8);
        // Replies with another length, or too short for the data, pass unchecked.
        if (ack[4] != len || ack.Length < 8 + len) return true;

        var payload = ack.Slice(8, len);
        if (payload.SequenceEqual(request.AsSpan(8, len)))
        {
            // 已有记录或数据非全 0 时才记下(和记录一样就不动)。
            var had = previous.TryGetValue(off, out var kept);
            if (had || HasData(payload))
                if (!had || !payload.SequenceEqual(kept)) previous[off] = payload.ToArray();
            return true;
        }

        // A differing payload is refused only when it equals the data last confirmed at this
        // offset; any other is accepted.
        return !previous.TryGetValue(off, out var back) || !payload.SequenceEqual(back);
    }
}
