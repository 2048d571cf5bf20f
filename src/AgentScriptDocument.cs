using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DeviceBattery
{
    /// <summary>
    /// Validates script effects and builds the per-frame JSON handed to a script.
    /// </summary>
    internal static class AgentScriptDocument
    {
        internal static readonly string[] AllowedUses = { "keys", "music", "system", "screen", "media" };

        internal readonly record struct Payload(string Full, string Light, string Layout);

        /// <summary>
        /// Returns the normalised document only when there are no errors at all.
        /// </summary>
        internal static FxRuntime.Validation Validate(string text)
        {
            var errors = new List<FxRuntime.Issue>();
            void E(string path, string code, string message) => errors.Add(new FxRuntime.Issue(path, code, message));

            JsonObject doc;
            try
            {
                doc = JsonNode.Parse(text, null, new JsonDocumentOptions { MaxDepth = 32 }) as JsonObject;
            }
            catch
            {
                doc = null;
            }
            // Unparsable, non-object and over-64 KiB input all yield the same single issue and no
            // document.
            if (doc == null || Encoding.UTF8.GetByteCount(text) > 65536)
            {
                return new FxRuntime.Validation(null,
                    new List<FxRuntime.Issue> { new FxRuntime.Issue("/", "json", "Invalid script document") },
                    new List<FxRuntime.Issue>());
            }

            foreach (string field in doc.Select(p => p.Key))
            {
                // Fields starting with "x-" are allowed, which lets x-param-values through.
                if (!new[] { "peldera", "v", "kind", "meta", "uses", "params", "code" }.Contains(field) && !field.StartsWith("x-"))
                    E("/" + field, "unknown", "Unknown field");
            }

            // Hands the shared validator a minimal effect with a single fill layer, so only peldera,
            // v and meta are checked there. Script-only fields would otherwise be reported by it.
            var probe = new JsonObject
            {
                ["peldera"] = doc["peldera"]?.DeepClone(),
                ["v"] = doc["v"]?.DeepClone(),
                ["meta"] = doc["meta"]?.DeepClone(),
                ["layers"] = new JsonArray(new JsonNode[] { new JsonObject { ["type"] = "fill" } })
            };
            FxRuntime.Validation baseResult = FxRuntime.Validate(probe.ToJsonString());
            errors.AddRange(baseResult.Errors);

            if (FxRuntime.S(doc, "kind", "") != "script")
                E("/kind", "enum", "Expected script");
            if (FxRuntime.S(doc, "code", "").Length == 0)
                E("/code", "required", "Add script source");

            var uses = new JsonArray();
            if (doc.ContainsKey("uses"))
            {
                if (doc["uses"] is JsonArray list
                    && list.All(x => x is JsonValue value && value.TryGetValue<string>(out var use) && AllowedUses.Contains(use)))
                {
                    // Duplicates are removed and the list is sorted ordinally, so
                    // ["music","keys","music"] becomes ["keys","music"].
                    foreach (string use in list.Select(x => x.ToString()).Distinct().Order(StringComparer.Ordinal))
                        uses.Add(use);
                }
                else
                {
                    E("/uses", "enum", "Use keys / music / system / screen / media");
                }
            }

            JsonObject parameters = doc["params"] as JsonObject ?? new JsonObject();
            if (doc.ContainsKey("params") && doc["params"] is not JsonObject)
                E("/params", "type", "Expected object");
            // Too many parameters is reported, but each one is still checked.
            if (parameters.Count > 16)
                E("/params", "too_many", "At most 16 parameters");

            JsonObject given = doc["x-param-values"] as JsonObject ?? new JsonObject();
            var values = new JsonObject();

            foreach (var (name, node) in parameters)
            {
                string path = "/params/" + name;
                // A name starts with a letter and is at most 32 characters.
                if (!Regex.IsMatch(name, "^[A-Za-z][A-Za-z0-9_]{0,31}$") || node is not JsonObject param)
                {
                    E(path, "type", "Invalid parameter");
                    continue;
                }

                foreach (string field in param.Select(x => x.Key))
                {
                    if (!new[] { "type", "label", "min", "max", "step", "default" }.Contains(field))
                        E(path + "/" + field, "unknown", "Unknown field");
                }

                if (param.ContainsKey("label"))
                {
                    if (param["label"] is not JsonValue label || !label.TryGetValue<string>(out var labelText) || labelText.Length > 40)
                        E(path + "/label", "type", "Invalid label");
                }

                string type = FxRuntime.S(param, "type", "");
                if (type == "slider")
                {
                    double min = FxRuntime.N(param, "min", double.NaN);
                    double max = FxRuntime.N(param, "max", double.NaN);
                    double step = FxRuntime.N(param, "step", double.NaN);
                    double def = FxRuntime.N(param, "default", double.NaN);
                    // All four numbers must be finite, with min ≤ default ≤ max and step above
                    // zero.
                    if (!new[] { min, max, step, def }.All(double.IsFinite) || min > def || def > max || step <= 0)
                    {
                        E(path, "range", "Require min ≤ default ≤ max and step > 0");
                    }
                    else
                    {
                        // A missing value falls back to the default. A present value that cannot
                        // be read as a number stays NaN and fails the range check.
                        double value = given.ContainsKey(name) ? FxRuntime.N(given, name, double.NaN) : def;
                        if (!double.IsFinite(value) || value < min || value > max)
                            E("/x-param-values/" + name, "range", "Value outside parameter range");
                        else
                            values[name] = value;
                    }
                }
                else if (type == "color")
                {
                    string def = FxRuntime.S(param, "default", "");
                    string value = given.ContainsKey(name) ? FxRuntime.S(given, name, "") : def;
                    if (!Regex.IsMatch(def, "^#[0-9a-fA-F]{6}$"))
                        E(path, "color", "Use #RRGGBB");
                    // Stored in upper case, so "#ff8000" becomes "#FF8000".
                    if (!Regex.IsMatch(value, "^#[0-9a-fA-F]{6}$"))
                        E("/x-param-values/" + name, "color", "Use #RRGGBB");
                    else
                        values[name] = value.ToUpperInvariant();
                }
                else if (type == "toggle")
                {
                    if (param["default"] is not JsonValue defNode || !defNode.TryGetValue<bool>(out var def))
                    {
                        E(path + "/default", "type", "Toggle default must be true or false");
                    }
                    else
                    {
                        bool value = def;
                        if (given.ContainsKey(name))
                        {
                            if (given[name] is JsonValue givenNode && givenNode.TryGetValue<bool>(out var givenValue))
                            {
                                value = givenValue;
                            }
                            else
                            {
                                E("/x-param-values/" + name, "type", "Expected true or false");
                                // The value is left out, and the error already set means the whole
                                // document is rejected.
                                continue;
                            }
                        }
                        values[name] = value;
                    }
                }
                else
                {
                    E(path + "/type", "enum", "Use slider / color / toggle");
                }
            }

            // Any error rejects the whole document. Warnings are always empty.
            if (errors.Count > 0)
                return new FxRuntime.Validation(null, errors, new List<FxRuntime.Issue>());

            // Keeps the meta object as the shared validator returned it, not as written in the
            // script.
            doc["meta"] = baseResult.Fx["meta"]?.DeepClone();
            doc["uses"] = uses;
            doc["params"] = parameters.DeepClone();
            // Only declared parameters that passed their checks are stored. Values for undeclared
            // names in x-param-values are dropped.
            doc["x-param-values"] = values;
            return new FxRuntime.Validation(doc, errors, new List<FxRuntime.Issue>());
        }

        internal static string Input(JsonObject fx, FxRuntime.Layout layout, double now, JsonObject inputs, JsonObject opts)
        {
            return Inputs(fx, layout, now, inputs, opts, 0d, 0L).Full;
        }

        internal static Payload Inputs(JsonObject fx, FxRuntime.Layout layout, double now, JsonObject inputs, JsonObject opts, double fps = 0d, long seed = 0L)
        {
            FxRuntime.Key[] keys = layout.Keys;
            bool flipH = FxRuntime.B(opts, "flipH", false);
            bool flipV = FxRuntime.B(opts, "flipV", false);
            // This is min plus max, so cx - X mirrors a key about the midpoint of all key centres.
            // With X from 1 to 15, cx is 16 and a key at 1 moves to 15.
            double cx = keys.Length == 0 ? 0d : keys.Min(k => k.X) + keys.Max(k => k.X);
            double cy = keys.Length == 0 ? 0d : keys.Min(k => k.Y) + keys.Max(k => k.Y);
            bool dual = opts.ContainsKey("ledDy");

            // Rows come from Y rounded to 0.01. A gap above 0.5 starts a new row, so Ys of 0, 0.3
            // and 1.0 give rows 0, 0 and 1.
            double[] rowYs = keys.Select(k => Math.Round(k.Y * 100d) / 100d).Distinct().Order().ToArray();
            var rows = new Dictionary<double, int>();
            int row = 0;
            for (int i = 0; i < rowYs.Length; i++)
            {
                if (i > 0 && rowYs[i] - rowYs[i - 1] > 0.5)
                    row++;
                rows[rowYs[i]] = row;
            }

            JsonNode KeyNode(FxRuntime.Key k)
            {
                double x = flipH ? cx - k.X : k.X;
                double y = flipV ? cy - k.Y : k.Y;
                double lampH = k.LampH ?? k.H;
                int sign = flipV ? -1 : 1;
                // Upper and lower points sit a quarter of the lamp height above and below the
                // centre. The sign follows flipV.
                double half = dual ? 0.25 * lampH * sign : 0d;
                // Rounds the same way as rowYs, so the lookup always finds the key.
                int keyRow = rows[Math.Round(k.Y * 100d) / 100d];
                return new JsonObject
                {
                    ["dual"] = dual,
                    ["upper"] = new JsonObject { ["x"] = x, ["y"] = y - half },
                    ["lower"] = new JsonObject { ["x"] = x, ["y"] = y + half },
                    ["x"] = x,
                    ["y"] = y + FxRuntime.N(opts, "ledDy", 0d) * lampH * sign,
                    ["w"] = k.W,
                    ["h"] = k.H,
                    ["name"] = k.Name,
                    ["code"] = k.Code,
                    ["row"] = flipV ? row - keyRow : keyRow,
                    ["group"] = k.Code >= 4 && k.Code <= 29 ? "letters" : "main"
                };
            }

            var keyArray = new JsonArray(keys.Select(KeyNode).ToArray());
            // An empty layout gets bounds of 0 to 1, so width and height are never zero.
            double minX = keys.Length == 0 ? 0d : keys.Min(k => k.X - k.W / 2d);
            double maxX = keys.Length == 0 ? 1d : keys.Max(k => k.X + k.W / 2d);
            double minY = keys.Length == 0 ? 0d : keys.Min(k => k.Y - k.H / 2d);
            double maxY = keys.Length == 0 ? 1d : keys.Max(k => k.Y + k.H / 2d);

            JsonArray uses = fx["uses"] as JsonArray ?? new JsonArray();
            bool usesMusic = uses.Any(x => x.ToString() == "music");
            bool usesKeys = uses.Any(x => x.ToString() == "keys");

            // Music input is read only when the script declares it, so otherwise every level is 0.
            JsonObject music = usesMusic ? (inputs["music"] as JsonObject ?? new JsonObject()) : new JsonObject();

            var bands = new JsonArray();
            // Always emits exactly 18 bands. Missing or non-numeric entries become 0, and others
            // are clamped to 0..1.
            for (int i = 0; i < 18; i++)
            {
                double band = 0d;
                if (music["bands"] is JsonArray source && i < source.Count
                    && source[i] is JsonValue bandNode && bandNode.TryGetValue<double>(out var bandValue))
                {
                    band = Math.Clamp(bandValue, 0d, 1d);
                }
                bands.Add(band);
            }

            double speed = FxRuntime.N(opts, "speed", 1d);
            double time = now * speed * (FxRuntime.B(opts, "reverse", false) ? -1 : 1);

            bool IsRecent(JsonObject press)
            {
                // Keeps presses from the last two seconds. Future timestamps give a negative age
                // and are dropped.
                double age = now - FxRuntime.N(press, "t", 0d);
                return age >= 0d && age <= 2d;
            }

            JsonNode PressNode(JsonObject press)
            {
                JsonObject copy = press.DeepClone().AsObject();
                double t = FxRuntime.N(press, "t", 0d);
                // The id comes from the raw press time in milliseconds, so it stays the same
                // across frames while t is rescaled.
                copy["id"] = Math.Round(t * 1000d);
                // Maps each press onto the script clock as time minus the scaled age, so a press
                // stays in the past even when reversed. With now=10, t=9 and speed 2, time is 20
                // and the press lands at 18.
                copy["t"] = time - Math.Abs(speed) * (now - t);
                if (press["up"] is JsonValue upNode && upNode.TryGetValue<double>(out var up))
                    copy["up"] = time - Math.Abs(speed) * (now - up);
                else
                    copy.Remove("up");
                return copy;
            }

            JsonArray presses;
            if (!usesKeys)
            {
                presses = new JsonArray();
            }
            else
            {
                JsonArray source = inputs["presses"] as JsonArray ?? new JsonArray();
                // At most the 32 newest recent presses, in their original order.
                presses = new JsonArray(source.OfType<JsonObject>().Where(IsRecent).TakeLast(32).Select(PressNode).ToArray());
            }

            JsonArray held = usesKeys && inputs["held"] is JsonArray heldSource
                ? new JsonArray(heldSource.Select(x => x?.DeepClone()).ToArray())
                : new JsonArray();

            JsonNode locks = (inputs["locks"] as JsonObject)?.DeepClone() ?? new JsonObject();
            JsonNode clock = (inputs["clock"] as JsonObject)?.DeepClone() ?? new JsonObject();

            string paletteId = FxRuntime.S(opts, "palette", "spectrum");
            // An unknown palette id yields no colours. Each hex is read as #RRGGBB, so "#FF8000"
            // becomes [1, 0.502, 0].
            JsonArray hexes = FxRuntime.Table["palettes"].AsArray().OfType<JsonObject>()
                .FirstOrDefault(p => FxRuntime.S(p, "id", "") == paletteId)?["hexes"] as JsonArray ?? new JsonArray();
            var paletteColors = new JsonArray();
            foreach (JsonNode hexNode in hexes)
            {
                string hex = hexNode.ToString();
                paletteColors.Add(new JsonArray(new JsonNode[]
                {
                    Convert.ToInt32(hex.Substring(1, 2), 16) / 255d,
                    Convert.ToInt32(hex.Substring(3, 2), 16) / 255d,
                    Convert.ToInt32(hex.Substring(5, 2), 16) / 255d
                }));
            }

            var zones = new JsonArray(layout.Zones.Select(z => (JsonNode)new JsonObject
            {
                ["id"] = z.Id,
                ["kind"] = z.Kind,
                ["points"] = new JsonArray(z.Points.Select(p => (JsonNode)new JsonObject { ["x"] = p.X, ["y"] = p.Y }).ToArray())
            }).ToArray());

            JsonNode ShapeKey(FxRuntime.Key k)
            {
                var shape = new JsonObject
                {
                    ["name"] = k.Name,
                    ["code"] = k.Code,
                    ["x"] = k.X,
                    ["y"] = k.Y,
                    ["w"] = k.W,
                    ["h"] = k.H
                };
                if (k.Heart.HasValue)
                    shape["heart"] = k.Heart.Value;
                return shape;
            }

            var layoutObject = new JsonObject
            {
                ["shapeKeys"] = new JsonArray(keys.Select(ShapeKey).ToArray()),
                ["dualFrames"] = dual,
                ["device"] = new JsonObject { ["dual"] = dual },
                ["ledLower"] = FxRuntime.N(opts, "ledDy", 0d) > 0d,
                ["keys"] = keyArray,
                ["bounds"] = new JsonObject
                {
                    ["minX"] = minX,
                    ["maxX"] = maxX,
                    ["minY"] = minY,
                    ["maxY"] = maxY,
                    ["width"] = maxX - minX,
                    ["height"] = maxY - minY
                },
                ["zones"] = zones
            };
            // Seed and fps are emitted only when positive, so Input emits neither.
            if (seed > 0L)
                layoutObject["seed"] = seed;
            if (opts["zone"] is JsonObject zone)
                layoutObject["zone"] = zone.DeepClone();
            string layoutJson = layoutObject.ToJsonString();

            double Level(string name) => Math.Clamp(FxRuntime.N(music, name, 0d), 0d, 1d);

            var light = new JsonObject
            {
                ["t"] = time,
                ["audio"] = new JsonObject
                {
                    ["level"] = Level("level"),
                    ["bass"] = Level("bass"),
                    ["treble"] = Level("treble"),
                    ["beat"] = usesMusic
                        ? Math.Clamp(FxRuntime.N(music, "beat", Math.Exp(-5d * FxRuntime.N(music, "beatAge", 100d))), 0d, 1d)
                        : 0d,
                    ["bands"] = bands
                },
                ["presses"] = presses,
                ["held"] = held,
                ["locks"] = locks,
                ["clock"] = clock,
                ["params"] = (fx["x-param-values"] as JsonObject ?? new JsonObject()).DeepClone(),
                ["paletteColors"] = paletteColors
            };
            if (fps > 0d)
                light["fps"] = fps;

            // System, screen and media data are passed on only when declared in uses and present
            // as an object.
            foreach (string key in new[] { "system", "screen", "media" })
            {
                if (uses.Any(x => x.ToString() == key) && inputs[key] is JsonObject section)
                    light[key] = section.DeepClone();
            }

            if (opts.ContainsKey("boot"))
            {
                // Any boot option turns boot on. Progress is clamped to 0..1.
                light["boot"] = true;
                light["progress"] = Math.Clamp(FxRuntime.N(opts, "boot", 0d), 0d, 1d);
            }

            string lightJson = light.ToJsonString();
            // Splices the two objects into one by dropping the layout's closing brace and the
            // light's opening brace. Both always hold at least one member and share no key names,
            // so the result is one valid object with no duplicates.
            return new Payload(layoutJson.Substring(0, layoutJson.Length - 1) + "," + lightJson.Substring(1), lightJson, layoutJson);
        }
    }
}
