using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DeviceBattery;

static class FxRuntime
{
    internal const int JsonLimit = 16 * 1024;
    const double Tau = Math.PI * 2;
    internal sealed record Issue(string Path, string Code, string Message);
    /// <summary>
    /// Ok needs a result and no errors; warnings never block.
    /// </summary>
    internal sealed record Validation(JsonObject Fx, List<Issue> Errors, List<Issue> Warnings)
    { public bool Ok => Fx != null && Errors.Count == 0; }

    /// <summary>
    /// Loaded once from the embedded fx.tables.json. Validation and rendering read palettes, codes,
    /// shapes and parameter specs from it.
    /// </summary>
    static readonly JsonObject Tables = LoadTables();
    static readonly string[] Types = { "fill", "gradient", "wave", "radial", "noise", "sparkle", "scanline", "spectrum", "keypress", "bitmap" };
    static readonly string[] ZoneModes = { "auto", "follow", "average", "sample", "solid", "layers", "off" };
    static JsonObject LoadTables()
    {
        using var stream = typeof(FxRuntime).Assembly.GetManifestResourceStream("fx.tables.json");
        return JsonNode.Parse(stream).AsObject();
    }
    internal static JsonObject Table => Tables;

    /// <summary>
    /// Numbers parsed from JSON text succeed as double, but values created in code (such as the int
    /// codes and rows GKeys writes) only match their own CLR type, so each numeric type is tried in
    /// turn. A missing key, a null node or a non-number yields d.
    /// </summary>
    internal static double N(JsonNode n, string k, double d = 0) =>
        (n?[k] as JsonValue)?.TryGetValue<double>(out var v) == true ? v :
        (n?[k] as JsonValue)?.TryGetValue<float>(out var f) == true ? f :
        (n?[k] as JsonValue)?.TryGetValue<int>(out var i) == true ? i :
        (n?[k] as JsonValue)?.TryGetValue<long>(out var l) == true ? l :
        (n?[k] as JsonValue)?.TryGetValue<uint>(out var ui) == true ? ui :
        (n?[k] as JsonValue)?.TryGetValue<ulong>(out var ul) == true ? ul :
        (n?[k] as JsonValue)?.TryGetValue<decimal>(out var m) == true ? (double)m :
        (n?[k] as JsonValue)?.TryGetValue<short>(out var s) == true ? s :
        (n?[k] as JsonValue)?.TryGetValue<ushort>(out var us) == true ? us :
        (n?[k] as JsonValue)?.TryGetValue<byte>(out var b) == true ? b :
        (n?[k] as JsonValue)?.TryGetValue<sbyte>(out var sb) == true ? sb : d;
    internal static string S(this JsonNode n, string k, string d = "") => (n?[k] as JsonValue)?.TryGetValue<string>(out var v) == true ? v : d;
    internal static bool B(JsonNode n, string k, bool d = false) => (n?[k] as JsonValue)?.TryGetValue<bool>(out var v) == true ? v : d;
    /// <summary>
    /// A missing or non-array field gives a fresh empty array, so additions only stick when the
    /// field already holds one; GKeys creates its lists up front.
    /// </summary>
    static JsonArray A(JsonNode n, string k) => n?[k] as JsonArray ?? new();
    static bool Match(string s, string p) => Regex.IsMatch(s, p, RegexOptions.CultureInvariant);
    static bool Has(JsonArray a, string s) => a.Any(x => x?.ToString() == s);
    static bool Hex(string s) => Match(s, @"^#([a-fA-F0-9]{3}|[a-fA-F0-9]{6})$");
    /// <summary>
    /// "#abc" becomes "#AABBCC"; other lengths are only uppercased.
    /// </summary>
    static string HexNorm(string s) => s.Length == 4 ? "#" + string.Concat(s.Skip(1).Select(c => new string(c, 2))).ToUpperInvariant() : s.ToUpperInvariant();
    /// <summary>
    /// Matches the id against the trimmed, lowercased input, or the name as given; returns the id
    /// or null.
    /// </summary>
    static string Palette(string s) => A(Tables, "palettes").OfType<JsonObject>().FirstOrDefault(p => S(p, "id") == s.Trim().ToLowerInvariant() || S(p, "name") == s)?["id"]?.ToString();
    static JsonNode Clone(JsonNode n) => n?.DeepClone();
    static JsonObject Num(double min, double max, double def) => new() { ["t"] = "num", ["min"] = min, ["max"] = max, ["def"] = def };

    internal static Validation Validate(string text)
    {
        var st = new ValidationState { errors = new(), warnings = new() };
        // Counted in UTF-8 bytes, not characters, and before parsing.
        if (System.Text.Encoding.UTF8.GetByteCount(text) > JsonLimit)
        { Add("", "too_big", "JSON exceeds 16384 UTF-8 bytes", ref st); return new(null, st.errors, st.warnings); }
        JsonObject o;
        // A non-object root, or the literal null, becomes null here.
        try { o = JsonNode.Parse(text, documentOptions: new JsonDocumentOptions { MaxDepth = 32 }) as JsonObject; }
        catch (Exception) { Add("", "json", "Invalid JSON (maximum nesting depth: 32)", ref st); return new(null, st.errors, st.warnings); }
        if (o == null) { Add("", "type", "Root must be an object", ref st); return new(null, st.errors, st.warnings); }
        // Nulls are checked over the whole tree first, so later steps can read members without
        // null checks.
        VisitTypes(o, "", ref st);
        if (S(o, "peldera") != "fx") Add("/peldera", "required", "Must be fx", ref st);
        // Only a JSON number equal to 0 passes; "0" as a string does not.
        if (o["v"] is not JsonValue v || !v.TryGetValue<double>(out var version) || version != 0) Add("/v", "version", "Must be version 0", ref st);
        // Only the root accepts x- extension keys.
        Known(o, new[] { "peldera", "v", "meta", "layers", "zones", "uses", "palette", "speed", "brightness", "saturation", "background" }, "", ref st, true);
        // st.fx is the partly built result that layer checks read. It is returned only when no
        // errors were added.
        var fx = new JsonObject { ["peldera"] = "fx", ["v"] = 0 }; st.fx = fx;
        var m = new JsonObject(); var meta = o["meta"] as JsonObject;
        if (meta == null) { Add("/meta", "required", "Add meta.name", ref st); meta = new(); }
        Known(meta, new[] { "name", "author", "description", "tags", "version", "license" }, "/meta", ref st);
        foreach (var (name, max) in new[] { ("name", 40), ("author", 24), ("description", 280) })
        {
            if (meta[name] == null) { if (name == "name") Add("/meta/name", "required", "Add a name", ref st); continue; }
            if (meta[name] is not JsonValue tv || !tv.TryGetValue<string>(out var t)) { Add($"/meta/{name}", "type", "Must be a string", ref st); continue; }
            t = t.Trim();
            // Lengths count runes, so an emoji counts once. Only name may be empty-checked after
            // trimming.
            if ((name == "name" && t.Length == 0) || t.EnumerateRunes().Count() > max || Match(t, @"[\x00-\x1f\x7f\u2028\u2029]")) Add($"/meta/{name}", "chars", $"Use 1–{max} characters without control characters", ref st);
            m[name] = t;
        }
        foreach (var k in new[] { "version", "license" }) if (meta[k] != null && (meta[k] is not JsonValue tv || !tv.TryGetValue<string>(out _))) Add($"/meta/{k}", "type", "Must be a string", ref st);
        // A missing or non-string version defaults to 1.0.0. Accepted forms have one to three
        // dot-separated parts of up to four digits.
        var ver = S(meta, "version", "1.0.0"); if (!Match(ver, @"^\d{1,4}(\.\d{1,4}){0,2}$")) Add("/meta/version", "format", "Use a version such as 1.0.0", ref st); m["version"] = ver;
        var lic = S(meta, "license", "CC0-1.0"); if (!(new[] { "CC0-1.0", "CC-BY-4.0", "CC-BY-SA-4.0" }).Contains(lic)) Add("/meta/license", "enum", "Use CC0-1.0 / CC-BY-4.0 / CC-BY-SA-4.0", ref st); m["license"] = lic;
        var tags = new JsonArray();
        if (meta["tags"] != null)
        {
            // Any bad tag shape drops all tags; tags equal after trimming are kept once.
            if (meta["tags"] is not JsonArray ts || ts.Count > 8) Add("/meta/tags", "type", "At most 8 tags", ref st);
            else foreach (var tn in ts) { var tag = tn?.ToString().Trim() ?? ""; if (tn is not JsonValue tv || !tv.TryGetValue<string>(out _) || tag.Length == 0 || tag.EnumerateRunes().Count() > 16 || Match(tag, @"[\x00-\x1f\x7f\u2028\u2029]")) Add("/meta/tags", "tag", "Each tag: 1–16 characters without controls", ref st); else if (!Has(tags, tag)) tags.Add(tag); }
        }
        m["tags"] = tags; fx["meta"] = m;
        fx["palette"] = o["palette"] == null ? JsonValue.Create("spectrum") : GV(o["palette"], new JsonObject { ["t"] = "palette" }, "/palette", ref st);
        // Speed must be stored before GLayers runs, since the wave and ring flash checks read it
        // from st.fx.
        foreach (var (k, min, max, def) in new[] { ("speed", 0.1, 4.0, 1.0), ("brightness", 0.05, 1.0, 1.0), ("saturation", 0.0, 1.0, 1.0) }) fx[k] = GV(o[k], Num(min, max, def), "/" + k, ref st);
        fx["background"] = GV(o["background"], new JsonObject { ["t"] = "hex", ["def"] = "#000000" }, "/background", ref st);
        st.uses = new();
        fx["layers"] = GLayers(o["layers"], "/layers", 8, ref st);
        var zones = new JsonObject();
        if (o["zones"] != null)
        {
            if (o["zones"] is not JsonObject zs) Add("/zones", "type", "Zones must be an object", ref st);
            else foreach (var (key, val) in zs)
            {
                var zp = "/zones/" + key;
                // "*" is a valid key; rendering falls back to it after the zone id and kind.
                if (!Match(key, @"^[a-z0-9_*-]{1,24}$")) { Add(zp, "key", "Use a zone id of 1–24 lowercase letters, digits, _ * -", ref st); continue; }
                if (val is not JsonObject && (val is not JsonValue sv || !sv.TryGetValue<string>(out _))) { Add(zp, "type", "Zone must be a mode string or an object", ref st); continue; }
                // A bare string is shorthand for { mode: string }.
                var src = val as JsonObject ?? new() { ["mode"] = Clone(val) };
                Known(src, new[] { "mode", "at", "color", "layers" }, zp, ref st);
                // Mode defaults to layers when a layers list is given, else auto.
                var mode = S(src, "mode", src["layers"] != null ? "layers" : "auto");
                if (src["mode"] != null && (src["mode"] is not JsonValue mv || !mv.TryGetValue<string>(out _))) Add($"{zp}/mode", "enum", "Zone mode must be a string", ref st);
                // Zones with an unknown mode are not stored.
                if (!ZoneModes.Contains(mode)) { Add($"{zp}/mode", "enum", "Choose: " + string.Join(" / ", ZoneModes), ref st); continue; }
                var item = new JsonObject { ["mode"] = mode };
                if (mode == "sample") { if (src["at"] is not JsonArray at || at.Count != 2 || at.Any(x => x is not JsonValue av || !av.TryGetValue<double>(out var a) || a < 0 || a > 1)) Add(zp + "/at", "range", "at = [x,y], both in 0–1", ref st); else item["at"] = Clone(at); }
                if (mode == "solid") item["color"] = GV(src["color"], new JsonObject { ["t"] = "hex", ["def"] = "#FFFFFF" }, zp + "/color", ref st);
                if (mode == "layers") item["layers"] = GLayers(src["layers"], zp + "/layers", 4, ref st);
                zones[key] = item;
            }
        }
        // uses is sorted, so its order does not follow layer order.
        fx["zones"] = zones; fx["uses"] = new JsonArray(st.uses.Order().Select(x => JsonValue.Create(x)).ToArray());
        return new(st.errors.Count == 0 ? fx : null, st.errors, st.warnings);
    }

    /// <summary>
    /// Names are trimmed, uppercased, and whitespace runs become "_" before the alias lookup: "left
    /// shift" becomes "LEFT_SHIFT".
    /// </summary>
    static int[] ResolveName(string name)
    {
        name = Regex.Replace(name.Trim().ToUpperInvariant(), @"\s+", "_");
        // FN gives an empty array rather than null, so it counts as known but adds no codes.
        if (name == "FN") return Array.Empty<int>();
        var raw = name; name = S(Tables["aliases"], name, name);
        if (Tables["codes"]?[name] == null) return null;
        // Generic modifier names, checked before aliasing, yield both code and code + 4.
        var code = (int)N(Tables["codes"], name); return new[] { "CTRL", "SHIFT", "ALT", "WIN", "CMD", "GUI", "SUPER", "OPTION" }.Contains(raw) ? new[] { code, code + 4 } : new[] { code };
    }

    /// <summary>
    /// Returns indices of keys forming the named shape. It is empty when there are no keys or none
    /// has a code or Heart flag. Table positions are [code, column, row].
    /// </summary>
    internal static HashSet<int> ShapeIndices(Key[] K, string name, JsonNode options = null)
    {
        var result = new HashSet<int>();
        if (K.Length == 0 || !K.Any(k => k.Code > 0 || k.Heart == true)) return result;
        int n = K.Length; var shapes = Tables["shapes"];
        var pos = A(shapes, "pos").ToDictionary(q => (int)q[0].GetValue<double>(), q => q.AsArray().Select(v => v.GetValue<double>()).ToArray());
        // A code-0 key named Space counts as 44.
        int[] codes = K.Select(k => k.Code == 0 && k.Name == "Space" ? 44 : k.Code).ToArray();
        // 88 counts as 40 only when no key has a code in 89–99.
        if (!codes.Any(c => c >= 89 && c <= 99)) codes = codes.Select(c => c == 88 ? 40 : c).ToArray();
        // The row reference point is half a unit below a key's top, or its middle when shorter, so
        // a tall key joins the row its top sits in. Example: Y 2, H 2 gives 1.5.
        double[] ys = K.Select(k => k.Y - k.H / 2 + Math.Min(k.H, 1) / 2).ToArray();
        int[] order = Enumerable.Range(0, n).OrderBy(i => ys[i]).ThenBy(i => i).ToArray(); var row = new int[n];
        // Keys taken in Y order start a new row when more than 0.5 from the running mean of the
        // current row; row 0 has the smallest Y.
        int rows = 0; double cy = 0, rn = 0; foreach (int i in order) { if (rows == 0 || ys[i] - cy / rn > .5) { rows++; cy = ys[i]; rn = 1; } else { cy += ys[i]; rn++; } row[i] = rows - 1; }
        // Shape rows are counted from r0, the first of the last five rows; keys above it are never
        // picked.
        int r0 = Math.Max(0, rows - 5), bOff = r0;
        int[][] byRow = Enumerable.Range(0, rows).Select(r => order.Where(i => row[i] == r).OrderBy(i => K[i].X).ThenBy(i => i).ToArray()).ToArray();
        // Pickable keys are in the last five rows and have codes outside 83–99.
        bool pickable(int i) => row[i] >= bOff && (codes[i] < 83 || codes[i] > 99);
        var byCode = new Dictionary<int, List<int>>();
        // Anchors are keys whose code has a table position and which sit on that position's row
        // counted from r0.
        foreach (int i in Enumerable.Range(0, n)) if (pos.TryGetValue(codes[i], out var pp) && pickable(i) && row[i] - bOff == (int)pp[2]) { if (!byCode.ContainsKey(codes[i])) byCode[codes[i]] = new(); byCode[codes[i]].Add(i); }
        double ex0 = K.Min(k => k.X - k.W / 2), ex1 = K.Max(k => k.X + k.W / 2);
        // By default one table column is board width / 15.937 wide, starting at the left edge.
        double sx = (ex1 - ex0) / 15.937, ox = ex0, s = 0, sy = 0, sv = 0, sx2 = 0, spx = 0;
        // sy sums columns, sv their squares, sx2 the key X values and spx column × X.
        foreach (var (code, q) in byCode) foreach (var i in q) { double yy = pos[code][1]; s++; sy += yy; sx2 += K[i].X; sv += yy * yy; spx += yy * K[i].X; }
        // Least-squares line X = sx·column + ox over every anchored key. It is used only with two
        // or more anchors whose columns differ. Example: anchors at column 0, X 0.5 and column 1,
        // X 1.5 give d = 1, sx = 1, ox = 0.5.
        double d = s * sv - sy * sy; if (s >= 2 && d > 1e-6 * s * s) { sx = (s * spx - sy * sx2) / d; ox = (sx2 - sx * sy) / s; }
        var letters = A(shapes, "letters").Select(l => l.AsArray().Select(v => v.GetValue<int>()).ToArray()).ToArray();
        int li = Array.IndexOf(new[] { "L", "O", "V", "E" }, name);
        // letters is indexed in the order L, O, V, E; love takes the cells of every entry in
        // letters.
        var frags = name == "heart" ? A(shapes, "heart").Select(v => v.GetValue<int>()) : name == "love" ? letters.SelectMany(l => l) : li >= 0 ? letters[li] : Array.Empty<int>() as IEnumerable<int>;
        // Fragment codes with no table position are dropped.
        var trg = frags.Where(pos.ContainsKey).Select(c => pos[c]).ToArray();
        // Outline drops a cell only when it has neighbours left and right (column ±1 within 0.6)
        // and above and below (row ±1, column within 0.7).
        if (S(options, "part") == "outline" && name == "heart") trg = trg.Where(q => !new[] { -1.0, 1 }.All(d => trg.Any(t => t[2] == q[2] && Math.Abs(t[1] - q[1] - d) < .6)) || !new[] { -1.0, 1 }.All(d => trg.Any(t => t[2] == q[2] + d && Math.Abs(t[1] - q[1]) < .7))).ToArray();
        // Anchored full-size placement runs only without fit, with size absent or full, on boards
        // of at least five rows and with two or more anchors. Everything else uses the scaled
        // placement below.
        if (options?["fit"] == null && (options?["size"] == null || S(options, "size") == "full") && rows >= 5 && byCode.Count >= 2)
        {
            foreach (var q in trg)
            {
                int cd = (int)q[0]; double tx;
                // Cells for code 41 take the leftmost pickable key of row r0 rather than a
                // matching code.
                if (cd == 41) { int sp = byRow[r0].FirstOrDefault(pickable, -1); if (sp >= 0) result.Add(sp); continue; }
                // When the board has the code on the expected row, every such key is used.
                if (byCode.TryGetValue(cd, out var same)) { result.UnionWith(same); continue; }
                double tol = .6 + 1e-9;
                tx = sx * q[1] + ox;
                double best = 1e9; int bi = -1; int tc = r0 + (int)q[2];
                // Otherwise the key in the target row whose span lies nearest tx wins; the gap is
                // 0 when tx falls inside it, and only gaps below 0.6 are accepted. Equal gaps go
                // to the nearer centre, and keys already anchored for any code are skipped.
                if (tc < rows) foreach (int i in byRow[tc]) if (pickable(i) && !byCode.ContainsKey(codes[i])) { var k = K[i]; double adef = Math.Max(Math.Max(k.X - k.W / 2 - tx, tx - k.X - k.W / 2), 0), dx = Math.Abs(k.X - tx); if (adef < tol - 1e-9 || (Math.Abs(adef - tol) <= 1e-9 && dx < best)) { bi = i; tol = adef; best = dx; } }
                if (bi >= 0) result.Add(bi);
            }
            if (name == "heart")
            {
                // When every key carries a Heart flag, the flags decide the filled heart outright.
                if (K.All(k => k.Heart != null) && S(options, "part") != "outline") result = new(Enumerable.Range(0, n).Where(i => K[i].Heart == true));
                else
                {
                    // The tip adjustment runs first; with full flags the result is then limited to
                    // flagged keys.
                    result = ShapeHeartTip(K, codes, result);
                    if (K.All(k => k.Heart != null)) result.RemoveWhere(i => K[i].Heart != true);
                }
            }
            return result;
        }
        if (trg.Length == 0) return result;
        // Candidates leave out unpickable keys and codes 58–99. With fewer than two candidates or
        // anchors, every key is a candidate.
        var pk = new HashSet<int>(Enumerable.Range(0, n).Where(i => pickable(i) && (codes[i] < 58 || codes[i] > 99)));
        if (pk.Count < 2 || byCode.Count < 2) pk = new(Enumerable.Range(0, n));
        ex0 = pk.Min(i => K[i].X - K[i].W / 2); ex1 = pk.Max(i => K[i].X + K[i].W / 2);
        double ty0 = trg.Min(q => q[1]) - .5, ty1 = trg.Max(q => q[1]) + .5, tz0 = trg.Min(q => q[2]), tz1 = trg.Max(q => q[2]);
        // Scale is the smallest of the size factor (small 0.5, medium 0.75, else 1), candidate
        // width over shape width, and the available rows (at most five) over shape height.
        // Example: a shape 7 wide and 5 high on a 15-wide, 5-row board at medium gives 0.75.
        double scale = Math.Min(Math.Min(S(options, "size") == "small" ? .5 : S(options, "size") == "medium" ? .75 : 1, (ex1 - ex0) / (ty1 - ty0)), Math.Min(rows, 5) / Math.Max(1, tz1 - tz0 + 1));
        double tw = (ty1 - ty0) * scale; double left = S(options, "fit") == "left" ? ex0 : S(options, "fit") == "right" ? ex1 - tw : (ex0 + ex1 - tw) / 2;
        // Scaled height, rounded and at least one row: 5 × 0.75 = 3.75 gives 4.
        int th = Math.Max(1, (int)Math.Floor((tz1 - tz0 + 1) * scale + .5));
        // Centres the shape in the last five rows: (5 − 4) / 2 floors to 0, so it starts at r0.
        int trow0 = r0 + (int)Math.Floor((Math.Min(rows, 5) - th) / 2d);
        foreach (var q in trg)
        {
            double txx = left + (q[1] - ty0) * scale;
            double best = double.PositiveInfinity; int target = trow0 + Math.Min(th - 1, (int)Math.Floor((q[2] - tz0) * scale));
            int bi = -1;
            // The nearest centre in the target row wins, with no distance limit.
            if (target >= 0 && target < rows) foreach (int i in byRow[target]) if (pk.Contains(i)) { double dist = Math.Abs(K[i].X - txx); if (dist < best) { bi = i; best = dist; } }
            if (bi >= 0) result.Add(bi);
        }
        return result;
    }

    static HashSet<int> ShapeHeartTip(Key[] K, int[] codes, HashSet<int> result)
    {
        int[] spaces = Enumerable.Range(0, K.Length).Where(i => codes[i] == 44 || new[] { "space", "spacebar", "空格" }.Contains(K[i].Name.ToLowerInvariant())).ToArray();
        // The widest space key fixes the line used below: Y within 0.45 of its height.
        if (spaces.Length == 0) return result; int anchor = spaces.MaxBy(i => K[i].W);
        double h = K[anchor].H, cy = K[anchor].Y; bool lamp(int i) => K[i].Name.StartsWith("light", StringComparison.OrdinalIgnoreCase) || (codes[i] == 0 && K[i].Name.StartsWith("空格", StringComparison.Ordinal));
        // edge is the rightmost right edge of space and lamp keys on that line.
        double edge = spaces.Where(i => Math.Abs(K[i].Y - cy) < h * .45).Max(i => K[i].X + K[i].W / 2); foreach (int i in Enumerable.Range(0, K.Length)) if (lamp(i) && Math.Abs(K[i].Y - cy) < h * .45) edge = Math.Max(edge, K[i].X + K[i].W / 2);
        // The tip is the leftmost other key with width on the line whose left edge is at least
        // edge − 0.12 × height. Without one, result is returned unchanged.
        int tip = Enumerable.Range(0, K.Length).Where(i => !spaces.Contains(i) && !lamp(i) && K[i].W > 0 && Math.Abs(K[i].Y - cy) < h * .45 && K[i].X - K[i].W / 2 >= edge - h * .12).OrderBy(i => K[i].X - K[i].W / 2).FirstOrDefault(-1);
        if (tip < 0) return result; result.RemoveWhere(i => codes[i] == 230); result.Add(tip);
        // Keys with any of the codes, kept only near the median Y among them and ordered by left
        // edge; may be empty.
        int[] three(int[] cs) { var ids = Enumerable.Range(0, K.Length).Where(i => cs.Contains(codes[i])).ToArray(); if (ids.Length == 0) return ids; double[] ys = ids.Select(i => K[i].Y).Order().ToArray(); double y = ys[ys.Length / 2]; return ids.Where(i => Math.Abs(K[i].Y - y) < h * .45).OrderBy(i => K[i].X - K[i].W / 2).ToArray(); }
        double center(int[] ids) => (K[ids[0]].X - K[ids[0]].W / 2 + K[ids[^1]].X + K[ids[^1]].W / 2) / 2;
        int[] R = three(new[] { 13, 14, 15, 51, 52 }), W = three(new[] { 16, 54, 55, 56 });
        // Runs only when R has five keys and W four. Distances are in median key widths, at least
        // 1. If W's centre is 0.2 or more from R's, dropping W's first or last key is tried. A
        // drop counts when the remaining three sit no farther from R's centre and strictly nearer
        // the tip's X; the one nearest the tip wins, and all keys with that code leave the result.
        if (R.Length == 5 && W.Length == 4) { double[] ws = K.Select(k => k.W).Order().ToArray(); double unit = Math.Max(1, ws[K.Length / 2]); double row = center(R), right = K[tip].X, dtip = Math.Abs(center(W) - row) / unit, dardef = Math.Abs(center(W) - right) / unit; int best = -1; double bc = double.PositiveInfinity; if (dtip >= .2) foreach (var (ids, code) in new[] { (W[1..], W[0]), (W[..3], W[3]) }) { double dr = Math.Abs(center(ids) - row) / unit, de = Math.Abs(center(ids) - right) / unit; if (dr <= dtip + 1e-6 && de < dardef - 1e-6 && de < bc) { best = code; bc = de; } } if (best >= 0) result.RemoveWhere(i => codes[i] == codes[best]); }
        return result;
    }

    static HashSet<int> ShapeMask(Geometry g, JsonNode sel)
    {
        // The cache key treats absent size as full and absent part as fill, matching how
        // ShapeIndices reads them. The cache lives on one Geometry, so for one render call.
        var key = S(sel, "shape") + ":" + S(sel, "fit") + ":" + S(sel, "size", "full") + ":" + S(sel, "part", "fill");
        return g.ShapeCache.TryGetValue(key, out var set) ? set : g.ShapeCache[key] = ShapeIndices(g.Source, S(sel, "shape"), sel);
    }

    static void Add(string p, string c, string m, ref ValidationState st) => st.errors.Add(new(p, c, m));
    /// <summary>
    /// Rejects nulls anywhere except: top-level uses and x- keys (never visited), keys inside an
    /// object with a layer type, mode directly in a zone object, and interp or cyclic next to
    /// stops.
    /// </summary>
    static void VisitTypes(JsonNode node, string path, ref ValidationState st)
    {
        if (node is JsonObject map)
        {
            foreach (var (k, v) in map)
            {
                if (path == "" && (k == "uses" || k.StartsWith("x-", StringComparison.Ordinal))) continue;
                if (v == null) { if ((k != "keys" || !Types.Contains(S(map, "type"))) && (!path.StartsWith("/zones/", StringComparison.Ordinal) || path.Contains("/layers/", StringComparison.Ordinal) || k != "mode") && !(map.ContainsKey("stops") && (k == "interp" || k == "cyclic"))) Add($"{path}/{k}", "type", "Null is not valid for this field", ref st); }
                else VisitTypes(v, path + "/" + k, ref st);
            }
        }
        else if (node is JsonArray arr) for (int i = 0; i < arr.Count; i++) { if (arr[i] == null) Add($"{path}/{i}", "type", "Null is not valid in this array", ref st); else VisitTypes(arr[i], path + "/" + i, ref st); }
    }
    static void Known(JsonObject o, IEnumerable<string> allowed, string p, ref ValidationState st, bool ext = false)
    { var set = allowed.ToHashSet(); foreach (var k in o.Select(x => x.Key)) if (!set.Contains(k) && !(ext && k.StartsWith("x-", StringComparison.Ordinal))) Add($"{p}/{k}", "unknown", "Unknown field: " + k, ref st); }

    /// <summary>
    /// spec holds t (kind), def, min/max, vals and neg. Missing input returns a copy of def, and an
    /// enum with no def is then required. Invalid input adds an error and also returns def.
    /// </summary>
    static JsonNode GV(JsonNode v, JsonObject spec, string p, ref ValidationState st)
    {
        var def = spec["def"]; var t = S(spec, "t");
        if (v == null) { if (t == "enum" && def == null) Add(p, "required", "Required field", ref st); return Clone(def); }
        // Only JSON numbers count; the string "2" does not.
        bool num = v is JsonValue jv && jv.TryGetValue<double>(out _);
        double d = num ? v.GetValue<double>() : 0;
        switch (t)
        {
            case "num": case "int":
                if (!num || !double.IsFinite(d) || t == "int" && d != Math.Floor(d)) Add(p, "type", t == "int" ? "Must be an integer" : "Must be a finite number", ref st);
                else if (d < N(spec, "min") || d > N(spec, "max")) Add(p, "range", $"Allowed range {N(spec, "min")} … {N(spec, "max")}; received {d}", ref st);
                else return Clone(v);
                break;
            case "enum":
                // Compares text forms, so the number 1 matches a listed "1".
                if (Has(A(spec, "vals"), v.ToString())) return Clone(v); Add(p, "enum", "Choose: " + string.Join(" / ", A(spec, "vals")), ref st); break;
            case "bool": if (v is JsonValue bv && bv.TryGetValue<bool>(out _)) return Clone(v); Add(p, "type", "Must be true / false", ref st); break;
            case "hex": if (Hex(v.ToString())) return JsonValue.Create(HexNorm(v.ToString())); Add(p, "color", "Use #RRGGBB", ref st); break;
            case "palette": if (Palette(v.ToString()) is { } paletteId) return JsonValue.Create(paletteId); Add(p, "palette", "Unknown palette", ref st); break;
            case "len":
                // auto is accepted only where the default is auto.
                if (v.ToString() == "auto" && (def?.ToString()) == "auto") return JsonValue.Create("auto");
                // A bare number means key units; strings need a u or % suffix.
                var lm = Regex.Match(v.ToString().Trim(), @"^(-?\d+(?:\.\d+)?)(u|%)$"); var unit = num ? "u" : lm.Success ? lm.Groups[2].Value : "";
                if (!num && lm.Success) d = double.Parse(lm.Groups[1].Value, CultureInfo.InvariantCulture);
                double a = Math.Abs(d), lo = N(spec, "min"), hi = N(spec, "max");
                // Zero passes unless min > 0, negatives need neg, and % sizes lie in 0.5–400.
                // Values are stored rounded to four decimals with their unit: 2.345678 becomes
                // "2.3457u".
                if (unit == "") Add(p, "length", "Use key units (2u) or board width (30%)", ref st);
                else if (d < 0 && !B(spec, "neg") || a == 0 && lo > 0 || (unit == "u" ? a > hi || (a < lo && a != 0) : a > 400 || (a < .5 && a != 0))) Add(p, "range", unit == "u" ? $"Allowed size {lo}u … {hi}u" : "Allowed size 0.5% … 400%", ref st);
                else return JsonValue.Create((Math.Floor(d * 10000 + .5) / 10000).ToString("G", CultureInfo.InvariantCulture) + unit);
                break;
            case "text":
                // Stored uppercased; every character needs a glyph in the font table.
                var text = v.ToString().ToUpperInvariant();
                if (v is JsonValue tx && tx.TryGetValue<string>(out _) && text.Length > 0 && text.EnumerateRunes().Count() <= 32 && text.All(c => Tables["font"]?[c.ToString()] != null)) return JsonValue.Create(text);
                Add(p, "text", "Use 1–32 characters from A–Z, 0–9 and the bitmap font", ref st); break;
            case "rows":
                // Spaces in rows are stored as dots.
                if (v is JsonArray br && br.Count is > 0 and <= 12 && br.All(r => r is JsonValue rv && rv.TryGetValue<string>(out var s) && s.Length <= 64 && Match(s, @"^[.#1-9 ]*$"))) return new JsonArray(br.Select(r => JsonValue.Create(r.ToString().Replace(' ', '.'))).ToArray());
                Add(p, "rows", "Use 1–12 rows, up to 64 columns: . # 1–9", ref st); break;
            case "hexlist":
                // An empty colour list passes.
                if (v is JsonArray hs && hs.Count <= 9 && hs.All(h => Hex(h?.ToString() ?? ""))) return new JsonArray(hs.Select(h => JsonValue.Create(HexNorm(h.ToString()))).ToArray());
                Add(p, "colors", "Use up to 9 #RRGGBB colors", ref st); break;
        }
        return Clone(def);
    }

    static JsonObject GColor(JsonNode c, string p, ref ValidationState st)
    {
        if (c is JsonValue) { var s = c.ToString().Trim(); if (s == "@palette") return new() { ["palette"] = "@" }; if (Hex(s)) return new() { ["solid"] = HexNorm(s) }; if (Palette(s) is { } cp) return new() { ["palette"] = cp }; }
        if (c is JsonObject co)
        {
            if (co["stops"] != null)
            {
                Known(co, new[] { "stops", "interp", "cyclic" }, p, ref st); var stops = co["stops"] as JsonArray;
                // Stops default to cyclic hsv.
                if (stops == null || stops.Count < 2 || stops.Count > 16 || stops.Any(h => !Hex(h?.ToString() ?? ""))) Add(p + "/stops", "stops", "Use 2–16 #RRGGBB stops", ref st);
                else { var ip = S(co, "interp", "hsv"); if (ip != "hsv" && ip != "rgb") Add(p + "/interp", "enum", "Use hsv / rgb", ref st); if (co["cyclic"] != null && (co["cyclic"] is not JsonValue cv || !cv.TryGetValue<bool>(out _))) Add(p + "/cyclic", "type", "Must be true / false", ref st); return new() { ["stops"] = new JsonArray(stops.Select(h => JsonValue.Create(HexNorm(h.ToString()))).ToArray()), ["interp"] = ip, ["cyclic"] = B(co, "cyclic", true) }; }
            }
            else if (co["hue"] != null)
            {
                // hue accepts true or an object; anything else errors, but sat and val still
                // default to 1.
                var hue = co["hue"] as JsonObject; if (hue == null && co["hue"].ToString() != "true") Add(p + "/hue", "type", "Use true or {sat,val}", ref st); hue ??= new(); Known(hue, new[] { "sat", "val" }, p + "/hue", ref st); return new() { ["hue"] = new JsonObject { ["sat"] = GV(hue["sat"], Num(0, 1, 1), p + "/hue/sat", ref st), ["val"] = GV(hue["val"], Num(0, 1, 1), p + "/hue/val", ref st) } };
            }
            else if (co["solid"] != null) { if (Hex(co["solid"].ToString())) return new() { ["solid"] = HexNorm(co["solid"].ToString()) }; Add(p + "/solid", "color", "Use #RRGGBB", ref st); }
            else if (co["palette"] != null) { var pid = co["palette"].ToString() == "@" ? "@" : Palette(co["palette"].ToString()); if (pid != null) return new() { ["palette"] = pid }; }
        }
        // Failure falls back to the effect palette alongside the error.
        Add(p, "color", "Invalid color source", ref st); return new() { ["palette"] = "@" };
    }

    /// <summary>
    /// null and "all" mean every key. A bare array is a names list; any other scalar is a single
    /// group.
    /// </summary>
    static JsonNode GKeys(JsonNode k, string p, ref ValidationState st)
    {
        if (k == null || k.ToString() == "all") return null;
        var src = k as JsonObject ?? (k as JsonArray is { } lane ? new JsonObject { ["names"] = Clone(lane) } : new JsonObject { ["groups"] = new JsonArray(Clone(k)) });
        Known(src, new[] { "names", "codes", "groups", "rows", "rowsFromBottom", "invert", "shape", "fit", "size", "part" }, p, ref st);
        var o = new JsonObject { ["names"] = new JsonArray(), ["codes"] = new JsonArray(), ["groups"] = new JsonArray(), ["rows"] = new JsonArray(), ["rowsFromBottom"] = new JsonArray(), ["invert"] = false };
        // n counts every listed entry plus a shape, so a selection with only a shape is not empty.
        var codes = new List<int>(); int n = 0;
        foreach (var f in new[] { "names", "codes", "groups", "rows", "rowsFromBottom" }) if (src[f] != null)
        {
            if (src[f] is not JsonArray arr) { Add(p + "/" + f, "type", "Must be an array", ref st); continue; }
            foreach (var item in arr)
            {
                n++;
                var s = item?.ToString() ?? "";
                if (f == "names")
                {
                    // FN resolves to no codes and is kept as a name; Selected matches it by key
                    // name.
                    var r = item is JsonValue nv && nv.TryGetValue<string>(out _) ? ResolveName(s) : null;
                    if (r == null) Add(p + "/names", "key_name", "Unknown key name: " + s, ref st);
                    else if (s.Trim().ToUpperInvariant() == "FN") { if (!Has(A(o, "names"), "FN")) A(o, "names").Add("FN"); }
                    else codes.AddRange(r);
                }
                else if (f == "groups") { if (Tables["groups"]?[s] == null && s != "all" && s != "fnkey") Add(p + "/groups", "enum", "Unknown key group: " + s, ref st); else if (!Has(A(o, f), s)) A(o, f).Add(s); }
                else if (!(item is JsonValue iv && iv.TryGetValue<double>(out var vv) && vv == Math.Floor(vv) && vv >= (f == "codes" ? 1 : 0) && vv <= (f == "codes" ? 255 : 9))) Add(p + "/" + f, "range", f == "codes" ? "HID codes: 1–255" : "Logical rows: 0–9", ref st);
                else if (f == "codes") codes.Add((int)vv); else if (!A(o, f).Any(x => x.GetValue<int>() == (int)vv)) A(o, f).Add((int)vv);
            }
        }
        foreach (var (f, vals) in new Dictionary<string, string[]> { ["shape"] = new[] { "heart", "love", "L", "O", "V", "E" }, ["fit"] = new[] { "center", "left", "right" }, ["size"] = new[] { "full", "medium", "small" }, ["part"] = new[] { "fill", "outline" } })
            if (src.ContainsKey(f))
            {
                if (src[f] is not JsonValue sv || !sv.TryGetValue<string>(out var sval) || !vals.Contains(sval)) Add(p + "/" + f, "enum", "Choose: " + string.Join(" / ", vals), ref st);
                else o[f] = Clone(src[f]);
                if (f == "shape") n++; else if (src["shape"] == null) Add(p + "/" + f, "required", "Requires shape", ref st);
            }
        // Counted before duplicates are dropped, so a generic modifier counts twice.
        if (codes.Count > 128) Add(p, "too_many", "At most 128 named keys", ref st);
        if (n == 0) Add(p, "empty", "Key selection is empty", ref st);
        o["codes"] = new JsonArray(codes.Distinct().Order().Select(c => JsonValue.Create(c)).ToArray());
        if (src["invert"] != null) o["invert"] = GV(src["invert"], new JsonObject { ["t"] = "bool", ["def"] = false }, p + "/invert", ref st);
        return o;
    }

    static JsonArray GLayers(JsonNode arr, string p, int max, ref ValidationState st)
    {
        var result = new JsonArray();
        // An empty, missing, non-array or oversized list adds one error and returns no layers, so
        // none of them is checked.
        if (arr is not JsonArray a || a.Count == 0) { Add(p, "required", "Use a nonempty layers array", ref st); return result; }
        if (a.Count > max) { Add(p, "too_many", $"At most {max} layers; received {a.Count}", ref st); return result; }
        for (int i = 0; i < a.Count; i++)
        {
            var lp = p + "/" + i;
            if (a[i] is not JsonObject src || !Types.Contains(S(src, "type"))) { Add(lp + "/type", "enum", "Choose: " + string.Join(" / ", Types), ref st); continue; }
            var type = S(src, "type"); var spec = Tables["params"][type].AsObject(); var common = Tables["common"].AsObject();
            Known(src, spec.Concat(common).Select(x => x.Key).Concat(new[] { "type", "color", "keys", "mods", "label" }), lp, ref st);
            var o = new JsonObject { ["type"] = type };
            // The speed default comes from the per-type speeds table; parameters whose result is
            // null are left out.
            foreach (var (key, sv) in common.Concat(spec)) { var s = sv.DeepClone().AsObject(); if (key == "speed") s["def"] = Clone(Tables["speeds"][type]); if (GV(src[key], s, lp + "/" + key, ref st) is { } setValue) o[key] = setValue; }
            o["color"] = GColor(src["color"] ?? "@palette", lp + "/color", ref st);
            o["keys"] = GKeys(src["keys"], lp + "/keys", ref st);
            if (src["label"] != null) { var label = src["label"].ToString(); if (!(src["label"] is JsonValue nv && nv.TryGetValue<string>(out _)) || label.EnumerateRunes().Count() > 24 || Match(label, @"[\x00-\x1f\x7f\u2028\u2029]")) Add(lp + "/label", "too_long", "At most 24 characters without controls", ref st); o["label"] = label; }
            var mods = new JsonArray();
            if (src["mods"] != null)
            {
                if (src["mods"] is not JsonArray ma || ma.Count > 4) Add(lp + "/mods", "too_many", "At most 4 mods", ref st); else for (int j = 0; j < ma.Count; j++)
                {
                    var mp = lp + "/mods/" + j; if (ma[j] is not JsonObject ms) { Add(mp, "type", "Mod must be an object", ref st); continue; }
                    Known(ms, Tables["mod"].AsObject().Select(x => x.Key), mp, ref st);
                    var md = new JsonObject(); foreach (var (mk, mspec) in Tables["mod"].AsObject()) md[mk] = GV(ms[mk], mspec.AsObject(), mp + "/" + mk, ref st);
                    var source = S(md, "source"); var required = source switch { "beat" or "typing" => new[] { "decay" }, "band" => new[] { "band" }, "lfo" => new[] { "rate", "shape", "offset" }, _ => Array.Empty<string>() };
                    // Fields the source does not use are removed, with an error when one was
                    // given.
                    foreach (var unused in new[] { "band", "rate", "shape", "offset", "decay" }.Where(x => !required.Contains(x))) { if (ms[unused] != null) Add($"{mp}/{unused}", "unused", $"{source} does not use {unused}", ref st); md.Remove(unused); }
                    if ((new[] { "beat", "level", "bass", "treble", "band" }).Contains(source)) st.uses.Add("music"); if (source == "typing") st.uses.Add("keys");
                    // Flash limit for lfo opacity mods: rate × effect speed above 2 with |amount|
                    // above 0.5.
                    if (source == "lfo" && S(md, "target") == "opacity" && N(md, "rate") * N(st.fx, "speed", 1) > 2 && Math.Abs(N(md, "amount")) > .5) Add(mp, "flashy", "Opacity modulation exceeds the flash safety limit (2 Hz, amplitude 0.5)", ref st);
                    mods.Add(md);
                }
            }
            o["mods"] = mods;
            if (type == "spectrum") { st.uses.Add("music"); if (N(o, "from") >= N(o, "to")) Add(lp + "/to", "range", "to must exceed from", ref st); }
            if (type == "keypress") st.uses.Add("keys");
            // Digit pixels are 1-based colour indices, so '3' needs at least three colours.
            if (type == "bitmap") { if ((src["text"] == null) == (src["rows"] == null)) Add(lp, "bitmap", "Choose exactly one of text / rows", ref st); o["colors"] ??= new JsonArray(); foreach (var row in A(o, "rows")) foreach (var c in row.ToString()) if (c >= '1' && c <= '9' && c - '0' > A(o, "colors").Count) Add(lp + "/rows", "color_index", "Pixel uses a color missing from colors", ref st); }
            // Wave bands, and radial only with rings, are limited to 2 Hz of layer speed × effect
            // speed. st.fx already holds the effect speed because Validate stores it before any
            // layers.
            if (type == "wave" || (type == "radial" && N(o, "rings") > 0)) if (Math.Abs(N(o, "speed") * N(st.fx, "speed", 1)) > 2) Add(lp + "/speed", "flashy", "Band/ring frequency exceeds the flash safety limit (2 Hz)", ref st);
            // Dense sparkle is only a warning and does not block the result.
            if (type == "sparkle" && N(o, "density") > .3) st.warnings.Add(new(lp + "/density", "busy", "High sparkle density; consider 0.03–0.15"));
            result.Add(o);
        }
        return result;
    }

    struct ValidationState
    {
        public List<Issue> errors; public HashSet<string> uses; public JsonObject fx; public List<Issue> warnings;
    }

    internal sealed record Key(string Name, int Code, double X, double Y, double W = 1, double H = 1, double? LampH = null, bool? Heart = null);
    internal sealed record Zone(string Id, string Kind, Key[] Points);
    internal sealed record Layout(Key[] Keys, Zone[] Zones);
    internal sealed record Output(byte[] Keys, Dictionary<string, byte[]> Zones);
    internal sealed class Point
    {
        internal double X, Y, Nx, Ny; internal double W = 1, H = 1; internal double? LampH; internal int Index, Code, Id, Row = -1, RowB = -1; internal string Zone, Name = "";
        internal Point Copy() => (Point)MemberwiseClone();
    }
    internal sealed class Geometry
    {
        internal Key[] Source; internal Point[] Keys; internal (Zone Zone, Point[] Points)[] Zones; internal double MinX, MaxX, MinY, MaxY, SpanX, SpanY, W, Cx, Cy; internal bool Virtual;
        internal readonly Dictionary<string, HashSet<int>> ShapeCache = new();
        /// <summary>
        /// With no keys, a 15 × 5 grid of code-0 keys at half-unit centres stands in. Its key
        /// colours are still rendered for averaging zones but never returned.
        /// </summary>
        internal Geometry(Layout layout, JsonObject opts)
        {
            Source = layout.Keys; Virtual = layout.Keys.Length == 0;
            Key[] c = Virtual ? Enumerable.Range(0, 75).Select(i => new Key("", 0, i % 15 + .5, i / 15 + .5)).ToArray() : layout.Keys;
            // Flips mirror inside the bounding box, which stays the same, so they may only run
            // after the bounds below are set.
            double x(double v) => B(opts, "flipH", false) ? MinX + MaxX - v : v;
            double y(double v) => B(opts, "flipV", false) ? MinY + MaxY - v : v;
            // Rounded to hundredths so float noise does not split a row.
            double row(Key k) => Math.Floor(y(k.Y) * 100 + .5) / 100;
            MinX = c.Min(k => k.X); MaxX = c.Max(k => k.X); MinY = c.Min(k => k.Y); MaxY = c.Max(k => k.Y); SpanX = MaxX - MinX; SpanY = MaxY - MinY; W = Math.Max(SpanX, 1); Cx = (MinX + MaxX) / 2; Cy = (MinY + MaxY) / 2;
            var ys = c.Select(row).Distinct().Order().ToArray(); var rows = new Dictionary<double, int>();
            var rn = 0;
            // Sorted distinct Ys more than 0.5 apart start a new row. rn ends as the last row
            // number, so RowB counts rows up from the largest Y: with rows 0–5, row 5 has RowB 0.
            for (int i = 0; i < ys.Length; rows[ys[i]] = rn, i++) if (i > 0 && ys[i] - ys[i - 1] > .5) rn++;
            var seen = new Dictionary<int, int>();
            // Ids fall in three ranges. Zone points get 8192 + index. Coded keys get code × 8 +
            // the number of earlier keys sharing that code. Code-0 keys get 4096 + index. Example:
            // a second key with code 30 gets 241. Only keys, not zone points, advance the per-code
            // count. Ids seed the hashes, so they must stay stable for a layout.
            Point Make(Key k, int i, string zone) { double kx = x(k.X), ky = y(k.Y); int r = zone == null ? rows[row(k)] : -1; seen.TryGetValue(k.Code, out int o); if (zone == null) seen[k.Code] = o + 1; return new() { Index = i, X = kx, Y = ky, Nx = SpanX > 0 ? (kx - MinX) / SpanX : .5, Ny = SpanY > 0 ? (ky - MinY) / SpanY : .5, W = k.W, H = k.H, LampH = k.LampH, Code = k.Code, Name = k.Name, Row = r, RowB = r < 0 ? -1 : rn - r, Id = zone != null ? 8192 + i : k.Code > 0 ? k.Code * 8 + o : 4096 + i, Zone = zone }; }
            Keys = c.Select((k, i) => Make(k, i, null)).ToArray(); Zones = layout.Zones.Select((z, zi) => (z, z.Points.Select((k, i) => Make(k, zi * 1000 + i, z.Id)).ToArray())).ToArray();
        }
    }
    sealed class Context { internal double T, Now, Ksp, Sat, Br; internal JsonObject Music; internal JsonNode[] Presses; internal string Palette; }
    internal static double Clamp(double x) => Math.Max(0, Math.Min(1, x));
    internal static double Fract(double x) => x - Math.Floor(x);
    /// <summary>
    /// Wraps into 32 bits. The remainder keeps its sign and the cast through long wraps negatives,
    /// so -1 becomes 4294967295. Fractions are truncated, so 2.9 and 2 hash alike.
    /// </summary>
    static uint U32(double x) => (uint)(long)(x % 4294967296.0);
    /// <summary>
    /// Returns a value in [0, 1) from three inputs truncated to 32-bit integers.
    /// </summary>
    internal static double Hash(double a, double b, double c)
    {
        uint h = U32(a) * 2654435761u ^ U32(b) * 2246822519u ^ U32(c) * 3266489917u;
        h = (h ^ (h >> 16)) * 2146121005u;
        h = (h ^ (h >> 15)) * 2221713035u;
        return (h ^ (h >> 16)) / 4294967296.0;
    }
    /// <summary>
    /// Value noise: corner hashes on the integer lattice blended with smoothstep weights, giving
    /// [0, 1). The seed enters through the third coordinate's hash input.
    /// </summary>
    internal static double Noise(double x, double y, double z, int seed)
    {
        double H(double a, double k, double l) => Hash(a, k, l * 131 + seed);
        double L(double a, double n, double t) => a + (n - a) * t;
        double xi = Math.Floor(x), yi = Math.Floor(y), zi = Math.Floor(z);
        double fx = x - xi, fy = y - yi, fz = z - zi;
        double sx = fx * fx * (3 - 2 * fx), sy = fy * fy * (3 - 2 * fy), sz = fz * fz * (3 - 2 * fz);
        return L(L(L(H(xi, yi, zi), H(xi + 1, yi, zi), sx), L(H(xi, yi + 1, zi), H(xi + 1, yi + 1, zi), sx), sy), L(L(H(xi, yi, zi + 1), H(xi + 1, yi, zi + 1), sx), L(H(xi, yi + 1, zi + 1), H(xi + 1, yi + 1, zi + 1), sx), sy), sz);
    }
    static double[] Rgb(string h) { h = HexNorm(h); return new[] { Convert.ToInt32(h.Substring(1, 2), 16) / 255.0, Convert.ToInt32(h.Substring(3, 2), 16) / 255.0, Convert.ToInt32(h.Substring(5, 2), 16) / 255.0 }; }
    /// <summary>
    /// Hue wraps through Fract; s and v are not clamped. Example: Hsv(0, 1, 1) is [1, 0, 0].
    /// </summary>
    internal static double[] Hsv(double h, double s, double v)
    {
        h = Fract(h) * 6; int i = (int)Math.Floor(h) % 6; double f = h - Math.Floor(h), p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
        return i switch { 0 => new[] { v, t, p }, 1 => new[] { q, v, p }, 2 => new[] { p, v, t }, 3 => new[] { p, q, v }, 4 => new[] { t, p, v }, _ => new[] { v, p, q } };
    }
    static double[] ToHsv(double[] c) { double r = c[0], g = c[1], b = c[2], mx = c.Max(), mn = c.Min(), d = mx - mn, h = 0; if (d > 0) h = (mx == r ? (g - b) / d : mx == g ? (b - r) / d + 2 : (r - g) / d + 4) / 6; return new[] { Fract(h), mx > 0 ? d / mx : 0, mx }; }
    static Func<double, double[]> ColorFn(JsonObject c, string palette)
    {
        // The same array is returned on every call; callers must not write to it.
        if (c["solid"] != null) { var rgb = Rgb(S(c, "solid")); return _ => rgb; }
        if (c["hue"] != null) return p => Hsv(p, N(c["hue"], "sat"), N(c["hue"], "val"));
        // Uses explicit stops, else the palette by id ("@" meaning the effect palette), else the
        // first palette in the table.
        var stops = c["stops"] as JsonArray ?? A(Tables, "palettes").FirstOrDefault(p => S(p, "id") == (S(c, "palette") == "@" ? palette : S(c, "palette")))?["hexes"] as JsonArray ?? A(Tables, "palettes")[0]["hexes"].AsArray();
        var rgb2 = stops.Select(h => Rgb(h.ToString())).ToArray();
        var hsv = rgb2.Select(ToHsv).ToArray();
        int n = rgb2.Length;
        // Palettes always wrap; explicit stops wrap unless cyclic is false.
        bool cyclic = c["stops"] == null || B(c, "cyclic", true);
        return p =>
        {
            // Cyclic lookups wrap p and use n segments, including last to first. With n 4 and p
            // 0.9, k is 3.6, between stops 3 and 0. Otherwise p is clamped and the last segment is
            // capped, so p 1 lands exactly on the last stop.
            double k = cyclic ? Fract(p) * n : Clamp(p) * (n - 1);
            int a = cyclic ? (int)Math.Floor(k) % n : Math.Min(n - 2, (int)Math.Floor(k)), b = cyclic ? (a + 1) % n : a + 1;
            double t = k - a;
            if (S(c, "interp") == "rgb") return Enumerable.Range(0, 3).Select(i => rgb2[a][i] + (rgb2[b][i] - rgb2[a][i]) * t).ToArray();
            // Hue steps the short way round: from 0.9 to 0.1 is +0.2.
            var ha = hsv[a]; var hb = hsv[b]; return Hsv(ha[0] + (Fract(hb[0] - ha[0] + .5) - .5) * t, ha[1] + (hb[1] - ha[1]) * t, ha[2] + (hb[2] - ha[2]) * t);
        };
    }
    static double Len(JsonNode l, Geometry g)
    {
        // Reads the leading number only; % scales by W / 100: "30%" on a 15-wide board is 4.5.
        // auto and non-numbers give 0.
        if (l == null) return 0; var s = l.ToString(); var m = Regex.Match(s, @"^-?\d+(?:\.\d+)?"); return !m.Success ? 0 : double.Parse(m.Value, CultureInfo.InvariantCulture) * (s.EndsWith('%') ? g.W / 100 : 1);
    }
    static bool Selected(JsonNode sel, Point p, Geometry geometry)
    {
        // Zone points never match a key selection.
        if (sel == null) return true; if (p.Zone != null) return false;
        // Fn keys are found by name: fn, optionally followed by one digit, in any case.
        bool fn = Match(p.Name.Trim(), @"^(?i:fn)\d?$");
        // The names list holds only the FN marker, so any entry matches fn keys.
        bool named = sel["shape"] != null && ShapeMask(geometry, sel).Contains(p.Index) || A(sel, "codes").Any(c => c.GetValue<int>() == p.Code && p.Code > 0)
            || A(sel, "names").Count > 0 && fn || A(sel, "groups").Any(g => g.ToString() == "all" || g.ToString() == "fnkey" && fn || p.Code > 0 && A(Tables["groups"], g.ToString()).Any(c => c.GetValue<int>() == p.Code));
        bool row = p.Row >= 0 && (A(sel, "rows").Any(r => r.GetValue<int>() == p.Row) || A(sel, "rowsFromBottom").Any(r => r.GetValue<int>() == p.RowB));
        bool result = named || row;
        return B(sel, "invert") ? !result : result;
    }
    static double Mod(JsonNode m, Context c)
    {
        double p = Fract(N(m, "rate") * c.T + N(m, "offset"));
        var bands = A(c.Music, "bands");
        // beat is exp(−age × decay), scaled between 0.55 and 1 by beatHit; a missing beatAge
        // counts as 9. band maps the 0–17 index onto the bands supplied, rounded: band 8 of 8
        // bands gives 3.
        return S(m, "source") switch
        {
            "beat" => Math.Exp(-Math.Max(0, N(c.Music, "beatAge", 9)) * N(m, "decay")) * (.55 + .45 * Clamp(N(c.Music, "beatHit"))),
            "bass" or "level" or "treble" => Clamp(N(c.Music, S(m, "source"))),
            "band" => bands.Count == 0 ? 0 : Clamp(bands[Math.Min(bands.Count - 1, (int)Math.Floor(N(m, "band") / 17 * (bands.Count - 1) + .5))].GetValue<double>()),
            "lfo" => S(m, "shape") == "saw" ? p : S(m, "shape") == "triangle" ? 1 - Math.Abs(2 * p - 1) : .5 - .5 * Math.Cos(Tau * p),
            "typing" => Clamp(c.Presses.Sum(p => Math.Exp(-(c.Now - N(p, "t")) * c.Ksp * N(m, "decay"))) * .35),
            _ => 0
        };
    }
    static string[] Bitmap(JsonNode l)
    {
        if (l["text"] == null) return A(l, "rows").Select(r => r.ToString()).ToArray();
        var rows = Enumerable.Repeat("", 5).ToArray(); var text = S(l, "text");
        // Each glyph is 15 bits, five rows of three. Unknown glyphs are blank, and a dot column
        // separates glyphs, so n characters are 4n − 1 wide.
        for (int i = 0; i < text.Length; i++) { var bits = S(Tables["font"], text[i].ToString(), new string('0', 15)); for (int r = 0; r < 5; r++) rows[r] += (i > 0 ? "." : "") + bits.Substring(r * 3, 3).Replace('1', '#').Replace('0', '.'); }
        return rows;
    }
    static double[] Eval(JsonObject l, Point p, Geometry g, Context c, int li, double[] mod, Func<double, double[]> color)
    {
        double Len(string eq) => FxRuntime.Len(l[eq], g);
        double Q(string f) => N(l, f);
        double Wrap(double v, double m) { var r = v % m; return r < 0 ? r + m : r; }
        // The layer index shifts the seed, so identical layers still differ.
        double t = c.T, timeV = t * N(l, "speed"), seed = N(l, "seed") + li * 7919, value = 0, amount = 1, a = N(l, "angle") * Math.PI / 180;
        // mod slots are 0 opacity, 1 hue, 2 phase. drift is the position relative to the centre,
        // projected on the angle.
        double drift = (p.X - g.Cx) * Math.Cos(a) + (p.Y - g.Cy) * Math.Sin(a), mv = mod[2];
        double[] litColor = null;
        switch (S(l, "type"))
        {
            case "gradient": case "wave":
                value = drift / Len("size") - timeV + Q("phase") + mv;
                // Sharpness 0 gives a plain raised cosine; 1 raises it to the 16th power for
                // narrow bands.
                if (S(l, "type") == "wave") amount = Math.Pow(.5 + .5 * Math.Cos(Tau * value), 1 + 15 * Q("sharpness"));
                break;
            case "radial":
                double rx = p.X - g.MinX - Q("cx") * g.SpanX, ry = p.Y - g.MinY - Q("cy") * g.SpanY;
                // cx and cy are fractions of the bounds; arms adds the angle in turns for a
                // spiral, taken as 0 at the centre.
                value = Math.Sqrt(rx * rx + ry * ry) / Len("size") + Q("arms") * (rx == 0 && ry == 0 ? 0 : Fract(Math.Atan2(ry, rx) / Tau)) - timeV + Q("phase") + mv;
                if (Q("rings") > 0) amount = Math.Pow(.5 + .5 * Math.Cos(Tau * value), 1 + 15 * Q("rings")); break;
            case "noise":
                double nlen = Len("size"), sp = Len("drift") * t;
                double u = (p.X - sp * Math.Cos(a)) / nlen, v2 = (p.Y - sp * Math.Sin(a)) / nlen;
                double sum = 0, w = 1, tw = 0, freq = 1;
                // Each octave has half the weight and twice the frequency; dividing by tw keeps
                // the result in [0, 1).
                for (int octave = 0; octave < Q("octaves"); octave++) { sum += w * Noise(u * freq, v2 * freq, timeV * freq, (int)seed + octave * 101); tw += w; w *= .5; freq *= 2; }
                value = sum / tw + mv;
                // Smoothstep across a window of width softness centred on threshold.
                if (Q("threshold") > 0) { var y = Clamp((sum / tw - Q("threshold") + Q("softness") / 2) / Q("softness")); amount = y * y * (3 - 2 * y); }
                break;
            case "sparkle":
                // Each key's hashed offset keeps cycles out of step; sc numbers the cycle.
                double sk = timeV / Q("life") + Hash(p.Id, seed, 0), sc = Math.Floor(sk), su = sk - sc;
                // A key lights in a cycle with probability density, with a sin² envelope and a
                // fresh colour value each cycle.
                if (Hash(p.Id, sc, seed + 1) < Q("density")) { var env = Math.Sin(Math.PI * su); amount = env * env; value = Hash(p.Id, sc, seed + 2); } else amount = 0;
                value += mv; break;
            case "scanline":
                // The front runs between ±span, a band width beyond each board edge, so it starts
                // and ends off the board.
                double w2 = Len("width"), span = g.W / 2 + w2, cycle = Fract(timeV + Q("phase") + mv), tri = 1 - Math.Abs(2 * cycle - 1), at = -span + (S(l, "motion") == "pingpong" ? tri : cycle) * 2 * span;
                // dir is the direction of travel; the return half of pingpong and negative speed
                // reverse it.
                double dir = S(l, "motion") == "pingpong" && cycle >= .5 ? -1 : 1; if (Q("speed") < 0) dir = -dir;
                // The side behind the front stretches by 1 + trail.
                var front = drift - at; var fw = front * dir < 0 ? w2 * (1 + Q("trail")) : w2;
                var fv = Math.Max(0, 1 - Math.Abs(front) / fw); amount = fv * fv; value = drift / g.W + .5; break;
            case "spectrum":
                var bands = A(c.Music, "bands");
                double f = B(l, "mirror") ? Math.Abs(2 * p.Nx - 1) : p.Nx, heightV = 0;
                // x maps into the from–to fraction of the bands and interpolates between
                // neighbours. With 8 bands, from 0, to 1 and x 0.5, this gives 3.5, halfway
                // between bands 3 and 4.
                if (bands.Count > 0) { var bf = (Q("from") + Clamp(f) * (Q("to") - Q("from"))) * (bands.Count - 1); int bl = (int)Math.Floor(bf), bh = Math.Min(bands.Count - 1, bl + 1); heightV = bands[bl].GetValue<double>() + (bands[bh].GetValue<double>() - bands[bl].GetValue<double>()) * (bf - bl); }
                heightV = Clamp(heightV * Q("gain")); double h = 1 - p.Ny;
                // h is 0 at the largest Y. bars light below 1.25 × height with a 0.25 soft edge;
                // glow lights the whole column by height.
                amount = S(l, "mode") == "glow" ? heightV : Clamp((heightV * 1.25 - h) / .25); value = h + mv; break;
            case "keypress":
                double best = 0, bestId = 0, life = Q("life"), width = Len("width"), spread = Len("spread");
                foreach (var press in c.Presses)
                {
                    // Ages use real time × Ksp, so reversed playback keeps them positive. Presses
                    // outside [0, life) or with a bad key index are ignored.
                    double age = (c.Now - N(press, "t")) * c.Ksp; int ki = (int)N(press, "key", -1); if (age < 0 || age >= life || ki < 0 || ki >= g.Keys.Length) continue;
                    var k = g.Keys[ki]; double fade = Math.Pow(1 - age / life, 2), dx = p.X - k.X, dy = p.Y - k.Y, dist = Math.Sqrt(dx * dx + dy * dy), score;
                    switch (S(l, "shape")) {
                        case "key": score = dist < .5 ? fade : 0; break;
                        case "glow": score = fade * Math.Exp(-Math.Pow(dist / (width + spread * age), 2)); break;
                        case "ripple": score = fade * Math.Exp(-Math.Pow((dist - spread * age) / width, 2)); break;
                        // For the cross, q is the distance from the nearer axis through the
                        // pressed key; arms reach spread × age + width, then fall off.
                        default: { double q = Math.Min(Math.Abs(dx), Math.Abs(dy)) / (width * .5), hw = spread * age + width, cheb = Math.Max(Math.Abs(dx), Math.Abs(dy)); score = fade * Math.Exp(-q * q) * (cheb <= hw ? 1 : Math.Exp(-Math.Pow((cheb - hw) / width, 2))); break; }
                    }
                    // The strongest press sets the colour value, hashed from its id or from its
                    // time in milliseconds xor the key index.
                    if (score > best) { best = score; bestId = Hash(press["id"] != null ? N(press, "id") : (int)U32(Math.Floor(N(press, "t") * 1000)) ^ ki, seed, 3); }
                }
                amount = best; value = bestId + mv; break;
            case "bitmap":
                var rows = Bitmap(l); int bh2 = rows.Length, bw2 = rows.Max(r => r.Length);
                // auto fits the bitmap height to the board, clamped to 0.3–1.5 units per cell.
                double bcell = S(l, "size") == "auto" ? Math.Max(.3, Math.Min(1.5, (g.SpanY + 1) / bh2)) : Len("size");
                double scroll = Len("scroll"), cw = g.SpanX + 1;
                // Without scroll, the bitmap shrinks to fit the board width.
                if (scroll == 0 && bw2 * bcell > cw) bcell *= cw / (bw2 * bcell);
                // Cells under half a unit render nothing.
                if (bcell < .5) { amount = 0; break; }
                double oy = g.MinY - .5 + (g.SpanY + 1 - bh2 * bcell) / 2, gap = scroll != 0 ? bw2 * bcell + Len("gap") : 0;
                // Scrolling repeats every bitmap width plus gap.
                double ox = scroll != 0 ? g.MinX - .5 + cw - Wrap(scroll * t, gap) : S(l, "align") == "left" ? g.MinX - .5 : g.MinX - .5 + (cw - bw2 * bcell) / 2;
                int hits = 0; double lr = 0, lg = 0, ls = 0, tcol = 0;
                // 3 × 3 samples at ±0.3 of the key size, capped at 1; amount is the lit fraction
                // of the nine.
                for (int sy = 0; sy < 3; sy++) for (int sx2 = 0; sx2 < 3; sx2++)
                {
                    double px = p.X + (sx2 - 1) * .3 * Math.Min(1, p.W) - ox; if (scroll != 0) px = Wrap(px, gap);
                    int gx = (int)Math.Floor(px / bcell), gy = (int)Math.Floor((p.Y + (sy - 1) * .3 * Math.Min(1, p.H) - oy) / bcell);
                    // Rows may differ in length.
                    if (gx < 0 || gy < 0 || gx >= bw2 || gy >= bh2 || gx >= rows[gy].Length) continue;
                    char ch = rows[gy][gx]; if (ch == '.' || ch == ' ') continue; hits++;
                    // A '#' hit, or a digit with no colour, turns lr into NaN, so the whole point
                    // then takes the colour source. Its value is those hits' column fractions
                    // summed and divided by all hits.
                    if (ch >= '1' && ch <= '9' && ch - '0' <= A(l, "colors").Count) { var rgbv = Rgb(A(l, "colors")[ch - '1'].ToString()); lr += rgbv[0]; lg += rgbv[1]; ls += rgbv[2]; } else { tcol += gx / (double)bw2; lr = double.NaN; }
                }
                amount = hits / 9.0; if (hits > 0 && !double.IsNaN(lr)) litColor = new[] { lr / hits, lg / hits, ls / hits }; value = (hits > 0 ? tcol / hits : 0) + mv; break;
        }
        if (amount <= 0) return null;
        var co = litColor;
        // colorBy picks the lookup coordinate; then colorScale, colorShift over time and the hue
        // mod apply.
        if (co == null) { var by = S(l, "colorBy"); co = color((by == "x" ? p.Nx : by == "y" ? p.Ny : by == "time" ? 0 : by == "random" ? Hash(p.Id, seed, 7) : value) * Q("colorScale") + Q("colorShift") * t + mod[1]); }
        return new[] { co[0], co[1], co[2], amount };
    }
    /// <summary>
    /// Returns 3 bytes per key in key order, plus per-zone bytes keyed by zone id.
    /// </summary>
    internal static Output RenderDevice(JsonObject fx, Layout layout, double now, JsonObject inputs = null, JsonObject opts = null)
    {
        opts ??= new();
        inputs ??= new();
        var g = new Geometry(layout, opts);
        double speedMul = N(fx, "speed", 1) * N(opts, "speed", 1);
        // T scales time by effect and render speed and is negated for reverse; press ages use Now
        // and |speed| instead. Only the last 16 presses at or before now count. An opts palette
        // overrides the effect's only when it is known.
        var c = new Context { T = now * speedMul * (B(opts, "reverse", false) ? -1 : 1), Now = now, Ksp = Math.Abs(speedMul), Music = inputs["music"] as JsonObject ?? new(),
            Presses = A(inputs, "presses").Where(p => p is JsonObject && p["t"] != null && N(p, "t") <= now).OrderBy(p => N(p, "t")).TakeLast(16).ToArray(),
            Palette = Palette(S(opts, "palette")) ?? S(fx, "palette", "spectrum"), Sat = N(fx, "saturation", 1) * N(opts, "saturation", 1), Br = N(fx, "brightness", 1) * N(opts, "brightness", 1) };
        var bg = Rgb(S(fx, "background", "#000000"));
        Func<Point, byte[]> Layers(JsonArray list)
        {
            // Colour functions and mods are computed once per frame, so a mod gives the same value
            // for every key of a layer.
            var ls = list.OfType<JsonObject>().ToArray(); var colors = ls.Select(l => ColorFn(l["color"].AsObject(), c.Palette)).ToArray();
            var modsByLayer = ls.Select(l => { var o = new double[3]; foreach (var m in A(l, "mods")) { int idx = S(m, "target") switch { "hue" => 1, "phase" => 2, _ => 0 }; o[idx] += N(m, "amount") * Mod(m, c); } return o; }).ToArray();
            return center =>
            {
                // Works on a copy so the shift below leaves the shared geometry untouched.
                var p = center.Copy();
                // ledDy shifts key sample points by lamp or key height, in the same physical
                // direction under flipV; zone points are not shifted.
                if (p.Zone == null) { p.Y += N(opts, "ledDy") * (p.LampH ?? p.H) * (B(opts, "flipV", false) ? -1 : 1); p.Ny = g.SpanY > 0 ? (p.Y - g.MinY) / g.SpanY : .5; }
                var px = (double[])bg.Clone();
                for (int li = 0; li < ls.Length; li++)
                {
                    var l = ls[li];
                    // lower layers apply only when ledDy is positive, upper only when it is not.
                    if (p.Zone == null && ((S(l, "leds", "") == "lower" && N(opts, "ledDy") <= 0) || (S(l, "leds", "") == "upper" && N(opts, "ledDy") > 0))) continue;
                    if (!Selected(l["keys"], p, g)) continue;
                    double[] rgb = Eval(l, p, g, c, li, modsByLayer[li], colors[li]);
                    if (rgb == null) continue;
                    // Opacity is the layer opacity plus the opacity mod, clamped, times the
                    // layer's amount.
                    double op = Clamp(N(l, "opacity") + modsByLayer[li][0]) * rgb[3];
                    var blend = S(l, "blend");
                    // Blends start from the background. add caps at 1, and the default mixes
                    // toward the layer colour by op.
                    for (int ch = 0; ch < 3; ch++) { double m = px[ch], v = rgb[ch]; px[ch] = blend switch { "add" => Math.Min(1, m + v * op), "max" => Math.Max(m, v * op), "multiply" => m * (1 - op + v * op), "screen" => 1 - (1 - m) * (1 - v * op), _ => m + (v - m) * op }; }
                }
                double luma = px[0] * .299 + px[1] * .587 + px[2] * .114;
                // Saturation below 1 mixes toward Rec. 601 luma; above 1 it has no effect.
                // Example: red at 0.5 gives 0.6495, 0.1495, 0.1495 before brightness.
                return px.Select(v => (byte)Math.Floor(Clamp((c.Sat < 1 ? luma + (v - luma) * c.Sat : v) * c.Br) * 255 + .5)).ToArray();
            };
        }
        var layers = Layers(A(fx, "layers"));
        // Applies brightness only, without saturation; used for solid zones.
        byte ColorByte(double v) => (byte)Math.Floor(v * 255 * c.Br + .5);
        var keys = g.Keys.SelectMany(layers).ToArray();
        var zones = new Dictionary<string, byte[]>();
        foreach (var (z, points) in g.Zones)
        {
            // Zone settings are looked up by exact id, then kind, then "*".
            var s = fx["zones"]?[z.Id] ?? fx["zones"]?[z.Kind] ?? fx["zones"]?["*"];
            var item = s as JsonObject ?? new();
            var mode = S(item, "mode", "auto");
            // auto follows points when there are any, else averages the keys.
            if (mode == "auto") mode = points.Length > 0 ? "follow" : "average";
            if (mode == "follow" && points.Length == 0) mode = "average";
            // A fill is repeated once per point, or once for a zone with no points.
            int divider = Math.Max(1, points.Length);
            byte[] fill = null, bytes = null;
            // Each weight is the brightest channel / 255 + 0.02, so bright keys dominate and
            // all-black input stays black without dividing by zero. Example: pure red and black
            // average to red 250.
            byte[] Avg(byte[] ar) { var tot = new double[3]; double w = 0; for (int x = 0; x < ar.Length; x += 3) { double q = (Math.Max(ar[x], Math.Max(ar[x + 1], ar[x + 2])) / 255.0) + .02; w += q; for (int y = 0; y < 3; y++) tot[y] += ar[x + y] * q; } return tot.Select(v => (byte)Math.Floor((w > 0 ? v / w : 0) + .5)).ToArray(); }
            switch (mode)
            {
                case "off": fill = new byte[3]; break;
                case "solid": fill = Rgb(S(item, "color")).Select(ColorByte).ToArray(); break;
                case "average": fill = Avg(keys); break;
                case "sample":
                    double ix = A(item, "at")[0].GetValue<double>(), iy = A(item, "at")[1].GetValue<double>();
                    // Renders one point at a fraction of the bounds; marking it as a zone point
                    // keeps key selections and ledDy off it.
                    fill = layers(new Point { X = g.MinX + ix * g.SpanX, Y = g.MinY + iy * g.SpanY, Nx = ix, Ny = iy, Id = 9999, Zone = z.Id }); break;
                default:
                    // In layers mode the zone's own layers are used, else the effect's. Without
                    // points, all keys are rendered and averaged.
                    var render = mode == "layers" ? Layers(A(item, "layers")) : layers;
                    if (points.Length > 0) bytes = points.SelectMany(render).ToArray();
                    else fill = Avg(g.Keys.SelectMany(render).ToArray());
                    break;
            }
            zones[z.Id] = bytes ?? Enumerable.Repeat(fill, divider).SelectMany(x => x).ToArray();
        }
        // A virtual layout still renders keys so that averaging zones work, but returns no key
        // bytes.
        return new(g.Virtual ? Array.Empty<byte>() : keys, zones);
    }
}
