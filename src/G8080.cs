namespace DeviceBattery;

/// <summary>Legacy per-key RGB keyboards (PRO and the G512 family). They use the G610's endpoints; only the
/// layout and protocol differ.</summary>
internal static class G8080
{
    /// <summary>One legacy RGB keyboard lineage.</summary>
    public sealed record Model(int Pid, string Id, string Title, bool Tkl, bool Logo)
    {
        /// <summary>
        /// Tkl picks the PRO layout, otherwise the G512 one.
        /// </summary>
        public G813.Key[] UsLayout => Tkl ? ProLayout : G512Layout;
        /// <summary>
        /// JIS follows the choice read at launch, not a later Set.
        /// </summary>
        public G813.Key[] Layout => LogiLayout.Jis(Id) ? G813Jis.Apply(UsLayout, true) : UsLayout;
    }

    /// <summary>PRO, G512 and G512 SE.</summary>
    public static readonly Model[] Models =
    [
        new(0xC339, "gpro", "罗技 PRO 键盘 · 测试", true, true),
        new(0xC33C, "g512", "罗技 G512 · 测试", false, false),
        new(0xC342, "g512se", "罗技 G512 · 测试", false, false),
    ];

    /// <summary>Tenkeyless PRO layout: the G915 TKL layout without its media keys.</summary>
    public static readonly G813.Key[] ProLayout = Legacy(G915.TklLayout
        .Where(k => !k.Name.StartsWith("Media")));

    /// <summary>
    /// Zone is the byte sent for a key: 0xE7 for Fn, 0 for the logo (which is written separately),
    /// otherwise the low byte of Code.
    /// </summary>
    private static G813.Key[] Legacy(IEnumerable<G813.Key> ks) =>
        ks.Select(k => k with { Zone = k.Name == "Fn" ? (byte)0xE7 : k.Name == "Logo" ? (byte)0 : (byte)k.Code }).ToArray();

    /// <summary>G512 family layout: the catalogue's coded keys and Fn, shifted to start at x = 0.</summary>
    public static readonly G813.Key[] G512Layout = BuildG512();

    private static G813.Key[] BuildG512()
    {
        var ks = G813.Layout.Where(k => k.Code > 0 || k.Name == "Fn").ToArray();
        // Example: if the leftmost key sits at x = 0.5, every key moves left by 0.5.
        double minX = ks.Min(k => k.X);
        return Legacy(ks.Select(k => k with { X = k.X - minX }));
    }

    private static Board[] boards;

    /// <summary>
    /// Built once. Each board's layout is captured so that its keys and its link always agree.
    /// </summary>
    public static Board[] Boards => boards ??= Models.Select(m =>
    {
        var layout = m.Layout;
        return new Board
        {
            Id = m.Id, Title = m.Title, P = m.Tkl ? "lights.gpro." : "lights.g512.",
            DeviceTag = "VID_046D&PID_" + m.Pid.ToString("X4"),
            Keys = G813.BuildKeys(layout),
            MakeLink = () => new G8080Link(m.Pid, m.Id, layout),
            Present = () => G610.Find(m.Pid, 0xFF430604u) is not null,
        };
    }).ToArray();
}

/// <summary>Per-board layout settings. The JIS choice is read once per launch, so a change takes effect after
/// a restart.</summary>
internal static class LogiLayout
{
    /// <summary>Boards whose layout can be switched.</summary>
    public static readonly HashSet<string> Capable = new(
        G915.Models.Select(m => m.Id).Concat(G8080.Models.Select(m => m.Id)));

    private static string Key(string id) => "lights." + id + ".layoutJIS";

    /// <summary>
    /// JIS takes precedence, so ISO is reported only when JIS is off.
    /// </summary>
    public static bool Iso(string id) => Settings.Bool("lights." + id + ".layoutISO") && !Jis(id);

    private static HashSet<string> atLaunch;

    /// <summary>
    /// All capable boards are read on the first call and cached for the process, so later Set calls
    /// never change the result.
    /// </summary>
    public static bool Jis(string id) =>
        (atLaunch ??= new HashSet<string>(Capable.Where(i => Settings.Bool(Key(i))))).Contains(id);

    /// <summary>
    /// The stored value, which can differ from Jis until the next launch.
    /// </summary>
    public static bool Pending(string id) => Settings.Bool(Key(id));

    public static void Set(string id, bool on) => Settings.Set(Key(id), on);
}

/// <summary>Per-key RGB frames for the legacy keyboards: key groups go to the long endpoint, the logo and the
/// commit to the short one.</summary>
internal sealed class G8080Link : IFrameLink
{
    private readonly int pid;
    private readonly string tag;
    private readonly G813.Key[] layout;
    private HidSharp.HidStream big, small;
    private bool logged;
    private byte[] prev;
    private DateTime lastTry = DateTime.MinValue, lastFull = DateTime.MinValue;

    public G8080Link(int pid, string tag, G813.Key[] layout,
        byte feature = 0x0C, byte writeOp = 0x3D, byte applyOp = 0x5D)
    {
        // An unsupported pid and opcode combination fails construction, so MakeLink throws.
        if (!TunerLogiProtocol.Supported(pid, feature, writeOp, applyOp))
            throw new InvalidDataException("Unsupported legacy RGB identity/protocol");
        this.pid = pid;
        this.tag = tag;
        this.layout = layout;
        mainFeature = feature;
        mainWrite = writeOp;
        mainApply = applyOp;
    }

    public bool Connected => big is not null;
    public int FrameMs => 30;

    private void Log(string s)
    {
        try
        {
            var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(d);
            File.AppendAllText(Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n");
        }
        catch
        {
        }
    }

    private bool EnsureOpen()
    {
        if (big is not null) return true;
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
        lastTry = DateTime.UtcNow;
        try
        {
            big = G610.Find(pid, 0xFF430604u)?.Open();
            small = G610.Find(pid, 0xFF430602u)?.Open();
        }
        catch
        {
            Drop();
        }

        if (big is null || small is null)
        {
            if (!logged) { logged = true; Log("找不到 / 打不开灯光接口(先退出 G HUB / LGS)"); }
            Drop();
            return false;
        }

        big.WriteTimeout = small.WriteTimeout = 200;  // the keyboard may stop acknowledging (unplugged)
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

    private readonly byte mainFeature, mainWrite, mainApply;

    private void Short(params byte[] p)
    {
        var f = new byte[20];
        // Pads the message to 20 bytes. Anything past 20 is dropped.
        Array.Copy(p, f, Math.Min(20, p.Length));
        small.Write(f);
    }

    /// <summary>Up to 14 slots per 64-byte message, the legacy single-zone write.</summary>
    private void Group(IList<byte[]> list)
    {
        for (int i = 0; i < list.Count; i += 14)
        {
            int n = Math.Min(14, list.Count - i);
            var message = TunerLogiProtocol.Group(mainFeature, mainWrite, list.Skip(i).Take(n).ToArray());
            big.Write(message);
            // Pacing applies only to tags starting with "logi-tuner-": 2 ms per message for
            // feature 0x0F, 1 ms otherwise. The model ids above never match.
            if (tag.StartsWith("logi-tuner-"))
                Delay.Ms(mainFeature == 0x0F ? 2 : 1);
        }
    }

    private void Write(byte[] rgb, bool all)
    {
        var keys = new List<byte[]>();  // {zone,r,g,b} into the main write
        var solo = new List<byte[]>();  // JIS extra keys: one message each
        byte[] logo = null;
        // Key i uses rgb bytes i*3 to i*3+2. The loop stops at the shorter of layout and frame,
        // e.g. 105 keys with a 300-byte frame send 100.
        for (int i = 0; i < layout.Length && (i + 1) * 3 <= rgb.Length; i++)
        {
            int o = i * 3;
            // A missing or differently sized prev counts every key as changed.
            if (all || prev is null || prev.Length != rgb.Length || rgb[o] != prev[o] || rgb[o + 1] != prev[o + 1] || rgb[o + 2] != prev[o + 2])
            {
                var k = layout[i];
                if (k.Name == "Logo") { logo = [rgb[o], rgb[o + 1], rgb[o + 2]]; continue; }
                (G813Jis.Only.Contains(k.Code) ? solo : keys).Add([k.Zone, rgb[o], rgb[o + 1], rgb[o + 2]]);
            }
        }

        // If nothing changed, there are no messages and no commit.
        if (keys.Count == 0 && solo.Count == 0 && logo is null) return;

        Group(keys);
        foreach (var k in solo) Group([k]);
        if (logo is not null)
            Short(0x11, 0xFF, 0x0C, 0x3D, 0x00, 0x10, 0x00, 0x01, 0x01, logo[0], logo[1], logo[2]);
        // The commit goes last so the groups, solo keys and logo apply together.
        small.Write(TunerLogiProtocol.Commit(mainFeature, mainApply));
    }

    public bool Send(byte[] rgb)
    {
        if (!EnsureOpen()) return false;
        try
        {
            // A full resend happens on the first frame, after a frame size change, or once a
            // second has passed.
            bool all = prev is null || prev.Length != rgb.Length || (DateTime.UtcNow - lastFull).TotalSeconds > 1;
            Write(rgb, all);
            if (all) lastFull = DateTime.UtcNow;
            // Copied so later edits to the caller's buffer don't change the comparison base.
            prev = (byte[])rgb.Clone();
            return true;
        }
        catch (Exception e)
        {
            Log("发送失败:" + e.Message);
            Drop();
            return false;
        }
    }

    public void Release()
    {
        if (big is not null)
        {
            try
            {
                // Every layout entry, logo included, is set to 255 and forced out.
                var full = new byte[layout.Length * 3];
                Array.Fill(full, (byte)255);
                Write(full, true);
                Log("停止:全部键写回白光(老协议没有板载模式可切回,拔插回键盘自己的灯效)");
            }
            catch
            {
            }
        }

        prev = null;
        Drop();
    }
}
