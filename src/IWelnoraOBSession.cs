/*
 * Declares enums and a disposable device-session contract that exposes the device's identity,
 * reads and writes layers as raw byte arrays, and converts raw slot bytes to and from MKKey
 * values.
 */
using HidSharp;

namespace DeviceBattery;

internal enum QVFlavor { Qmk, Keychron, Bityuan, Duckbread }
internal enum PhotonVer { V121, V156 }
internal enum GameFx { Ripple, Flash, Shock }

internal interface IWelnoraOBSession : IDisposable
{
    int Width { get; }
    int SlotCount { get; }
    string DeviceName { get; }
    string Serial { get; }
    int Vid { get; }
    int Pid { get; }
    byte[] Info();
    List<WelnoraOBLayerDef> Layers();
    byte[] ReadLayer(int code);
    byte[] ReadDefaults(int code);
    List<WelnoraOBBlob> Extras(Action<string>? log);
    void WriteLayer(int code, byte[] old, byte[] neu, List<int> slots, Action<string>? log = null);
    MKKey ToMK(byte[] raw, int slot, int layer, byte[] defaultRaw);
    /// <summary>
    /// The nullable return lets an implementation report that a key has no raw encoding.
    /// </summary>
    byte[]? FromMK(MKKey k, int slot, int layer, byte[] defaultRaw);
    bool RawEditable(byte[] raw);
}
