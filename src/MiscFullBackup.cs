/*
 * Holds one complete snapshot of a board's onboard key tables and device identity, serialised to
 * JSON by the backup store. MiscOnboard fills it from a live read, saves it as a factory or
 * before-change backup, and later loads it to restore. SameData compares two snapshots by content,
 * and SlotMap turns the string-keyed slot table back into integers for writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace DeviceBattery
{
    internal sealed class MiscFullBackup
    {
        [JsonPropertyName("kind")]
        public string Kind { get; set; }

        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("device")]
        public string Device { get; set; }

        [JsonPropertyName("created")]
        public DateTime Created { get; set; }

        [JsonPropertyName("vid")]
        public int Vid { get; set; }

        [JsonPropertyName("pid")]
        public int Pid { get; set; }

        [JsonPropertyName("currentProfile")]
        public int CurrentProfile { get; set; }

        [JsonPropertyName("layerNames")]
        public string[] LayerNames { get; set; }

        /// <summary>
        /// Indexed as [profile][layer][cell], each cell holding that cell's raw bytes, so
        /// User[0][0].Length is the cell count of the first layer.
        /// </summary>
        [JsonPropertyName("user")]
        public byte[][][][] User { get; set; }

        /// <summary>
        /// Left null when the board has no defaults or any layer's defaults could not be read, and
        /// then omitted from the JSON entirely.
        /// </summary>
        [JsonPropertyName("defaults")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public byte[][][][] Defaults { get; set; }

        [JsonPropertyName("format")]
        public string Format { get; set; } = "peldera-onboard-misc";

        [JsonPropertyName("serial")]
        public string Serial { get; set; } = "";

        [JsonPropertyName("firmware")]
        public string Firmware { get; set; } = "";

        [JsonPropertyName("info")]
        public byte[] Info { get; set; } = Array.Empty<byte>();

        /// <summary>
        /// Maps a slot number, stored as a string key, to a cell index within each layer.
        /// </summary>
        [JsonPropertyName("slots")]
        public Dictionary<string, int> Slots { get; set; } = new Dictionary<string, int>();

        [JsonPropertyName("extra")]
        public Dictionary<string, byte[]> Extra { get; set; } = new Dictionary<string, byte[]>();

        /// <summary>
        /// Compares the four-level arrays level by level, using byte comparison only at the
        /// innermost cell.
        /// </summary>
        private static bool Same4(byte[][][][] a, byte[][][][] b)
        {
            return OnboardCmp.Same<byte[][][]>(a, b, (x, y) =>
                OnboardCmp.Same<byte[][]>(x, y, (p, q) =>
                    OnboardCmp.Same<byte[]>(p, q, OnboardCmp.Bytes)));
        }

        /// <summary>
        /// Ignores Kind, Device, Created and Format, so two reads taken moments apart, each stamped
        /// with its own time, still compare equal when the device returned the same data.
        /// </summary>
        public bool SameData(MiscFullBackup o)
        {
            return Id == o.Id
                && Vid == o.Vid
                && Pid == o.Pid
                && Serial == o.Serial
                && Firmware == o.Firmware
                && OnboardCmp.Bytes(Info, o.Info)
                && CurrentProfile == o.CurrentProfile
                && LayerNames.SequenceEqual(o.LayerNames)
                && Slots.Count == o.Slots.Count
                && Slots.All(kv => o.Slots.TryGetValue(kv.Key, out int value) && value == kv.Value)
                && Same4(User, o.User)
                && Same4(Defaults, o.Defaults)
                && Extra.Count == o.Extra.Count
                && Extra.All(kv => o.Extra.TryGetValue(kv.Key, out byte[] value) && OnboardCmp.Bytes(kv.Value, value));
        }

        /// <summary>
        /// Keys that do not parse as integers are dropped; for example {"3": 12, "x": 5} yields {3:
        /// 12}.
        /// </summary>
        public Dictionary<int, int> SlotMap()
        {
            return Slots
                .Where(kv => int.TryParse(kv.Key, out _))
                .ToDictionary(kv => int.Parse(kv.Key), kv => kv.Value);
        }

        public static MiscFullBackup Load(string p) => OnboardBackups.Load<MiscFullBackup>(p);
    }
}
