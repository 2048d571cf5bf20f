using System.Text.Json;
using System.Text.Json.Serialization;

namespace DeviceBattery;

internal static class HEGate
{
    public const bool ExtraFamilies = true;
    public const string Ex60Id = "ex60";
    public static bool Allowed(string lightsId) =>
        lightsId == Ex60Id || lightsId != null && (lightsId == Ex60.Locus61Pro.Id || KeychronHE.HasModel(lightsId));
}

internal enum HEAdvKind
{
    Socd,
    Rs,
    Mt,
    Tgl,
    Dks
}

internal enum HEField
{
    Apc,
    RtPress,
    RtRelease,
    TopDz,
    BottomDz
}

internal sealed class HERange
{
    public HERange()
    {
    }

    public HERange(int min, int max, int step)
    {
        Min = min;
        Max = max;
        Step = step;
    }

    public int Min { get; set; }
    public int Max { get; set; }
    public int Step { get; set; }
}

internal sealed class HEAdvCap
{
    public HEAdvKind Kind { get; set; }
    public int MaxEntries { get; set; }
    public string LimitSource { get; set; }
    public int KeysPerEntry { get; set; }
    public int CodesPerEntry { get; set; }
    public int[] TimeRange { get; set; }
    public int[] Modes { get; set; } = [];
    public bool Writable { get; set; }
    public HEStorage Storage { get; set; }
}

internal sealed class HECapabilities
{
    public string ProtocolID { get; set; }
    public HEField[] Fields { get; set; } = [];
    public Dictionary<string, HERange> Ranges { get; set; } = [];
    public int Scale { get; set; }
    public int Decimals { get; set; }
    public HEAdvCap[] Advanced { get; set; } = [];
    public bool HasRT { get; set; }
    public HEStorage Storage { get; set; }
    public bool ProfileScoped { get; set; }

    public HERange Range(HEField f) =>
        Ranges.TryGetValue(HEName.Raw(f), out var r) ? r : new HERange(0, Scale * 4, 1);

    public HEAdvCap Adv(HEAdvKind k) => Advanced.FirstOrDefault(a => a.Kind == k);
    public double Mm(int raw) => raw / (double)Scale;
    /// <summary>
    /// Rounds half away from zero, so with Scale 100, 0.125 mm gives 12.5 and then raw 13.
    /// </summary>
    public int Raw(double mm) => (int)Math.Round(mm * Scale, MidpointRounding.AwayFromZero);

    public string Text(int raw)
    {
        // Invariant culture keeps '.' as the separator so the trimming below works. With Scale 100
        // and Decimals 2, raw 150 becomes "1.50" and then "1.5", and raw 200 becomes "2.00" and
        // then "2".
        string s = Mm(raw).ToString("F" + Decimals, System.Globalization.CultureInfo.InvariantCulture);
        // The trim is skipped when Decimals is 0, so a value like "10" keeps its zero.
        if (s.Contains('.')) {
            s = s.TrimEnd('0');
            if (s.EndsWith(".")) s = s[..^1];
        }
        return s;
    }
}

internal readonly record struct HEKey(int Row, int Col) : IComparable<HEKey>
{
    [JsonIgnore] public string Id => $"{Row},{Col}";
    public int CompareTo(HEKey o) => Row != o.Row ? Row.CompareTo(o.Row) : Col.CompareTo(o.Col);

    /// <summary>
    /// Returns null for null input, for anything other than exactly two parts, and for non-integer
    /// parts.
    /// </summary>
    public static HEKey? Parse(string id)
    {
        var parts = id?.Split(',');
        return parts != null && parts.Length == 2 && int.TryParse(parts[0], out var r) && int.TryParse(parts[1], out var c)
            ? new HEKey(r, c)
            : null;
    }
}

internal sealed record HEKeyInfo(HEKey Key, string Name, double X, double Y, double W, double H);

/// <summary>
/// Writes bytes as a JSON number array instead of the default Base64 string. Null reads back as
/// null, and writing null emits an empty array.
/// </summary>
internal sealed class ByteArrayAsNumbers : JsonConverter<byte[]>
{
    public override byte[] Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o)
    {
        if (r.TokenType == JsonTokenType.Null)
            return null;
        var list = new List<byte>();
        if (r.TokenType != JsonTokenType.StartArray)
            throw new JsonException("opaque 不是数组");
        // GetByte throws when an element is not a number in 0..255.
        while (r.Read() && r.TokenType != JsonTokenType.EndArray)
            list.Add(r.GetByte());
        return list.ToArray();
    }

    public override void Write(Utf8JsonWriter w, byte[] v, JsonSerializerOptions o)
    {
        w.WriteStartArray();

        foreach (var c in v ?? [])
            w.WriteNumberValue(c);

        w.WriteEndArray();
    }
}

internal sealed class HEKeyParams : IEquatable<HEKeyParams>
{
    public bool Rt { get; set; }
    public int Apc { get; set; }
    public int RtPress { get; set; }
    public int RtRelease { get; set; }
    public int TopDz { get; set; }
    /// <summary>
    /// This attribute applies to Opaque; the blank line does not detach it.
    /// </summary>
    [JsonConverter(typeof(ByteArrayAsNumbers))]

    public byte[] Opaque { get; set; } = [];
    public int BottomDz { get; set; }

    public HEKeyParams()
    {
    }

    public HEKeyParams(bool rt, int apc, int rtPress, int rtRelease, int topDz, int bottomDz, byte[] opaque)
    {
        Rt = rt;
        Apc = apc;
        RtPress = rtPress;
        RtRelease = rtRelease;
        TopDz = topDz;
        BottomDz = bottomDz;
        Opaque = opaque ?? [];
    }

    /// <summary>
    /// Any field other than the first four maps to BottomDz, here and in Set.
    /// </summary>
    public int Get(HEField f) => f switch {
        HEField.Apc => Apc,
        HEField.RtPress => RtPress,
        HEField.RtRelease => RtRelease,
        HEField.TopDz => TopDz,
        _ => BottomDz
    };

    public void Set(HEField f, int v)
    {
        switch (f) {
        case HEField.Apc:
            Apc = v;
            break;
        case HEField.RtPress:
            RtPress = v;
            break;
        case HEField.RtRelease:
            RtRelease = v;
            break;
        case HEField.TopDz:
            TopDz = v;
            break;
        default:
            BottomDz = v;
            break;
        }
    }

    /// <summary>
    /// Copies the Opaque array so the clone and the original never share it.
    /// </summary>
    public HEKeyParams Clone() => new(Rt, Apc, RtPress, RtRelease, TopDz, BottomDz, (byte[])(Opaque ?? []).Clone());

    /// <summary>
    /// A null Opaque compares equal to an empty one.
    /// </summary>
    public bool Equals(HEKeyParams o) => o != null && Rt == o.Rt && Apc == o.Apc && RtPress == o.RtPress && RtRelease == o.RtRelease && TopDz == o.TopDz && BottomDz == o.BottomDz &&
                                         (Opaque ?? []).AsSpan().SequenceEqual(o.Opaque ?? []);
    public override bool Equals(object o) => Equals(o as HEKeyParams);
    /// <summary>
    /// Opaque is left out of the hash. Equal objects still hash equally, because Opaque only
    /// narrows equality.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Rt, Apc, RtPress, RtRelease, TopDz, BottomDz);
    /// <summary>
    /// Two nulls count as the same, while null against a value does not.
    /// </summary>
    public static bool Same(HEKeyParams a, HEKeyParams b) => a == null ? b == null : a.Equals(b);
}

internal sealed class HEAdvEntry : IEquatable<HEAdvEntry>
{
    public HEAdvKind Kind { get; set; }
    public HEKey[] Keys { get; set; } = [];
    public int Mode { get; set; }
    public ushort[] Codes { get; set; } = [];
    public int TimeMs { get; set; }
    public ushort[] Masks { get; set; } = [];
    public ushort[] Tail { get; set; } = [];
    public HEAdvEntry Clone() => new() { Kind = Kind, Keys = (HEKey[])Keys.Clone(), Mode = Mode, Codes = (ushort[])Codes.Clone(), TimeMs = TimeMs, Masks = (ushort[])Masks.Clone(), Tail = (ushort[])Tail.Clone() };
    public bool Equals(HEAdvEntry o) => o != null && Kind == o.Kind && Keys.SequenceEqual(o.Keys) && Mode == o.Mode && Codes.SequenceEqual(o.Codes) && TimeMs == o.TimeMs && Masks.SequenceEqual(o.Masks) && Tail.SequenceEqual(o.Tail);
    public override bool Equals(object o) => Equals(o as HEAdvEntry);
    public override int GetHashCode() => HashCode.Combine(Kind, Keys.Length, Mode, TimeMs);
    /// <summary>
    /// Order-sensitive: the same entries in a different order are unequal.
    /// </summary>
    public static bool ListEq(IReadOnlyList<HEAdvEntry> a, IReadOnlyList<HEAdvEntry> b) => a.Count == b.Count && a.Zip(b).All(x => x.Item1.Equals(x.Item2));
}

internal static class HEName
{
    /// <summary>
    /// This order decides how Advanced is arranged after Replace, and ListEq compares by position.
    /// </summary>
    public static readonly HEAdvKind[] AllKinds = [HEAdvKind.Socd, HEAdvKind.Rs, HEAdvKind.Mt, HEAdvKind.Tgl, HEAdvKind.Dks];
    
    public static string Raw(HEField f) =>
        f switch
        {
            HEField.Apc => "apc",
            HEField.RtPress => "rtPress",
            HEField.RtRelease => "rtRelease",
            HEField.TopDz => "topDz",
            _ => "bottomDz"
        };

    public static string Raw(HEAdvKind k) =>
        k switch
        {
            HEAdvKind.Socd => "socd",
            HEAdvKind.Rs => "rs",
            HEAdvKind.Mt => "mt",
            HEAdvKind.Tgl => "tgl",
            _ => "dks"
        };

    public static HEAdvKind? Kind(string s) => s switch
    {
        "socd" => HEAdvKind.Socd,
        "rs" => HEAdvKind.Rs,
        "mt" => HEAdvKind.Mt,
        "tgl" => HEAdvKind.Tgl,
        "dks" => HEAdvKind.Dks,
        _ => null
    };

    public static HEField? Field(string s) => s switch
    {
        "apc" => HEField.Apc,
        "rtPress" => HEField.RtPress,
        "rtRelease" => HEField.RtRelease,
        "topDz" => HEField.TopDz,
        "bottomDz" => HEField.BottomDz,
        _ => null
    };
}

internal sealed class HESnapshot : IEquatable<HESnapshot>
{
    public Dictionary<string, HEKeyParams> Keys { get; set; } = [];
    public List<HEAdvEntry> Advanced { get; set; } = [];
    public List<HEAdvEntry> Entries(HEAdvKind k) => Advanced.Where(e => e.Kind == k).ToList();

    /// <summary>
    /// Keeps the other kinds' entries in their relative order and regroups everything in AllKinds
    /// order. The new entries' own Kind is not checked.
    /// </summary>
    public void Replace(HEAdvKind k, IEnumerable<HEAdvEntry> e)
    {
        var by = HEName.AllKinds.ToDictionary(x => x, x => Advanced.Where(a => a.Kind == x).ToList());
        by[k] = [.. e];
        Advanced = HEName.AllKinds.SelectMany(x => by[x]).ToList();
    }

    public HESnapshot Clone() => new() { Keys = Keys.ToDictionary(kv => kv.Key, kv => kv.Value.Clone()), Advanced = Advanced.Select(a => a.Clone()).ToList() };
    /// <summary>
    /// Equal counts plus every key of a matching in b means both hold the same ids.
    /// </summary>
    public static bool KeysEq(Dictionary<string, HEKeyParams> a, Dictionary<string, HEKeyParams> b) => a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var o) && kv.Value.Equals(o));
    public bool Equals(HESnapshot o) => o != null && KeysEq(Keys, o.Keys) && HEAdvEntry.ListEq(Advanced, o.Advanced);
    public override bool Equals(object o) => Equals(o as HESnapshot);
    /// <summary>
    /// Equal snapshots always have equal key counts, so this hash matches Equals.
    /// </summary>
    public override int GetHashCode() => Keys.Count;
    public HEKeyParams Key(string id) => Keys.TryGetValue(id, out var v) ? v : null;
    /// <summary>
    /// Returns ids present on only one side or with differing params. The sort is ordinal, so
    /// "10,0" comes before "2,0".
    /// </summary>
    public List<string> DiffKeys(HESnapshot o) => Keys.Keys.Union(o.Keys.Keys).Where(id => !HEKeyParams.Same(Key(id), o.Key(id))).OrderBy(x => x, StringComparer.Ordinal).ToList();
}

internal sealed class HEIdentity
{
    public string ProtocolID { get; set; }
    public int Vid { get; set; }
    public int Pid { get; set; }
    public string Serial { get; set; }
    public string Firmware { get; set; }
    public int? Profile { get; set; }
    public string Model { get; set; }

    [JsonIgnore]
    public string BackupKey
    {
        get
        {
            // Any character that is not a letter or digit becomes "_". Vid 0x3434, Pid 0x0A10,
            // serial "AB:12" and profile 1 give "{ProtocolID}-3434-0a10-AB_12-p1".
            var serial = string.Concat((Serial ?? "").Select(c => char.IsLetter(c) || char.IsNumber(c) ? c.ToString() : "_"));
            return $"{ProtocolID}-{Vid:x4}-{Pid:x4}-{(serial.Length == 0 ? "noserial" : serial)}"
                   + (Profile is int p ? $"-p{p}" : "");
        }
    }
}

internal sealed class HEError(string m) : Exception(m);

internal interface IHeDriver
{
    HECapabilities Caps { get; }
    IReadOnlyList<HEKeyInfo> Keys { get; }
    Action<string> Trace { get; set; }

    HEIdentity Identify();
    int? CurrentProfile();
    HEKeyParams ReadKey(HEKey k);
    void WriteKey(HEKey k, HEKeyParams p);
    void Commit();
    List<HEAdvEntry> ReadAdvanced(HEAdvKind kind);
    void WriteAdvanced(HEAdvKind kind, IReadOnlyList<HEAdvEntry> entries);
    int TravelMax(HEKeyParams p);
    bool CodeWritable(ushort c);

    /// <summary>
    /// Reads keys one at a time in list order. A repeated key is read again and the last read wins.
    /// A ReadKey exception propagates, and no partial map is returned.
    /// </summary>
    public Dictionary<HEKey, HEKeyParams> ReadKeys(IReadOnlyList<HEKey> ks)
    {
        var m = new Dictionary<HEKey, HEKeyParams>();
        foreach (var k in ks)
            m[k] = ReadKey(k);
        return m;
    }
}
