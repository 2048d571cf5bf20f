using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace DeviceBattery;

// ===== Data =====
/// <summary>
/// A complete lighting state: one device's base effect plus its overlay plus custom colors,
/// as a serializable snapshot.
/// </summary>
internal sealed class PelderaPreset
{
    /// <summary>
    /// These are public fields, so System.Text.Json reads and writes them only with IncludeFields
    /// enabled or a JsonInclude attribute.
    /// </summary>
    public string Name = "";
    public string Created = "";
    public BaseLayer Base = new();
    public OverlayLayer Overlay = new();
    public CustomDef? Custom;

    public sealed class BaseLayer
    {
        public string Kind = "reactive";
        public string Effect = "";
        public double Speed = 1.0;
        public double Brightness = 1.0;
        public double Saturation = 1.0;
        public bool FlipH, FlipV;
        public bool Reverse;
        public string? Color;                 // static: the colorpicker value
        public MusicBgCfg? MusicBg;           // background layer; null = none
        /// <summary>
        /// Ordinal sorted keys give the same option order on every save, whatever order they were
        /// inserted in.
        /// </summary>
        public SortedDictionary<string, string> Opts = new(StringComparer.Ordinal);   // per-device options
    }

    public sealed class MusicBgCfg
    {
        public bool On;
        public string Color = "#3D5AFE";      // colorpicker value
        public double Level = 0.3;
        public double Sat = 1.0;
    }

    public sealed class OverlayLayer
    {
        public string? Effect;                // null/"" off
        /// <summary>
        /// Only FollowBase defaults to true; ColorOn, KeyRamp and Exclusive start false.
        /// </summary>
        public bool FollowBase = true, ColorOn, KeyRamp, Exclusive;
        public double Rise = 0.1, Fall = 0.6;
        public string Color = "#FF3CAC";
        public double Speed = 1.0, Brightness = 1.0, Saturation = 1.0;
        public string Blend = "normal";
        public SortedDictionary<string, string> Opts = new(StringComparer.Ordinal);   // per-device effect options
    }
}
