/*
 * Stores per-device keymap backups as JSON files in one folder: one factory snapshot per id that
 * is never replaced, and time-stamped before-backups trimmed by file name to KeepBefore per id.
 * Every save and load goes through the shared Json options, whose three converters write byte
 * arrays as number arrays, MKKey values as objects with named fields, and DateTime values as UTC
 * strings with second precision. OnboardCmp gives null-aware array equality. MchoseFn decides
 * which Fn-layer keys (type 0xF0) may be edited and maps known codes to a pair of display strings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using HidSharp;
using Microsoft.Win32;
using NAudio.CoreAudioApi;

namespace DeviceBattery
{
    internal static class OnboardBackups
    {
        // user's factory snapshot and save-before backups; each device id keeps its own files in one folder
        public static string DirOverride;
        // read at call time
        public const int KeepBefore = 20;                   // keep the most recent 20 before-backups per device
        public static string Dir
        {
            get
            {
                // DirOverride is read on every access, so setting it redirects all later paths;
                // the folder is created on each read, so callers never have to check that it
                // exists.
                string dir = DirOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera", "keymap-backups");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Goes through Dir, so the folder exists before the path is used; for id "abc" the name is
        /// "abc-factory.json".
        /// </summary>
        public static string FactoryPath(string id) { return Path.Combine(Dir, id + "-factory.json"); }

        // 所有备份 DTO 共用的 JSON 选项
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        { WriteIndented = true, Converters = { new ByteArrayJson(), new MKKeyJson(), new IsoDateJson() } };
        // byte[] 写成数字数组
        private sealed class ByteArrayJson : System.Text.Json.Serialization.JsonConverter<byte[]>
        {
            /// <summary>
            /// A JSON null gives a null array. Any other non-array token throws, and GetByte throws
            /// for numbers outside 0–255.
            /// </summary>
            public override byte[] Read(ref System.Text.Json.Utf8JsonReader r, Type t, JsonSerializerOptions o)
            {
                if (r.TokenType == JsonTokenType.Null) return null;
                if (r.TokenType != JsonTokenType.StartArray) throw new JsonException("应为数字数组");
                var acc = new List<byte>();
                while (r.Read() && r.TokenType != JsonTokenType.EndArray) acc.Add(r.GetByte());
                return acc.ToArray();
            }
            public override void Write(System.Text.Json.Utf8JsonWriter w, byte[] v, JsonSerializerOptions o)
            { w.WriteStartArray(); foreach (byte b in v) w.WriteNumberValue(b); w.WriteEndArray(); }
        }
        private sealed class MKKeyJson : JsonConverter<MKKey>
        {
            // 未知字段跳过
            public override MKKey Read(ref System.Text.Json.Utf8JsonReader r, Type t, JsonSerializerOptions o)
            {
                // Properties are matched by name, so their order in the file does not matter; the
                // writer's order is not required here.
                if (r.TokenType != JsonTokenType.StartObject) throw new JsonException("键值应为对象");
                int? ty = null, b2 = null, b3 = null; byte[] raw = null;
                while (r.Read() && r.TokenType != JsonTokenType.EndObject)
                {
                    // Reads the property name, then advances the reader onto its value before the
                    // switch.
                    var n = r.GetString(); r.Read();
                    switch (n)
                    {
                        case "type": ty = r.GetByte(); break;
                        case "code1": b2 = r.GetByte(); break;
                        case "code2": b3 = r.GetByte(); break;
                        case "raw":
                            // raw is optional: an array is collected byte by byte, while any other
                            // token (such as null) is skipped and Raw stays null.
                            if (r.TokenType == JsonTokenType.StartArray) { var acc = new List<byte>(); while (r.Read() && r.TokenType != JsonTokenType.EndArray) acc.Add(r.GetByte()); raw = acc.ToArray(); }
                            else r.Skip();
                            break;
                        default: r.Skip(); break;
                    }
                }
                // type, code1 and code2 must all be present; raw alone may be missing.
                if (ty == null || b2 == null || b3 == null) throw new JsonException("键值缺字段");
                return new MKKey((byte)ty.Value, (byte)b2.Value, (byte)b3.Value) { Raw = raw };
            }
            public override void Write(System.Text.Json.Utf8JsonWriter w, MKKey v, JsonSerializerOptions o)
            {
                w.WriteStartObject();
                w.WriteNumber("code1", v.Code1); w.WriteNumber("code2", v.Code2);
                // Raw is written only when it is non-null, which matches the optional handling in
                // Read.
                if (v.Raw != null) { w.WriteStartArray("raw"); foreach (byte b in v.Raw) w.WriteNumberValue(b); w.WriteEndArray(); }
                w.WriteNumber("type", v.Type);
                w.WriteEndObject();
            }
        }
        private sealed class IsoDateJson : JsonConverter<DateTime>
        {
            public override DateTime Read(ref System.Text.Json.Utf8JsonReader r, Type t, JsonSerializerOptions o)
            { return DateTime.Parse(r.GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal); }
            public override void Write(System.Text.Json.Utf8JsonWriter w, DateTime v, JsonSerializerOptions o)
            { w.WriteStringValue(v.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture)); }
        }

        public static T Load<T>(string path)
        { return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json); }

        // CreateNew keeps an existing factory file untouched
        public static string SaveFactory<T>(string id, T b)
        {
            string path = FactoryPath(id);
            // Returns the existing path without writing, so the argument b is discarded once a
            // factory file exists.
            if (File.Exists(path)) return path;            // keep the earliest factory forever
            byte[] json = JsonSerializer.SerializeToUtf8Bytes(b, Json);
            // CreateNew throws if the file appeared after the check above, so an existing factory
            // is never overwritten.
            try { using (var f = new FileStream(path, FileMode.CreateNew, FileAccess.Write)) f.Write(json, 0, json.Length); }
            catch (IOException) when (File.Exists(path)) { }   // lost a first-run race: the other writer's factory is kept
            return path;
        }

        // each push is kept as <id>-before-<ts>.json; only the most recent KeepBefore by file name stay
        public static string SaveBefore<T>(string id, T b, DateTime created)
        {
            // The stamp is local time to the second, so two saves in the same second target the
            // same name and the later one replaces the earlier.
            string path = Path.Combine(Dir, $"{id}-before-{created.ToLocalTime():yyyyMMdd-HHmmss}.json");
            // The move overwrites the final name, so a reader never sees a partly written backup
            // under the .json name.
            string tmp = path + ".tmp"; File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(b, Json)); File.Move(tmp, path, true);  // write to a temp file, then move over the final name
            // yyyyMMdd-HHmmss sorts the same way as ordinal text, so descending order puts the
            // newest first. Skip(20) keeps those 20 and deletes the rest, and a failed delete is
            // ignored.
            foreach (string f in Directory.GetFiles(Dir, id + "-before-*.json").OrderByDescending(Path.GetFileName, StringComparer.Ordinal).Skip(KeepBefore))
                try { File.Delete(f); } catch { }
            return path;
        }

        public static string Latest()
        { return Directory.GetFiles(Dir, "*.json").OrderByDescending(Path.GetFileName, StringComparer.Ordinal).FirstOrDefault(); }
    }

    internal static class OnboardCmp
    {
        public static bool Same<T>(T[] a, T[] b, Func<T, T, bool> eq)
        { return a == null ? b == null : b != null && a.Length == b.Length && a.Zip(b).All(x => eq(x.Item1, x.Item2)); }
        public static bool Bytes(byte[] a, byte[] b)
        { return a == null ? b == null : b != null && a.AsSpan().SequenceEqual(b); }
    }

    // 键盘 Fn 层映射(type=0xF0)
    internal static class MchoseFn
    {
        /// <summary>
        /// Codes in this set are never editable.
        /// </summary>
        public static readonly HashSet<byte> Locked = new HashSet<byte> { 0xff, 0xfe, 0x07, 0x08, 0xfa, 0xfb, 0xfd };
        /// <summary>
        /// Besides the type and the locked set, a Code1 of 0xF0 or above is editable only when
        /// Code2 differs; for example 0xF5/0xF5 gives false and 0xF5/0x01 gives true.
        /// </summary>
        public static bool Editable(MKKey k) { return k.Type == 0xF0 && Locked.Contains(k.Code1) == false && (k.Code1 < 0xF0 || k.Code1 != k.Code2); }
        /// <summary>
        /// Returns null for keys that are not type 0xF0 and for any code not listed below.
        /// </summary>
        public static (string N, string T)? Name(MKKey k)
        {
            if (k.Type != 0xF0) return null;
            int c1 = k.Code1, c2 = k.Code2;
            if (c1 == 255 || c1 == 254) return ("Fn", "Fn 层键");
            if (c1 == 0 || c1 == 1 || c1 == 2 || c1 == 3) return ("切连接", "切换连接方式");
            if (c1 == 4) return ("Home", "回主页");
            // Only Code2 0–2 is matched here, shown one-based: Code2 1 gives "蓝牙2". A Code2 above
            // 2 falls through to null.
            if (c1 == 7 && c2 <= 2) return ($"蓝牙{c2 + 1}", $"蓝牙 {c2 + 1}");
            if (c1 == 21) return ("灯效+", "下一个灯效");
            if (c1 == 22) return ("灯效-", "上一个灯效");
            if (c1 == 23) return ("灯效", "切换灯效");
            if (c1 == 24) return ("灯测试", "灯光测试");
            if (c1 == 25) return ("亮度+", "亮度 +");
            if (c1 == 26) return ("亮度-", "亮度 -");
            if (c1 == 27) return ("亮度", "切换亮度");
            if (c1 == 28) return ("关灯", "关闭灯光");
            if (c1 == 30) return ("~", "Shift + `");
            if (c1 == 31) return ("搜索", "搜索");
            if (c1 == 64) return ("速度+", "灯效速度 +");
            if (c1 == 46) return ("速度-", "灯效速度 -");
            if (c1 == 47) return ("速度", "切换灯效速度");
            if (c1 == 48) return ("灯←", "灯效方向向左");
            if (c1 == 49) return ("灯→", "灯效方向向右");
            if (c1 == 50) return ("方向", "切换灯效方向");
            if (c1 == 51) return ("颜色+", "灯光颜色 +");
            if (c1 == 52) return ("颜色-", "灯光颜色 -");
            if (c1 == 53) return ("颜色", "切换灯光颜色");
            if (c1 == 54) return ("桌面", "显示桌面");
            if (c1 == 55) return ("资源管理", "打开资源管理器");
            if (c1 == 56) return ("切窗口", "切换窗口");
            if (c1 == 57) return ("充电灯", "充电指示切换");
            return null;
        }
    }
}
