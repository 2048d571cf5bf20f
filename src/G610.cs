namespace DeviceBattery;

/// <summary>G610 single-colour backlight keyboards, brown and red switch variants. Per-key brightness is sent
/// as a live frame over HID++.</summary>
internal static class G610
{
    public const int Vid = 0x046D;

    /// <summary>HID-matched keyboard endpoint; null while unavailable.</summary>
    public static HidSharp.HidDevice Find(int pid, uint usage)
    {
        // Any lookup failure, thrown or not, comes back as null, so callers only need to test for
        // null.
        try
        {
            return HidFind.Find(Vid, pid, usage);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The catalogue keys this board has: every coded key, Fn and the media keys.</summary>
    public static readonly KeySlot[] Keys = G813.Keys
        .Where(k => k.Code > 0 || k.Name == "Fn" || k.Name.StartsWith("Media")).ToArray();

    /// <summary>Media key codes paired with their catalogue slot, ordered left to right.</summary>
    public static readonly (byte mask, int slot)[] Media = BuildMedia();

    private static (byte mask, int slot)[] BuildMedia()
    {
        // The first four media keys by horizontal position get the four codes below, in that
        // order. With fewer than four, the board gets no media keys at all.
        var media = G813.Keys.Where(k => k.Name.StartsWith("Media")).OrderBy(k => k.Rect.X).Select(k => k.Slot).ToArray();
        if (media.Length < 4) return [];
        return [(183, media[0]), (182, media[1]), (205, media[2]), (181, media[3])];
    }

    /// <summary>
    /// Leds covers the whole catalogue, so frames are indexed by catalogue slot even though only
    /// Keys are lit.
    /// </summary>
    private static Board Make(int pid, string id) => new()
    {
        Id = id, Title = "G610", Mono = true,
        P = "lights.g610.", DeviceTag = "VID_046D&PID_" + pid.ToString("X4"),
        Keys = Keys, Leds = G813.Keys.Length,
        MakeLink = () => new G610Link(pid),
        Present = () => Find(pid, 0xFF430604u) is not null,
    };

    public static readonly Board Brown = Make(0xC333, "g610");
    public static readonly Board Red = Make(0xC338, "g610r");

    public static byte Mono(byte r, byte g, byte b) => MonoLight.Level(r, g, b);
}

/// <summary>A matrix drawing frame mapped to legacy HID++ 1.0 software control.</summary>
internal sealed class G610Link(int pid) : IFrameLink
{
    // Keys of the matrix zone; Fn is addressed as 0xE7.
    private static readonly KeySlot[] Main = G610.Keys.Where(k => k.Code > 0 || k.Name == "Fn")
        .Select(k => k.Code > 0 ? k : new KeySlot(k.Slot, k.Name, 0xE7, k.Rect)).ToArray();

    /// <summary>
    /// big carries the 64-byte key groups and small the 20-byte commit.
    /// </summary>
    private HidSharp.HidStream big, small;
    private bool logged;
    /// <summary>
    /// Last levels sent, Main keys first and then media keys in Media order. Null forces a full
    /// resend.
    /// </summary>
    private byte[] prev;
    private (bool num, bool caps, bool scroll) lastInd;
    private DateTime lastTry = DateTime.MinValue, lastFull = DateTime.MinValue;

    public bool Connected => big is not null;
    public int FrameMs => 30;

    private void Log(string s)
    {
        try
        {
            var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(d);
            File.AppendAllText(Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [g610] {s}\n");
        }
        catch
        {
        }
    }

    private bool EnsureOpen()
    {
        if (big is not null) return true;
        // Opening is retried at most once a second. Between attempts Send just returns false.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
        lastTry = DateTime.UtcNow;
        try
        {
            big = G610.Find(pid, 0xFF430604u)?.Open();
            small = G610.Find(pid, 0xFF430602u)?.Open();
        }
        catch
        {
            // If either open throws, both are closed, so a half-open pair is never kept.
            Drop();
        }

        if (big is null || small is null)
        {
            // Logged once per outage. The flag is cleared after a successful open.
            if (!logged) { logged = true; Log("找不到 / 打不开灯光接口(先退出 G HUB / LGS)"); }
            Drop();
            return false;
        }

        // Bounded writes so an unplugged keyboard cannot block the caller.
        big.WriteTimeout = small.WriteTimeout = 200;
        // A fresh connection has no known key state, so the next frame resends every key.
        prev = null;
        logged = false;
        Log("灯光接口已连上");
        return true;
    }

    private void Drop()
    {
        try
        {
            big?.Dispose();
        }
        catch
        {
        }

        try
        {
            small?.Dispose();
        }
        catch
        {
        }

        big = small = null;
    }

    private void Write(IList<(byte code, byte b)> keys, IList<(byte mask, byte b)> media = null)
    {
        Group(1, keys);
        if (media is { Count: > 0 }) Group(2, media);

        // The commit goes out after all groups so that they take effect together.
        var commit = new byte[20];
        commit[0] = 0x11;
        commit[1] = 0xFF;
        commit[2] = 0x0C;
        commit[3] = 0x5D;
        small.Write(commit);
    }

    private void Group(byte zone, IList<(byte code, byte b)> keys)
    {
        // Up to 14 keys per message; byte 5 holds the zone.
        for (int index = 0; index < keys.Count; index += 14)
        {
            // Example: 30 keys go out as 14, 14 and 2. Each key takes 4 bytes from byte 8, so 14
            // keys end exactly at byte 63.
            int count = Math.Min(14, keys.Count - index);
            var message = new byte[64];
            message[0] = 0x12;
            message[1] = 0xFF;
            message[2] = 0x0C;
            message[3] = 0x3D;
            message[5] = zone;
            message[7] = (byte)count;  // keys in this message
            for (int offset = 0; offset < count; offset++)
            {
                var (code, b) = keys[index + offset];
                // Code first, then the level copied into all three colour bytes.
                int i = 8 + offset * 4;
                message[i] = code;
                message[i + 1] = message[i + 2] = message[i + 3] = b;
            }

            big.Write(message);
        }
    }

    private static byte Lv(byte[] rgb, int slot) => MonoLight.Level(rgb, slot);

    public bool Send(byte[] rgb)
    {
        if (!EnsureOpen()) return false;
        try
        {
            var all = Main.Select(k => Lv(rgb, k.Slot))
                .Concat(G610.Media.Select(m => Lv(rgb, m.slot))).ToArray();
            // Every key is resent at least once a second, even when unchanged.
            bool full = prev is null || (DateTime.UtcNow - lastFull).TotalSeconds > 1;

            var changed = new List<(byte code, byte b)>();
            for (int i = 0; i < Main.Length; i++)
                if (full || all[i] != prev[i]) changed.Add(((byte)Main[i].Code, all[i]));

            var media = new List<(byte mask, byte b)>();
            for (int i = 0; i < G610.Media.Length; i++)
            {
                int j = Main.Length + i;
                if (full || all[j] != prev[j]) media.Add((G610.Media[i].mask, all[j]));
            }

            // Only changed keys are written, and nothing is sent when nothing changed. An empty
            // key list writes no group, but media and the commit still go out.
            if (changed.Count > 0 || media.Count > 0) Write(changed, media);

            // Lock-key indicator LEDs, resent when they change or on a full refresh.
            var ind = (Rainy75.NumOn(), Rainy75.CapsOn(), Rainy75.ScrollOn());
            if (full || ind != lastInd)
            {
                // Zone 0x40, slots 1 to 3 for num, caps and scroll lock, 255 on and 0 off. These
                // need their own commit because Write is not used here.
                Group(0x40, [(1, (byte)(ind.Item1 ? 255 : 0)), (2, (byte)(ind.Item2 ? 255 : 0)), (3, (byte)(ind.Item3 ? 255 : 0))]);
                var commit = new byte[20];
                commit[0] = 0x11;
                commit[1] = 0xFF;
                commit[2] = 0x0C;
                commit[3] = 0x5D;
                small.Write(commit);
                lastInd = ind;
            }

            if (full) lastFull = DateTime.UtcNow;
            // prev only advances after every write has succeeded.
            prev = all;
            return true;
        }
        catch (Exception exception)
        {
            // Any failure, including a write timeout, closes both streams. The next Send reopens
            // after the one-second throttle.
            Log("发送失败:" + exception.Message);
            Drop();
            return false;
        }
    }

    public void Release()
    {
        // Restores only when already connected. Release never opens the device.
        if (big is not null)
        {
            try
            {
                // Restore every key to full white.
                Write(Main.Select(k => ((byte)k.Code, (byte)255)).ToList(),
                      G610.Media.Select(m => (m.mask, (byte)255)).ToList());
                Log("停止:全部键写回最亮白光");
            }
            catch
            {
            }
        }

        prev = null;
        Drop();
    }
}
